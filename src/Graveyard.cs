using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
namespace WindowFuneral
{
	/// <summary>
	/// Reads and writes the day files. Every method that touches the disk catches IOException and
	/// UnauthorizedAccessException itself, so callers get false, an empty list or a count instead
	/// of an exception.
	/// </summary>
	public sealed class Graveyard
	{
		// One file per day. One record per line. TAB never occurs inside a record: Safe() removes it.
		// Lines with odd field counts, odd dates, or another version are ignored on read.
		private readonly string folder;

		private const string Stamp = "yyyy-MM-dd HH:mm:ss";
		private const string DayName = "yyyy-MM-dd";
		/// <summary>
		/// The version "1" plus seventeen values. Parse accepts longer lines and reads only the
		/// first 18 fields.
		/// </summary>
		private const int Fields = 18;

		public Graveyard(string folder) { this.folder = folder; }

		public string Folder { get { return folder; } }

		public static string DefaultFolder()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"WindowFuneral", "graves");
		}

		private string FileOf(DateTime day) { return Path.Combine(folder, day.ToString(DayName, CultureInfo.InvariantCulture) + ".tsv"); }

		private static string Safe(string s)
		{
			// '\t' is the separator. If we keep it, a single record becomes two and every field after it loses its place.
			if (string.IsNullOrEmpty(s)) return "";
			// ReadAllLines also splits on a lone '\r' or '\n', so those are replaced as well as
			// the tab.
			return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
		}

		public static string Format(Grave g)
		{
			Death d = g.Life;
			CultureInfo inv = CultureInfo.InvariantCulture;
			// Age and Focus are floored to whole seconds. The tier bounds are whole numbers, so
			// flooring never moves a grave to another tier: 3600.7 s is stored as 3600 and is
			// still Grand. An anonymous window gets the fixed name and a blank former name, so its
			// titles are never written.
			return string.Join("\t", new string[] {
				"1",
				d.Died.ToString(Stamp, inv),  d.Born.ToString(Stamp, inv),
				((long)Math.Floor(d.Age)).ToString(inv),  d.Old ? "1" : "0",
				d.Renames.ToString(inv),  d.Calls.ToString(inv),  ((long)Math.Floor(d.Focus)).ToString(inv), d.Survivors.ToString(inv),
				d.Anonymous ? "1" : "0",  d.Shutdown ? "1" : "0",
				g.Group.ToString(inv),
				Safe(d.Exe),  Safe(d.App),  Safe(d.Kind),
				Safe(d.Anonymous ? "이름을 밝히지 않은 창" : d.Name),
				Safe(d.Anonymous ? "" : d.Former),
				Safe(g.Flavor) });
		}

		public static Grave Parse(string line)
		{
			if (string.IsNullOrEmpty(line)) return null;
			string[] f = line.Split('\t');
			// Field 0 is the record version. A line without "1" there, or with fewer than 18
			// fields, is skipped.
			if (f.Length < Fields || f[0] != "1") return null;
			CultureInfo inv = CultureInfo.InvariantCulture;
			Grave g = new Grave();
			Death d = g.Life;
			if (!DateTime.TryParseExact(f[1], Stamp, inv, DateTimeStyles.None, out d.Died)) return null;
			// A bad birth stamp falls back to the death time. A bad death stamp drops the line,
			// because Died decides which day file the grave belongs to.
			if (!DateTime.TryParseExact(f[2], Stamp, inv, DateTimeStyles.None, out d.Born)) d.Born = d.Died;
			long age;
			// Age is the one number that is checked: a negative or unreadable age drops the line.
			if (!long.TryParse(f[3], NumberStyles.Integer, inv, out age) || age < 0) return null;
			int renames, calls;
			long focus;
			int survivors;
			// A failed TryParse leaves 0, so a damaged count reads as zero. A damaged group reads
			// as 0, which Unbury refuses.
			int.TryParse(f[5], NumberStyles.Integer, inv, out renames);
			int.TryParse(f[6], NumberStyles.Integer, inv, out calls);
			long.TryParse(f[7], NumberStyles.Integer, inv, out focus);
			int.TryParse(f[8], NumberStyles.Integer, inv, out survivors);
			long.TryParse(f[11], NumberStyles.Integer, inv, out g.Group);
			d.Age = age;  d.Old = f[4] == "1";
			// Focus is clamped to 0..Age, so a hand-edited line still keeps Focus ≤ Age.
			d.Renames = Math.Max(0, renames);  d.Calls = Math.Max(0, calls);  d.Focus = Math.Max(0, Math.Min(age, focus));
			d.Survivors = Math.Max(0, survivors);
			d.Anonymous = f[9] == "1";  d.Shutdown = f[10] == "1";
			d.Exe = f[12];  d.App = f[13];  d.Kind = f[14];
			// An empty stored name reads as the fixed anonymous name. An empty former name reads
			// as null.
			d.Name = d.Anonymous || f[15].Length == 0 ? "이름을 밝히지 않은 창" : f[15];
			d.Former = d.Anonymous || f[16].Length == 0 ? null : f[16];
			g.Flavor = f[17];
			return g;
		}

		/// <summary>Adds graves to the day's file. True: all written. False: the graves not written stay in the list; the app retries at the next save.</summary>
		public bool Bury(IList<Grave> graves)
		{
			// Nothing to write counts as success.
			if (graves == null || graves.Count == 0) return true;
			List<string> written = new List<string>();
			try
			{
				Directory.CreateDirectory(folder);
				// Group by file. Shutdown can carry a whole day of graves at once.
				Dictionary<string, StringBuilder> files = new Dictionary<string, StringBuilder>();
				foreach (Grave g in graves)
				{
					// Graves are filed by their own Died date, so a batch that spans midnight
					// writes to two files.
					string path = FileOf(g.Life.Died);
					StringBuilder sb;
					if (!files.TryGetValue(path, out sb))
					{
						sb = new StringBuilder();
						files.Add(path, sb);
					}
					sb.Append(Format(g)).Append("\r\n");
				}
				foreach (KeyValuePair<string, StringBuilder> e in files)
				{
					File.AppendAllText(e.Key, e.Value.ToString(), new UTF8Encoding(false));
					written.Add(e.Key);
				}
				return true;
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			// A day already written leaves the list, so the retry doesn't bury its graves twice.
			for (int i = graves.Count - 1; i >= 0; i--)
				if (written.Contains(FileOf(graves[i].Life.Died))) graves.RemoveAt(i);
			return false;
		}

		/// <summary>All graves of one day, in the order of the file. Empty: no file or no good records.</summary>
		public List<Grave> Day(DateTime day)
		{
			List<Grave> list = new List<Grave>();
			try
			{
				string path = FileOf(day);
				if (!File.Exists(path)) return list;
				// A read failure returns an empty list, the same as a missing file.
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					Grave g = Parse(line);
					if (g != null) list.Add(g);
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			return list;
		}

		/// <summary>Remove every grave of that group from that day's file.</summary>
		public bool Unbury(DateTime day, long group)
		{
			if (group == 0) return false;                 // a grave without a group is not linked
			try
			{
				string path = FileOf(day);
				if (!File.Exists(path)) return false;
				List<string> kept = new List<string>();
				bool found = false;
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					Grave g = Parse(line);
					if (g != null && g.Group == group) found = true;   // remove
					else kept.Add(line);                               // keep other records and unreadable lines
				}
				if (!found) return false;
				// An emptied file is deleted rather than left at zero bytes.
				if (kept.Count == 0) File.Delete(path);
				else File.WriteAllLines(path, kept.ToArray(), new UTF8Encoding(false));
				return true;
			}
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		/// <summary>Is a grave with this group still in that day's file?</summary>
		/// <remarks>Unreadable counts as there.</remarks>
		public bool Has(DateTime day, long group)
		{
			try
			{
				string path = FileOf(day);
				if (!File.Exists(path)) return false;
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					Grave g = Parse(line);
					if (g != null && g.Group == group) return true;
				}
				return false;
			}
			catch (IOException) { return true; }
			catch (UnauthorizedAccessException) { return true; }
		}

		/// <summary>Every day with at least one grave. Newest day first. No graves: empty list.</summary>
		public List<DayInfo> Days()
		{
			List<DayInfo> list = new List<DayInfo>();
			try
			{
				if (!Directory.Exists(folder)) return list;
				foreach (string path in Directory.GetFiles(folder, "*.tsv"))
				{
					DateTime d;
					if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), DayName,
						CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;   // only files we wrote ourselves
					// Counting parses the whole file, so listing the days reads every record.
					int n = Day(d).Count;
					if (n == 0) continue;                                        // unreadable or empty
					DayInfo di = new DayInfo();
					di.Day = d;  di.Count = n;
					list.Add(di);
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			// Newest day first. The tie rule in Add relies on this order through Sum.
			list.Sort(delegate (DayInfo a, DayInfo b) { return b.Day.CompareTo(a.Day); });
			return list;
		}

		/// <summary>The totals of every readable record, however old.</summary>
		public Totals Sum()
		{
			Totals t = new Totals();
			foreach (DayInfo di in Days())
			{
				// Only days with at least one readable record are counted. Each file is read
				// twice: once by Days and once here.
				t.Days++;
				foreach (Grave g in Day(di.Day))
					Add(t, g);
			}
			return t;
		}

		public static void Add(Totals t, Grave g)
		{
			Death d = g.Life;
			t.Count++;
			t.Renames += d.Renames;  t.Calls += d.Calls;
			switch (d.Tier)
			{
				case Tier.Infant:  t.Infant++;  break;
				case Tier.Normal:  t.Normal++;  break;
				case Tier.Grand:   t.Grand++;   break;
				// Tier.State and any other value land here.
				default:           t.State++;   break;
			}
			// The comparison is strict, so on a tie the grave seen first stays. Through Sum, that
			// is the one from the newest day.
			if (t.Oldest == null || d.Age > t.Oldest.Life.Age) t.Oldest = g;
			// The window that changed its name most is only notable if it changed it at all.
			if (d.Renames > 0 && (t.MostRenamed == null || d.Renames > t.MostRenamed.Life.Renames)) t.MostRenamed = g;
			if (d.Calls   > 0 && (t.MostCalled  == null || d.Calls   > t.MostCalled.Life.Calls))    t.MostCalled  = g;
		}

		/// <summary>Deletes every day's file.</summary>
		/// <returns>Days removed. A day whose file is locked right now keeps its file.</returns>
		public int Clear()
		{
			int removed = 0;
			try
			{
				if (!Directory.Exists(folder)) return 0;
				foreach (string path in Directory.GetFiles(folder, "*.tsv"))
				{
					DateTime d;
					// A file that is not ours stays where we found it.
					if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), DayName,
						CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
					try { File.Delete(path);  removed++; }
					catch (IOException) { }                // in use right now: report what we removed
					catch (UnauthorizedAccessException) { }
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			return removed;
		}
	}
}
