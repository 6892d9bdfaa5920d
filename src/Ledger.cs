using System;
using System.Collections.Generic;

namespace WindowFuneral
{
    /// <summary>One window's last words.</summary>
    public sealed class WinInfo
    {
        public long Hwnd;
        public bool Cloaked;
        public string Title = "";
        public string Exe = "";
        public string Description = "";
        public string Class = "";
    }

    /// <summary>One window's obituary.</summary>
    public sealed class Death
    {
        public string Former;      // its name a moment ago
        public DateTime Born;      // when it appeared
        public DateTime Died;      // when it vanished
        public bool Old;           // alive at launch: born unknown, died known

        public double Age;         // seconds alive: the one number the whole thing turns on
        public int Renames;        // name changes
        public int Calls;          // times it became the front window
        public double Focus;       // seconds it was actually the front window (≤ Age)
        public int Survivors;      // others by the same app still alive at the time
        public bool Anonymous;     // title never read
        public bool Shutdown;      // buried at logoff or exit

        /// <summary>A window this old deserves a gravestone.</summary>
        public const double GrandFrom = 3600;        // an hour
        /// <summary>Worth the big notice.</summary>
        public const double StateFrom = 14400;       // four hours

        public string Name = "";   // what the user called it
        public string App = "";    // the app behind it
        public string Exe = "";    // process name
        public string Kind = "";   // what kind of window it was

        /// <summary>
        /// Example: 59.9 s is Infant, 60 s is Normal, 3600 s is Grand and 14400 s is State.
        /// </summary>
        public Tier Tier
        {
            get
            {
                if (Age < 60) return Tier.Infant;
                if (Age < GrandFrom) return Tier.Normal;
                if (Age < StateFrom) return Tier.Grand;
                return Tier.State;
            }
        }
    }

    /// <summary>Which windows have died while we watch.</summary>
    public sealed class Ledger
    {
        public const double MinLife = 2;              // a window that lives less is not dying, it is flashing
        /// <summary>
        /// Seconds a lingering window may be missing before it is buried.
        /// </summary>
        public const double HiddenGrace = 1.5;
        public const double ReturnGrace = 0.5;        // a window that briefly loses focus and gets it back is the same mistake, not a return
        public const double MaxTick = 30;             // a focus gap longer than this is a sleep, not the window

        public int Alive { get { return lives.Count; } }
        public bool Tracks(long hwnd) { return lives.ContainsKey(hwnd); }
        /// <summary>
        /// Returns a copy, so callers may hold it while Sync changes the ledger.
        /// </summary>
        public ICollection<long> Handles { get { return new List<long>(lives.Keys); } }

        private readonly Dictionary<long, Life> lives = new Dictionary<long, Life>();
        private long front;             // the current foreground window, 0 if not ours
        private long lastFront;
        private DateTime lastAccrue;
        private DateTime lastLeft;      // when the remembered front window lost focus
        /// <summary>
        /// True until the first Sync ends. Windows found in that pass were already open at launch.
        /// </summary>
        private bool first = true;

        /// <summary>What the ledger knows about one living window.</summary>
        private sealed class Life
        {
            public long Hwnd;
            public string Exe;
            public string Description;
            public string Title;
            public DateTime Born;
            public DateTime TitleSince;     // when the current title was set
            public DateTime? MissingSince;  // when a lingering window was last not seen
            public bool Old;
            public bool Private;
            public int Renames;
            public int Calls;
            public double Focus;
            public readonly Dictionary<string, double> Held = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        // --------------------------------------------------------------------

        /// <summary>One enumeration pass. Returns the obituaries that need a coffin.</summary>
        /// <param name="eligible">Top-level windows that count as a window, in no particular order.</param>
        public List<Death> Sync(DateTime now, IList<WinInfo> eligible, ICollection<long> lingering, long foreground)
        {
            // Focus is credited up to now before any window is forgotten; otherwise its last
            // seconds would be lost.
            Accrue(now);

            HashSet<long> seen = new HashSet<long>();
            if (eligible != null)
                foreach (WinInfo w in eligible)
                {
                    if (w == null || w.Hwnd == 0) continue;
                    Life l;
                    if (lives.TryGetValue(w.Hwnd, out l))
                    {
                        // The executable is part of identity. Windows recycles handles, so a
                        // handle may now belong to a different window. A mismatch means the
                        // old one died: it is not marked as seen and is buried in this pass.
                        if (l.Exe != Naming.CleanExe(w.Exe)) continue;
                        // Reached only when the executable matches. A recycled handle's new owner
                        // is adopted on the next pass, after the old entry is forgotten below.
                        // Being seen again restarts any lingering absence.
                        l.MissingSince = null;
                        SetTitle(l, w.Title, now);
                        seen.Add(w.Hwnd);
                        continue;
                    }
                    string title = Wording.Clean(w.Title);
                    // A window is not a window until it has a title and is shown.
                    // An untitled window may still name itself a moment from now,
                    // so it waits instead of being skipped forever.
                    if (w.Cloaked || title.Length == 0) continue;

                    l = new Life();
                    l.Hwnd = w.Hwnd;
                    l.Exe = Naming.CleanExe(w.Exe);
                    l.Description = w.Description ?? "";
                    l.Title = title;
                    l.Born = l.TitleSince = now;
                    // Only windows found in the very first pass are Old, so a window opened later
                    // is never excused from MinLife.
                    l.Old = first;
                    l.Private = Naming.IsPrivate(l.Exe, title);
                    lives.Add(w.Hwnd, l);
                    seen.Add(w.Hwnd);
                }

            // Set even when eligible is null, so an empty first pass marks nothing as Old.
            first = false;

            // Gone windows are collected first because lives cannot change while its values are
            // being enumerated.
            List<Life> gone = new List<Life>();
            List<DateTime> when = new List<DateTime>();
            foreach (Life l in lives.Values)
            {
                if (seen.Contains(l.Hwnd)) continue;
                // A lingering window may come back under the same handle;
                // it counts as gone only once it has been missing for HiddenGrace.
                if (lingering != null && lingering.Contains(l.Hwnd))
                {
                    if (l.MissingSince == null) l.MissingSince = now;
                    if ((now - l.MissingSince.Value).TotalSeconds < HiddenGrace) continue;
                }
                gone.Add(l);
                // A lingering window died when it was first missed, not when the grace ran out. If
                // it went missing at 10.0 s and is buried at 11.5 s, Died is 10.0 s.
                when.Add(l.MissingSince ?? now);
            }

            List<Death> burials = new List<Death>();
            // Forget first, so the dead are not counted among a dying window's survivors.
            foreach (Life l in gone) Forget(l.Hwnd, now);
            for (int i = 0; i < gone.Count; i++)
            {
                Death d = Close(gone[i], when[i], false);
                if (d == null) continue;                 // died in the same instant it was born
                d.Survivors = CountOf(d.Exe);
                burials.Add(d);
            }

            // Runs after the dead are forgotten, so a foreground handle that just died counts as
            // not ours.
            Foreground(foreground, now);
            return burials;
        }

        /// <summary>Treats a window as gone: no timer, no handle, and no claim to the foreground.</summary>
        private void Forget(long hwnd, DateTime now)
        {
            lives.Remove(hwnd);
            // Clearing front stops Accrue from crediting a dead window. Clearing lastFront keeps a
            // recycled handle from passing as a return.
            if (front == hwnd) { front = 0; lastFront = 0; }
            else if (lastFront == hwnd) lastFront = 0;   // remembered so a return can be recognised
        }

        /// <summary>How many windows by this app remain.</summary>
        private int CountOf(string exe)
        {
            int n = 0;
            foreach (Life l in lives.Values)
                if (l.Exe == exe) n++;
            return n;
        }

        public void Retitle(long hwnd, string title, DateTime now)
        {
            Life l;
            if (lives.TryGetValue(hwnd, out l)) SetTitle(l, title, now);
        }

        private void SetTitle(Life l, string raw, DateTime now)
        {
            string t = Wording.Clean(raw);
            // An empty or unchanged title is not a rename.
            if (t.Length == 0 || t == l.Title) return;
            Hold(l, now);
            l.Title = t;
            l.Renames++;
            // Private only ever turns on: one private title hides the window for good.
            if (!l.Private && Naming.IsPrivate(l.Exe, t)) l.Private = true;
        }

        /// <summary>
        /// "Whichever name it bore longest". Held time is what decides the grave name:
        /// transient titles collect seconds and cannot outweigh a name the window kept.
        /// Renames still counts every change.
        /// A pathological stream of unique titles cannot grow the map without bound.
        /// </summary>
        private const int MaxTitles = 40;
        private static void Hold(Life l, DateTime now)
        {
            // Clamped to 0 in case the clock steps back.
            double held = Math.Max(0, (now - l.TitleSince).TotalSeconds);
            double before;
            l.Held.TryGetValue(l.Title, out before);
            l.Held[l.Title] = before + held;
            l.TitleSince = now;

            // Here l.Title is still the outgoing title. The 41st title triggers removal of the
            // least-held title other than that one.
            if (l.Held.Count <= MaxTitles) return;
            // Drop the title with the least time behind it, never the one on the window right now.
            string least = null;
            double low = double.MaxValue;
            foreach (KeyValuePair<string, double> kv in l.Held)
                if (kv.Key != l.Title && kv.Value < low) { low = kv.Value; least = kv.Key; }
            if (least != null) l.Held.Remove(least);
        }

        public void Foreground(long hwnd, DateTime now)
        {
            Accrue(now);
            // A foreground window the ledger does not track counts as none.
            long ours = lives.ContainsKey(hwnd) ? hwnd : 0;
            if (ours == front) return;

            // Losing focus starts the wait described at ReturnGrace.
            if (front != 0) { lastFront = front; lastLeft = now; }

            if (ours != 0)
            {
                // A window that lost focus and got it straight back made no decision.
                bool returned = ours == lastFront && (now - lastLeft).TotalSeconds < ReturnGrace;
                // Example: focus lost at 10.0 s and regained at 10.3 s adds no call; regained at
                // 10.6 s adds one.
                if (!returned) lives[ours].Calls++;
            }

            front = ours;
        }

        /// <summary>Counts the seconds the front window has actually been the front window.</summary>
        /// <remarks>Stopped across a sleep, so a lid closed over lunch is not inherited as focus.</remarks>
        private void Accrue(DateTime now)
        {
            double dt = (now - lastAccrue).TotalSeconds;
            Life l;
            // A gap over MaxTick is dropped entirely, not capped, so a 45 s gap credits nothing.
            // The first call, made while lastAccrue is still its default, is dropped the same way,
            // as is a step backwards in the clock.
            if (front != 0 && dt > 0 && dt <= MaxTick && lives.TryGetValue(front, out l))
                l.Focus += dt;
            lastAccrue = now;
        }

        /// <summary>Every window still standing, for logoff and exit.</summary>
        public List<Death> BuryAll(DateTime now)
        {
            Accrue(now);
            List<Death> burials = new List<Death>();
            // Windows stay in lives. Survivors is left at 0 because all of them are buried
            // together.
            foreach (Life l in lives.Values)
            {
                Death d = Close(l, now, true);
                if (d != null) burials.Add(d);
            }
            return burials;
        }

        private Death Close(Life l, DateTime died, bool shutdown)
        {
            // Age is taken from the raw times, before the local-time conversion below.
            double age = Math.Max(0, (died - l.Born).TotalSeconds);
            // A window that lived under MinLife never had anyone's attention; UNLESS we were
            // already watching it when we started: then we missed its birth, not its life.
            if (!l.Old && age < MinLife) return null;

            // A copy, so closing never changes the live record; BuryAll closes windows without
            // removing them.
            Dictionary<string, double> titles = new Dictionary<string, double>(l.Held, StringComparer.Ordinal);
            double last;
            titles.TryGetValue(l.Title, out last);
            // The current title gets its final stretch up to the moment of death.
            titles[l.Title] = last + Math.Max(0, (died - l.TitleSince).TotalSeconds);

            Death d = new Death();
            d.Exe = l.Exe;
            d.App = Naming.AppLabel(l.Exe, l.Description, l.Private ? "" : l.Title);
            d.Kind = Naming.Kind(l.Exe, l.Title);
            // Died in local time also decides which day file the grave goes to.
            d.Born = l.Born.ToLocalTime();
            d.Died = died.ToLocalTime();
            d.Old = l.Old;
            d.Age = age;
            d.Renames = l.Renames;
            d.Calls = l.Calls;
            d.Focus = Math.Min(age, l.Focus);
            d.Shutdown = shutdown;
            d.Anonymous = l.Private;

            if (l.Private) d.Name = "이름을 밝히지 않은 창";   // "an un-introduced window"
            else
            {
                d.Name = Naming.DisplayName(l.Title, l.Exe, l.Description);
                // The current title needs to be strictly beaten, so it wins a tie. Example: "A"
                // held 100 s and current "B" 30 s gives best "A", and Former is set if its display
                // name differs.
                string best = l.Title;  double held = titles[best];
                foreach (KeyValuePair<string, double> kv in titles)
                    if (kv.Value > held) { held = kv.Value; best = kv.Key; }
                string former = Naming.DisplayName(best, l.Exe, l.Description);
                if (former != d.Name) d.Former = former;
            }
            return d;
        }
    }
}
