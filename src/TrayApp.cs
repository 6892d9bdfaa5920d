/*
 * Runs the tray app that watches top-level windows and keeps a graveyard of the ones that close. A
 * 500 ms timer, or the 40 ms one-shot timer started when a tracked window is destroyed, drives
 * Tick. Tick reads a scan from the source, syncs it into the ledger, and hands the resulting
 * deaths to the director, which releases them in batches. SeeOff buries each batch in the yard and
 * shows a card for it, and queued notices and the daily summary wait until the card is free. When
 * the session ends, every window still open is buried provisionally as one group, and the undo
 * timer removes that group if the app is still running 45 seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WindowFuneral
{
    /// <summary>The tray application: hooks, the cards, the park.</summary>
    internal sealed class TrayApp : ApplicationContext
    {
        private readonly Settings settings;
        private readonly Options options;
        private readonly Ledger ledger = new Ledger();
        private readonly Director director = new Director();
        private readonly Eulogy eulogy = new Eulogy(LineBook.Builtin(), new Random());
        private readonly IWindowSource source;
        private readonly WinEvents events;
        private readonly Graveyard yard;
        private readonly CardWindow card;
        /// <summary>
        /// True only when a fake input file or a single process id is given; only then are window
        /// names written to the log.
        /// </summary>
        private readonly bool logNames;

        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly Timer timer = new Timer();
        /// <summary>
        /// One-shot timer that runs Tick early after a tracked window is destroyed; its handler
        /// stops it before ticking.
        /// </summary>
        private readonly Timer soon = new Timer();
        private readonly Timer undo = new Timer();
        /// <summary>
        /// Monotonic clock behind Seconds and the scaled test time; Seconds is never scaled.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private readonly DateTime startUtc = DateTime.UtcNow;
        /// <summary>
        /// Cards that wait until no card is showing, the desktop is not quiet and no deaths are
        /// pending.
        /// </summary>
        private readonly Queue<Obituary> notices = new Queue<Obituary>();
        private readonly string exe = Application.ExecutablePath;

        /// <summary>
        /// The last readable scan; an unreadable scan leaves it in place, so its work area, scale
        /// and quiet flag carry over.
        /// </summary>
        private Scan last = new Scan();
        private Obituary lastShown;
        private ParkWindow park;
        private IntPtr iconHandle = IntPtr.Zero;
        private DateTime countDay = DateTime.MinValue;
        private int todayCount;
        /// <summary>
        /// Counter for ShowSample, which uses it modulo the sample count.
        /// </summary>
        private int sample;
        private long groupSeq;
        /// <summary>
        /// Nonzero while a shutdown burial is provisional; scanning pauses until it is cleared.
        /// </summary>
        private long shutdownGroup;
        private DateTime shutdownDay;
        private double nextSummaryCheck;
        private bool shownOnce;
        private bool sessionOver;
        private int undoTries;
        /// <summary>
        /// Graves that the yard failed to store; Tick retries them on every beat until a Bury
        /// succeeds.
        /// </summary>
        private readonly List<Grave> unburied = new List<Grave>();

        private ToolStripMenuItem muteItem, hideItem, summaryItem, autostartItem;
        private readonly ToolStripMenuItem[] cornerItems = new ToolStripMenuItem[4];

        /// <summary>Test runs measure their own day, scaled by the time factor.</summary>
        private DateTime UtcNow
        {
            get
            {
                // With TimeScale 60 and 10 real seconds elapsed, this returns startUtc plus 600
                // seconds.
                return options.TimeScale == 1.0 ? DateTime.UtcNow
                    : startUtc.AddSeconds(watch.Elapsed.TotalSeconds * options.TimeScale);
            }
        }
        private DateTime LocalNow { get { return UtcNow.ToLocalTime(); } }
        private double Seconds { get { return watch.Elapsed.TotalSeconds; } }

        public TrayApp(Settings settings, Options options)
        {
            this.settings = settings;
            this.options = options;
            yard = new Graveyard(options.DataDir ?? Graveyard.DefaultFolder());
            logNames = options.FakeFile != null || options.OnlyPid != 0;
            card = new CardWindow(options.Instance);
            // Seeds group ids at 100 per second of the current clock, so ids from a later run
            // start above those of an earlier one unless a run used more than 100 ids per second
            // it lasted.
            groupSeq = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * 100;

            // Demo mode has no source, so Tick never scans and only the queued sample cards are
            // shown.
            if (options.Demo)
            {
                source = null;
            }
            else if (options.FakeFile != null)
            {
                source = new FileSource(options.FakeFile);
            }
            else
            {
                source = new LiveSource(options.OnlyPid);
                events = new WinEvents();
                // Foreground changes are recorded against the root owner, matching the key the
                // scan uses for Foreground.
                events.Fronted = h => ledger.Foreground(LiveSource.RootOf(h), UtcNow);
                events.Renamed = h =>
                {
                    long key = h.ToInt64();
                    if (ledger.Tracks(key)) ledger.Retitle(key, Native.TextOf(h), UtcNow);
                };
                // A destroyed tracked window triggers a scan within 40 ms instead of waiting for
                // the next 500 ms beat.
                events.Gone = h => { if (ledger.Tracks(h.ToInt64())) soon.Start(); };
            }

            BuildMenu();
            using (Bitmap bmp = Glyphs.RenderIcon(Math.Max(16, SystemInformation.SmallIconSize.Width)))
            {
                // GetHicon creates an unmanaged handle that Icon.FromHandle does not own; it is
                // kept here and destroyed in Dispose.
                iconHandle = bmp.GetHicon();
            }
            tray.Icon = Icon.FromHandle(iconHandle);
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OpenPark(); };
            tray.Visible = true;
            Recount();

            if (options.Demo)
            {
                foreach (Obituary o in Samples.Cards(eulogy)) notices.Enqueue(o);
            }
            else if (!settings.Welcomed)
            {
                // The welcome notice is queued once; Welcomed is saved at once so later starts
                // skip it.
                notices.Enqueue(eulogy.Notice("hello"));
                settings.Welcomed = true;
                settings.Save();
            }

            if (options.LogFile != null) Write("start hooks=" + (events == null ? 0 : events.Count));

            // These are static events, so ExitThreadCore unsubscribes them.
            SystemEvents.SessionEnding += OnSessionEnding;
            SystemEvents.SessionEnded += OnSessionEnded;
            undo.Interval = 45000;
            undo.Tick += (s, e) => UndoShutdown();
            soon.Interval = 40;
            soon.Tick += (s, e) => { soon.Stop(); Tick(); };
            timer.Interval = 500;
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        /// <summary>The whole loop: read the desktop, age the survivors, funeralize the dead.</summary>
        private void Tick()
        {
            // Test exits: after a run time in real seconds, or as soon as the exit file exists.
            if (options.ExitAfter > 0 && watch.Elapsed.TotalSeconds >= options.ExitAfter) { ExitThread(); return; }
            if (options.ExitFile != null && System.IO.File.Exists(options.ExitFile)) { ExitThread(); return; }

            if (unburied.Count > 0 && yard.Bury(unburied))
            {
                unburied.Clear();
                Recount();
            }

            // While a shutdown burial is pending, every remaining window is already in the yard,
            // so the ledger is not synced again.
            if (source != null && shutdownGroup == 0)
            {
                Scan scan = source.Read(ledger.Handles);
                if (scan.Exit) { ExitThread(); return; }
                // An unreadable scan changes nothing, so no window is declared gone because the
                // enumeration failed.
                if (!scan.Unreadable)
                {
                    last = scan;
                    foreach (Death d in ledger.Sync(UtcNow, scan.Eligible, scan.Lingering, scan.Foreground))
                    {
                        director.Add(d, Seconds);
                    }
                }
            }

            bool silent;
            // Take returns null when no batch is due; it is told whether the card is free and
            // whether the batch should be silent because of mute or a quiet desktop.
            List<Death> batch = director.Take(Seconds, !card.IsShowing,
                settings.Mute || last.Quiet, out silent);
            // A batch uses this beat; notices and the summary wait for the next one.
            if (batch != null) { SeeOff(batch, silent); return; }

            if (notices.Count > 0)
            {
                if (!card.IsShowing && !last.Quiet && director.Pending == 0) Show(notices.Dequeue());
            }
            else if (options.Demo)
            {
                // Demo ends once every sample has been shown and the last card has closed.
                if (shownOnce && !card.IsShowing) ExitThread();
            }
            else
            {
                CheckSummary();
            }
        }

        /// <summary>Rewrites a window that chose to hide its name before it reaches the photograph.</summary>
        private void Prepare(Death d)
        {
            // Only applies when names are hidden; deaths already marked anonymous are left as they
            // are.
            if (!settings.HideNames || d.Anonymous) return;
            // The app label is kept only when Naming knows it for this executable, otherwise the
            // generic label below is used.
            if (!Naming.StoreLabelKnown(d.Exe, d.App)) d.App = "";
            d.Name = (string.IsNullOrEmpty(d.App) ? "어느" : d.App) + " 창";
            // Clears the earlier title so no window name survives on the grave.
            d.Former = null;
        }

        private long NextGroup()
        {
            return ++groupSeq;
        }

        /// <summary>Engrave a set of windows, then read.</summary>
        private void SeeOff(List<Death> batch, bool silent)
        {
            if (batch.Count == 0) return;
            // A lone death gets group 0; two or more share one fresh group id.
            long group = batch.Count > 1 ? NextGroup() : 0;
            List<Grave> graves = new List<Grave>();
            foreach (Death d in batch)
            {
                Prepare(d);
                Grave g = new Grave();
                g.Life = d;
                g.Flavor = eulogy.Flavor(d);
                g.Group = group;
                graves.Add(g);
            }
            // Graves that failed to store are kept so the park and the count can catch up on a
            // later beat.
            if (!yard.Bury(graves)) unburied.AddRange(graves); // Tried again on the next beat.
            Recount();
            if (park != null && !park.IsDisposed) park.Reload(false);

            Obituary o = batch.Count == 1 ? Eulogy.Single(batch[0], graves[0].Flavor) : eulogy.Joint(batch);
            lastShown = o;
            Log(o, silent);
            // Silent batches are buried and logged but never shown.
            if (!silent) Show(o);
        }

        private void Show(Obituary o)
        {
            if (o == null) return;
            // Uses the last scan's work area and DPI scale when it has one, otherwise the primary
            // screen at scale 1.
            Rectangle work = last.Work.Width > 0 ? last.Work : Screen.PrimaryScreen.WorkingArea;
            card.ShowCard(o, work, last.Work.Width > 0 ? last.Scale : 1f, settings.Corner);
            shownOnce = true;
            // Summaries and notices are logged here; single and joint cards are logged in SeeOff,
            // so each card is logged once.
            if (o.Kind == CardKind.Summary || o.Kind == CardKind.Notice) Log(o, false);
        }

        private void Log(Obituary o, bool silent)
        {
            if (options.LogFile == null) return;
            string kind = o.Kind == CardKind.Single ? "single" : o.Kind == CardKind.Joint ? "joint"
                : o.Kind == CardKind.Summary ? "summary" : "notice";
            // Names are logged only in test runs or for notices; otherwise the last field is
            // empty, as in "shown single|header|1|".
            string names = logNames || o.Kind == CardKind.Notice ? o.OneLine + "|" + o.Flavor : "";
            Write((silent ? "silent " : "shown ") + kind + "|" + o.Header + "|"
                + o.Count.ToString(CultureInfo.InvariantCulture) + "|" + names);
        }

        private void Write(string line)
        {
            try
            {
                // Line breaks are replaced with spaces so each entry stays on one line; write
                // failures are ignored.
                System.IO.File.AppendAllText(options.LogFile, line.Replace("\r", " ").Replace("\n", " ") + "\r\n",
                    new UTF8Encoding(false));
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Recount()
        {
            DateTime day = LocalNow.Date;
            countDay = day;
            // Also records the day counted, which CheckSummary compares against to notice a new
            // day.
            todayCount = yard.Day(day).Count;
            string line = "창 장례식장 — 오늘 " + Wording.Count(todayCount) + "위";
            // Tooltip text is cut to 63 characters so the NotifyIcon accepts it.
            tray.Text = line.Length > 63 ? line.Substring(0, 63) : line;
        }

        /// <summary>The evening hand: at the chosen hour, the day's report card — once.</summary>
        private void CheckSummary()
        {
            // A negative hour turns the summary off; otherwise it checks at most once per
            // interval.
            if (settings.SummaryHour < 0 || Seconds < nextSummaryCheck) return;
            // One scaled minute; with TimeScale 60 this is one real second.
            nextSummaryCheck = Seconds + 60 / options.TimeScale;
            DateTime now = LocalNow;
            if (now.Date != countDay) Recount();
            string key = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Nothing before the chosen hour, or if today's key is already stored.
            if (now.Hour < settings.SummaryHour || settings.SummaryDay == key) return;
            if (card.IsShowing || settings.Mute || last.Quiet || director.Pending > 0)
            {
                // Busy moments retry after 2 seconds instead of a full minute.
                nextSummaryCheck = Seconds + 2;
                return;
            }
            List<Grave> day = yard.Day(now.Date);
            // An empty day stores no key, so the check runs again each interval that evening.
            if (day.Count == 0) return;
            // The key is saved before the card appears, so a crash or restart cannot show it
            // twice.
            settings.SummaryDay = key;
            settings.Save();
            Show(eulogy.Summary(day));
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            try
            {
                // Pending deaths are buried first as their own graves, silently, so they stay out
                // of the shutdown group.
                List<Death> flushed = director.Flush();
                if (flushed.Count > 0) SeeOff(flushed, true);
                // A provisional group from an earlier SessionEnding is removed before a new one is
                // made, so no window is buried twice.
                if (shutdownGroup != 0)
                {
                    yard.Unbury(shutdownDay, shutdownGroup);
                    shutdownGroup = 0;
                }
                BuryForShutdown();
                undoTries = 0;
                undo.Stop();
                // Restarts the 45-second undo window; SessionEnded stops it if the session really
                // ends.
                undo.Start();
            }
            catch (Exception) { }
        }

        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            try
            {
                // Marks that the session ended so ExitThreadCore keeps the shutdown graves.
                sessionOver = true;
                undo.Stop();
                timer.Stop();
                soon.Stop();
                // Buries the rest only if SessionEnding did not already do so.
                if (shutdownGroup == 0) BuryForShutdown();
            }
            catch (Exception) { }
        }

        /// <summary>At session end every remaining window is buried as one group.</summary>
        private void BuryForShutdown()
        {
            List<Death> left = ledger.BuryAll(UtcNow);
            if (left.Count == 0) return;
            shutdownGroup = NextGroup();
            // The day for Unbury is taken from the first death's date.
            shutdownDay = left[0].Died.Date;
            List<Grave> graves = new List<Grave>();
            foreach (Death d in left)
            {
                Prepare(d);
                Grave g = new Grave();
                g.Life = d;
                g.Flavor = eulogy.ShutdownFlavor(d, left.Count);
                g.Group = shutdownGroup;
                graves.Add(g);
            }
            yard.Bury(graves);
        }

        /// <summary>
        /// Runs 45 seconds after SessionEnding; the session is still going, so the shutdown graves
        /// are removed.
        /// </summary>
        private void UndoShutdown()
        {
            undo.Stop();
            if (shutdownGroup == 0) return;
            if (!yard.Unbury(shutdownDay, shutdownGroup))
            {
                // While the group is still stored, retries up to four more times at 45-second
                // intervals; if it is already gone, it counts as undone.
                if (yard.Has(shutdownDay, shutdownGroup) && ++undoTries < 5) { undo.Start(); return; }
            }
            // Clearing the group lets Tick resume scanning.
            shutdownGroup = 0;
            Recount();
            if (park != null && !park.IsDisposed) park.Reload(false);
        }

        private void OpenPark()
        {
            if (park == null || park.IsDisposed)
            {
                park = new ParkWindow(yard);
                // Clears the field so the next click creates a fresh window.
                park.FormClosed += (s, e) => park = null;
                park.Show();
            }
            else
            {
                park.Reload(true);
            }
            if (park.WindowState == FormWindowState.Minimized) park.WindowState = FormWindowState.Normal;
            park.Activate();
        }

        private ToolStripMenuItem Item(ToolStripItemCollection into, string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            if (click != null) item.Click += click;
            into.Add(item);
            return item;
        }

        private void BuildMenu()
        {
            ToolStripMenuItem title = Item(menu.Items, "창 장례식장", null);
            title.Enabled = false;
            ToolStripMenuItem open = Item(menu.Items, "추모 공원 열기", (s, e) => OpenPark());
            open.Font = new Font(open.Font, FontStyle.Bold);
            // Replays the last card, or a "none" notice when nothing has been shown or it was
            // cleared.
            Item(menu.Items, "마지막 부고 다시 보기", (s, e) => Show(lastShown ?? eulogy.Notice("none")));
            Item(menu.Items, "부고 미리 보기", (s, e) => ShowSample());

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem corner = Item(menu.Items, "부고 위치", null);
            string[] names = new string[] { "오른쪽 아래", "왼쪽 아래", "오른쪽 위", "왼쪽 위" };
            for (int i = 0; i < 4; i++)
            {
                // A new variable for each pass, so every menu item's lambda captures its own
                // corner.
                Corner c = (Corner)i;
                cornerItems[i] = Item(corner.DropDownItems, names[i], (s, e) => SetCorner(c));
            }
            muteItem = Item(menu.Items, "부고 띄우지 않기 (묘비만 세움)", (s, e) => ToggleMute());
            hideItem = Item(menu.Items, "창 이름 가리기", (s, e) => ToggleHide());
            summaryItem = Item(menu.Items, "저녁 6시에 하루 결산 알리기", (s, e) => ToggleSummary());

            menu.Items.Add(new ToolStripSeparator());
            autostartItem = Item(menu.Items, "Windows 시작할 때 켜기", (s, e) => ToggleAutostart());
            Item(menu.Items, "추모 공원 비우기…", (s, e) => ClearPark());
            menu.Items.Add(new ToolStripSeparator());
            Item(menu.Items, "끝내기", (s, e) => ExitThread());

            // Checks are refreshed on every opening, so the autostart state is read fresh each
            // time.
            menu.Opening += (s, e) => RefreshMenu();
            RefreshMenu();
        }

        private void RefreshMenu()
        {
            for (int i = 0; i < 4; i++) cornerItems[i].Checked = (int)settings.Corner == i;
            muteItem.Checked = settings.Mute;
            hideItem.Checked = settings.HideNames;
            summaryItem.Checked = settings.SummaryHour >= 0;
            autostartItem.Checked = Autostart.IsEnabled(exe);
        }

        private void ShowSample()
        {
            List<Obituary> list = Samples.Cards(eulogy);
            // Cycles through all samples but the last two: with eight cards, indexes 0 to 5.
            Show(list[sample++ % (list.Count - 2)]);
        }

        private void SetCorner(Corner c)
        {
            settings.Corner = c;
            settings.Save();
            Show(eulogy.Notice("moved"));
        }

        private void ToggleMute()
        {
            settings.Mute = !settings.Mute;
            settings.Save();
            Show(eulogy.Notice(settings.Mute ? "mute" : "unmute"));
        }

        private void ToggleHide()
        {
            settings.HideNames = !settings.HideNames;
            settings.Save();
            // Drops the last card so a card showing names cannot be replayed after hiding them.
            lastShown = null;
            Show(eulogy.Notice(settings.HideNames ? "hide" : "show"));
        }

        private void ToggleSummary()
        {
            // Switches between off (-1) and 18:00, matching the menu text.
            settings.SummaryHour = settings.SummaryHour >= 0 ? -1 : 18;
            settings.Save();
            Show(eulogy.Notice(settings.SummaryHour >= 0 ? "summary-on" : "summary-off"));
        }

        private void ToggleAutostart()
        {
            Autostart.Set(exe, !Autostart.IsEnabled(exe));
            AutostartDefault.Settle(settings);
        }

        private void ClearPark()
        {
            // The default button is No, so pressing Enter keeps the graves.
            if (MessageBox.Show("추모 공원의 묘비를 모두 지웁니다. 되돌릴 수 없습니다.\r\n지울까요?",
                    "창 장례식장", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            yard.Clear();
            // The last card may name cleared windows, so it is dropped.
            lastShown = null;
            Recount();
            if (park != null && !park.IsDisposed) park.Reload(true);
            Show(eulogy.Notice("cleared"));
        }

        protected override void ExitThreadCore()
        {
            // Timers stop first so no Tick runs during teardown.
            timer.Stop();
            soon.Stop();
            undo.Stop();
            SystemEvents.SessionEnding -= OnSessionEnding;
            SystemEvents.SessionEnded -= OnSessionEnded;
            try
            {
                // Exiting while the shutdown burial is still provisional and the session has not
                // ended removes those graves.
                if (shutdownGroup != 0 && !sessionOver)
                {
                    yard.Unbury(shutdownDay, shutdownGroup);
                    shutdownGroup = 0;
                }
                // Deaths still pending in the director are buried silently before exit.
                List<Death> left = director.Flush();
                if (left.Count > 0) SeeOff(left, true);
            }
            catch (Exception) { }
            if (events != null) events.Dispose();
            tray.Visible = false;
            card.HideNow();
            if (park != null && !park.IsDisposed) park.Close();
            base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                soon.Dispose();
                undo.Dispose();
                tray.Dispose();
                menu.Dispose();
                card.Dispose();
                // Frees the handle created by GetHicon, which the tray icon does not release.
                if (iconHandle != IntPtr.Zero) { Native.DestroyIcon(iconHandle); iconHandle = IntPtr.Zero; }
            }
            base.Dispose(disposing);
        }
    }
}
