/*
 * Builds a fixed set of sample deaths, graves and obituary cards, and uses them to render preview
 * images. Preview.Render draws every card at two scales into two-column sheets and paints the park
 * with and without graves. It also opens a real ParkWindow over a temporary graveyard folder,
 * captures it, and draws an icon strip. WriteIcon packs several icon sizes as PNG images into one
 * .ico file, and Probe writes a line-based summary of the windows open right now. The Eulogy that
 * Render creates uses a fixed seed, and that one instance is passed through every sample call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace WindowFuneral
{
    public static class Samples
    {
        public static Death Make(string name, string app, string exe, string kind, double age, int renames, int calls, double focus)
        {
            // Age is in seconds: each sample dies today at 17:14 and is born age seconds earlier,
            // so 11520 seconds gives a birth at 14:02.
            return new Death { Name = name, App = app, Exe = exe, Kind = kind, Age = age, Renames = renames, Calls = calls, Focus = focus, Died = DateTime.Today.AddHours(17).AddMinutes(14), Born = DateTime.Today.AddHours(17).AddMinutes(14).AddSeconds(-age) };
        }

        public static Death Excel()
        {
            Death e = Make("정산_최종_진짜최종.xlsx", "Excel", "excel", "sheet", 11520, 7, 47, 5400);
            // Only this sample sets Former.
            e.Former = "통합 문서1";
            return e;
        }

        public static List<Death> Lives()
        {
            // Twelve samples; only the code editor sets Survivors and only the Edge window sets
            // Anonymous.
            List<Death> d = new List<Death>();
            d.Add(Excel());
            d.Add(Make("제목 없음", "메모장", "notepad", "doc", 12, 0, 1, 12));
            d.Add(Make("받은편지함 (3) - Gmail", "Chrome", "chrome", "mail", 1500, 14, 9, 600));
            Death code = Make("main.py - my-project", "VS Code", "code", "code", 24000, 213, 412, 14400);
            code.Survivors = 1;
            d.Add(code);
            d.Add(Make("다운로드", "파일 탐색기", "explorer", "explorer", 95, 2, 3, 40));
            Death anonymous = Make("이름을 밝히지 않은 창", "Edge", "msedge", "browser", 480, 5, 2, 300);
            anonymous.Anonymous = true;
            d.Add(anonymous);
            d.Add(Make("주간보고_초안_v3.pptx", "PowerPoint", "powerpnt", "slides", 7500, 3, 22, 3000));
            d.Add(Make("계산기", "계산기", "applicationframehost", "calc", 40, 0, 2, 20));
            d.Add(Make("#잡담", "Slack", "slack", "chat", 18000, 96, 131, 2400));
            d.Add(Make("새 탭", "Chrome", "chrome", "browser", 3, 0, 1, 3));
            d.Add(Make("회의록_1127.hwp", "한글", "hwp", "doc", 2880, 1, 12, 1500));
            d.Add(Make("작업 관리자", "작업 관리자", "taskmgr", "task", 70, 0, 1, 60));
            return d;
        }

        // 한 브라우저 창에서 함께 닫힌 탭 다섯.
        public static List<Death> Tabs()
        {
            return new List<Death> { Make("분기 실적 대시보드", "Chrome", "chrome", "browser", 7380, 31, 18, 1200), Make("받은편지함 - Gmail", "Chrome", "chrome", "mail", 4260, 22, 14, 900), Make("점심 메뉴 추천 - 검색", "Chrome", "chrome", "browser", 540, 4, 2, 200), Make("새 탭", "Chrome", "chrome", "browser", 40, 0, 1, 10), Make("항공권 최저가", "Chrome", "chrome", "browser", 1980, 9, 5, 500) };
        }

        // 예시 창들은 하나씩, 탭들은 한 묶음으로 묻는다.
        public static List<Grave> Graves(Eulogy eulogy)
        {
            List<Grave> list = new List<Grave>();
            foreach (Death d in Lives())
            {
                list.Add(new Grave { Life = d, Flavor = eulogy.Flavor(d) });
            }
            foreach (Death t in Tabs())
            {
                // All five tabs carry the same Group number, 7, while the single graves leave
                // Group at its default.
                list.Add(new Grave { Life = t, Flavor = eulogy.Flavor(t), Group = 7 });
            }
            return list;
        }

        public static List<Obituary> Cards(Eulogy eulogy)
        {
            // Cards come in a fixed order. The first sample gets a hand-written line instead of a
            // Flavor, and the tabs form one joint card. A summary over all sample graves and a
            // notice close the list.
            List<Obituary> cards = new List<Obituary>();
            List<Death> d = Lives();
            cards.Add(Eulogy.Single(d[0], "최종이라던 이름이 끝내 유언이 되었다."));
            cards.Add(Eulogy.Single(d[1], eulogy.Flavor(d[1])));
            cards.Add(Eulogy.Single(d[2], eulogy.Flavor(d[2])));
            cards.Add(eulogy.Joint(Tabs()));
            cards.Add(Eulogy.Single(d[3], eulogy.Flavor(d[3])));
            cards.Add(Eulogy.Single(d[5], eulogy.Flavor(d[5])));
            cards.Add(eulogy.Summary(Graves(eulogy)));
            cards.Add(eulogy.Notice("hello"));
            return cards;
        }
    }

    public static class Preview
    {
        // 각 카드를 비트맵으로 내보내 실제로 그려지는지 확인한다.
        public static void Render(string dir)
        {
            Directory.CreateDirectory(dir);
            // Seed 7 keeps the Random sequence the same from run to run on the same runtime.
            Eulogy eulogy = new Eulogy(LineBook.Builtin(), new Random(7));
            List<Obituary> cards = Samples.Cards(eulogy);
            // Every card is drawn at 100% and 150%, saved as cards-100.png and cards-150.png.
            foreach (float scale in new float[] { 1f, 1.5f })
            {
                List<Bitmap> bmps = new List<Bitmap>();
                int maxW = 0;
                foreach (Obituary card in cards)
                {
                    Bitmap b = CardPainter.Render(card, scale);
                    bmps.Add(b);
                    maxW = Math.Max(maxW, b.Width);
                }
                // 두 단으로 배치해 세로 길이를 줄인다.
                int rows = (bmps.Count + 1) / 2;
                // Column heights are summed with a 6-pixel gap after each card. When i reaches
                // rows, the first column's total is kept and the second starts again at 20, so the
                // sheet is as tall as the longer column.
                int column = 20, height = 0;
                for (int i = 0; i < bmps.Count; i++)
                {
                    if (i == rows) { height = column; column = 20; }
                    column += bmps[i].Height + 6;
                }
                height = Math.Max(height, column);
                // Two columns of the widest card's width: 10 pixels from the left, 20 between them
                // and 10 on the right.
                using (Bitmap canvas = new Bitmap(maxW * 2 + 40, height, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.FromArgb(92, 122, 150));
                    int x = 10, y = 10;
                    for (int i = 0; i < bmps.Count; i++)
                    {
                        if (i == rows) { x = maxW + 30; y = 10; }
                        g.DrawImageUnscaled(bmps[i], x, y);
                        y += bmps[i].Height + 6;
                    }
                    canvas.Save(Path.Combine(dir, "cards-" + (scale == 1 ? "100" : "150") + ".png"), ImageFormat.Png);
                }
                // The card bitmaps are released once the sheet is saved.
                foreach (Bitmap b in bmps)
                {
                    b.Dispose();
                }
            }
            ParkView view = new ParkView();
            view.Day = DateTime.Today;
            view.Graves = Samples.Graves(eulogy);
            // Selecting the first grave with its detail card puts a selected stone into park.png.
            view.Selected = 0;
            using (Bitmap detail = CardPainter.Render(ParkPainter.DetailOf(view.Graves[0]), 1f))
            {
                view.Detail = detail;
                using (Bitmap shot = ParkPainter.Render(new Size(830, 680), 1f, view))
                {
                    shot.Save(Path.Combine(dir, "park.png"), ImageFormat.Png);
                }
                // Cleared before the using block disposes the bitmap, so the view never holds a
                // disposed detail.
                view.Detail = null;
            }
            view.Selected = -1;
            view.Graves = new List<Grave>();
            // Renders the park with an empty grave list.
            using (Bitmap empty = ParkPainter.Render(new Size(830, 300), 1f, view))
            {
                empty.Save(Path.Combine(dir, "park-empty.png"), ImageFormat.Png);
            }

            // 창으로 연 공원 — 누적본을 손대지 않으려 옮겨 둔다. 하루 전 무덤도 섞어 둬야
            // 상자의 날짜 목록이 정말로 쓰이는지 보인다.
            string box = Path.Combine(dir, "_graves");
            try
            {
                Graveyard yard = new Graveyard(box);
                // Clear empties the temporary folder first, so leftovers from an earlier run do
                // not appear.
                yard.Clear();
                yard.Bury(Samples.Graves(eulogy));
                List<Grave> old = new List<Grave>();
                // Samples.Tabs builds fresh deaths, so shifting them leaves the tabs already
                // buried for today untouched.
                foreach (Death tab in Samples.Tabs())
                {
                    // Moving the tabs back one day gives the day list a second entry besides
                    // today. Birth moves with death, so each still lives its own span.
                    tab.Born = tab.Born.AddDays(-1);
                    tab.Died = tab.Died.AddDays(-1);
                    old.Add(new Grave { Life = tab, Flavor = eulogy.Flavor(tab) });
                }
                yard.Bury(old);
                using (ParkWindow win = new ParkWindow(yard))
                using (Bitmap shot = win.Snapshot(0))
                {
                    shot.Save(Path.Combine(dir, "park-window.png"), ImageFormat.Png);
                }
            }
            finally
            {
                // The folder is removed even when rendering throws. A failed delete is ignored and
                // does not replace that exception.
                try { Directory.Delete(box, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // Icons of 16, 24, 32, 48 and 256 pixels sit in a row with 10-pixel gaps:
            // 10+16+10+24+10+32+10+48+10+256+10 gives the 436-pixel width, and 256 plus 10 above
            // and below gives the 276-pixel height.
            using (Bitmap strip = new Bitmap(436, 276, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(strip))
            {
                g.Clear(Color.FromArgb(226, 232, 240));
                int x = 10;
                foreach (int size in new int[] { 16, 24, 32, 48, 256 })
                {
                    using (Bitmap icon = Glyphs.RenderIcon(size))
                    {
                        g.DrawImageUnscaled(icon, x, 10);
                    }
                    x += size + 10;
                }
                strip.Save(Path.Combine(dir, "icons.png"), ImageFormat.Png);
            }
        }

        // .ico는 크기별 PNG 묶음이다.
        public static void WriteIcon(string path)
        {
            int[] sizes = new int[] { 16, 24, 32, 48, 64, 256 };
            byte[][] data = new byte[sizes.Length][];
            // Each size is encoded to PNG in memory first, because the directory needs every
            // image's byte length before any data is written.
            for (int i = 0; i < sizes.Length; i++)
            {
                using (Bitmap b = Glyphs.RenderIcon(sizes[i]))
                using (MemoryStream ms = new MemoryStream())
                {
                    b.Save(ms, ImageFormat.Png);
                    data[i] = ms.ToArray();
                }
            }
            using (FileStream fs = File.Create(path))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                // ICONDIR header: reserved 0, type 1 for an icon, then the image count;
                // BinaryWriter writes these little-endian, as the format expects.
                w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)sizes.Length);
                // Image data starts after the 6-byte header and one 16-byte entry per image: 6 +
                // 16 × 6 = 102 for six sizes.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    // Width and height are one byte each, where 0 stands for 256.
                    byte s = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
                    w.Write(s); w.Write(s); w.Write((byte)0); w.Write((byte)0);
                    // One colour plane and 32 bits per pixel, then the PNG length and its offset,
                    // each written as a 4-byte integer.
                    w.Write((ushort)1); w.Write((ushort)32);
                    w.Write(data[i].Length); w.Write(offset);
                    offset += data[i].Length;
                }
                // Data follows in the same order as the entries, which matches the running
                // offsets.
                foreach (byte[] d in data) { w.Write(d); }
            }
        }

        // 지금 열린 창들을 훑어, 제목은 길이만 남기고 요약을 파일로 적는다.
        public static void Probe(string path)
        {
            Scan scan = new LiveSource(0).Read(null);
            StringBuilder text = new StringBuilder();
            text.Append("toplevel=").Append(scan.TopLevel).Append("\r\n");
            text.Append("eligible=").Append(scan.Eligible.Count).Append("\r\n");
            text.Append("quiet=").Append(scan.Quiet ? "true" : "false").Append("\r\n");
            // Only the title's length is written, never its text. Alongside it go the cleaned exe
            // name, window class, cloaked state, kind and private flag, plus a front marker for
            // the foreground window.
            foreach (WinInfo w in scan.Eligible)
            {
                text.Append("win=").Append(Naming.CleanExe(w.Exe)).Append('|').Append(w.Class)
                    .Append('|').Append(w.Cloaked ? "cloaked" : "shown")
                    .Append('|').Append("title:").Append(Wording.Clean(w.Title).Length)
                    .Append('|').Append(Naming.Kind(w.Exe, w.Title))
                    .Append('|').Append(Naming.IsPrivate(w.Exe, w.Title) ? "private" : "named")
                    .Append(w.Hwnd == scan.Foreground ? "|front" : "")
                    .Append("\r\n");
            }
            // Lines end in CRLF, and the file is UTF-8 without a byte order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
