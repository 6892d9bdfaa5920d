using System;
using System.Collections.Generic;

namespace WindowFuneral
{
    /// <summary>
    /// Between the ledger, which reports each death as it is found, and the card, which shows one
    /// obituary at a time: gathers the deaths that belong together and hands them on in order.
    /// Nothing is ever dropped.
    /// </summary>
    public sealed class Director
    {
        /// <summary>
        /// Seconds. Windows closed together (an app quitting, a browser with its windows) vanish within
        /// a few tens of milliseconds, and the 40 ms early beat finds them one or two beats apart; a
        /// batch stays open this long after its last death so they share one card, while a window
        /// the user closes by hand a moment later still gets its own.
        /// </summary>
        public const double Gather = 0.3;

        private sealed class Batch
        {
            public readonly List<Death> Dead = new List<Death>();
            public double Last;
        }

        /// <summary>Oldest first. Only the newest can still be gathering.</summary>
        private readonly List<Batch> batches = new List<Batch>();

        public int Pending
        {
            get
            {
                int n = 0;
                foreach (Batch b in batches) n += b.Dead.Count;
                return n;
            }
        }

        public void Add(Death d, double at)
        {
            if (d == null) return;
            Batch newest = batches.Count > 0 ? batches[batches.Count - 1] : null;
            if (newest == null || at - newest.Last > Gather)
            {
                newest = new Batch();
                batches.Add(newest);
            }
            newest.Dead.Add(d);
            newest.Last = at;
        }

        /// <summary>The next batch due, or null. Quiet sends it at once without a card; otherwise it waits for a free card.</summary>
        public List<Death> Take(double now, bool free, bool quiet, out bool silent)
        {
            silent = false;
            if (batches.Count == 0) return null;
            Batch oldest = batches[0];
            if (now - oldest.Last < Gather) return null;
            if (quiet) silent = true;
            else if (!free) return null;
            batches.RemoveAt(0);
            return oldest.Dead;
        }

        /// <summary>Every waiting death at once, oldest first; never null.</summary>
        public List<Death> Flush()
        {
            List<Death> all = new List<Death>();
            foreach (Batch b in batches) all.AddRange(b.Dead);
            batches.Clear();
            return all;
        }
    }
}
