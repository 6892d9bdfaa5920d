/*
 * Lays out and paints a scrollable grid of gravestones, one per Grave, below a header with the
 * day's title and summary, and can dock a detail image under the grid. Columns, Cell and StoneRect
 * are pure functions of width and scale s, so Paint, HitTest and ContentHeight agree on where each
 * stone sits as long as callers pass all three the same width and s. Paint clips to the area above
 * v.Reserved and shifts everything up by v.ScrollY for the header, ground strips and stones. It
 * then restores the unscrolled state to draw the detail panel. Render wraps Paint into a new
 * bitmap, and BoardLines and DetailOf only build text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;

namespace WindowFuneral
{
    public static class ParkPainter
    {
        /// <summary>
        /// Also fills the disc that covers part of the sun in DrawHeader, so changing it changes
        /// the moon's shape too.
        /// </summary>
        public static readonly Color SkyTop = Color.FromArgb(255, 19, 23, 42);
        public static readonly Color SkyBottom = Color.FromArgb(255, 28, 38, 56);
        static readonly Color Ground = Color.FromArgb(255, 30, 62, 50);
        static readonly Color GroundEdge = Color.FromArgb(255, 56, 104, 76);
        static readonly Color Carved = Color.FromArgb(255, 48, 52, 66);
        /// <summary>
        /// Indexed by (int)DayOfWeek, which runs from 0 for Sunday to 6 for Saturday, so the order
        /// must start with Sunday.
        /// </summary>
        static readonly string[] WeekDays = { "일", "월", "화", "수", "목", "금", "토" };

        /// <summary>
        /// Base sizes in unscaled pixels, and every use multiplies them by the scale s.
        /// </summary>
        public const float CellW = 136f, CellH = 172f, HeaderH = 84f, Side = 22f;

        public static string DayTitle(DateTime day)
        {
            return day.Year + "년 " + day.Month + "월 " + day.Day + "일 " + WeekDays[(int)day.DayOfWeek] + "요일";
        }
        public static string DayShort(DateTime day)
        {
            return day.Month + "월 " + day.Day + "일 (" + WeekDays[(int)day.DayOfWeek] + ")";
        }

        /// <summary>
        /// Example: width 1000 and s 1 give (1000 - 44) / 136 = 7.03, so 7 columns. Max keeps at
        /// least one column when the view is narrower than a cell, so the divisions by cols
        /// elsewhere never divide by zero.
        /// </summary>
        public static int Columns(int width, float s)
        {
            return Math.Max(1, (int)((width - Side * 2 * s) / (CellW * s)));
        }

        /// <summary>
        /// Rows are rounded up, and there is at least one row even with no graves, plus a 24*s
        /// bottom margin. Example: 10 graves in 7 columns give 2 rows, so 84 + 344 + 24 = 452 at s
        /// 1.
        /// </summary>
        public static int ContentHeight(int width, int count, float s)
        {
            int cols = Columns(width, s);
            int rows = (count + cols - 1) / cols;
            return (int)Math.Ceiling(HeaderH * s + Math.Max(1, rows) * CellH * s + 24 * s);
        }

        public static RectangleF Cell(int index, int width, float s)
        {
            int cols = Columns(width, s);
            float cw = cols * CellW * s;
            // Centers the grid but never starts left of the Side margin. With width 1000 and s 1,
            // cw is 952 and (1000 - 952) / 2 = 24 beats 22, so index 8 lands in column 1, row 1,
            // at (160, 256).
            float origin = Math.Max(Side * s, (width - cw) / 2f);
            return new RectangleF(origin + (index % cols) * CellW * s, HeaderH * s + (index / cols) * CellH * s, CellW * s, CellH * s);
        }

        // The visible body (slab + rounded top).
        public static RectangleF StoneRect(RectangleF cell, Tier tier, float s)
        {
            // Any tier other than Grand, Normal or Infant falls through to the last value, the
            // largest stone at 112 by 124.
            int w = tier == Tier.Grand ? 108 : tier == Tier.Normal ? 98 : tier == Tier.Infant ? 70 : 112;
            int h = tier == Tier.Grand ? 116 : tier == Tier.Normal ? 100 : tier == Tier.Infant ? 64 : 124;
            // A State stone ends 10*s higher than the others, which leaves room for the platform
            // DrawGrave puts under it.
            float bottom = cell.Bottom - (tier == Tier.State ? 34 : 24) * s;
            return new RectangleF(cell.X + (cell.Width - w * s) / 2f, bottom - h * s, w * s, h * s);
        }

        static float ArchOf(Tier tier, float s)
        {
            // Height of the rounded top for each tier, with the same fall-through as StoneRect.
            return (tier == Tier.Grand ? 34 : tier == Tier.Normal ? 30 : tier == Tier.Infant ? 20 : 36) * s;
        }

        public static int HitTest(Point p, int width, IList<Grave> graves, int scrollY, float s)
        {
            if (graves == null) return -1;
            // Adding scrollY turns a view point into the content coordinates that Cell returns,
            // the same shift Paint applies through its transform.
            PointF q = new PointF(p.X, p.Y + scrollY);
            for (int i = 0; i < graves.Count; i++)
            {
                RectangleF r = StoneRect(Cell(i, width, s), graves[i].Life.Tier, s);
                // The 4*s margin lets clicks just outside the stone still count. The first
                // matching index wins, and -1 means nothing was hit.
                r.Inflate(4 * s, 4 * s);
                if (r.Contains(q)) return i;
            }
            return -1;
        }

        // Tonight's place: how many windows gave up today, and the quiet records among them.
        public static string DayLine(IList<Grave> graves)
        {
            // Totals is built from this list alone, so the line describes only the graves passed
            // in. The loop would fail on null, which is why DrawHeader passes an empty list
            // instead.
            Totals t = new Totals();
            foreach (Grave g in graves) Graveyard.Add(t, g);
            if (t.Count == 0) return "아직 아무도 떠나지 않았다.";
            string s = Wording.Count(t.Count) + "위";
            if (t.Oldest != null) s += " · 최장수 " + Eulogy.AgeOf(t.Oldest.Life);
            s += " · 개명 " + Wording.Count(t.Renames) + "번 · 부름 " + Wording.Count(t.Calls) + "번";
            return s;
        }

        // ------------------------------------------------------------------ drawing

        public static void Paint(Graphics g, Size view, float s, ParkView v)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Clamping to 1 avoids a zero-sized gradient rectangle. Extending it one pixel past
            // each edge lets the gradient cover rows 0 and view.Height-1 fully.
            using (LinearGradientBrush sky = new LinearGradientBrush(new Rectangle(0, -1, Math.Max(1, view.Width), Math.Max(1, view.Height) + 2), SkyTop, SkyBottom, 90f))
                g.FillRectangle(sky, 0, 0, view.Width, view.Height);

            // Saved before the clip and translate, so the Restore below returns to unclipped,
            // unscrolled drawing for the detail panel.
            GraphicsState saved = g.Save();
            // zone is the height left above the bottom strip of v.Reserved pixels, and it is at
            // least 1.
            int zone = Math.Max(1, view.Height - v.Reserved);
            g.SetClip(new Rectangle(0, 0, view.Width, zone));
            g.TranslateTransform(0, -v.ScrollY);

            DrawHeader(g, view.Width, s, v);

            int count = v.Graves == null ? 0 : v.Graves.Count;
            int cols = Columns(view.Width, s);
            int rows = Math.Max(1, (count + cols - 1) / cols);
            for (int row = 0; row < rows; row++)
            {
                float rowY = HeaderH * s + row * CellH * s;
                // Skips rows wholly outside the visible zone, both ground and stones. Example:
                // rowY 600 with ScrollY 0 and zone 500 is skipped.
                if (rowY - v.ScrollY > zone || rowY + CellH * s - v.ScrollY < 0) continue;
                // Ground is drawn before the row's stones, so the stones sit over the strip, 30*s
                // above the cell bottom.
                DrawGround(g, view.Width, rowY + CellH * s - 30 * s, s);
                for (int i = row * cols; i < Math.Min(count, (row + 1) * cols); i++)
                    DrawGrave(g, v.Graves[i], Cell(i, view.Width, s), s, i == v.Selected, i == v.Hover);
            }
            // With no graves the loop still runs one row, so one ground strip is drawn under the
            // message.
            if (count == 0) DrawEmpty(g, view.Width, s);

            g.Restore(saved);
            // Drawn after Restore, so the panel stays fixed at the bottom whatever the scroll. The
            // image is centered, or pinned to x 0 when it is wider than the view.
            if (v.Detail != null)
            {
                using (SolidBrush panel = new SolidBrush(Color.FromArgb(255, 15, 17, 28)))
                using (Pen rule = new Pen(Color.FromArgb(60, Glyphs.Gold), Math.Max(1f, s)))
                {
                    g.FillRectangle(panel, 0, zone, view.Width, view.Height - zone);
                    g.DrawLine(rule, 0, zone, view.Width, zone);
                }
                g.DrawImageUnscaled(v.Detail, Math.Max(0, (view.Width - v.Detail.Width) / 2), zone + 2);
            }
        }

        static void DrawHeader(Graphics g, int width, float s, ParkView v)
        {
            // d is the disc diameter. The second disc, in sky color and shifted up and left,
            // covers most of the first and leaves a crescent.
            float sx = width - 74 * s, sy = 20 * s, d = 34 * s;
            using (SolidBrush sun = new SolidBrush(Color.FromArgb(255, 0xF0, 0xEA, 0xCC)))
            using (SolidBrush cover = new SolidBrush(SkyTop))
            using (SolidBrush star = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
            {
                g.FillEllipse(sun, sx, sy, d, d);
                g.FillEllipse(cover, sx - d * 0.3f, sy - d * 0.12f, d, d);
                // starX is a percentage of width and starY is in unscaled pixels, so stars spread
                // out with the window. Indices 0, 3 and 6 are drawn larger.
                int[] starX = { 31, 52, 64, 78, 90, 44, 71 };
                int[] starY = { 14, 30, 9, 26, 44, 52, 58 };
                for (int i = 0; i < starX.Length; i++)
                {
                    float sz = (i % 3 == 0 ? 2.2f : 1.4f) * s;
                    g.FillEllipse(star, width * starX[i] / 100f, starY[i] * s, sz, sz);
                }
            }
            using (Font title = new Font("Malgun Gothic", 18f * s, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font line = new Font("Malgun Gothic", 12.5f * s, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush ink = new SolidBrush(CardPainter.Ink))
            using (SolidBrush dim = new SolidBrush(CardPainter.Dim))
            {
                g.DrawString(DayTitle(v.Day), title, ink, Side * s, 18 * s);
                // A null Graves is swapped for an empty list because DayLine enumerates it.
                g.DrawString(DayLine(v.Graves ?? new List<Grave>()), line, dim, Side * s + 1 * s, 48 * s);
            }
        }

        static void DrawGround(Graphics g, int width, float y, float s)
        {
            using (GraphicsPath path = Glyphs.RoundRect(8 * s, y, width - 16 * s, 26 * s, 13 * s))
            using (SolidBrush fill = new SolidBrush(Ground))
            using (Pen edge = new Pen(GroundEdge, Math.Max(1f, 1.5f * s)))
            {
                g.FillPath(fill, path);
                // Only the top edge gets a border: two quarter arcs matching the 13*s corner
                // radius and a line between them. 21*s is 8*s inset plus 13*s radius.
                g.DrawArc(edge, 8 * s, y, 26 * s, 26 * s, 180, 90);
                g.DrawLine(edge, 21 * s, y, width - 21 * s, y);
                g.DrawArc(edge, width - 34 * s, y, 26 * s, 26 * s, 270, 90);
            }
        }

        static void DrawEmpty(Graphics g, int width, float s)
        {
            using (Font f = new Font("Malgun Gothic", 14f * s, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush dim = new SolidBrush(CardPainter.Dim))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString("이날은 떠난 창이 없다. 묘역이 고요하다.", f, dim, new RectangleF(0, HeaderH * s + 44 * s, width, 30 * s), sf);
        }

        static void DrawGrave(Graphics g, Grave grave, RectangleF cell, float s, bool selected, bool hover)
        {
            Death d = grave.Life;
            Tier tier = d.Tier;
            RectangleF r = StoneRect(cell, tier, s);
            float arch = ArchOf(tier, s);

            using (SolidBrush shade = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                g.FillEllipse(shade, r.X - 8 * s, r.Bottom + (tier == Tier.State ? 4 : -4) * s, r.Width + 16 * s, 12 * s);

            if (tier == Tier.State)
            {
                // Starts one device pixel above the stone bottom so no gap shows, and fills most
                // of the extra 10*s the State stone was raised.
                RectangleF platform = new RectangleF(r.X - 8 * s, r.Bottom - 1, r.Width + 16 * s, 11 * s);
                using (SolidBrush fill = new SolidBrush(Glyphs.StoneDark))
                using (Pen edge = new Pen(Glyphs.StoneEdge, 2 * s))
                {
                    g.FillRectangle(fill, platform);
                    g.DrawRectangle(edge, platform.X, platform.Y, platform.Width, platform.Height);
                }
            }

            Color body = d.Anonymous ? Glyphs.Nameless : Glyphs.Stone;
            Color shadow = d.Anonymous ? Glyphs.NamelessShade : Glyphs.StoneDark;
            Glyphs.StoneBody(g, r, arch, body, shadow, 2 * s);

            if (tier == Tier.State)
            {
                using (Pen line = new Pen(Glyphs.Gold, 2 * s))
                    g.DrawLine(line, r.X + 10 * s, r.Y + arch + 2 * s, r.Right - 10 * s, r.Y + arch + 2 * s);
            }
            if (selected || hover)
            {
                using (GraphicsPath path = Glyphs.Slab(r, arch))
                using (Pen frame = new Pen(selected ? Glyphs.Gold : Color.FromArgb(170, 255, 255, 255), (selected ? 2.6f : 1.6f) * s))
                    g.DrawPath(frame, path);
            }

            // Caps the name at this many wrapped lines per tier.
            int nameLines = tier == Tier.State ? 4 : tier == Tier.Infant ? 2 : 3;
            float nameSize = (tier == Tier.Infant ? 9.5f : 11f) * s;
            using (Font nameFont = new Font("Malgun Gothic", nameSize, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font ageFont = new Font("Malgun Gothic", (tier == Tier.Infant ? 9f : 10f) * s, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush carved = new SolidBrush(Carved))
            using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                sf.Alignment = StringAlignment.Center;
                sf.FormatFlags |= StringFormatFlags.NoWrap;
                float pad = 7 * s;
                float line = nameFont.GetHeight(g) * 1.10f;
                List<string> lines = CardPainter.Wrap(g, d.Name, nameFont, r.Width - pad * 2, nameLines);
                float ageH = ageFont.GetHeight(g);
                // Names start below most of the arch so they stay on the flat face. The Max(0,
                // ...) pins them to the top when they overflow. Example: top 40, bottom 120 and 3
                // lines of 15 give 17.5, so drawing starts at 57.5.
                float top = r.Y + arch * (tier == Tier.Infant ? 0.85f : 0.80f);
                float bottom = r.Bottom - ageH - 9 * s;
                float last = top + Math.Max(0, (bottom - top - lines.Count * line) / 2);
                foreach (string item in lines)
                {
                    g.DrawString(item, nameFont, carved, new RectangleF(r.X, last, r.Width, line + 2), sf);
                    last += line;
                }
                // The age sits at the stone's base on its own, wherever the name block ended.
                g.DrawString(Wording.Age(d.Age), ageFont, carved, new RectangleF(r.X, r.Bottom - ageH - 6 * s, r.Width, ageH + 2), sf);
            }

            // Matches the platform, so grass and flowers stand on it for State stones.
            float baseY = r.Bottom + (tier == Tier.State ? 10 : 0) * s;
            Glyphs.Grass(g, r.X - 10 * s, r.X - 1 * s, baseY + 1 * s, 7 * s);
            Glyphs.Grass(g, r.Right + 1 * s, r.Right + 10 * s, baseY + 1 * s, 7 * s);
            // Compares the underlying enum values, so Grand and any tier ordered after it get the
            // left flower. Only State gets the right one.
            if (tier >= Tier.Grand) Glyphs.Chrysanthemum(g, r.X - 2 * s, baseY - 7 * s, 8 * s);
            if (tier == Tier.State) Glyphs.Chrysanthemum(g, r.Right + 2 * s, baseY - 7 * s, 8 * s);
        }

        public static Bitmap Render(Size size, float s, ParkView v)
        {
            // The caller owns the returned bitmap and must dispose it, while the Graphics is
            // disposed here.
            Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) Paint(g, size, s, v);
            return bmp;
        }

        public static List<string> BoardLines(Totals t)
        {
            List<string> l = new List<string>();
            l.Add("지금까지 " + Wording.Count(t.Count) + "위 · " + Wording.Count(t.Days) + "일");
            l.Add("국장 " + Wording.Count(t.State) + " · 성대한 장례 " + Wording.Count(t.Grand));
            l.Add("부고 " + Wording.Count(t.Normal) + " · 요절 " + Wording.Count(t.Infant));
            // Each record line appears only when its Totals entry is set, with names cut by
            // Naming.Shorten to 18.
            if (t.Oldest != null) l.Add("최장수  " + Naming.Shorten(t.Oldest.Life.Name, 18) + " (" + Eulogy.AgeOf(t.Oldest.Life) + ")");
            if (t.MostRenamed != null) l.Add("개명왕  " + Naming.Shorten(t.MostRenamed.Life.Name, 18) + " (" + Wording.Count(t.MostRenamed.Life.Renames) + "번)");
            if (t.MostCalled != null) l.Add("인기인  " + Naming.Shorten(t.MostCalled.Life.Name, 18) + " (" + Wording.Count(t.MostCalled.Life.Calls) + "번)");
            return l;
        }

        public static Obituary DetailOf(Grave grave)
        {
            Death d = grave.Life;
            Obituary o = Eulogy.Single(d, grave.Flavor);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture fixes the HH:mm format regardless of the user's locale. When d.Old
            // is set, a question mark replaces the birth time.
            o.Sub += " · " + (d.Old ? "?" : d.Born.ToString("HH:mm", inv)) + "~" + d.Died.ToString("HH:mm", inv);
            // The notes from Eulogy.Single are replaced with NotesOf plus at most one parting
            // note, and Shutdown takes precedence over a nonzero Group.
            o.Notes.Clear();
            o.Notes.AddRange(Eulogy.NotesOf(d));
            if (d.Shutdown) o.Notes.Add("PC가 꺼지던 순간 다른 창들과 함께 떠났다.");
            else if (grave.Group != 0) o.Notes.Add("합동 영결식으로 다른 창들과 함께 떠났다.");
            return o;
        }
    }
}
