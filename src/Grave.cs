using System;
using System.Collections.Generic;
using System.Drawing;

namespace WindowFuneral
{
    /// <summary>One stone: the life it holds, its flavor line, and the group it was buried with.</summary>
    public sealed class Grave
    {
        /// <summary>Never null: Graveyard.Parse writes straight into it.</summary>
        public Death Life = new Death();
        public string Flavor = "";
        /// <summary>0: buried alone. Otherwise shared by every grave of one joint or shutdown burial.</summary>
        public long Group;
    }

    /// <summary>One day of the park: its date and how many graves it holds.</summary>
    public sealed class DayInfo
    {
        public DateTime Day;
        public int Count;
    }

    /// <summary>What Graveyard.Add counts over any set of graves.</summary>
    public sealed class Totals
    {
        public int Count, Days, Renames, Calls;
        public int Infant, Normal, Grand, State;
        /// <summary>Null until a grave qualifies.</summary>
        public Grave Oldest, MostRenamed, MostCalled;
    }

    /// <summary>What the park shows right now: one day, its stones, and the picked one.</summary>
    public sealed class ParkView
    {
        public DateTime Day;
        public List<Grave> Graves = new List<Grave>();
        /// <summary>-1: no stone. Paint compares every index against these two.</summary>
        public int Selected = -1, Hover = -1;
        /// <summary>The picked stone's card; its owner disposes it.</summary>
        public Bitmap Detail;
        public int ScrollY;

        /// <summary>The bottom pixels the detail panel takes: the card, 2 px below the rule and 2 above the edge.</summary>
        public int Reserved { get { return Detail == null ? 0 : Detail.Height + 4; } }
    }
}
