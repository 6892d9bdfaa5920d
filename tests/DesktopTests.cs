/*
 * Drives a TrayApp and a ParkWindow inside the test process, reaching private handlers, fields and
 * menu items through reflection. Run supplies a scratch settings file, a fake window list and a
 * graveyard, and each test triggers one path, a logoff, a round of menu clicks or opening the
 * park, and then checks what reached the settings file, the log or the graveyard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WindowFuneral.Tests
{
    // The jobs only an in-process call reaches: host events, the tray menu, the park window. They
    // share one collection, since Windows Forms keeps its windows on one thread at a time.
    [Collection("desktop")]
    public class DesktopTests
    {
        /// <summary>
        /// Looks the method up by name alone, so an overloaded name makes GetMethod throw; an
        /// exception inside the method arrives wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>
        /// A wrong or renamed field gives a null FieldInfo, so the test fails with a
        /// NullReferenceException instead of an assertion.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Built as Program builds it.</summary>
        private static TrayApp Start(Run run)
        {
            // Run.Args supplies the command line, and its SettingsPath decides which file
            // Settings.Load reads.
            Options o = Options.Parse(run.Args());
            return new TrayApp(Settings.Load(o.SettingsPath), o);
        }

        [Fact]
        public void SessionEndBuriesEveryWindowAsOneGroupAndTakesItBack()
        {
            using (Run run = new Run())
            {
                // Starting as already welcomed keeps the first-start path, which PlainStartJob
                // covers, out of this test.
                System.IO.File.WriteAllText(run.Settings, "welcomed=true\n");
                run.Windows("win=1|notepad.exe|a.txt - Windows 메모장", "win=2|excel.exe|b.xlsx - Excel");
                TrayApp app = Start(run);
                try
                {
                    // One Tick records the two fake windows as open, so the logoff has windows to
                    // bury.
                    Call(app, "Tick");
                    // Only Windows raises SessionEnding; its handler is reached directly.
                    Call(app, "OnSessionEnding", null, new SessionEndingEventArgs(SessionEndReasons.Logoff));
                    List<Grave> graves = run.Yard.Day(DateTime.Today);
                    Assert.Equal(2, graves.Count);
                    // Both graves share one nonzero group, are marked as shutdown deaths, and
                    // carry a chosen line in Flavor.
                    Assert.NotEqual(0, graves[0].Group);
                    Assert.Equal(graves[0].Group, graves[1].Group);
                    Assert.True(graves[0].Life.Shutdown && graves[1].Life.Shutdown);
                    Assert.NotEqual("", graves[0].Flavor);
                    // The session went on: the undo takes the group back out of the day file.
                    Call(app, "UndoShutdown");
                    Assert.Empty(run.Yard.Day(DateTime.Today));
                }
                finally
                {
                    // ExitThread then Dispose ends the app's context although Application.Run was
                    // never entered here.
                    app.ExitThread();
                    app.Dispose();
                }
            }
        }

        [Fact]
        public void TrayMenuChangesSettingsAndExits()
        {
            using (Run run = new Run())
            {
                System.IO.File.WriteAllText(run.Settings, "welcomed=true\n");
                run.Windows();
                TrayApp app = Start(run);
                string exe = Field<string>(app, "exe");
                bool before = Autostart.IsEnabled(exe), flipped = before;
                Exception failed = null;
                // A Forms timer fires on the thread running the message loop, so the clicks land
                // inside Application.Run as a user's would.
                Timer click = new Timer { Interval = 50 };
                click.Tick += (s, e) =>
                {
                    // Stopped first so the handler runs only once.
                    click.Stop();
                    try
                    {
                        Field<ToolStripMenuItem>(app, "muteItem").PerformClick();
                        Field<ToolStripMenuItem>(app, "hideItem").PerformClick();
                        Field<ToolStripMenuItem[]>(app, "cornerItems")[(int)Corner.TopRight].PerformClick();
                        Field<ToolStripMenuItem>(app, "summaryItem").PerformClick();
                        Field<ToolStripMenuItem>(app, "autostartItem").PerformClick();
                        flipped = Autostart.IsEnabled(exe);
                        // Put the Run value back as it was.
                        Field<ToolStripMenuItem>(app, "autostartItem").PerformClick();
                        // The exit item is found by its label, so changing that text breaks this
                        // lookup.
                        foreach (ToolStripItem item in Field<ContextMenuStrip>(app, "menu").Items)
                            if (item.Text == "끝내기") item.PerformClick();
                    }
                    catch (Exception x) { failed = x; app.ExitThread(); }
                };
                click.Start();
                // Returns only once the exit item has ended the program's loop.
                Application.Run(app);
                click.Dispose();
                app.Dispose();
                Assert.Null(failed);
                // The first autostart click must change the Run value and the second must put it
                // back, so the machine is left as found.
                Assert.NotEqual(before, flipped);
                Assert.Equal(before, Autostart.IsEnabled(exe));
                string text = System.IO.File.ReadAllText(run.Settings);
                // Each click must have reached the settings file: summary-hour=-1 is the off value
                // Settings documents.
                foreach (string line in new string[] { "mute=true", "hide-names=true", "corner=TopRight", "summary-hour=-1", "autostart=done" })
                    Assert.Contains(line, text);
                // Four notice cards are logged across the whole round of clicks.
                Assert.Equal(4, run.Count("shown notice|"));
            }
        }

        [Fact]
        public void ParkListsTodayFirstAndShowsAPickedStone()
        {
            using (Run run = new Run())
            {
                Death old = Samples.Make("어제 창", "메모장", "notepad", "doc", 100, 0, 0, 0);
                // Moving Died back a day puts this grave in yesterday's file, giving the park two
                // days to list.
                old.Died = old.Died.AddDays(-1);
                run.Yard.Bury(new List<Grave> { new Grave { Life = Samples.Excel() }, new Grave { Life = old } });
                using (ParkWindow park = new ParkWindow(run.Yard))
                {
                    ListBox days = Field<ListBox>(park, "days");
                    // Days are listed newest first: today, then yesterday.
                    Assert.Equal(2, days.Items.Count);
                    Assert.Equal(DateTime.Today, ((DayInfo)days.Items[0]).Day);
                    Assert.Equal(DateTime.Today.AddDays(-1), ((DayInfo)days.Items[1]).Day);
                    // Snapshot(0) renders at the window's own width.
                    using (Bitmap shot = park.Snapshot(0)) Assert.Equal(park.Width, shot.Width);
                    ParkView view = Field<ParkView>(Field<Control>(park, "canvas"), "view");
                    // Opening the park selects the first of today's graves and fills its Detail.
                    Assert.Equal(0, view.Selected);
                    Assert.NotNull(view.Detail);
                    Assert.Equal("정산_최종_진짜최종.xlsx", view.Graves[0].Life.Name);
                }
            }
        }
    }
}
