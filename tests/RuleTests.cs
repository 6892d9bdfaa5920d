/*
 * Tests for the small rule helpers behind the cards. They cover Korean wording and particles, line
 * picking, card placement and fading, text wrapping and cutting, window filters, autostart
 * decisions and the fake desktop file format. Each test calls static helpers with fixed inputs and
 * checks exact results, so a change to a rule shows up as a changed number or string. GDI+
 * measuring needs a real font, and the autostart test writes settings files under a scratch
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace WindowFuneral.Tests
{
	public class RuleTests
	{
		[Fact]
		public void WordingAgeCleanCountAndJosa()
		{
			// Ages below one second, negative ages and NaN all show as 1초. 59.5 truncates to 59초,
			// but a value within a hair of 60 already counts as 1분.
			Assert.Equal("1초 1초 1초 59초 1분", Wording.Age(0.4) + " " + Wording.Age(-3) + " " + Wording.Age(double.NaN)
				+ " " + Wording.Age(59.5) + " " + Wording.Age(59.9999999999));
			// At most two units are shown: 3725 s is 62 minutes and 5 seconds, so it shows as 1시간
			// 2분 and the seconds are dropped.
			Assert.Equal("1시간 1시간 2분 1일 1일 1시간", Wording.Age(3600) + " " + Wording.Age(3725) + " "
				+ Wording.Age(86400) + " " + Wording.Age(90000));
			// Zero-width characters and the byte-order mark are removed, whitespace runs including
			// no-break spaces collapse to one space, and the ends are trimmed.
			Assert.Equal("ab c d", Wording.Clean(" \u200Ba\u200Db \t\r\n c\u00A0\u00A0d\uFEFF  "));
			CultureInfo was = Thread.CurrentThread.CurrentCulture;
			try
			{
				// Under a culture that groups digits with dots, Count still uses commas. The
				// culture is restored in finally so other tests are not affected.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				Assert.Equal("1,234,567", Wording.Count(1234567));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = was;
			}

			Assert.Equal("메모장이 워드가", Wording.ApplyJosa("메모장(이/가) 워드(이/가)"));
			// The order of the two particles in the pair does not matter. The choice depends on
			// whether the last syllable ends in a final consonant.
			Assert.Equal("메모장이 워드가", Wording.ApplyJosa("메모장(가/이) 워드(가/이)"));
			// ㄹ takes 로, not 으로.
			Assert.Equal("메모장으로 엑셀로 워드로", Wording.ApplyJosa("메모장(으로/로) 엑셀(으로/로) 워드(으로/로)"));
			// Quotes after a word are skipped to reach it, and a digit is judged by how it is read
			// aloud.
			Assert.Equal("'메모장'이 \"워드\"가 3이", Wording.ApplyJosa("'메모장'(이/가) \"워드\"(이/가) 3(이/가)"));
			// Parentheses that are not a known particle pair, or that have no word right before
			// them, are left as written.
			Assert.Equal("버전(v1/v2) (이/가)", Wording.ApplyJosa("버전(v1/v2) (이/가)"));
		}

		[Fact]
		public void LineBookPicksFreshLinesThenTheOldest()
		{
			LineBook b = new LineBook();
			b.Add("k", "a");
			b.Add("k", "b");
			b.Add("k", "c");
			// Adding a line that is already present is ignored.
			b.Add("k", "a");
			Assert.Equal(3, b.Get("k").Count);
			Random rng = new Random(7);
			List<string> recent = new List<string>(), got = new List<string>();
			for (int i = 0; i < 3; i++)
			{
				string s = b.Pick("k", rng, recent);
				Assert.DoesNotContain(s, got);
				got.Add(s);
			}
			// Once every line is recent, Pick falls back to the one used longest ago.
			Assert.Equal(got[0], b.Pick("k", rng, recent));
			Assert.Equal(got[1], b.Pick("k", rng, recent));
			Assert.Equal("b", b.Pick("k", rng, new List<string> { "b", "c", "a" }));
			for (int i = 0; i < 45; i++) b.Add("many", "line" + i);
			// After 45 picks the recent list stays capped at RecentSize.
			for (int i = 0; i < 45; i++) b.Pick("many", rng, recent);
			Assert.Equal(LineBook.RecentSize, recent.Count);
		}

		[Fact]
		public void CardLayoutPlacesAndFades()
		{
			Rectangle work = new Rectangle(100, 50, 800, 600);
			Size size = new Size(200, 100);
			// The margin scales with the last argument: 4 × 1.5 = 6, so x = 900 − 200 − 6 = 694
			// and y = 650 − 100 − 6 = 544.
			Assert.Equal(new Point(694, 544), CardLayout.Place(work, size, Corner.BottomRight, 1.5f));
			Assert.Equal(new Point(106, 544), CardLayout.Place(work, size, Corner.BottomLeft, 1.5f));
			Assert.Equal(new Point(696, 54), CardLayout.Place(work, size, Corner.TopRight, 1f));
			Assert.Equal(new Point(104, 54), CardLayout.Place(work, size, Corner.TopLeft, 1f));
			// A card larger than the work area is pinned to its top-left corner.
			Assert.Equal(new Point(100, 50), CardLayout.Place(work, new Size(1000, 700), Corner.BottomRight, 1f));
			double o, s;
			// The two outputs are the opacity and the slide offset. Before the start the card is
			// fully hidden and fully offset.
			CardLayout.Frame(-1, 7, out o, out s);
			Assert.True(o == 0 && s == 1);
			CardLayout.Frame(0.15, 7, out o, out s);
			Assert.Equal(0.875, o, 9);
			Assert.Equal(0.125, s, 9);
			// Just past the seven-second hold the card is still fully shown, and it is halfway
			// through fading by 7.55.
			CardLayout.Frame(7.29, 7, out o, out s);
			Assert.True(o == 1 && s == 0);
			CardLayout.Frame(7.55, 7, out o, out s);
			Assert.Equal(0.5, o, 9);
			CardLayout.Frame(7.8, 7, out o, out s);
			// A negative opacity signals that the card has finished.
			Assert.Equal(-1, o);
		}

		/// <summary>
		/// Measures with typographic spacing, counting trailing spaces and without wrapping, so the
		/// test judges each line on one row.
		/// </summary>
		static float Width(Graphics g, string s, Font f)
		{
			using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
			{
				sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
				return g.MeasureString(s, f, PointF.Empty, sf).Width;
			}
		}

		[Fact]
		public void CardPainterWrapsAndCutsText()
		{
			using (Bitmap bmp = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bmp))
			using (Font f = new Font("Malgun Gothic", 13, GraphicsUnit.Pixel))
			{
				string text = "alpha beta gamma delta epsilon zeta eta theta iota kappa";
				float max = Width(g, "alpha beta gamma", f);
				// The last argument caps the number of lines, and 0 means no cap. Joining the
				// lines with single spaces must give the text back, so breaks fall only at spaces.
				List<string> lines = CardPainter.Wrap(g, text, f, max, 0);
				Assert.True(lines.Count > 2);
				foreach (string line in lines) Assert.True(Width(g, line, f) <= max, line);
				Assert.Equal(text, string.Join(" ", lines));
				lines = CardPainter.Wrap(g, text, f, max, 2);
				Assert.Equal(2, lines.Count);
				Assert.DoesNotContain("…", lines[0]);
				Assert.EndsWith("…", lines[1]);
				Assert.True(Width(g, lines[1], f) <= max);
				// A word wider than the line is split; a single letter is kept whole.
				string word = "abcdefghijklmnopqrstuvwxyz0123456789";
				lines = CardPainter.Wrap(g, word, f, Width(g, "abcdefghij", f), 0);
				Assert.True(lines.Count >= 3);
				Assert.Equal(word, string.Join("", lines));
				// A single character is kept even when it is wider than the limit, so Wrap always
				// makes progress.
				Assert.Equal(new List<string> { "W" }, CardPainter.Wrap(g, "W", f, 1, 0));

				string path = "c:\\Users\\tests\\My Documents\\Final Reports\\photo.jpg";
				max = Width(g, "c:\\Users\\tests\\My Doc", f);
				// The start and the end of the path are kept, with "…" in the middle.
				string mid = CardPainter.FitMiddle(g, path, f, max);
				Assert.StartsWith("c:\\", mid);
				Assert.EndsWith("…s\\photo.jpg", mid);
				Assert.True(Width(g, mid, f) <= max);
				Assert.Equal(path, CardPainter.FitMiddle(g, path, f, Width(g, path, f) + 1));
				// Short strings are returned whole even when they overflow, while "abcdefghijkl"
				// keeps one leading and four trailing characters.
				Assert.Equal("abcde", CardPainter.FitMiddle(g, "abcde", f, 1));
				Assert.Equal("a…ijkl", CardPainter.FitMiddle(g, "abcdefghijkl", f, 1));
			}
			// A cut falls just before a nearby dot or just after a hyphen or underscore. With the
			// separator at index 3 in "abc-defghijklmn", the cut stays at the limit of 10.
			Assert.Equal(5, CardPainter.CutAt("photo.jpg", 7));
			Assert.Equal(8, CardPainter.CutAt("photo.jpeg2000", 8));
			Assert.Equal(5, CardPainter.CutAt("abcd-efghijklmn", 10));
			Assert.Equal(10, CardPainter.CutAt("abc-defghijklmn", 10));
			Assert.Equal(3, CardPainter.CutAt("ab_cdefghij", 6));
			Assert.Equal(6, CardPainter.CutAt("abcdefghij", 9));
		}

		[Fact]
		public void AltTabAndFullscreenRules()
		{
			// Style bits exactly as the AltTabRule and FullscreenRule tests pass them.
			const int tool = 0x80, app = 0x40000, noAct = 0x08000000;
			Assert.True(AltTabRule.Shows(true, 0, false, null, false));
			Assert.False(AltTabRule.Shows(false, 0, false, "A", false));
			Assert.False(AltTabRule.Shows(true, tool | app, false, "A", false));
			Assert.False(AltTabRule.Shows(true, 0, true, "A", false));
			Assert.False(AltTabRule.Shows(true, noAct, false, "A", false));
			// The app bit overrides both the no-activate bit and the true third argument, but not
			// the tool bit.
			Assert.True(AltTabRule.Shows(true, app | noAct, true, "A", false));
			Assert.False(AltTabRule.Shows(true, 0, false, "Shell_TrayWnd", false));
			// The last flag hides only the store frame class. Ordinary classes ignore it.
			Assert.False(AltTabRule.Shows(true, 0, false, AltTabRule.StoreFrame, true));
			Assert.True(AltTabRule.Shows(true, 0, false, AltTabRule.StoreFrame, false));
			Assert.True(AltTabRule.Shows(true, 0, false, "A", true));

			const int caption = 0xC00000, border = 0x800000, thick = 0x40000;
			Rectangle mon = new Rectangle(0, 0, 1920, 1080), over = new Rectangle(-8, -8, 1936, 1096);
			// An oversized window is accepted alone or with only the caption bits or only border
			// and thick, but not when caption and thick come together. A window shorter than the
			// monitor, or an empty monitor rectangle, never counts.
			Assert.False(FullscreenRule.Looks(over, mon, caption | thick));
			Assert.True(FullscreenRule.Looks(mon, mon, 0));
			Assert.True(FullscreenRule.Looks(over, mon, caption));
			Assert.True(FullscreenRule.Looks(over, mon, border | thick));
			Assert.False(FullscreenRule.Looks(new Rectangle(0, 0, 1920, 1040), mon, 0));
			Assert.False(FullscreenRule.Looks(mon, Rectangle.Empty, 0));
		}

		[Fact]
		public void AutostartDecisionRules()
		{
			AutostartMark none = AutostartMark.None, pending = AutostartMark.Pending, done = AutostartMark.Done;
			// A Done mark always blocks a first run. A Pending mark counts even when the second
			// argument is false.
			Assert.True(AutostartDefault.FirstRun(true, true, none));
			Assert.False(AutostartDefault.FirstRun(true, false, none));
			Assert.True(AutostartDefault.FirstRun(true, false, pending));
			Assert.False(AutostartDefault.FirstRun(true, true, done));
			Assert.False(AutostartDefault.FirstRun(false, true, none));
			// Enables only when the first two arguments are true and the third is false.
			Assert.True(AutostartDefault.ShouldEnable(true, true, false));
			Assert.False(AutostartDefault.ShouldEnable(false, true, false));
			Assert.False(AutostartDefault.ShouldEnable(true, false, false));
			Assert.False(AutostartDefault.ShouldEnable(true, true, true));
			Assert.Equal(done, AutostartMarks.Parse(AutostartMarks.Key(done)));
			Assert.Equal(pending, AutostartMarks.Parse(AutostartMarks.Key(pending)));
			// Only the strings Key produces parse. The bare enum name and null both read as None.
			Assert.Equal(none, AutostartMarks.Parse("Done"));
			Assert.Equal(none, AutostartMarks.Parse(null));

			// The code appends '\', so on Mono only an exe joined to the folder by '\' matches.
			Assert.True(AutostartDefault.InTemp("/tmp/abc\\x.exe", new[] { null, "", "/tmp/abc/" }));
			// The match ignores case and a trailing separator, skips null or empty folders, and
			// needs the folder name to end exactly at the separator.
			Assert.True(AutostartDefault.InTemp("/TMP/ABC\\x.exe", new[] { "/tmp/abc" }));
			Assert.False(AutostartDefault.InTemp("/tmp/abcdef\\x.exe", new[] { "/tmp/abc" }));
		}

		[Fact]
		public void AutostartApplySpendsTheOfferOnce()
		{
			// Disposed in finally rather than by using, so the scratch directory outlives the
			// checks on it.
			Run run = new Run();
			string path = Path.Combine(run.Dir, "settings.txt");
			int asked = 0, enabled = 0;
			bool exists = false;
			Func<bool> ask = () => { asked++; return exists; };
			Func<bool> enable = () => { enabled++; return true; };
			try
			{
				// When the first argument is false, Apply does nothing, not even save a file.
				Assert.False(AutostartDefault.Apply(Settings.Load(path), false, false, ask, enable));
				Assert.False(File.Exists(path));
				// From temp: saved as pending, nothing enabled; pending again writes nothing.
				Assert.False(AutostartDefault.Apply(Settings.Load(path), true, true, ask, enable));
				Settings s = Settings.Load(path);
				Assert.Equal(AutostartMark.Pending, s.AutostartState);
				File.Delete(path);
				Assert.False(AutostartDefault.Apply(s, true, true, ask, enable));
				Assert.False(File.Exists(path));
				Assert.Equal(0, asked + enabled);
				// Fresh in memory, but a settings file appeared meanwhile: not a first run.
				s = Settings.Load(path);
				new Settings { FilePath = path }.Save();
				Assert.False(AutostartDefault.Apply(s, true, false, ask, enable));
				File.Delete(path);
				// Fresh: the mark is spent and saved, and enabling happens once.
				Assert.True(AutostartDefault.Apply(s, true, false, ask, enable));
				Assert.Equal(AutostartMark.Done, Settings.Load(path).AutostartState);
				Assert.False(AutostartDefault.Apply(s, true, false, ask, enable));
				Assert.Equal(1, enabled);
				// Pending from elsewhere is spent; an existing value is never replaced.
				s.AutostartState = AutostartMark.Pending;
				s.Save();
				exists = true;
				Assert.False(AutostartDefault.Apply(Settings.Load(path), true, false, ask, enable));
				Assert.Equal(AutostartMark.Done, Settings.Load(path).AutostartState);
				// A failed save enables nothing.
				exists = false;
				// A settings path nested under an existing file cannot be saved, so Apply returns
				// false and enable is never called.
				Assert.False(AutostartDefault.Apply(Settings.Load(Path.Combine(path, "x")), true, false, ask, enable));
				Assert.Equal(1, enabled);
				// Settle spends a pending mark and leaves a spent one alone.
				s.AutostartState = AutostartMark.Pending;
				AutostartDefault.Settle(s);
				Assert.Equal(AutostartMark.Done, Settings.Load(path).AutostartState);
				File.Delete(path);
				AutostartDefault.Settle(s);
				Assert.False(File.Exists(path));
			}
			finally
			{
				run.Dispose();
			}
		}

		[Fact]
		public void FileSourceParsesTheFakeDesktop()
		{
			// Lines use key=value form with trimmed parts. Windows with a bad or zero handle or
			// too few fields are dropped and are not counted in TopLevel. Every linger line adds
			// one entry, and lines with no "=" or an empty key are ignored.
			Scan s = FileSource.Parse("win=100|notepad.exe|a.txt - 메모장\r\nwin = 200 | chrome.exe |News| Chrome \r\n"
				+ "win=abc|x|bad\r\nwin=0|x|zero\r\nwin=300|few\r\nfront=200\r\nlinger=7\r\nlinger=8\r\n"
				+ "quiet=true\r\nexit=true\r\nfront 300\r\n=5\r\n");
			Assert.Equal(2, s.Eligible.Count);
			Assert.Equal(2, s.TopLevel);
			WinInfo a = s.Eligible[0], b = s.Eligible[1];
			Assert.Equal("100|notepad.exe|a.txt - 메모장|", a.Hwnd + "|" + a.Exe + "|" + a.Title + "|" + a.Description);
			Assert.Equal("200|chrome.exe|News|Chrome", b.Hwnd + "|" + b.Exe + "|" + b.Title + "|" + b.Description);
			Assert.Equal(200, s.Foreground);
			Assert.Equal(new List<long> { 7, 8 }, s.Lingering);
			Assert.True(s.Quiet && s.Exit);
			// Only "true" turns quiet and exit on.
			s = FileSource.Parse("quiet=yes\nexit=false");
			Assert.False(s.Quiet || s.Exit);
		}
	}
}
