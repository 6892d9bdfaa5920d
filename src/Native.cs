/*
 * Declares the Win32 structures, constants and entry points from user32, gdi32, dwmapi, shell32
 * and kernel32 that the rest of the program calls, plus a few helpers for the calls that need
 * buffers or handles. TextOf and ClassOf read a window's title and class, IsCloaked asks DWM
 * whether a window USER calls visible is hidden, ExePath turns a process id into its executable
 * path, and MonitorOf gives a window's monitor bounds, work area and DPI scale. The helpers answer
 * "" or false instead of throwing, so a window or process that vanished mid-call reads as one with
 * no data.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowFuneral
{
    /// <summary>The Windows calls the program makes, and the few helpers that wrap them.</summary>
    internal static class Native
    {
        /// <summary>
        /// Field order and types must stay as Win32 lays them out, since the structure is copied to
        /// and from native memory as is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            /// <summary>
            /// Right and Bottom are exclusive edges, as FromLTRB expects: 0, 0, 100, 50 becomes a
            /// 100 by 50 rectangle.
            /// </summary>
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int cx, cy; }

        /// <summary>
        /// With ULW_ALPHA and AC_SRC_ALPHA, UpdateLayeredWindow takes per-pixel alpha from the
        /// bitmap, which must be premultiplied; SourceConstantAlpha 255 leaves those pixels as they
        /// are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// biSize must hold the size of this structure before CreateDIBSection is called; a
        /// negative biHeight asks for a top-down bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth, biHeight;
            public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
        }

        /// <summary>
        /// cbSize must be set before GetMonitorInfo reads into it, as MonitorOf does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// EnumWindows calls this once per top-level window and stops early when it returns false.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        /// <summary>
        /// The delegate instance given to SetWinEventHook must stay referenced while the hook
        /// exists, because native code holds a pointer the garbage collector cannot see.
        /// </summary>
        public delegate void WinEventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

        /// <summary>
        /// These negative indexes select the style and extended style words instead of a byte
        /// offset into window memory.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const uint GW_OWNER = 4;
        public const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;
        public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        public const uint WINEVENT_OUTOFCONTEXT = 0x0000, WINEVENT_SKIPOWNPROCESS = 0x0002;
        public const int OBJID_WINDOW = 0;
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const byte AC_SRC_OVER = 0x00, AC_SRC_ALPHA = 0x01;
        public const uint ULW_ALPHA = 0x00000002;
        private const uint MONITOR_DEFAULTTOPRIMARY = 1;
        private const int DWMWA_CLOAKED = 14, LOGPIXELSX = 88;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        /// <summary>
        /// The wide entry point is bound by name; the 32-bit result is enough for the style words
        /// the GWL_ constants select.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
        public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", ExactSpelling = true)]
        private static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", ExactSpelling = true)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("user32.dll")]
        public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")]
        public static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screenDc, ref POINT dest, ref SIZE size,
            IntPtr sourceDc, ref POINT source, int colorKey, ref BLENDFUNCTION blend, uint flags);
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER header, uint usage,
            out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr dc, int index);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int state);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static string TextOf(IntPtr hwnd)
        {
            // The length is asked first so the buffer fits the title; a zero or failed length
            // gives "" without a second call.
            int n = GetWindowTextLength(hwnd);
            if (n <= 0) return "";
            // One extra slot holds the terminating null that GetWindowText writes, which it counts
            // against the size passed.
            StringBuilder sb = new StringBuilder(n + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ClassOf(IntPtr hwnd)
        {
            // 256 is the longest class name Windows registers.
            StringBuilder sb = new StringBuilder(257);
            // A zero return means the call failed, for example on a window already destroyed, and
            // gives "".
            return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        /// <summary>Hidden by DWM although visible to USER: a suspended Store app or a window on another virtual desktop.</summary>
        public static bool IsCloaked(IntPtr hwnd)
        {
            int cloaked;
            // DwmGetWindowAttribute returns an HRESULT, 0 on success; any nonzero cloak reason
            // counts, and a failed query reads as not cloaked.
            return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out cloaked, sizeof(int)) == 0 && cloaked != 0;
        }

        /// <summary>The full path of a process's executable; "" when it can't be read.</summary>
        public static string ExePath(uint pid)
        {
            // The limited right is granted for most processes, elevated ones included.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // A zero handle means the process is gone or refused even limited access.
            if (h == IntPtr.Zero) return "";
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // size goes in as the buffer's capacity and comes back as the characters written
                // without the terminator, so ToString(0, size) takes exactly the path.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : "";
            }
            finally { CloseHandle(h); }
        }

        /// <summary>The monitor a window is on (the primary one for no window); false, with scale 1, when there is none.</summary>
        public static bool MonitorOf(IntPtr hwnd, out Rectangle monitor, out Rectangle work, out float scale)
        {
            // Every out value gets its fallback first, so each false return leaves them empty with
            // scale 1.
            monitor = work = Rectangle.Empty;
            scale = 1f;
            IntPtr m = MonitorFromWindow(hwnd, MONITOR_DEFAULTTOPRIMARY);
            if (m == IntPtr.Zero) return false;
            MONITORINFO info = new MONITORINFO();
            info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (!GetMonitorInfo(m, ref info)) return false;
            monitor = info.rcMonitor.ToRectangle();
            // rcWork is the monitor minus taskbars and docked bars; rcMonitor is the whole screen.
            work = info.rcWork.ToRectangle();
            // Without per-monitor awareness every monitor reports the screen's DPI (96 to an unaware program).
            IntPtr dc = GetDC(IntPtr.Zero);
            if (dc != IntPtr.Zero)
            {
                int dpi = GetDeviceCaps(dc, LOGPIXELSX);
                ReleaseDC(IntPtr.Zero, dc);
                // Scale is relative to 96 DPI: a reading of 144 gives 1.5, and a zero or missing
                // reading keeps 1.
                if (dpi > 0) scale = dpi / 96f;
            }
            return true;
        }
    }
}
