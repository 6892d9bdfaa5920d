using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WindowFuneral {

// WHERE the card goes and WHEN it is gone.
// Pure so the placement rule and the fade curve are testable without a display behind them.
public static class CardLayout {
    /// <summary>
    /// Seconds. Total time on screen is FadeIn + hold + FadeOut: a 7-second hold lasts 7.8 s.
    /// </summary>
    public const double FadeIn = 0.30, FadeOut = 0.5;

    public static bool OnRight(Corner c) { return c == Corner.BottomRight || c == Corner.TopRight; }
    public static bool AtBottom(Corner c) { return c == Corner.BottomRight || c == Corner.BottomLeft; }

    // Insets the card from the corner's edges, then clamps it into `work` so an oversized
    // card is never placed off-screen.
    public static Point Place(Rectangle work, Size size, Corner corner, float scale) {
        const int edge = 4;
        // The inset scales with the display: 4 px at 1.0, 6 at 1.5.
        int gap = (int)Math.Round(edge * scale);
        int x = OnRight(corner) ? work.Right - size.Width - gap : work.Left + gap;
        int y = AtBottom(corner) ? work.Bottom - size.Height - gap : work.Top + gap;
        // The Left/Top bound is applied last, so a card larger than work keeps its left and top
        // edges visible and overflows right and bottom.
        x = Math.Max(work.Left, Math.Min(work.Right - size.Width, x));
        y = Math.Max(work.Top, Math.Min(work.Bottom - size.Height, y));
        return new Point(x, y);
    }

    // Fade and slide in, hold, fade out; opacity -1 means the card is gone.
    public static void Frame(double t, double hold, out double opacity, out double slide) {
        if (t < FadeIn) {
            // Max keeps a negative t at the start of the fade.
            double u = Math.Max(0, t / FadeIn);
            // At u = 0.5, eased is 0.875, so most of the move happens early.
            double eased = 1 - Math.Pow(1 - u, 3);   // easeOutCubic
            opacity = eased;
            // slide runs from 1 to 0 and scales the caller's pixel offset.
            slide = 1 - eased;
            return;
        }
        if (t < FadeIn + hold) { opacity = 1; slide = 0; return; }
        // A linear fade: halfway through FadeOut, opacity is 0.5.
        if (t < FadeIn + hold + FadeOut) { opacity = 1 - (t - FadeIn - hold) / FadeOut; slide = 0; return; }
        // From FadeIn + hold + FadeOut on, exactly.
        opacity = -1; slide = 0;   // gone
    }
}

// One card, one window. Per-pixel alpha comes from LayeredSurface (CardPainter only paints).
// The window is a topmost, click-through tool window that is shown and raised without ever
// taking activation.
internal sealed class CardWindow : Form {
    private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
        WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    private const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

    private readonly LayeredSurface surface = new LayeredSurface();
    private readonly Timer anim = new Timer();
    private readonly Stopwatch watch = new Stopwatch();
    private Point target;
    public bool IsShowing { get; private set; }
    private double hold;
    private int slidePx;

    public CardWindow(string instance) {
        FormBorderStyle = FormBorderStyle.None;   // no caption, no border, no edge
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        // Off-screen until placed.
        Location = new Point(-32000, -32000);
        Size = new Size(1, 1);
        Text = TitleFor(instance);
        // 15 ms asks for about 66 frames a second; the WinForms timer ticks on the UI thread, so
        // Frame needs no locking.
        anim.Interval = 15;
        anim.Tick += (s, e) => Frame();
    }

    public static string TitleFor(string instance) {
        return instance == "main" || string.IsNullOrEmpty(instance) ? "WindowFuneral card" : "WindowFuneral card (" + instance + ")";
    }

    protected override CreateParams CreateParams {
        get {
            // No CS_DROPSHADOW: it paints a rectangular ring that ignores per-pixel alpha.
            CreateParams cp = base.CreateParams;
            // TRANSPARENT with LAYERED lets clicks pass through; NOACTIVATE and TOOLWINDOW keep
            // the window from taking focus and out of the task switcher.
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_LAYERED;
            return cp;
        }
    }
    protected override bool ShowWithoutActivation { get { return true; } }

    public void ShowCard(Obituary o, Rectangle work, float scale, Corner corner) {
        if (o == null || work.Width <= 0 || work.Height <= 0) return;
        // Present and ShowWindow need the handle; creating it does not show the form.
        if (!IsHandleCreated) CreateHandle();
        Size size;
        using (Bitmap b = CardPainter.Render(o, scale)) {
            size = b.Size;
            surface.Ensure(size);
            Graphics g = surface.Graphics;
            g.ResetTransform();
            // SourceCopy replaces the previous card's pixels, alpha included, instead of blending
            // over them.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImageUnscaled(b, 0, 0);
        }
        target = CardLayout.Place(work, size, corner, scale);
        // Slides in from 14 scaled pixels beyond its place, on the side away from the edge.
        slidePx = (int)Math.Round((CardLayout.AtBottom(corner) ? 14 : -14) * scale);
        // A hold under one second is raised to one.
        hold = Math.Max(1, o.Hold);
        watch.Restart();
        // Presented before ShowWindow, so the window's first visible contents are the new card.
        Frame();
        // A card arriving while one is up replaces it and restarts the timeline without showing
        // the window again.
        if (!IsShowing) {
            Native.ShowWindow(Handle, SW_SHOWNOACTIVATE);
            IsShowing = true;
        }
        // Re-asserted on every card so it stays above windows made topmost since.
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        anim.Start();
    }

    private void Frame() {
        double alpha, slide;
        CardLayout.Frame(watch.Elapsed.TotalSeconds, hold, out alpha, out slide);
        if (alpha < 0) { HideNow(); return; }
        Point at = new Point(target.X, target.Y + (int)Math.Round(slide * slidePx));
        // Rounded and clamped into a byte: opacity 0.5 gives 128.
        surface.Present(Handle, at, (byte)Math.Max(0, Math.Min(255, Math.Round(alpha * 255))));
    }

    public void HideNow() {
        anim.Stop();
        // Reset so a later Frame does not resume the old timeline.
        watch.Reset();
        // The timer is stopped even when nothing is showing.
        if (!IsShowing) return;
        Native.ShowWindow(Handle, SW_HIDE);
        IsShowing = false;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) { anim.Dispose(); surface.Dispose(); }
        base.Dispose(disposing);
    }
}
}
