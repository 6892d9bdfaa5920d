using System;
using System.Collections.Generic;
using Xunit;

namespace WindowFuneral.Tests
{
	public class LedgerRuleTests
	{
		static readonly DateTime T0 = new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc);

		static DateTime At(double s) { return T0.AddSeconds(s); }

		static WinInfo Pad(long hwnd, string file)
		{
			return new WinInfo { Hwnd = hwnd, Exe = "notepad.exe", Title = file + " - Windows 메모장" };
		}

		static List<WinInfo> L(params WinInfo[] ws) { return new List<WinInfo>(ws); }

		static Death ByName(List<Death> ds, string name)
		{
			foreach (Death d in ds)
			{
				if (d.Name == name) return d;
			}
			return null;
		}

		static Ledger Started()
		{
			Ledger l = new Ledger();
			l.Sync(At(0), L(), null, 0);
			return l;
		}

		[Fact]
		public void MinLifeSparesFlashesButNotWindowsOpenAtLaunch()
		{
			Ledger l = Started();
			l.Sync(At(1), L(Pad(1, "a.txt"), Pad(2, "b.txt")), null, 0);
			Assert.Empty(l.Sync(At(2.9), L(Pad(2, "b.txt")), null, 0));
			List<Death> ds = l.Sync(At(3), L(), null, 0);
			Assert.Single(ds);
			Assert.Equal("b.txt", ds[0].Name);
			Assert.False(ds[0].Old || ds[0].Shutdown);
			Assert.Equal(2, ds[0].Age, 6);
			Assert.Equal(At(3).ToLocalTime(), ds[0].Died);

			// Seen in the very first pass: Old, so a quick death is still buried.
			Ledger old = new Ledger();
			old.Sync(At(0), L(Pad(1, "a.txt")), null, 0);
			ds = old.Sync(At(0.5), L(), null, 0);
			Assert.True(ds.Count == 1 && ds[0].Old);

			// BuryAll keeps MinLife, marks Shutdown and leaves the windows tracked.
			old.Sync(At(1), L(Pad(3, "c.txt"), Pad(4, "d.txt")), null, 0);
			old.Sync(At(5), L(Pad(3, "c.txt"), Pad(4, "d.txt"), Pad(5, "e.txt")), null, 0);
			ds = old.BuryAll(At(6));
			Assert.Equal(2, ds.Count);
			Assert.True(ds[0].Shutdown && ds[1].Shutdown);
			Assert.Null(ByName(ds, "e.txt"));
			Assert.Equal(3, old.Alive);
		}

		[Fact]
		public void LingeringWindowGetsHiddenGraceAndDiesWhenFirstMissed()
		{
			Ledger l = Started();
			l.Sync(At(1), L(Pad(5, "a.txt")), null, 0);
			List<long> linger = new List<long> { 5 };
			Assert.Empty(l.Sync(At(10), L(), linger, 0));
			// Seen again: the absence starts over.
			Assert.Empty(l.Sync(At(11), L(Pad(5, "a.txt")), null, 0));
			Assert.Empty(l.Sync(At(20), L(), linger, 0));
			Assert.Empty(l.Sync(At(21.4), L(), linger, 0));
			List<Death> ds = l.Sync(At(21.5), L(), linger, 0);
			Assert.Single(ds);
			Assert.Equal(At(20).ToLocalTime(), ds[0].Died);
			Assert.Equal(19, ds[0].Age, 6);
		}

		[Fact]
		public void RecycledHandleBuriesOldOwnerThenAdoptsNewOne()
		{
			Ledger l = Started();
			WinInfo chrome = new WinInfo { Hwnd = 7, Exe = "chrome.exe", Title = "News - Chrome" };
			l.Sync(At(1), L(Pad(7, "a.txt")), null, 0);
			List<Death> ds = l.Sync(At(5), L(chrome), null, 0);
			Assert.Single(ds);
			Assert.Equal("notepad a.txt", ds[0].Exe + " " + ds[0].Name);
			Assert.False(l.Tracks(7));
			Assert.Empty(l.Sync(At(6), L(chrome), null, 0));
			ds = l.Sync(At(9), L(), null, 0);
			Assert.Single(ds);
			Assert.Equal("chrome", ds[0].Exe);
			Assert.Equal(3, ds[0].Age, 6);
		}

		[Fact]
		public void CallsSkipQuickReturnsAndFocusSkipsLongGaps()
		{
			Ledger l = Started();
			WinInfo a = Pad(1, "a.txt"), b = Pad(2, "b.txt"), c = Pad(3, "c.txt");
			l.Sync(At(1), L(a, b, c), null, 1);        // a: call 1
			l.Sync(At(11), L(a, b, c), null, 0);       // a +10 s; focus goes to no window of ours
			l.Foreground(1, At(11.3));                 // back within 0.5 s: no call
			l.Foreground(0, At(12));                   // a +0.7 s
			l.Foreground(1, At(12.6));                 // back after 0.6 s: call 2
			l.Foreground(2, At(13));                   // a +0.4 s; b: call 1
			l.Foreground(0, At(50));                   // a 37 s gap credits b nothing
			List<Death> ds = l.Sync(At(60), L(c), null, 3);
			Death da = ByName(ds, "a.txt"), db = ByName(ds, "b.txt");
			Assert.Equal(2, da.Calls);
			Assert.Equal(11.1, da.Focus, 6);
			Assert.Equal(1, db.Calls);
			Assert.Equal(0, db.Focus, 6);
			// The dead are forgotten before survivors are counted.
			Assert.Equal(1, da.Survivors);
		}

		[Fact]
		public void FormerNameIsTheTitleHeldLongestAndTheCurrentOneWinsTies()
		{
			Ledger l = Started();
			l.Sync(At(1), L(Pad(1, "a.txt"), Pad(2, "c.txt"), Pad(3, "q.txt"), Pad(4, "x.txt")), null, 0);
			l.Sync(At(31), L(Pad(1, "a.txt"), Pad(2, "c.txt"), Pad(3, "p.txt"), Pad(4, "y.txt")), null, 0);
			l.Sync(At(61), L(Pad(1, "a.txt"), Pad(2, "c.txt"), Pad(3, "p.txt"), Pad(4, "x.txt")), null, 0);
			l.Sync(At(101), L(Pad(1, "b.txt"), Pad(2, "*c.txt"), Pad(3, "q.txt"), Pad(4, "y.txt")), null, 0);
			List<Death> ds = l.Sync(At(131), L(Pad(3, "q.txt")), null, 0);
			// a.txt 100 s beats the final b.txt 30 s.
			Assert.Equal("a.txt", ByName(ds, "b.txt").Former);
			// c.txt held longest but shows the same name as the final *c.txt.
			Assert.Null(ByName(ds, "c.txt").Former);
			// Held time adds up: x.txt 30 + 40 s beats y.txt 30 + 30 s.
			Assert.Equal("x.txt", ByName(ds, "y.txt").Former);
			// q.txt 30 + 40 s ties p.txt 70 s: the current title wins.
			ds = l.Sync(At(141), L(), null, 0);
			Assert.Equal("q.txt", ds[0].Name);
			Assert.Null(ds[0].Former);
		}
	}
}
