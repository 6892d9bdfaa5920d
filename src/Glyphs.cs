using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WindowFuneral {

// The small pictures shared by the cards, the park and the tray: stones, flowers, a wreath,
// grass and the program icon. Everything here is GDI+.
public static class Glyphs {
    /// <summary>
    /// Gold reads as text on the dark panels; Stone is light enough for the park's carved dark
    /// text; StoneEdge is dark enough to outline a stone on a light taskbar as well as the night sky.
    /// </summary>
    public static readonly Color Gold = Color.FromArgb(255, 228, 190, 108);
    public static readonly Color Stone = Color.FromArgb(255, 212, 215, 223);
    public static readonly Color StoneDark = Color.FromArgb(255, 156, 161, 175);
    public static readonly Color StoneEdge = Color.FromArgb(255, 74, 79, 95);

    // The anonymous stone, shared by the park and the cards, so a nameless window looks the same on both.
    public static readonly Color Nameless = Color.FromArgb(255, 0x9E, 0xA2, 0xB0);
    public static readonly Color NamelessShade = Color.FromArgb(255, 0x7E, 0x84, 0x94);
    private static readonly Color Groove = Color.FromArgb(255, 96, 102, 120);

    public static GraphicsPath RoundRect(float x, float y, float w, float h, float r) {
        GraphicsPath p = new GraphicsPath();
        r = Math.Min(r, Math.Min(w, h) / 2);
        if (r <= 0) { p.AddRectangle(new RectangleF(x, y, w, h)); return p; }
        float d = 2 * r;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    public static GraphicsPath Slab(RectangleF r, float arch) {
        GraphicsPath p = new GraphicsPath();
        float a = Math.Min(arch, r.Height);
        // An arc needs a positive size; a flat or empty stone is just its rectangle.
        if (a <= 0 || r.Width <= 0) { p.AddRectangle(r); return p; }
        // Half an ellipse spanning the full width meets the sides vertically, so the shoulders
        // have no corner.
        p.AddArc(r.X, r.Y, r.Width, 2 * a, 180, 180);
        p.AddLine(r.Right, r.Y + a, r.Right, r.Bottom);
        p.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
        p.CloseFigure();
        return p;
    }

    public static void StoneBody(Graphics g, RectangleF r, float arch, Color body, Color shadow, float edge) {
        if (r.Width <= 0 || r.Height <= 0) return;
        // The brush is a pixel wider than the stone so its tiling seam never lands on the fill.
        RectangleF span = new RectangleF(r.X - 1, r.Y, r.Width + 2, r.Height);
        using (GraphicsPath path = Slab(r, arch))
        using (LinearGradientBrush fill = new LinearGradientBrush(span, body, shadow, 0f))
        using (Pen light = new Pen(Color.FromArgb(110, 255, 255, 255), Math.Max(1f, edge * 0.5f)))
        using (Pen pen = new Pen(StoneEdge, edge)) {
            // Flat over the left half where the carving sits, then turning into the shaded side.
            Blend blend = new Blend(4);
            blend.Factors = new float[] { 0f, 0f, 0.3f, 1f };
            blend.Positions = new float[] { 0f, 0.5f, 0.8f, 1f };
            fill.Blend = blend;
            pen.LineJoin = LineJoin.Round;
            g.FillPath(fill, path);
            // A lit left rim gives the slab thickness without any texture.
            float inset = edge * 1.3f;
            g.DrawLine(light, r.X + inset, r.Y + Math.Min(arch, r.Height) * 0.9f, r.X + inset, r.Bottom - inset);
            g.DrawPath(pen, path);
        }
    }

    public static void Tombstone(Graphics g, RectangleF box, Tier tier, bool anonymous) {
        // Designed in a 100-unit square, then scaled; pen widths scale along with it.
        float k = Math.Min(box.Width, box.Height) / 100f;
        if (k <= 0) return;
        GraphicsState saved = g.Save();
        g.TranslateTransform(box.X + (box.Width - 100 * k) / 2, box.Y + (box.Height - 100 * k) / 2);
        g.ScaleTransform(k, k);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color body = anonymous ? Nameless : Stone, shade = anonymous ? NamelessShade : StoneDark;
        // A nameless window earns no gold; its marks are carved like the rest.
        Color trim = anonymous ? Groove : Gold;
        float edge = 3.2f;
        RectangleF stone;
        using (SolidBrush baseFill = new SolidBrush(shade))
        using (Pen baseEdge = new Pen(StoneEdge, edge)) {
            if (tier == Tier.State) {
                g.FillRectangle(baseFill, 4, 86, 92, 11);
                g.DrawRectangle(baseEdge, 4, 86, 92, 11);
                g.FillRectangle(baseFill, 13, 77, 74, 10);
                g.DrawRectangle(baseEdge, 13, 77, 74, 10);
                stone = new RectangleF(19, 4, 62, 74);
            } else if (tier == Tier.Grand) {
                g.FillRectangle(baseFill, 14, 84, 72, 12);
                g.DrawRectangle(baseEdge, 14, 84, 72, 12);
                stone = new RectangleF(21, 6, 58, 79);
            } else if (tier == Tier.Normal) {
                stone = new RectangleF(22, 18, 56, 78);
            } else {
                stone = new RectangleF(27, 46, 46, 50);
            }
        }
        float arch = stone.Width / 2;
        StoneBody(g, stone, arch, body, shade, edge);
        float cx = stone.X + stone.Width / 2;
        using (Pen groove = new Pen(Groove, 3.4f))
        using (Pen gold = new Pen(trim, 4.2f)) {
            groove.StartCap = groove.EndCap = LineCap.Round;
            gold.StartCap = gold.EndCap = LineCap.Round;
            if (tier == Tier.Normal) {
                // Two carved lines stand for a name and its dates.
                g.DrawLine(groove, cx - 13, stone.Y + 40, cx + 13, stone.Y + 40);
                g.DrawLine(groove, cx - 8, stone.Y + 52, cx + 8, stone.Y + 52);
            } else if (tier >= Tier.Grand) {
                // A gold band under the arch, as on the park's State stones, then the carved name.
                float top = stone.Y + 22;
                g.DrawLine(gold, stone.X + 9, top, stone.Right - 9, top);
                g.DrawLine(groove, cx - 14, top + 22, cx + 14, top + 22);
                g.DrawLine(groove, cx - 9, top + 34, cx + 9, top + 34);
            }
            if (tier == Tier.State) {
                // A trim inset along the outline marks the grandest stone.
                using (GraphicsPath inner = Slab(RectangleF.Inflate(stone, -5, -5), arch - 5))
                using (Pen frame = new Pen(Color.FromArgb(anonymous ? 150 : 220, trim), 2.2f))
                    g.DrawPath(frame, inner);
                using (Pen rule = new Pen(trim, 2.4f)) g.DrawLine(rule, 6, 86, 94, 86);
            }
        }
        g.Restore(saved);
    }

    public static void Chrysanthemum(Graphics g, float x, float y, float r) {
        if (r <= 0) return;
        using (GraphicsPath outer = Petals(x, y, r, 12, 0f, 0.42f, 0.9f))
        using (GraphicsPath inner = Petals(x, y, r * 0.64f, 9, 20f, 0.46f, 0.95f))
        using (SolidBrush outerFill = new SolidBrush(Color.FromArgb(255, 232, 235, 242)))
        using (SolidBrush innerFill = new SolidBrush(Color.White))
        using (SolidBrush heart = new SolidBrush(Color.FromArgb(255, 236, 206, 112)))
        using (Pen line = new Pen(Color.FromArgb(r < 6 ? 70 : 120, 120, 126, 146), Math.Max(0.4f, r * 0.06f))) {
            // Outlining the petals keeps the layers apart at seven pixels; below that the lines
            // would grey the whole flower, so they fade.
            g.FillPath(outerFill, outer);
            g.DrawPath(line, outer);
            g.FillPath(innerFill, inner);
            g.DrawPath(line, inner);
            float c = r * 0.22f;
            g.FillEllipse(heart, x - c, y - c, 2 * c, 2 * c);
        }
    }

    // A ring of `count` oval petals, each reaching from near the centre out to radius r.
    private static GraphicsPath Petals(float x, float y, float r, int count, float turn, float width, float length) {
        GraphicsPath all = new GraphicsPath(FillMode.Winding);
        using (Matrix m = new Matrix()) {
            for (int i = 0; i < count; i++) {
                using (GraphicsPath one = new GraphicsPath()) {
                    one.AddEllipse(x - r * width / 2, y - r, r * width, r * length);
                    m.Reset();
                    m.RotateAt(turn + i * 360f / count, new PointF(x, y));
                    one.Transform(m);
                    all.AddPath(one, false);
                }
            }
        }
        return all;
    }

    public static void Wreath(Graphics g, RectangleF box) {
        float s = Math.Min(box.Width, box.Height);
        if (s <= 0) return;
        float cx = box.X + box.Width / 2, cy = box.Y + (box.Height - s) / 2 + s * 0.42f, ring = s * 0.33f;
        using (Pen leaves = new Pen(Color.FromArgb(255, 46, 104, 68), s * 0.17f))
        using (Pen sprigs = new Pen(Color.FromArgb(255, 92, 156, 98), s * 0.035f))
        using (SolidBrush ribbon = new SolidBrush(Gold))
        using (Pen knot = new Pen(Color.FromArgb(255, 150, 116, 52), Math.Max(0.8f, s * 0.02f))) {
            g.DrawEllipse(leaves, cx - ring, cy - ring, 2 * ring, 2 * ring);
            // Short strokes across the ring read as foliage rather than a plain band.
            for (int i = 0; i < 16; i++) {
                double a = (i * 22.5 + 11) * Math.PI / 180;
                float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
                g.DrawLine(sprigs, cx + ca * ring * 0.82f, cy + sa * ring * 0.82f, cx + (ca * 1.12f - sa * 0.1f) * ring, cy + (sa * 1.12f + ca * 0.1f) * ring);
            }
            // Flowers all round except at the bottom, where the ribbon is tied.
            for (int i = 0; i < 7; i++) {
                double a = (-90 + i * 42 - 126) * Math.PI / 180;
                Chrysanthemum(g, cx + (float)Math.Cos(a) * ring, cy + (float)Math.Sin(a) * ring, s * 0.085f);
            }
            float by = cy + ring, t = s * 0.08f;
            PointF[] tails = {
                new PointF(cx - t * 0.6f, by), new PointF(cx - s * 0.2f, box.Bottom - s * 0.02f), new PointF(cx - s * 0.1f, box.Bottom - s * 0.08f),
                new PointF(cx, by + t * 0.6f), new PointF(cx + s * 0.1f, box.Bottom - s * 0.08f), new PointF(cx + s * 0.2f, box.Bottom - s * 0.02f),
                new PointF(cx + t * 0.6f, by) };
            g.FillPolygon(ribbon, tails);
            PointF[] bow = {
                new PointF(cx, by), new PointF(cx - t * 2.2f, by - t * 1.1f), new PointF(cx - t * 2.2f, by + t * 1.1f),
                new PointF(cx, by), new PointF(cx + t * 2.2f, by - t * 1.1f), new PointF(cx + t * 2.2f, by + t * 1.1f) };
            g.FillPolygon(ribbon, bow);
            g.DrawPolygon(knot, bow);
            g.FillEllipse(ribbon, cx - t * 0.7f, by - t * 0.7f, t * 1.4f, t * 1.4f);
            g.DrawEllipse(knot, cx - t * 0.7f, by - t * 0.7f, t * 1.4f, t * 1.4f);
        }
    }

    public static void Grass(Graphics g, float left, float right, float baseY, float height) {
        if (right <= left || height <= 0) return;
        // Fixed heights and leans instead of Random, so every preview draws the same tufts.
        float[] tall = { 0.7f, 1f, 0.55f, 0.9f, 0.65f, 0.95f };
        float[] lean = { -0.35f, 0.05f, 0.4f, -0.2f, 0.3f, -0.1f };
        int count = Math.Max(2, (int)((right - left) / (height * 0.3f)));
        float step = (right - left) / count;
        using (SolidBrush dark = new SolidBrush(Color.FromArgb(255, 62, 120, 78)))
        using (SolidBrush light = new SolidBrush(Color.FromArgb(255, 104, 168, 106))) {
            for (int i = 0; i < count; i++) {
                float x = left + (i + 0.5f) * step, h = height * tall[i % tall.Length];
                PointF[] blade = {
                    new PointF(x - step * 0.55f, baseY),
                    new PointF(x + lean[i % lean.Length] * height, baseY - h),
                    new PointF(x + step * 0.55f, baseY) };
                g.FillPolygon(i % 2 == 0 ? dark : light, blade);
            }
        }
    }

    public static Bitmap RenderIcon(int size) {
        int n = Math.Max(1, size);
        Bitmap b = new Bitmap(n, n, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(b)) {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool tiny = n < 24;
            // Thicker relative strokes when small, so the outline survives at 16 px.
            float edge = tiny ? 1.4f : Math.Max(1.6f, n * 0.036f);
            float half = edge / 2;
            RectangleF stone = new RectangleF(n * 0.22f + half, n * 0.04f + half, n * 0.62f - edge, n * 0.92f - edge);
            StoneBody(g, stone, stone.Width / 2, Stone, StoneDark, edge);
            if (!tiny) {
                using (Pen groove = new Pen(Groove, Math.Max(1.5f, n * 0.05f))) {
                    groove.StartCap = groove.EndCap = LineCap.Round;
                    // Two carved lines: a name and its dates.
                    float cx = stone.X + stone.Width / 2, top = stone.Y + stone.Height * 0.36f;
                    g.DrawLine(groove, cx - stone.Width * 0.2f, top, cx + stone.Width * 0.2f, top);
                    g.DrawLine(groove, cx - stone.Width * 0.12f, top + stone.Height * 0.13f, cx + stone.Width * 0.12f, top + stone.Height * 0.13f);
                }
            }
            // The flower overlaps the stone's foot; a dark halo keeps it visible on a light taskbar.
            float fr = n * (tiny ? 0.24f : 0.2f), fx = n * 0.27f, fy = n * 0.76f;
            using (GraphicsPath petals = Petals(fx, fy, fr, 14, 0f, 0.36f, 0.9f))
            using (Pen halo = new Pen(StoneEdge, Math.Max(2f, n * 0.05f))) {
                halo.LineJoin = LineJoin.Round;
                g.DrawPath(halo, petals);
            }
            if (n < 64) {
                // Petal outlines turn grey below about 64 px, so smaller icons get a plain white
                // rosette.
                using (GraphicsPath petals = Petals(fx, fy, fr, 10, 0f, 0.5f, 0.95f))
                using (SolidBrush white = new SolidBrush(Color.White))
                using (SolidBrush heart = new SolidBrush(Color.FromArgb(255, 236, 196, 90))) {
                    g.FillPath(white, petals);
                    g.FillEllipse(heart, fx - fr * 0.38f, fy - fr * 0.38f, fr * 0.76f, fr * 0.76f);
                }
            } else {
                Chrysanthemum(g, fx, fy, fr);
            }
        }
        return b;
    }
}
}
