using System;
using System.Collections.Generic;

namespace WindowFuneral
{
    /// <summary>
    /// Lines by topic.
    /// </summary>
    /// <remarks>One place names them. The handling code never writes a line; it asks this book.</remarks>
    public sealed class LineBook
    {
        public static LineBook Builtin()
        {
            LineBook b = new LineBook();
            // Packs are added in this order. A line repeated by a later pack is dropped and the
            // first copy keeps its place.
            BuiltinLines.AddCore(b);
            BuiltinLines.AddLife(b);
            BuiltinLines.AddApps(b);
            BuiltinLines.AddMoments(b);
            return b;
        }

        private readonly Dictionary<string, List<string>> pools =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public void Add(string key, string text)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(text)) return;
            List<string> pool;
            if (!pools.TryGetValue(key, out pool))
            {
                pool = new List<string>();
                pools.Add(key, pool);
            }
            if (!pool.Contains(text)) pool.Add(text);     // a pack cannot double a pool by repeating it
        }

        public IList<string> Get(string key)
        {
            List<string> pool;
            if (key == null || !pools.TryGetValue(key, out pool)) return new string[0];
            // The book's own list is returned, not a copy.
            return pool;
        }

        public bool Has(string key) { return Get(key).Count > 0; }

        /// <summary>Every key the book holds, so a pack can be checked against what it could never have used.</summary>
        public IEnumerable<string> Keys { get { return pools.Keys; } }

        public int Count
        {
            get
            {
                int n = 0;
                foreach (List<string> pool in pools.Values) n += pool.Count;
                return n;
            }
        }

        /// <summary>No line repeats while a fresh one is left; once all are recent, the one used longest ago comes back. Recent keeps at most RecentSize lines.</summary>
        public const int RecentSize = 40;
        public string Pick(string key, Random rng, List<string> recent)
        {
            IList<string> pool = Get(key);
            if (pool.Count == 0) return null;

            List<string> fresh = new List<string>();
            foreach (string line in pool)
                if (recent == null || !recent.Contains(line)) fresh.Add(line);

            string chosen;
            if (fresh.Count > 0) chosen = fresh[rng.Next(fresh.Count)];
            else
            {
                // recent runs oldest first, so the smallest index is the line used longest ago.
                // Pool {a,b} with recent [b,a] picks b.
                chosen = pool[0];
                int oldest = int.MaxValue;
                foreach (string line in pool)
                {
                    int i = recent.IndexOf(line);
                    if (i < oldest) { oldest = i; chosen = line; }
                }
            }
            if (recent != null)
            {
                // Moving the pick to the end keeps recent ordered oldest first, and trimming at
                // the front drops the oldest line.
                recent.Remove(chosen);
                recent.Add(chosen);
                while (recent.Count > RecentSize) recent.RemoveAt(0);
            }
            return chosen;
        }
    }
}
