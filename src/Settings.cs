/*
 * Holds the user's settings in public fields and turns them into a small text file and back. Load
 * starts from the field initializers' defaults and overwrites only the keys it recognises, so a
 * missing key keeps its default; it records the path in FilePath, which Save later writes every
 * key back to in a fixed order. Neither throws for I/O or access errors: Load falls back to
 * defaults and Save answers false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WindowFuneral
{
    /// <summary>
    /// The user's choices, one key=value line each, UTF-8 without a byte order mark. Unknown or
    /// unreadable lines are ignored, so an older or hand-edited file still loads.
    /// </summary>
    public sealed class Settings
    {
        public bool Welcomed;
        public bool Mute;
        public bool HideNames;
        public Corner Corner = Corner.BottomRight;
        /// <summary>-1: off. 18 is the hour the menu item names.</summary>
        public int SummaryHour = 18;
        /// <summary>The yyyy-MM-dd of the last summary shown, "" before the first.</summary>
        public string SummaryDay = "";
        public AutostartMark AutostartState;
        /// <summary>True when no settings file was read.</summary>
        public bool Fresh = true;
        public string FilePath;

        public static string DefaultPath()
        {
            // Beside the graves folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WindowFuneral", "settings.txt");
        }

        public static Settings Load(string path)
        {
            Settings s = new Settings();
            s.FilePath = path;
            string[] lines;
            try
            {
                // A missing file and a read error both return the defaults with Fresh still true,
                // so callers see them the same way.
                if (!File.Exists(path)) return s;
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (IOException) { return s; }
            catch (UnauthorizedAccessException) { return s; }
            // Fresh turns false once the file was read, even if no line in it is recognised.
            s.Fresh = false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines whose key would be empty; only the
                // first '=' splits, so a value may contain more of them.
                if (eq <= 0) continue;
                string value = line.Substring(eq + 1).Trim();
                int hour;
                Corner corner;
                // Keys match exactly after trimming, so case matters; a key repeated lower down
                // overwrites the earlier value.
                switch (line.Substring(0, eq).Trim())
                {
                    // Only the exact text "true" sets a flag; "True", "yes" or "1" read as false.
                    case "welcomed": s.Welcomed = value == "true"; break;
                    case "mute": s.Mute = value == "true"; break;
                    case "hide-names": s.HideNames = value == "true"; break;
                    case "corner":
                        // Enum.TryParse also accepts numbers, so IsDefined keeps a number that
                        // names no Corner member from being stored; such a value leaves
                        // BottomRight.
                        if (Enum.TryParse(value, out corner) && Enum.IsDefined(typeof(Corner), corner)) s.Corner = corner;
                        break;
                    case "summary-hour":
                        // The invariant culture with a leading sign lets "-1" read as off; text
                        // that is not a whole number keeps 18.
                        if (int.TryParse(value, NumberStyles.AllowLeadingSign, inv, out hour)) s.SummaryHour = hour;
                        break;
                    case "summary-day": s.SummaryDay = value; break;
                    case "autostart": s.AutostartState = AutostartMarks.Parse(value); break;
                }
            }
            return s;
        }

        /// <summary>False when the disk refused; the settings in memory stay as they are.</summary>
        public bool Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("welcomed=").Append(Welcomed ? "true" : "false").Append("\r\n");
            sb.Append("mute=").Append(Mute ? "true" : "false").Append("\r\n");
            sb.Append("hide-names=").Append(HideNames ? "true" : "false").Append("\r\n");
            sb.Append("corner=").Append(Corner.ToString()).Append("\r\n");
            sb.Append("summary-hour=").Append(SummaryHour.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("summary-day=").Append(SummaryDay).Append("\r\n");
            sb.Append("autostart=").Append(AutostartMarks.Key(AutostartState)).Append("\r\n");
            try
            {
                // GetFullPath first, so a bare file name still yields a directory to create.
                string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                Directory.CreateDirectory(dir);
                // Fresh is left as it was; only a later Load sees the file as read.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
