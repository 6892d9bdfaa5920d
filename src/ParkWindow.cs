/*
 * Shows the memorial park window: a left column with a totals board above a list of days, and a
 * canvas on the right that lays out the chosen day's graves and can scroll. Reload pulls days and
 * totals from the Graveyard. Selecting a list row calls Show, and Show hands that day's graves to
 * the canvas. The canvas keeps its scroll, hover, selection and rendered detail card in one
 * ParkView, and ParkPainter does the layout, hit testing and drawing. Snapshot forces handles and
 * layout so the whole form can be drawn into a bitmap without ever being shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace WindowFuneral
{
    // 추모 공원 — 테두리를 가진 정상 창이라 최소화·닫기에 그대로 반응하고,
    // 비석이 화면보다 많으면 세로로 넘긴다.
    internal sealed class ParkWindow : Form
    {
        /// <summary>
        /// Background of the form, the day list and the board; Pick fills the selected day row.
        /// </summary>
        private static readonly Color Back = Color.FromArgb(22, 25, 36);
        private static readonly Color Pick = Color.FromArgb(46, 52, 76);

        private readonly Graveyard yard;
        /// <summary>
        /// DPI scale factor, horizontal DPI over 96, so 144 DPI gives 1.5; every pixel size below,
        /// and the board and canvas drawing, is multiplied by it.
        /// </summary>
        private readonly float s;
        private readonly ListBox days = new ListBox();
        private readonly Board board = new Board();
        private readonly Canvas canvas = new Canvas();
        /// <summary>
        /// Parallel to days.Items: row i of the list draws and opens dayList[i], so Reload rebuilds
        /// both together.
        /// </summary>
        private List<DayInfo> dayList = new List<DayInfo>();
        /// <summary>
        /// Day currently on the canvas; Reload(false) keeps it selected if it is still among the
        /// listed days.
        /// </summary>
        private DateTime current = DateTime.Today;

        public ParkWindow(Graveyard yard)
        {
            this.yard = yard;
            // DPI is read before any size is set, because the client and minimum sizes depend on
            // s.
            using (Graphics g = CreateGraphics()) s = g.DpiX / 96f;
            Text = "창 장례식장 — 추모 공원";
            // If icon extraction fails, the error is ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            BackColor = Back;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)(1040 * s), (int)(680 * s));
            MinimumSize = new Size((int)(740 * s), (int)(600 * s));
            KeyPreview = true;

            Panel left = new Panel();
            left.Dock = DockStyle.Left;
            left.Width = (int)(214 * s);
            left.BackColor = Back;

            board.Dock = DockStyle.Top;
            board.Height = (int)(186 * s);
            board.Scale = s;

            days.Dock = DockStyle.Fill;
            days.BorderStyle = BorderStyle.None;
            days.BackColor = Back;
            days.ForeColor = CardPainter.Soft;
            days.DrawMode = DrawMode.OwnerDrawFixed;
            days.ItemHeight = (int)(34 * s);
            days.IntegralHeight = false;
            days.DrawItem += DrawDay;
            // The bounds check covers a selection of -1, which the list reports when nothing is
            // chosen.
            days.SelectedIndexChanged += delegate
            {
                if (days.SelectedIndex >= 0 && days.SelectedIndex < dayList.Count)
                {
                    Show(dayList[days.SelectedIndex].Day);
                }
            };
            // Docking is laid out starting from the last control added. The board therefore claims
            // the top first and the list fills what remains. The same order lets the left panel
            // take its strip before the canvas fills the rest.
            left.Controls.Add(days);
            left.Controls.Add(board);
            canvas.Dock = DockStyle.Fill;
            canvas.Scale = s;
            Controls.Add(canvas);
            Controls.Add(left);
            // Opens on today with its graves loaded, so the form is complete before it is shown or
            // snapshotted.
            Reload(true);
        }

        // 날짜 목록과 합계를 다시 읽는다. 오늘은 무덤이 없어도 늘 맨 위에 둔다.
        public void Reload(bool today)
        {
            dayList = yard.Days();
            // Only the first entry is checked for today. When it is missing, a row with no graves
            // is put in front, so the list is never empty and index 0 is a valid fallback.
            if (dayList.Count == 0 || dayList[0].Day != DateTime.Today)
            {
                dayList.Insert(0, new DayInfo { Day = DateTime.Today });
            }
            if (today)
            {
                current = DateTime.Today;
            }
            days.BeginUpdate();
            days.Items.Clear();
            // If current is not among the days, the first row, today, stays chosen.
            int chosen = 0;
            for (int i = 0; i < dayList.Count; i++)
            {
                days.Items.Add(dayList[i]);
                if (dayList[i].Day == current)
                {
                    chosen = i;
                }
            }
            days.EndUpdate();
            board.Totals = yard.Sum();
            board.Invalidate();
            // Snaps current to the chosen day, so a day that vanished from the yard falls back to
            // today.
            current = dayList[chosen].Day;
            // Setting SelectedIndex raises SelectedIndexChanged, which calls Show itself, so the
            // method returns to avoid showing twice. When the row is already selected no event
            // fires, so Show is called directly to refresh that day's graves.
            if (days.SelectedIndex != chosen)
            {
                days.SelectedIndex = chosen;
                return;
            }
            Show(current);
        }

        /// <summary>
        /// Selects a stone on the canvas by index; an index outside the day's graves clears the
        /// selection instead.
        /// </summary>
        public void PickStone(int index)
        {
            canvas.Pick(index);
        }

        // 화면에 띄우지 않고도 그릴 수 있게 모든 컨트롤의 핸들을 미리 만든다.
        private static void Touch(Control c)
        {
            // Reading Handle forces the control's window to be created.
            IntPtr h = c.Handle;
            foreach (Control child in c.Controls)
            {
                Touch(child);
            }
        }

        // 스냅샷은 창을 띄우지 않고 DrawToBitmap으로 그린다.
        public Bitmap Snapshot(int pick)
        {
            // Handles come first, then layout, so docked children have real sizes before the pick
            // scrolls the canvas and DrawToBitmap runs. The caller owns the returned bitmap.
            Touch(this);
            PerformLayout();
            canvas.Pick(pick);
            Bitmap b = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
            return b;
        }

        private void Show(DateTime day)
        {
            // 다시 그리는 것과 다른 날로 가는 것은 다르다 — 전자는 제자리, 후자는 맨 위로.
            bool keepPlace = day == current && canvas.Day == day;
            // canvas.Day starts at DateTime.MinValue, so the first Show of a new window never
            // keeps place.
            current = day;
            canvas.SetDay(day, yard.Day(day), keepPlace);
        }

        private void DrawDay(object sender, DrawItemEventArgs e)
        {
            // A row with no matching dayList entry, including index -1, draws nothing.
            if (e.Index < 0 || e.Index >= dayList.Count)
            {
                return;
            }
            DayInfo info = dayList[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(sel ? Pick : Back))
            using (SolidBrush ink = new SolidBrush(sel ? CardPainter.Ink : CardPainter.Soft))
            using (SolidBrush countInk = new SolidBrush(info.Count == 0 ? CardPainter.Dim : Glyphs.Gold))
            using (Font f = new Font("Malgun Gothic", 13f * s, sel ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat center = new StringFormat())
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The format named center right-aligns the count and centres it vertically in the
                // row rectangle, which stops 14 * s short of the right edge.
                center.Alignment = StringAlignment.Far;
                center.LineAlignment = StringAlignment.Center;
                // Top of a vertically centred line: a 34-pixel row with a 17-pixel font height
                // puts y 8.5 pixels below the row top.
                float y = e.Bounds.Y + (e.Bounds.Height - f.GetHeight(e.Graphics)) / 2f;
                // Today's row gets a fixed label; other days get the short date from ParkPainter.
                string label = info.Day == DateTime.Today ? "오늘" : ParkPainter.DayShort(info.Day);
                e.Graphics.DrawString(label, f, ink, e.Bounds.X + 16 * s, y);
                e.Graphics.DrawString(Wording.Count(info.Count) + "위", f, countInk,
                    new RectangleF(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 14 * s, e.Bounds.Height), center);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window and is reported as handled, so no control sees it.
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 합계를 보여 주는 머리판.
        private sealed class Board : Control
        {
            /// <summary>
            /// Replaced by Reload, which then invalidates the board.
            /// </summary>
            public Totals Totals = new Totals();
            public float Scale = 1;

            public Board()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                float s = Scale;
                Graphics g = e.Graphics;
                g.Clear(Back);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                Glyphs.Tombstone(g, new RectangleF(12 * s, 10 * s, 40 * s, 40 * s), Tier.Grand, false);
                using (Font head = new Font("Malgun Gothic", 17 * s, FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font body = new Font("Malgun Gothic", 12 * s, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush ink = new SolidBrush(CardPainter.Ink))
                using (SolidBrush dim = new SolidBrush(CardPainter.Dim))
                using (Pen rule = new Pen(Color.FromArgb(36, 255, 255, 255)))
                {
                    g.DrawString("추모 공원", head, ink, 56 * s, 18 * s);
                    float y = 60 * s;
                    // Each line is shortened in the middle to the board width less 28 * s of
                    // margin, and lines step down by 1.3 times the font height.
                    foreach (string line in ParkPainter.BoardLines(Totals))
                    {
                        string shown = CardPainter.FitMiddle(g, line, body, Width - 28 * s);
                        g.DrawString(shown, body, dim, 16 * s, y);
                        y += body.GetHeight(g) * 1.3f;
                    }
                    // Separator along the bottom pixel row, inset 14 * s from each side.
                    g.DrawLine(rule, 14 * s, Height - 1, Width - 14 * s, Height - 1);
                }
            }
        }

        private sealed class Canvas : Control
        {
            /// <summary>
            /// Day the canvas last received; it starts as DateTime.MinValue, so it matches no real
            /// day.
            /// </summary>
            public DateTime Day { get { return view.Day; } }

            /// <summary>
            /// Shared state for painting and hit testing: day, graves, hover, selection, scroll
            /// offset and the detail bitmap, which this canvas disposes.
            /// </summary>
            private readonly ParkView view = new ParkView();
            private readonly VScrollBar bar = new VScrollBar();
            /// <summary>
            /// needBar and maxScroll are recomputed by Fit, and read by ViewWidth and the wheel
            /// handler.
            /// </summary>
            private bool needBar;
            private int maxScroll;
            public float Scale = 1;

            public Canvas()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                bar.Dock = DockStyle.Right;
                bar.Visible = false;
                // Every change of the bar, whether from dragging, the wheel or Fit, becomes the
                // view's scroll offset and triggers a hover recheck.
                bar.ValueChanged += delegate
                {
                    view.ScrollY = bar.Value;
                    Invalidate();
                    Rehover();
                };
                Controls.Add(bar);
                view.Day = DateTime.MinValue;
            }

            /// <summary>
            /// Layout width excluding the scroll bar when it is shown, never below 1.
            /// </summary>
            private int ViewWidth { get { return Math.Max(1, ClientSize.Width - (needBar ? bar.Width : 0)); } }

            public void SetDay(DateTime day, List<Grave> graves, bool keepPlace)
            {
                view.Day = day;
                view.Graves = graves;
                view.Hover = -1;
                // A new day starts at the top. The same day keeps its scroll, and also its
                // selection while that index still exists.
                if (!keepPlace)
                {
                    view.ScrollY = 0;
                }
                // Select(-1) also drops the detail card and calls Fit; the kept-selection path
                // only needs Fit to clamp the scroll to the new content.
                if (!keepPlace || view.Selected >= graves.Count)
                {
                    Select(-1);
                }
                else
                {
                    Fit();
                }
                Invalidate();
                Rehover();
            }

            // 스크롤로 내용이 움직이면 실제 커서 아래의 비석을 다시 찾는다.
            private void Rehover()
            {
                // PointToClient needs a window handle, and a hidden canvas has no cursor over it.
                if (!IsHandleCreated || !Visible)
                {
                    return;
                }
                Point p = PointToClient(Control.MousePosition);
                // A cursor outside the canvas, or below the list zone, hovers nothing.
                int h = ClientRectangle.Contains(p) ? Hit(p) : -1;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                if (h == view.Hover)
                {
                    return;
                }
                view.Hover = h;
                Invalidate();
            }

            /// <summary>
            /// Height of the scrollable list area: the client height minus view.Reserved, at least
            /// 1.
            /// </summary>
            private int ListZone { get { return Math.Max(1, ClientSize.Height - view.Reserved); } }

            private void Fit()
            {
                int count = view.Graves.Count;
                // Whether a bar is needed is judged at full width. The content height is then
                // measured again at the narrower ViewWidth, since the bar takes room from the
                // layout.
                needBar = ParkPainter.ContentHeight(Math.Max(1, ClientSize.Width), count, Scale) > ListZone;
                bar.Visible = needBar;
                int total = ParkPainter.ContentHeight(ViewWidth, count, Scale);
                int page = Math.Max(1, ListZone);
                maxScroll = Math.Max(0, total - ListZone);
                // Current scroll clamped to 0..maxScroll: content shrinking from 1000 to 700 in a
                // 400-pixel zone turns a scroll of 600 into 300.
                int keep = Math.Max(0, Math.Min(maxScroll, view.ScrollY));
                bar.Minimum = 0;
                // The scroll bar can only reach Maximum - LargeChange + 1, so adding page - 1
                // makes maxScroll the last reachable value. Content 1000 with a 400-pixel zone gives
                // maxScroll 600, Maximum 999 and LargeChange 400, so the top Value is 600.
                bar.Maximum = maxScroll + page - 1;
                bar.LargeChange = page;
                // Arrow clicks move 40 * s pixels.
                bar.SmallChange = Math.Max(1, (int)(40 * Scale));
                view.ScrollY = keep;
                // keep never exceeds Maximum because page is at least 1, so the assignment stays
                // in range. It raises ValueChanged, which copies the same value back into the
                // view.
                if (bar.Value != keep)
                {
                    bar.Value = keep;
                }
            }

            private void Select(int index)
            {
                view.Selected = index;
                // Each selection renders a fresh detail bitmap, so the old one is disposed before
                // it is replaced.
                if (view.Detail != null)
                {
                    view.Detail.Dispose();
                    view.Detail = null;
                }
                // Out-of-range indexes, including -1 from a click on empty space, clear the
                // selection.
                if (index < 0 || index >= view.Graves.Count)
                {
                    view.Selected = -1;
                    Fit();
                    return;
                }
                view.Detail = CardPainter.Render(ParkPainter.DetailOf(view.Graves[index]), Scale);
                // Fit runs before the cell is measured, so ViewWidth and ListZone match the bar's
                // current state.
                Fit();
                // 상세 카드가 펼쳐진 뒤에도 고른 비석이 보이도록 스크롤을 맞춘다.
                RectangleF cell = ParkPainter.Cell(index, ViewWidth, Scale);
                // showBottom is the smallest scroll that shows the cell's bottom, and showTop is the
                // largest that still shows its top. showTop is applied last, so the top wins when the
                // cell is taller than the list zone. A cell from 500 to 620 with a 400-pixel zone allows
                // scroll from 220 to 500.
                int showBottom = (int)Math.Ceiling(cell.Bottom) - ListZone;
                int showTop = (int)cell.Top;
                if (view.ScrollY < showBottom)
                {
                    view.ScrollY = showBottom;
                }
                if (view.ScrollY > showTop)
                {
                    view.ScrollY = showTop;
                }
                // The final Fit clamps the adjusted scroll to maxScroll and moves the bar to it.
                Fit();
            }

            public void Pick(int index)
            {
                Select(index);
                // Repaints even when Select leaves the scroll and bar unchanged.
                Invalidate();
            }

            private int Hit(Point p)
            {
                // Points below the list zone never hit a stone.
                return p.Y < ListZone ? ParkPainter.HitTest(p, ViewWidth, view.Graves, view.ScrollY, Scale) : -1;
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // A new size changes both the list zone and the layout width, so the bar and
                // scroll are recomputed.
                Fit();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Paints at ViewWidth, so nothing is drawn beneath the scroll bar, but over the
                // full client height.
                ParkPainter.Paint(e.Graphics, new Size(ViewWidth, ClientSize.Height), Scale, view);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int h = Hit(e.Location);
                // Repaints only when the hovered stone changes.
                if (h == view.Hover)
                {
                    return;
                }
                view.Hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                // Leaving the canvas clears any hover, repainting only if there was one.
                if (view.Hover < 0)
                {
                    return;
                }
                view.Hover = -1;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Focus lets the canvas, which is Selectable, receive mouse wheel messages.
                Focus();
                int h = Hit(e.Location);
                // Clicking the selected stone again closes it; a miss gives -1 and clears the
                // selection.
                Select(h == view.Selected ? -1 : h);
                Invalidate();
                // Selecting can scroll the view, so the stone under the cursor is found again.
                Rehover();
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                if (!needBar)
                {
                    return;
                }
                // Each wheel event moves 80 * s pixels by the sign of Delta alone, so at scale 1.5
                // one notch scrolls 120 pixels, clamped to 0..maxScroll; the bar's ValueChanged
                // does the rest.
                bar.Value = Math.Max(0, Math.Min(maxScroll, bar.Value - Math.Sign(e.Delta) * (int)(80 * Scale)));
            }

            protected override void Dispose(bool disposing)
            {
                // The detail bitmap belongs to the view and is not a child control, so it is
                // released here.
                if (disposing && view.Detail != null)
                {
                    view.Detail.Dispose();
                    view.Detail = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
