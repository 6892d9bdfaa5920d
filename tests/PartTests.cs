/*
 * Tests for the funeral pipeline from window tracking to finished cards. Director holds reported
 * deaths, groups those that arrive close together and releases each group once its gathering
 * window has passed. Ledger watches successive window lists and turns each vanished window into a
 * Death, with Naming supplying its name, app and kind. Eulogy then writes the cards from a
 * LineBook. Settings and Options cover the saved file and the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WindowFuneral.Tests
{
    public class DirectorTests
    {
        /// <summary>
        /// Builds a Death carrying only a name, which is all these tests need to follow batches.
        /// </summary>
        private static Death D(string name) { return new Death { Name = name }; }

        [Fact]
        public void BatchesGatherTogetherAndGoApartInOrder()
        {
            Director director = new Director();
            bool silent;
            director.Add(D("a"), 10);
            // Half a gathering window after "a", so "b" joins the same batch, and that batch's
            // wait restarts from this later time.
            director.Add(D("b"), 10 + Director.Gather / 2);
            // Still gathering: not due until the window has passed after the last death.
            Assert.Null(director.Take(10 + Director.Gather * 0.9, true, false, out silent));
            director.Add(D("c"), 20);
            // By the rule in the comment above, this needs 10 + 1.5 × Gather to be no later than
            // 20. "c" arrives at that same moment, yet the returned batch holds only "a" and "b".
            List<Death> first = director.Take(20, true, false, out silent);
            Assert.Equal(2, first.Count);
            Assert.False(silent);
            Assert.Equal(1, director.Pending);
            // The leftover death comes out alone on the next call one second later, and that
            // empties the queue.
            Assert.Equal("c", director.Take(21, true, false, out silent)[0].Name);
            Assert.Equal(0, director.Pending);
            // With nothing pending, Take returns null rather than an empty list.
            Assert.Null(director.Take(30, true, false, out silent));
        }

        [Fact]
        public void BusyCardWaitsUnlessQuietAndFlushTakesAll()
        {
            Director director = new Director();
            bool silent;
            director.Add(D("a"), 0);
            director.Add(D("b"), 5);
            // The second argument is false here, and even though the batch is due nothing is
            // released and both deaths stay queued.
            Assert.Null(director.Take(9, false, false, out silent));
            Assert.Equal(2, director.Pending);
            // Quiet goes at once, card or no card, without showing.
            List<Death> quiet = director.Take(9, false, true, out silent);
            Assert.True(silent);
            Assert.Equal("a", quiet[0].Name);
            // A quiet call reports silent again, even when the second argument is true.
            director.Take(9, true, true, out silent);
            Assert.True(silent);

            director.Add(D("c"), 10);
            director.Add(D("d"), 20);
            // Flush ignores every window and the card state. It returns all pending deaths in
            // arrival order and leaves the queue empty.
            List<Death> all = director.Flush();
            Assert.Equal(2, all.Count);
            Assert.Equal("c", all[0].Name);
            Assert.Equal(0, director.Pending);
            // A second Flush returns an empty list, not null.
            Assert.Empty(director.Flush());
        }
    }

    public class NamingTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 12, 15, 9, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Wraps one window into the list shape that Ledger.Sync takes.
        /// </summary>
        private static List<WinInfo> W(long hwnd, string exe, string title)
        {
            return new List<WinInfo> { new WinInfo { Hwnd = hwnd, Exe = exe, Title = title } };
        }

        [Fact]
        public void LedgerKeysExeAndTurnsPrivateForGood()
        {
            Ledger ledger = new Ledger();
            // The first sync with no windows sets a baseline, so windows seen later count as
            // births.
            ledger.Sync(T0, null, null, 0);
            // The desktop gives "Notepad", the fake file "notepad.exe": one window, no death.
            ledger.Sync(T0.AddSeconds(1), W(5, "Notepad", "*제목 없음 - Windows 메모장"), null, 0);
            // The executable name is matched without case, folder or ".exe", so both reports key
            // to the same window and no death comes out.
            Assert.Empty(ledger.Sync(T0.AddSeconds(2), W(5, @"C:\Windows\notepad.exe", "*제목 없음 - Windows 메모장"), null, 0));
            // The window list empties, so window 5 dies. Its name drops the leading "*" and the
            // trailing app part of the title.
            Death note = ledger.Sync(T0.AddSeconds(5), null, null, 0)[0];
            Assert.Equal("제목 없음", note.Name);
            Assert.Equal("메모장", note.App);
            Assert.Equal("doc", note.Kind);

            ledger.Sync(T0.AddSeconds(6), W(6, "msedge.exe", "뉴스 - Microsoft Edge"), null, 0);
            // One private title is enough: the window stays private even after its title turns
            // ordinary again.
            ledger.Sync(T0.AddSeconds(7), W(6, "msedge.exe", "은행 - [InPrivate] - Microsoft Edge"), null, 0);
            ledger.Sync(T0.AddSeconds(8), W(6, "msedge.exe", "뉴스 - Microsoft Edge"), null, 0);
            // The death of a window that was ever private carries a neutral name and no former
            // name. Only the app label survives.
            Death edge = ledger.Sync(T0.AddSeconds(60), null, null, 0)[0];
            Assert.True(edge.Anonymous);
            Assert.Equal("이름을 밝히지 않은 창", edge.Name);
            Assert.Null(edge.Former);
            Assert.Equal("Edge", edge.App);
        }

        [Fact]
        public void NamesAppsAndKinds()
        {
            // Only the last " - " segment is taken as the app suffix, so the project part stays in
            // the name.
            Assert.Equal("main.py - my-project", Naming.DisplayName("main.py - my-project - Visual Studio Code", "code", ""));
            Assert.Equal("계산기", Naming.DisplayName("계산기", "calc", ""));
            // A suffix equal to the description passed as the third argument is also cut.
            Assert.Equal("보고서", Naming.DisplayName("보고서 - Acme Writer", "acme", "Acme Writer"));

            // The description wins. Without one the label is the executable name minus ".exe", and
            // for the store frame host it comes from the title, taking its last " - " segment.
            Assert.Equal("Acme Writer", Naming.AppLabel("acme.exe", "Acme Writer", "x"));
            Assert.Equal("acme", Naming.AppLabel("acme.exe", "", "x"));
            Assert.Equal("계산기", Naming.AppLabel("ApplicationFrameHost.exe", "", "계산기"));
            Assert.Equal("지도", Naming.AppLabel("applicationframehost", "", "서울 - 지도"));

            // A marker in the title beats the browser default, and the store frame host is sorted
            // by its title.
            Assert.Equal("mail", Naming.Kind("chrome.exe", "받은편지함 - Gmail - Chrome"));
            Assert.Equal("browser", Naming.Kind("chrome.exe", "뉴스 - Chrome"));
            Assert.Equal("calc", Naming.Kind("applicationframehost", "계산기"));
            Assert.Equal(Naming.Generic, Naming.Kind("acme", "x"));

            Assert.True(Naming.IsPrivate("firefox.exe", "Mozilla Firefox 사생활 보호 모드"));
            Assert.True(Naming.IsPrivate("chrome", "새 탭 - Chrome (시크릿모드)"));
            // Private markers count only for browser executables. A private-sounding word inside a
            // file name or a longer word does not count.
            Assert.False(Naming.IsPrivate("notepad.exe", "InPrivate.txt - Windows 메모장"));
            Assert.False(Naming.IsPrivate("chrome", "PrivateBrowsingTips - Chrome"));

            // A title-made Store label could carry a name; table and description labels can't.
            Assert.True(Naming.StoreLabelKnown("applicationframehost", "계산기"));
            Assert.False(Naming.StoreLabelKnown("applicationframehost", "서울"));
            Assert.True(Naming.StoreLabelKnown("excel", "Excel"));
            Assert.True(Naming.StoreLabelKnown("acme", "Acme Writer"));

            // The limit counts the ellipsis, so 5 keeps four characters plus "…".
            Assert.Equal("가나다라…", Naming.Shorten("가나다라마바", 5));
            Assert.Equal("", Naming.Shorten(null, 5));
        }
    }

    public class EulogyTests
    {
        [Fact]
        public void EveryCardKindIsWritten()
        {
            // A fixed seed makes the line picks repeatable.
            Eulogy eulogy = new Eulogy(LineBook.Builtin(), new Random(1));
            List<Obituary> cards = Samples.Cards(eulogy);
            // The order of the sample cards: six singles with one joint card among them, then a
            // summary and a notice.
            CardKind[] kinds = { CardKind.Single, CardKind.Single, CardKind.Single, CardKind.Joint, CardKind.Single, CardKind.Single, CardKind.Summary, CardKind.Notice };
            for (int i = 0; i < kinds.Length; i++)
            {
                Assert.Equal(kinds[i], cards[i].Kind);
                Assert.NotEqual("", cards[i].Header);
                Assert.NotEqual("", cards[i].Name);
                Assert.NotEqual("", cards[i].Flavor);
            }
            Assert.Equal("성대한 장례", cards[0].Header);
            Assert.Equal("요절", cards[1].Header);
            Assert.Contains("통합 문서1", cards[0].Bio);
            // A grander funeral stays on screen longer than an infant's.
            Assert.True(cards[0].Hold > cards[1].Hold);
            // Five tabs all fit by name; seven show four, the rest as one dim overflow line.
            Assert.Equal(5, cards[3].Count);
            Assert.Equal(5, cards[3].Items.Count);
            List<Death> seven = Samples.Tabs();
            seven.AddRange(Samples.Lives().GetRange(0, 2));
            // Seven deaths overflow the five slots, so four names are listed and the fifth line
            // counts the other three.
            Obituary big = eulogy.Joint(seven);
            Assert.Equal(5, big.Items.Count);
            Assert.Equal("외 3위", big.Items[4]);
            Assert.Equal("창", big.Name.Substring(0, 1));
            // The summary leads with the longest-lived window and counts all seventeen sample
            // deaths.
            Assert.StartsWith("최장수  main.py", cards[6].Items[0]);
            Assert.Equal(17, cards[6].Count);
        }

        [Fact]
        public void PlaceholdersAndParticlesFitTheDead()
        {
            LineBook book = new LineBook();
            // Each particle pair is settled after the placeholders are filled, so it matches the
            // word that was actually inserted.
            book.Add("life.former", "「{former}」(으로/로) 태어나 「{name}」(으로/로) 떠났다.");
            Death d = Samples.Excel();
            d.Former = "계획";
            Assert.Equal("「계획」으로 태어나 「정산_최종_진짜최종.xlsx」로 떠났다.", new Eulogy(book, new Random(1)).Flavor(d));

            Death baby = Samples.Make("x", "메모장", "notepad", "doc", 12, 0, 0, 0);
            Assert.Equal("12초를 살다 갔다.", Eulogy.Single(baby, "").Bio);
            // The age grows to three minutes and the window is marked as open since before
            // start-up. The bio then reads as a lower bound, and the notes add that the birth time
            // is unknown.
            baby.Age = 180; baby.Old = true;
            Assert.Equal("3분 이상을 살다 갔다.", Eulogy.Single(baby, "").Bio);
            Assert.Contains("켜기 전부터 열려 있어 태어난 때는 모른다.", Eulogy.NotesOf(baby));
        }

        [Fact]
        public void BookFillsEveryPoolEulogyAsksAndNoOther()
        {
            // Builds every pool key Eulogy requests. The two loops at the end then check, in both
            // directions, that the builtin book holds exactly these keys.
            List<string> asked = new List<string> { "notice.header", "joint", "joint.name", "summary", "summary.name", "shutdown", "shutdown.alone" };
            foreach (string n in new string[] { "hello", "none", "moved", "mute", "unmute", "hide", "show", "summary-on", "summary-off", "cleared" })
            {
                asked.Add("notice." + n);
                asked.Add("notice." + n + ".name");
                asked.Add("notice." + n + ".bio");
            }
            foreach (string t in new string[] { "infant", "normal", "grand", "state" }) asked.Add("tier." + t);
            foreach (string k in new string[] { "sheet", "doc", "mail", "code", "explorer", "browser", "slides", "calc", "chat", "task", Naming.Generic })
                asked.Add("kind." + k);
            foreach (string l in new string[] { "renames", "calls", "unseen", "private", "old", "survivors", "former" }) asked.Add("life." + l);

            LineBook book = LineBook.Builtin();
            foreach (string key in asked) Assert.True(book.Has(key), key);
            foreach (string key in book.Keys) Assert.Contains(key, asked);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsReadBackAndMissingOnesAreFresh()
        {
            // Run supplies a scratch directory in Dir and is disposed when the test ends.
            using (Run run = new Run())
            {
                string path = Path.Combine(run.Dir, "sub", "settings.txt");
                // A missing file loads as fresh defaults. Save then succeeds even though the "sub"
                // folder does not exist yet.
                Settings s = Settings.Load(path);
                Assert.True(s.Fresh);
                Assert.Equal(18, s.SummaryHour);
                s.Welcomed = s.Mute = s.HideNames = true;
                s.Corner = Corner.TopLeft;
                s.SummaryHour = -1;
                s.SummaryDay = "2026-12-15";
                s.AutostartState = AutostartMark.Pending;
                Assert.True(s.Save());
                // Unknown lines and unreadable values are skipped, so the values saved earlier
                // survive. A saved -1 also reads back.
                File.AppendAllText(path, "nonsense\ncorner=Middle\nsummary-hour=x\n");
                Settings r = Settings.Load(path);
                Assert.False(r.Fresh);
                Assert.True(r.Welcomed && r.Mute && r.HideNames);
                Assert.Equal(Corner.TopLeft, r.Corner);
                Assert.Equal(-1, r.SummaryHour);
                Assert.Equal("2026-12-15", r.SummaryDay);
                Assert.Equal(AutostartMark.Pending, r.AutostartState);
            }
        }
    }

    public class OptionsTests
    {
        [Fact]
        public void EverySwitchIsReadAndTestSwitchesEndPlain()
        {
            Options o = Options.Parse(new string[] { "--fake", "f", "--pid", "42", "--demo", "--log", "l", "--exit-after", "2.5",
                "--exit-file", "x", "--time-scale", "60", "--data", "d", "--settings", "s", "--instance", "two" });
            Assert.Equal("f", o.FakeFile);
            Assert.Equal(42u, o.OnlyPid);
            Assert.True(o.Demo);
            Assert.Equal("l", o.LogFile);
            Assert.Equal(2.5, o.ExitAfter);
            Assert.Equal("x", o.ExitFile);
            Assert.Equal(60, o.TimeScale);
            Assert.Equal("d", o.DataDir);
            Assert.Equal("s", o.SettingsPath);
            Assert.Equal("two", o.Instance);
            // Any test-only switch clears Plain, while settings and instance alone keep it set.
            Assert.False(o.Plain);

            Options plain = Options.Parse(new string[] { "--settings", "s", "--instance", "two" });
            Assert.True(plain.Plain);
            Assert.Equal(1, plain.TimeScale);
            Assert.Equal("p", Options.Parse(new string[] { "--preview", "p" }).Preview);
            Assert.Equal("i", Options.Parse(new string[] { "--icon", "i" }).Icon);
            Assert.Equal("q", Options.Parse(new string[] { "--probe", "q" }).Probe);
            // An unknown switch, a missing value, a non-numeric pid and a zero time scale are all
            // rejected with ArgumentException.
            foreach (string[] bad in new string[][] { new[] { "--nope" }, new[] { "--log" }, new[] { "--pid", "x" }, new[] { "--time-scale", "0" } })
                Assert.Throws<ArgumentException>(() => Options.Parse(bad));
            foreach (string one in new string[] { "--fake", "--pid", "--log", "--exit-after", "--exit-file", "--time-scale", "--data" })
                Assert.False(Options.Parse(new string[] { one, "1" }).Plain, one);
        }
    }
}
