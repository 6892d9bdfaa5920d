using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WindowFuneral
{
    /// <summary>
    /// What one pass over the desktop saw. <see cref="Eligible"/> is everything the next beat must still
    /// find; the rest excuses survivors from being declared gone and decides whether the card may appear.
    /// </summary>
    public sealed class Scan
    {
        /// <summary>0 when no window is in front.</summary>
        public long Foreground;
        /// <summary>A full-screen program runs in front: stay silent.</summary>
        public bool Quiet;
        /// <summary>The source has ended; the app exits.</summary>
        public bool Exit;
        /// <summary>The enumeration itself failed this beat; nobody is declared gone off it.</summary>
        public bool Unreadable;
        /// <summary>
        /// Width 0 means no work area was found; Show then uses the primary screen.
        /// </summary>
        public Rectangle Work;
        /// <summary>
        /// Counts every top-level window before filtering.
        /// </summary>
        public int TopLevel;
        public List<WinInfo> Eligible = new List<WinInfo>();
        /// <summary>
        /// Tracked handles that are still real windows but no longer eligible; they are not
        /// declared gone.
        /// </summary>
        public List<long> Lingering = new List<long>();
        public float Scale = 1f;
    }

    /// <summary>
    /// The one question Alt+Tab also has to answer, which is what "a window that can die" means here:
    /// a main view that is visible, not a tool window, not one owned by another window, not a cloaked
    /// Store frame.
    /// </summary>
    public static class AltTabRule
    {
        internal const int ToolWindow = 0x00000080;
        const int AppWindow = 0x00040000;
        const int NoActivate = 0x08000000;

        static readonly string[] ShellClasses = new string[] {
            "Progman", "WorkerW",                                   // The desktop itself.
            "Shell_TrayWnd", "Shell_SecondaryTrayWnd",              // The taskbar.
            "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
            "MultitaskingViewFrame", "TopLevelWindowForOverflowXamlIsland",
            "NotifyIconOverflowWindow", "EdgeUiInputTopWndClass",
            "ApplicationManager_ImmersiveShellWindow", "Xaml_WindowedPopupClass",
            "TaskListThumbnailWnd", "ForegroundStaging",
            "Shell_InputSwitchTopLevelWindow", "LockScreenControllerProxyWindow",
            "Dwm", "IME", "MSCTFIME UI", "tooltips_class32", "#32768"
        };

        /// <summary>The frame that hosts Store apps.</summary>
        public const string StoreFrame = "ApplicationFrameWindow";

        public static bool Shows(bool visible, int exStyle, bool owned, string cls, bool cloaked)
        {
            if (!visible) return false;
            if ((exStyle & ToolWindow) != 0) return false;
            // WS_EX_APPWINDOW keeps a window listed even when owned or non-activating.
            if ((exStyle & AppWindow) == 0)
            {
                if (owned || (exStyle & NoActivate) != 0) return false;
            }
            // A missing class is compared as an empty string.
            if (Array.IndexOf(ShellClasses, cls ?? "") >= 0) return false;
            // Only the cloaked Store frame is dropped; other cloaked windows still count.
            if (cloaked && cls == StoreFrame) return false;
            return true;
        }
    }

    /// <summary>The production reader: one EnumWindows pass, then the foreground and quiet questions.</summary>
    sealed class LiveSource : IWindowSource
    {
        static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

        readonly uint onlyPid;
        readonly Dictionary<long, Proc> byWindow = new Dictionary<long, Proc>();
        /// <summary>
        /// Keyed by executable path, compared without case as Windows paths are.
        /// </summary>
        readonly Dictionary<string, string> descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<IntPtr> found = new List<IntPtr>();
        readonly Native.EnumWindowsProc collect;

        sealed class Proc { public uint Pid; public string Exe = ""; public string Description = ""; }

        public LiveSource(uint onlyPid)
        {
            this.onlyPid = onlyPid;
            // Built once and kept in a field, so every beat reuses the same delegate.
            collect = delegate (IntPtr h, IntPtr l) { found.Add(h); return true; };
        }

        public Scan Read(ICollection<long> tracked)
        {
            Scan scan = new Scan();
            found.Clear();
            Native.EnumWindows(collect, IntPtr.Zero);
            scan.TopLevel = found.Count;

            HashSet<long> alive = new HashSet<long>();
            // Rebuilt each beat, so handles of vanished windows fall away instead of lingering here.
            Dictionary<long, Proc> fresh = new Dictionary<long, Proc>();
            foreach (IntPtr h in found)
            {
                string cls; bool cloaked;
                if (!Shows(h, out cls, out cloaked)) continue;

                long key = h.ToInt64();
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                Proc via;
                // A cached entry is reused only while the pid matches, since a window handle can
                // come back for a different process.
                if (!byWindow.TryGetValue(key, out via) || via.Pid != pid) via = Describe(h);
                fresh[key] = via;
                // Our own windows stay cached but never become eligible.
                if (via.Pid == OwnPid) continue;
                if (onlyPid != 0 && via.Pid != onlyPid) continue;   // Watching one process only.

                WinInfo info = new WinInfo();
                info.Hwnd = key; info.Title = Native.TextOf(h);
                info.Exe = via.Exe; info.Description = via.Description;
                info.Class = cls; info.Cloaked = cloaked;
                scan.Eligible.Add(info);
                alive.Add(key);
            }
            byWindow.Clear();
            foreach (KeyValuePair<long, Proc> kv in fresh) byWindow[kv.Key] = kv.Value;

            if (tracked != null)
            {
                foreach (long key in tracked)
                {
                    // Only handles the caller tracks are checked, so a hidden but existing window
                    // lingers rather than dies.
                    if (!alive.Contains(key) && Native.IsWindow(new IntPtr(key))) scan.Lingering.Add(key);
                }
            }

            IntPtr front = Native.GetForegroundWindow();
            scan.Foreground = RootOf(front);

            Rectangle monitor, work; float scale;
            if (!Native.MonitorOf(front, out monitor, out work, out scale))
            {
                work = Screen.PrimaryScreen.WorkingArea;   // No monitor found.
            }
            scan.Work = work;
            scan.Scale = scale;
            scan.Quiet = IsQuiet(front, monitor);
            return scan;
        }

        /// <summary>The root owner of a window, as a key.</summary>
        public static long RootOf(IntPtr h)
        {
            if (h == IntPtr.Zero) return 0;
            IntPtr root = Native.GetAncestor(h, 3u);   // GA_ROOTOWNER
            // Falls back to the window itself when no root owner is returned.
            return (root == IntPtr.Zero ? h : root).ToInt64();
        }

        static bool Shows(IntPtr h, out string cls, out bool cloaked)
        {
            cls = "";
            cloaked = false;
            if (!Native.IsWindowVisible(h)) return false;
            int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
            if ((ex & AltTabRule.ToolWindow) != 0) return false;   // WS_EX_TOOLWINDOW, settled without reading what owns it.
            bool owned = Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero;
            cls = Native.ClassOf(h);
            cloaked = Native.IsCloaked(h);
            return AltTabRule.Shows(true, ex, owned, cls, cloaked);
        }

        Proc Describe(IntPtr h)
        {
            Proc p = new Proc();
            Native.GetWindowThreadProcessId(h, out p.Pid);
            string exe = Native.ExePath(p.Pid);
            // Without an executable path the process stays unnamed and nothing is cached.
            if (exe.Length == 0) return p;
            // GetFileNameWithoutExtension throws ArgumentException on characters invalid in a
            // path.
            try { p.Exe = Path.GetFileNameWithoutExtension(exe); } catch (ArgumentException) { p.Exe = ""; }

            string described;
            if (!descriptions.TryGetValue(exe, out described))
            {
                described = "";
                try
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe);
                    described = (v.FileDescription ?? "").Trim();
                    // Falls back to the product name when the file description is blank.
                    if (described.Length == 0) described = (v.ProductName ?? "").Trim();
                }
                catch (Exception) { }   // An executable that cannot be read is simply undescribed.
                // The cache is emptied wholesale past 300 entries, which bounds it at about 301.
                if (descriptions.Count > 300) descriptions.Clear();
                descriptions[exe] = described;
            }
            p.Description = described;
            return p;
        }

        /// <summary>Stay silent for presentations, games, and full-screen apps.</summary>
        static bool IsQuiet(IntPtr fg, Rectangle monitor)
        {
            int state;
            // A nonzero HRESULT skips the state check and leaves only the geometry test.
            if (Native.SHQueryUserNotificationState(out state) == 0)
            {
                switch (state)
                {
                    case 1:           // Nobody present: locked or screen saver.
                    case 2:           // A full-screen app is busy.
                    case 3:           // D3D full screen: games.
                    case 4:           // Presentation mode.
                        return true;
                }
            }
            if (fg == IntPtr.Zero) return false;
            string cls = Native.ClassOf(fg);
            // The desktop window covers the monitor but is not a full-screen program.
            if (cls == "Progman" || cls == "WorkerW") return false;
            Native.RECT r;
            if (!Native.GetWindowRect(fg, out r)) return false;
            return FullscreenRule.Looks(r.ToRectangle(), monitor, Native.GetWindowLong(fg, Native.GWL_STYLE));
        }
    }

    /// <summary>What counts as the foreground owning the whole screen, and so as the times to stay out of the way.</summary>
    public static class FullscreenRule
    {
        /// <summary>A captioned, resizable window never counts; anything else covering the monitor does.</summary>
        public static bool Looks(Rectangle window, Rectangle monitor, int style)
        {
            // WS_CAPTION is two bits; both must be set along with a sizing border for a window to
            // be excluded.
            if ((style & Native.WS_CAPTION) == Native.WS_CAPTION
                && (style & Native.WS_THICKFRAME) != 0) return false;
            // An empty monitor never counts; a window larger than the monitor does, as long as it
            // covers all of it.
            return !monitor.IsEmpty && window.Contains(monitor);
        }
    }
}
