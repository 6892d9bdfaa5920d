using System;
using System.Collections.Generic;

namespace WindowFuneral
{
    /// <summary>What a window is called, which app it is, what kind it is, and whether it keeps its name to itself.</summary>
    public static class Naming
    {
        /// <summary>One known executable: its label, its kind, and the names it signs its titles with.</summary>
        private sealed class App
        {
            public string Label, Kind;
            public string[] Suffixes;
            public App(string label, string kind, params string[] suffixes) { Label = label; Kind = kind; Suffixes = suffixes; }
        }

        /// <summary>The kind of a window no table knows.</summary>
        public const string Generic = "window";

        /// <summary>The Store frame's process: one executable for many apps, told apart by the title.</summary>
        private const string StoreHost = "applicationframehost";

        private static readonly Dictionary<string, App> Apps = new Dictionary<string, App>(StringComparer.Ordinal)
        {
            { "excel", new App("Excel", "sheet", "Excel", "Microsoft Excel") },
            { "winword", new App("Word", "doc", "Word", "Microsoft Word") },
            { "powerpnt", new App("PowerPoint", "slides", "PowerPoint", "Microsoft PowerPoint") },
            { "outlook", new App("Outlook", "mail", "Outlook", "Microsoft Outlook") },
            { "hwp", new App("한글", "doc", "한글", "Hwp") },
            { "notepad", new App("메모장", "doc", "Windows 메모장", "메모장", "Notepad") },
            { "wordpad", new App("워드패드", "doc", "워드패드", "WordPad") },
            { "code", new App("VS Code", "code", "Visual Studio Code") },
            { "devenv", new App("Visual Studio", "code", "Microsoft Visual Studio", "Visual Studio") },
            { "notepad++", new App("Notepad++", "code", "Notepad++") },
            { "explorer", new App("파일 탐색기", "explorer", "파일 탐색기", "File Explorer") },
            { "chrome", new App("Chrome", "browser", "Chrome", "Google Chrome") },
            { "msedge", new App("Edge", "browser", "Microsoft Edge", "Edge") },
            { "firefox", new App("Firefox", "browser", "Mozilla Firefox", "Firefox") },
            { "whale", new App("Whale", "browser", "Whale", "Naver Whale") },
            { "calc", new App("계산기", "calc", "계산기", "Calculator") },
            { "calculatorapp", new App("계산기", "calc", "계산기", "Calculator") },
            { "slack", new App("Slack", "chat", "Slack") },
            { "kakaotalk", new App("카카오톡", "chat", "카카오톡", "KakaoTalk") },
            { "discord", new App("Discord", "chat", "Discord") },
            { "ms-teams", new App("Teams", "chat", "Microsoft Teams", "Teams") },
            { "teams", new App("Teams", "chat", "Microsoft Teams", "Teams") },
            { "taskmgr", new App("작업 관리자", "task", "작업 관리자", "Task Manager") },
        };

        private static readonly string[] Browsers = { "chrome", "msedge", "firefox", "whale", "brave", "opera", "vivaldi", "iexplore" };

        /// <summary>Store apps by the titles the frame shows for them, each with its label and kind.</summary>
        private static readonly string[][] StoreApps =
        {
            new string[] { "계산기", "계산기", "calc" }, new string[] { "Calculator", "계산기", "calc" },
            new string[] { "메일", "메일", "mail" }, new string[] { "Mail", "메일", "mail" },
            new string[] { "설정", "설정", Generic }, new string[] { "Settings", "설정", Generic },
            new string[] { "사진", "사진", Generic }, new string[] { "Photos", "사진", Generic },
            new string[] { "Microsoft Store", "Microsoft Store", Generic },
        };

        /// <summary>A browser window showing a mailbox is a mail window.</summary>
        private static readonly string[] MailTitles = { "Gmail", "Outlook", "네이버 메일", "Daum 메일", "받은편지함", "Inbox" };

        public static string CleanExe(string exe)
        {
            if (exe == null) return "";
            string s = exe.Trim();
            // Both separators, since a Windows path must key the same wherever it is read.
            int slash = s.LastIndexOfAny(new char[] { '\\', '/' });
            if (slash >= 0) s = s.Substring(slash + 1);
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
            return s.Trim().ToLowerInvariant();
        }

        private static bool IsBrowser(string exe) { return Array.IndexOf(Browsers, CleanExe(exe)) >= 0; }

        public static bool IsPrivate(string exe, string title)
        {
            if (!IsBrowser(exe) || string.IsNullOrEmpty(title)) return false;
            if (Wording.FindWord(title, "InPrivate") >= 0 || Wording.FindWord(title, "Incognito") >= 0
                || Wording.FindWord(title, "Private Browsing") >= 0) return true;
            // The Hangul markers may run into a following word (시크릿모드) but not grow out of a
            // longer one before them.
            return Wording.FindApart(title, "시크릿", true, false) >= 0
                || Wording.FindApart(title, "사생활 보호", true, false) >= 0;
        }

        /// <summary>The row of a Store app the frame's title names, or null.</summary>
        private static string[] StoreApp(string title)
        {
            string t = Wording.Clean(title);
            foreach (string[] row in StoreApps)
            {
                // Photos and the like put the app's name last: "IMG_0012.jpg - 사진".
                if (string.Equals(t, row[0], StringComparison.OrdinalIgnoreCase)
                    || t.EndsWith(" - " + row[0], StringComparison.OrdinalIgnoreCase)) return row;
            }
            return null;
        }

        public static string AppLabel(string exe, string description, string title)
        {
            string key = CleanExe(exe);
            if (key == StoreHost)
            {
                string[] row = StoreApp(title);
                if (row != null) return row[1];
                // An unknown Store app is named by the part of its title that names the app.
                string t = Wording.Clean(title);
                int dash = t.LastIndexOf(" - ", StringComparison.Ordinal);
                if (dash >= 0) t = t.Substring(dash + 3);
                if (t.Length > 0) return t;
            }
            App app;
            if (Apps.TryGetValue(key, out app)) return app.Label;
            string d = Wording.Clean(description);
            return d.Length > 0 ? d : key;
        }

        public static bool StoreLabelKnown(string exe, string app)
        {
            if (string.IsNullOrEmpty(app)) return false;
            string key = CleanExe(exe);
            if (key == StoreHost)
            {
                foreach (string[] row in StoreApps)
                    if (row[1] == app) return true;
                return false;
            }
            // Any other label came from the table, the file's description or the file's name,
            // never from a title; a table executable must carry the table's own label.
            App known;
            return !Apps.TryGetValue(key, out known) || known.Label == app;
        }

        public static string Kind(string exe, string title)
        {
            string key = CleanExe(exe);
            if (key == StoreHost)
            {
                string[] row = StoreApp(title);
                return row != null ? row[2] : Generic;
            }
            if (IsBrowser(key))
            {
                foreach (string mail in MailTitles)
                    if (Wording.FindWord(title, mail) >= 0) return "mail";
                return "browser";
            }
            App app;
            return Apps.TryGetValue(key, out app) ? app.Kind : Generic;
        }

        public static string DisplayName(string title, string exe, string description)
        {
            string t = Wording.Clean(title);
            // A leading '*' marks unsaved changes, not a different window.
            if (t.Length > 1 && t[0] == '*') t = t.Substring(1).TrimStart();
            List<string> own = new List<string>();
            App app;
            if (Apps.TryGetValue(CleanExe(exe), out app)) own.AddRange(app.Suffixes);
            string d = Wording.Clean(description);
            if (d.Length > 0) own.Add(d);
            foreach (string dash in new string[] { " - ", " — ", " – " })
            {
                int at = t.LastIndexOf(dash, StringComparison.Ordinal);
                if (at <= 0) continue;
                string tail = t.Substring(at + dash.Length).Trim();
                foreach (string name in own)
                    if (string.Equals(tail, name, StringComparison.OrdinalIgnoreCase)) return t.Substring(0, at).Trim();
            }
            return t;
        }

        public static string Shorten(string text, int max)
        {
            if (text == null || max < 1) return "";
            if (text.Length <= max) return text;
            int cut = max - 1;
            // Never between the two halves of one character.
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            return text.Substring(0, cut).TrimEnd() + "…";
        }
    }
}
