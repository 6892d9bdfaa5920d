/*
 * Runs the built program as a separate process per job and steers it through Run: a settings file
 * written beforehand, a fake window list rewritten while the process runs, and its log and
 * graveyard read afterwards. Timed tests sleep between window-list changes so the program sees
 * each state, then wait with Run.Until for the log lines they expect before stopping it. One-shot
 * switches such as --preview, --icon and --probe run to completion through Run.Finish and are
 * judged by exit code and output files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace WindowFuneral.Tests
{
    // One test a job of ../shared/JOBS.md, through WindowFuneral.exe as it runs. Each class is its
    // own collection, so the runs overlap in time.

    public class PlainStartJob
    {
        [Fact]
        public void FirstStartWelcomesAndOffersAutostartOnce()
        {
            using (Run run = new Run())
            {
                // Mono keeps LocalApplicationData and its registry under HOME; temp is moved out of
                // the way so the exe is not taken for a download in temp.
                string home = Path.Combine(run.Dir, "home"), tmp = Path.Combine(run.Dir, "tmp");
                Directory.CreateDirectory(home);
                Directory.CreateDirectory(tmp);
                Dictionary<string, string> env = new Dictionary<string, string> {
                    { "HOME", home }, { "TMPDIR", tmp }, { "TEMP", tmp }, { "TMP", tmp }, { "XDG_DATA_HOME", null } };
                string settings = Path.Combine(home, ".local", "share", "WindowFuneral", "settings.txt");
                // The runtime keeps the registry as files under HOME, so the Run value is checked
                // by reading its values file.
                string runValues = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
                Process p = run.Start(env);
                try
                {
                    // A first start needs no user input to mark the user welcomed and settle
                    // autostart.
                    Assert.True(Run.Until(() => File.Exists(settings) && File.ReadAllText(settings).Contains("welcomed=true"), 40), "settings never saved");
                    string text = File.ReadAllText(settings);
                    Assert.Contains("autostart=done", text);
                    Assert.True(File.Exists(runValues) && File.ReadAllText(runValues).Contains("WindowFuneral"), "no Run value");
                    // The welcome must leave the program running.
                    Assert.False(p.HasExited);
                }
                finally { if (!p.HasExited) p.Kill(); p.Dispose(); }
            }
        }
    }

    public class FuneralJob
    {
        [Fact]
        public void VanishedWindowsGetCardsAndGraves()
        {
            using (Run run = new Run())
            {
                File.WriteAllText(run.Settings, "welcomed=true\n");
                // Each fake window is "win=" id, exe and title, split by '|'.
                string note = "win=1|notepad.exe|메모 - Windows 메모장", tabA = "win=2|chrome.exe|가 - Chrome",
                    tabB = "win=3|chrome.exe|나 - Chrome", code = "win=4|Code.exe|a.py - p - Visual Studio Code";
                run.Windows(note, tabA, tabB, code);
                Process p = run.Start(null, run.Args());
                try
                {
                    // Waiting for the start line means the first list is the one the program saw
                    // when it began.
                    Assert.True(Run.Until(() => run.Count("start") == 1, 30));
                    System.Threading.Thread.Sleep(3000);
                    // The note window closes alone, the first single card.
                    run.Windows(tabA, tabB, code);
                    System.Threading.Thread.Sleep(1000);
                    // The two tab windows vanish in the same step, so they are buried together as
                    // one joint funeral of 2.
                    run.Windows(code);
                    System.Threading.Thread.Sleep(500);
                    // The title held longest (a.py) becomes the former name.
                    run.Windows("win=4|code.exe|b.py - p - Visual Studio Code");
                    // Window 4 keeps its id while the exe changes case, so it counts as the same
                    // window with a new title; then every window closes.
                    System.Threading.Thread.Sleep(1500);
                    run.Windows();
                    // Three cards in all: two singles and one joint.
                    Assert.True(Run.Until(() => run.Count("shown ") == 3, 60), string.Join("\n", run.Lines()));
                }
                finally { run.Stop(p); }

                List<string> lines = run.Lines();
                Assert.Equal(2, run.Count("shown single|"));
                Assert.Equal(1, run.Count("shown joint|합동 영결식|2|"));
                // lines[1] is the first card after the start line, the note window's.
                Assert.StartsWith("shown single|", lines[1]);
                Assert.Contains("메모.", lines[1]);

                List<Grave> graves = run.Yard.Day(DateTime.Today);
                Assert.Equal(4, graves.Count);
                Dictionary<string, Grave> byName = new Dictionary<string, Grave>();
                foreach (Grave g in graves) byName[g.Life.Name] = g;
                // A window that died alone has group 0; the two tabs share one nonzero group.
                Assert.Equal(0, byName["메모"].Group);
                Assert.Equal("메모장", byName["메모"].Life.App);
                Assert.NotEqual(0, byName["가"].Group);
                Assert.Equal(byName["가"].Group, byName["나"].Group);
                // The trailing app part of a title is cut, so "b.py - p - " plus the app leaves
                // "b.py - p".
                Assert.Equal("b.py - p", byName["b.py - p"].Life.Name);
                Assert.Equal("a.py - p", byName["b.py - p"].Life.Former);
                Assert.NotEqual("", byName["b.py - p"].Flavor);
            }
        }
    }

    public class QuietJob
    {
        [Fact]
        public void QuietBuriesWithoutCard()
        {
            using (Run run = new Run())
            {
                File.WriteAllText(run.Settings, "welcomed=true\n");
                // The quiet=true line puts the program in its quiet state, where a death is buried
                // and logged as silent instead of shown.
                run.Windows("quiet=true", "win=9|excel.exe|정산.xlsx - Excel");
                Process p = run.Start(null, run.Args());
                try
                {
                    Assert.True(Run.Until(() => run.Count("start") == 1, 30));
                    System.Threading.Thread.Sleep(1500);
                    run.Windows("quiet=true");
                    Assert.True(Run.Until(() => run.Count("silent single|") == 1, 30), string.Join("\n", run.Lines()));
                }
                finally { run.Stop(p); }
                Assert.Equal(0, run.Count("shown"));
                // The grave keeps the title without its trailing app part.
                Assert.Equal("정산.xlsx", run.Yard.Day(DateTime.Today)[0].Life.Name);
            }
        }
    }

    public class HideNamesJob
    {
        [Fact]
        public void HiddenNamesLeaveOnlyTheApp()
        {
            using (Run run = new Run())
            {
                // hide-names=true is read at start, before any window is seen.
                File.WriteAllText(run.Settings, "welcomed=true\nhide-names=true\n");
                run.Windows("win=9|notepad.exe|비밀.txt - Windows 메모장");
                Process p = run.Start(null, run.Args());
                try
                {
                    Assert.True(Run.Until(() => run.Count("start") == 1, 30));
                    System.Threading.Thread.Sleep(2500);
                    // The title changes before the window closes, so a former name would exist if
                    // names were kept.
                    run.Windows("win=9|notepad.exe|다른.txt - Windows 메모장");
                    System.Threading.Thread.Sleep(700);
                    run.Windows();
                    Assert.True(Run.Until(() => run.Count("shown single|") == 1, 30), string.Join("\n", run.Lines()));
                }
                finally { run.Stop(p); }
                Grave g = run.Yard.Day(DateTime.Today)[0];
                // With names hidden the grave is named from the app alone, keeps no former name,
                // and neither title reaches any log line.
                Assert.Equal("메모장 창", g.Life.Name);
                Assert.Null(g.Life.Former);
                foreach (string l in run.Lines()) Assert.DoesNotContain("비밀", l);
            }
        }
    }

    public class SummaryJob
    {
        [Fact]
        public void EveningSummaryOnceOnADayWithGraves()
        {
            using (Run run = new Run())
            {
                // summary-hour=0 puts every start past the summary hour; --exit-after ends each
                // run by itself.
                File.WriteAllText(run.Settings, "welcomed=true\nsummary-hour=0\n");
                run.Windows();
                string error;
                // No graves today: no card, and the day is not spent.
                Assert.Equal(0, run.Finish(30, out error, run.Args("--exit-after", "3")));
                Assert.Equal(0, run.Count("shown summary"));
                string today = "summary-day=" + DateTime.Today.ToString("yyyy-MM-dd");
                // With nothing to report, today's date is not written, so a later run the same day
                // can still show the summary.
                Assert.DoesNotContain(today, File.ReadAllText(run.Settings));

                run.Yard.Bury(new List<Grave> { new Grave { Life = Samples.Excel() } });
                Assert.Equal(0, run.Finish(30, out error, run.Args("--exit-after", "3")));
                Assert.Equal(1, run.Count("shown summary|"));
                Assert.Contains(today, File.ReadAllText(run.Settings));

                // Once a day: a later start the same day stays silent.
                Assert.Equal(0, run.Finish(30, out error, run.Args("--exit-after", "3")));
                Assert.Equal(1, run.Count("shown summary|"));
            }
        }
    }

    public class DemoJob
    {
        [Fact]
        public void DemoShowsEverySampleAndExits()
        {
            using (Run run = new Run())
            {
                string error;
                // The demo ends on its own with exit code 0 after one summary and one notice.
                Assert.Equal(0, run.Finish(150, out error, "--demo", "--log", run.Log, "--data", run.Data, "--settings", run.Settings));
                Assert.Equal(1, run.Count("shown summary|"));
                Assert.Equal(1, run.Count("shown notice|"));
            }
        }
    }

    public class OneShotJobs
    {
        [Fact]
        public void PreviewWritesItsImages()
        {
            using (Run run = new Run())
            {
                string dir = Path.Combine(run.Dir, "preview"), error;
                Assert.Equal(0, run.Finish(120, out error, "--preview", dir));
                // Each named image must exist and open with a nonzero size.
                foreach (string name in new string[] { "cards-100", "cards-150", "park", "park-empty", "park-window", "icons" })
                    using (Bitmap b = new Bitmap(Path.Combine(dir, name + ".png")))
                        Assert.True(b.Width > 0 && b.Height > 0, name);
            }
        }

        [Fact]
        public void IconHoldsSixImages()
        {
            using (Run run = new Run())
            {
                string ico = Path.Combine(run.Dir, "a.ico"), error;
                Assert.Equal(0, run.Finish(60, out error, "--icon", ico));
                // An ICO file starts with little-endian words: reserved, type, image count.
                byte[] b = File.ReadAllBytes(ico);
                Assert.Equal(1, b[2]);          // type: icon
                Assert.Equal(6, b[4]);          // images
            }
        }

        [Fact]
        public void ProbeWritesOneScan()
        {
            using (Run run = new Run())
            {
                string file = Path.Combine(run.Dir, "probe.txt"), error;
                Assert.Equal(0, run.Finish(60, out error, "--probe", file));
                string text = File.ReadAllText(file);
                // One scan writes these three keys.
                Assert.Contains("toplevel=", text);
                Assert.Contains("eligible=", text);
                Assert.Contains("quiet=", text);
            }
        }

        [Fact]
        public void SwitchesExitAsAsked()
        {
            using (Run run = new Run())
            {
                string error;
                // An unknown switch exits with code 2 and prints usage.
                Assert.Equal(2, run.Finish(60, out error, "--bogus"));
                Assert.Contains("usage", error);
                run.Windows();
                // --exit-after 1 exits cleanly and still writes the log.
                Assert.Equal(0, run.Finish(60, out error, run.Args("--exit-after", "1")));
                Assert.True(File.Exists(run.Log));
            }
        }
    }
}
