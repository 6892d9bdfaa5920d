/*
 * Supplies window snapshots and Korean message text for the rest of the program. FileSource turns
 * a text file of key=value lines into a Scan, flags it Unreadable when the file cannot be read,
 * and always attaches a work area and scale. WinEvents installs WinEvent hooks for all processes
 * except its own and forwards foreground, name-change and destroy/hide notifications to caller-set
 * delegates until disposed. Wording formats ages, counts and titles, picks Korean particles from
 * "(A/B)" pairs after placeholders are filled, and finds the end of the last bounded match of a
 * word.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;

namespace WindowFuneral
{
    public sealed class FileSource : IWindowSource
    {
        readonly string path;
        public FileSource(string path) { this.path = path; }

        /// <summary>
        /// Lines without '=' or starting with it are skipped, unknown keys are ignored, and a later
        /// front, quiet or exit line overrides an earlier one; null text yields an empty Scan whose
        /// TopLevel is zero.
        /// </summary>
        public static Scan Parse(string text)
        {
            var s = new Scan();
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "win":
                        var f = val.Split('|');
                        long hwnd;
                        // A win line needs at least hwnd|exe|title with a nonzero numeric handle;
                        // exe and description are trimmed but the title is not, so "42|app.exe|
                        // Doc" gives Hwnd 42, Exe "app.exe", Title " Doc", Description "".
                        if (f.Length < 3 || !long.TryParse(f[0], out hwnd) || hwnd == 0) break;
                        s.Eligible.Add(new WinInfo { Hwnd = hwnd, Exe = f[1].Trim(), Title = f[2],
                            Description = f.Length > 3 ? f[3].Trim() : "" });
                        break;
                    case "front": if (long.TryParse(val, out hwnd)) s.Foreground = hwnd; break;
                    case "linger": if (long.TryParse(val, out hwnd)) s.Lingering.Add(hwnd); break;
                    // Only the exact lowercase text true sets the flag; anything else, including
                    // True, clears it.
                    case "quiet": s.Quiet = val == "true"; break;
                    case "exit": s.Exit = val == "true"; break;
                }
            }
            s.TopLevel = s.Eligible.Count;
            return s;
        }

        public Scan Read(ICollection<long> tracked)
        {
            Scan s;
            // Read and permission failures become an empty Scan marked Unreadable instead of an
            // exception; other exception types still propagate.
            try { s = Parse(File.ReadAllText(path, Encoding.UTF8)); }
            catch (IOException) { s = null; }
            catch (UnauthorizedAccessException) { s = null; }
            if (s == null) { s = new Scan(); s.Unreadable = true; }
            Rectangle work, mon; float scale;
            // Geometry is asked for with a zero handle; when MonitorOf reports failure the primary
            // screen's working area is used, while scale keeps whatever value the call returned.
            if (!Native.MonitorOf(IntPtr.Zero, out mon, out work, out scale)) work = Screen.PrimaryScreen.WorkingArea;
            s.Work = work; s.Scale = scale;
            return s;
        }
    }

    sealed class WinEvents : IDisposable
    {
        /// <summary>
        /// The delegate is kept in a field so it stays alive as long as native hooks may call it;
        /// an unreferenced delegate could be collected.
        /// </summary>
        readonly Native.WinEventProc proc;
        readonly List<IntPtr> hooks = new List<IntPtr>();
        public Action<IntPtr> Fronted, Renamed, Gone;

        public WinEvents()
        {
            proc = OnEvent;
            // Out-of-context callbacks arrive through this thread's message loop, and events
            // raised by this process are not delivered.
            uint skip = Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS;
            Add(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, skip);
            // The inclusive range also covers the code between destroy and hide; OnEvent matches
            // it in neither branch, so it is dropped.
            Add(0x8001 /*DESTROY*/, 0x8003 /*HIDE*/, skip);
            Add(0x800C /*NAMECHANGE*/, 0x800C, skip);
        }

        void Add(uint min, uint max, uint flags)
        {
            IntPtr h = Native.SetWinEventHook(min, max, IntPtr.Zero, proc,
                0, 0, flags);
            // A failed hook is skipped without error; Count shows how many of the three were
            // installed.
            if (h != IntPtr.Zero) hooks.Add(h);
        }
        public int Count { get { return hooks.Count; } }

        void OnEvent(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild,
            uint thread, uint time)
        {
            if (hwnd == IntPtr.Zero) return;
            if (evt == Native.EVENT_SYSTEM_FOREGROUND) { if (Fronted != null) Fronted(hwnd); return; }
            // Foreground changes pass for any handle, but name and destroy/hide events count only
            // when they concern the window object itself rather than a child element.
            if (idObject != Native.OBJID_WINDOW || idChild != 0) return;
            if (evt == 0x800C) { if (Renamed != null) Renamed(hwnd); }
            else if (evt == 0x8001 || evt == 0x8003) { if (Gone != null) Gone(hwnd); }
        }

        public void Dispose()
        {
            foreach (var h in hooks) Native.UnhookWinEvent(h);
            // With the list emptied, a second Dispose unhooks nothing.
            hooks.Clear();
        }
    }

    public static class Wording
    {
        public static string Age(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
            // NaN, infinite or negative input counts as zero, then is raised to one second; the
            // epsilon lets 59.9999999999 floor to 60. Examples: 3725 gives "1시간 2분", 7200 gives
            // "2시간", 90000 gives "1일 1시간".
            long s = (long)Math.Floor(seconds + 1e-9);
            if (s < 1) s = 1;
            if (s < 60) return s + "초";
            long min = s / 60;
            if (min < 60) return min + "분";
            long h = min / 60, m = min % 60;
            if (h < 24) return m == 0 ? (h + "시간") : (h + "시간 " + m + "분");
            long d = h / 24, hr = h % 24;
            return hr == 0 ? (d + "일") : (d + "일 " + hr + "시간");
        }

        /// <summary>
        /// Uses invariant grouping, so 1234567 becomes "1,234,567" under any current culture.
        /// </summary>
        public static string Count(long n) { return n.ToString("#,0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Drops zero-width and direction marks and collapses each run of blanks or control
        /// characters into one space; leading and trailing runs vanish, so "  a\t\n b " becomes "a
        /// b".
        /// </summary>
        public static string Clean(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            var sb = new StringBuilder(title.Length);
            bool pending = false;
            foreach (char ch in title)
            {
                if (ch == '\u200B' || ch == '\u200C' || ch == '\u200D' || ch == '\u200E'
                    || ch == '\u200F' || ch == '\uFEFF' || ch == '\u2060') continue;
                bool blankish = (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '\u00A0' || char.IsControl(ch));
                if (blankish) { if (sb.Length > 0) pending = true; continue; }
                if (pending) { sb.Append(' '); pending = false; }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        public static bool HasFinal(char c)
        {
            // A syllable's final consonant index is (code - 0xAC00) mod 28, zero meaning none; 과
            // gives 252 mod 28 = 0. Outside Hangul only the listed digits and l, m, n count as
            // consonant-final.
            if (c >= 0xAC00 && c <= 0xD7A3) return (c - 0xAC00) % 28 != 0;
            if (c >= '0' && c <= '9') return "013678".IndexOf(c) >= 0;
            return "lmnLMN".IndexOf(c) >= 0;
        }

        public static bool FinalIsRieul(char c)
        {
            // Final index 8 is ㄹ in the Unicode syllable layout.
            if (c >= 0xAC00 && c <= 0xD7A3) return (c - 0xAC00) % 28 == 8;
            if (c >= '0' && c <= '9') return "178".IndexOf(c) >= 0;
            return c == 'l' || c == 'L';
        }

        static bool StartsLikeFinalForm(string s)
        {
            return s.Length > 0 && "이은을과으아".IndexOf(s[0]) >= 0;
        }

        static bool IsParticle(string s)
        {
            // Limiting particles to one to five Hangul syllables leaves ordinary parentheses such
            // as (a/b) or (1/2) untouched.
            if (s.Length == 0 || s.Length > 5) return false;
            foreach (char ch in s) if (ch < 0xAC00 || ch > 0xD7A3) return false;
            return true;
        }

        /// <summary>
        /// Each "(A/B)" pair is resolved against the last letter already written, e.g. "사과(이/가)"
        /// becomes "사과가" and "책(을/를)" becomes "책을"; pairs with no preceding letter stay literal.
        /// </summary>
        public static string ApplyJosa(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('(') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int close = c == '(' ? text.IndexOf(')', i + 1) : -1;
                if (close > i)
                {
                    string body = text.Substring(i + 1, close - i - 1);
                    int slash = body.IndexOf('/');
                    if (slash > 0 && slash == body.LastIndexOf('/'))
                    {
                        string bare = body.Substring(0, slash), fin = body.Substring(slash + 1);
                        char last = LastLetter(sb);
                        if (last != 0 && IsParticle(bare) && IsParticle(fin))
                        {
                            // Swapping makes bare the form used after a final consonant, whichever
                            // order the pair was written in.
                            if (StartsLikeFinalForm(fin) && !StartsLikeFinalForm(bare))
                            {
                                string t = bare; bare = fin; fin = t;
                            }
                            bool withFinal = HasFinal(last);
                            // Before ㄹ a 으-form is replaced by the short form: "서울(으로/로)" ends in
                            // final index 8, giving "서울로".
                            if (withFinal && bare[0] == '\uC73C' && FinalIsRieul(last)) withFinal = false;
                            sb.Append(withFinal ? bare : fin);
                            i = close + 1;
                            continue;
                        }
                    }
                }
                // A '(' that does not start a valid pair is copied and scanning resumes right
                // after it, so its contents are still processed.
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Closing quotes and brackets are looked past; any other non-alphanumeric character ends
        /// the search with '\0'.
        /// </summary>
        static char LastLetter(StringBuilder sb)
        {
            for (int j = sb.Length - 1; j >= 0; j--)
            {
                char ch = sb[j];
                if ("'\"’”」』)]".IndexOf(ch) >= 0) continue;
                return char.IsLetterOrDigit(ch) ? ch : '\0';
            }
            return '\0';
        }

        /// <summary>
        /// Placeholders are substituted before particles are chosen so each particle sees the
        /// inserted word; a trailing key without a value is ignored and a null value becomes empty.
        /// </summary>
        public static string Fill(string template, params string[] pairs)
        {
            if (template == null) return "";
            string s = template;
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                s = s.Replace("{" + pairs[i] + "}", pairs[i + 1] ?? "");
            return ApplyJosa(s).Trim();
        }

        /// <summary>
        /// Returns the end index of the last case-insensitive match, or -1; a boundary is required
        /// only on sides where the word's edge is ASCII alphanumeric, so "cat" in "a cat" gives 5
        /// but in "concat" gives -1.
        /// </summary>
        public static int FindWord(string text, string word)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word)) return -1;
            int last = -1, from = 0;
            while (from <= text.Length - word.Length)
            {
                int at = text.IndexOf(word, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0) break;
                int end = at + word.Length;
                bool left = !IsAsciiWord(word[0]) || at == 0 || !IsAsciiWord(text[at - 1]);
                bool right = !IsAsciiWord(word[word.Length - 1]) || end == text.Length || !IsAsciiWord(text[end]);
                if (left && right) last = end;
                from = at + 1;
            }
            return last;
        }

        /// <summary>
        /// Same search, but before and after each demand that the neighbouring character on that
        /// side is not a Hangul syllable.
        /// </summary>
        public static int FindApart(string text, string word, bool before, bool after)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word)) return -1;
            int last = -1, from = 0;
            while (from <= text.Length - word.Length)
            {
                int at = text.IndexOf(word, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0) break;
                int end = at + word.Length;
                bool left = !before || at == 0 || !IsHangul(text[at - 1]);
                bool right = !after || end == text.Length || !IsHangul(text[end]);
                if (left && right) last = end;
                from = at + 1;
            }
            return last;
        }

        static bool IsHangul(char c) { return c >= '\uAC00' && c <= '\uD7A3'; }

        /// <summary>
        /// Judges the last letter or digit, skipping trailing punctuation; empty or null text gives
        /// false.
        /// </summary>
        public static bool EndsWithFinal(string text)
        {
            for (int i = (text ?? "").Length - 1; i >= 0; i--)
                if (char.IsLetterOrDigit(text[i])) return HasFinal(text[i]);
            return false;
        }

        static bool IsAsciiWord(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }

    public enum Corner { BottomRight, BottomLeft, TopRight, TopLeft }
    public enum Tier { Infant, Normal, Grand, State }
    public enum CardKind { Single, Joint, Summary, Notice }
    public enum AutostartMark { None, Pending, Done }

    /// <summary>
    /// Read returns a fresh snapshot each time it is called.
    /// </summary>
    public interface IWindowSource { Scan Read(ICollection<long> tracked); }
}
