/*
 * Checks Graveyard's one-line text format and its per-day files directly, in a scratch directory
 * from Run that Dispose removes; xUnit builds a new instance per test, so each test gets its own
 * directory. G builds a grave whose death falls at ten in the morning of the given day with birth
 * age seconds earlier, and Damage spoils one tab-separated field of a formatted grave. The tests
 * cover the round trip, damaged lines, undoing one group, and the day listing, totals and
 * clearing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WindowFuneral.Tests
{
	public class GraveyardRuleTests : IDisposable
	{
		readonly Run run = new Run();
		static readonly DateTime Day1 = new DateTime(2024, 5, 1), Day2 = new DateTime(2024, 5, 2);

		public void Dispose()
		{
			run.Dispose();
		}

		/// <summary>
		/// Group 0 marks a grave with no group, which Unbury refuses.
		/// </summary>
		static Grave G(DateTime day, string name, double age, long group, int renames = 0, int calls = 0)
		{
			Grave g = new Grave { Group = group };
			Death d = g.Life;
			d.Died = day.AddHours(10);
			d.Born = d.Died.AddSeconds(-age);
			d.Age = age;
			d.Name = name;
			d.Renames = renames;
			d.Calls = calls;
			return g;
		}

		/// <summary>
		/// Replaces one field of the formatted line; the line must split into more fields than the
		/// index.
		/// </summary>
		static string Damage(Grave g, int field, string value)
		{
			string[] f = Graveyard.Format(g).Split('\t');
			f[field] = value;
			return string.Join("\t", f);
		}

		[Fact]
		public void FormatAndParseRoundTripEveryField()
		{
			// The name holds a tab, a line feed and a carriage return, the characters that would
			// break a tab-separated line.
			Grave g = G(Day1, "a\tb\nc\rd", 3725.9, 42, 3, 4);
			Death d = g.Life;
			d.Old = d.Shutdown = true;
			d.Focus = 100.7;
			d.Survivors = 2;
			d.Exe = "notepad";
			d.App = "메모장";
			d.Kind = "doc";
			d.Former = "old\tname";
			g.Flavor = "잘 가";
			Grave r = Graveyard.Parse(Graveyard.Format(g));
			Death e = r.Life;
			Assert.Equal(d.Died, e.Died);
			// Ten o'clock minus 3725.9 seconds is 8:57:54.1; birth reads back in whole seconds, so
			// the tenth is lost.
			Assert.Equal(new DateTime(2024, 5, 1, 8, 57, 54), e.Born);
			// Age 3725.9 reads back as 3725 and Focus 100.7 as 100, so both are kept as whole
			// seconds.
			Assert.Equal("3725 100 True True False 3 4 2 42", string.Join(" ", new object[]
				{ e.Age, e.Focus, e.Old, e.Shutdown, e.Anonymous, e.Renames, e.Calls, e.Survivors, r.Group }));
			// Tabs and line breaks inside text fields come back as single spaces.
			Assert.Equal("notepad|메모장|doc|a b c d|old name|잘 가",
				string.Join("|", new string[] { e.Exe, e.App, e.Kind, e.Name, e.Former, r.Flavor }));

			// An anonymous window never writes its titles; an empty former reads as null.
			d.Anonymous = true;
			e = Graveyard.Parse(Graveyard.Format(g)).Life;
			Assert.True(e.Anonymous);
			// An anonymous grave reads back with a fixed name in place of its title.
			Assert.Equal("이름을 밝히지 않은 창", e.Name);
			Assert.Null(e.Former);
			Assert.Null(Graveyard.Parse(Graveyard.Format(G(Day1, "x", 5, 0))).Life.Former);
		}

		[Fact]
		public void DamagedLinesAreSkippedAndGoodOnesRead()
		{
			Graveyard y = new Graveyard(run.Dir);
			Assert.True(y.Bury(new List<Grave> { G(Day1, "good1", 10, 0), G(Day1, "good2", 20, 0) }));
			Grave bad = G(Day1, "bad", 30, 0);
			// The first four lines each break one rule the reader must reject (field 0, a line cut
			// to 17 fields, an impossible hour, a negative in field 3); the fifth spoils only the
			// birth field, which is tolerated.
			string[] lines =
			{
				Damage(bad, 0, "2"),
				string.Join("\t", Graveyard.Format(bad).Split('\t'), 0, 17),
				Damage(bad, 1, "2024-05-01 25:00:00"),
				Damage(bad, 3, "-5"),
				Damage(G(Day1, "nobirth", 40, 0), 2, "garbage"),
			};
			// The lines follow the two good graves in the day file Bury wrote, with no line break
			// after the last.
			File.AppendAllText(Path.Combine(run.Dir, "2024-05-01.tsv"), string.Join("\r\n", lines));
			List<Grave> got = y.Day(Day1);
			Assert.Equal(3, got.Count);
			Assert.Equal("good1 good2 nobirth", got[0].Life.Name + " " + got[1].Life.Name + " " + got[2].Life.Name);
			// A bad birth stamp falls back to the death time.
			Assert.Equal(got[2].Life.Died, got[2].Life.Born);
		}

		[Fact]
		public void UnburyRemovesOnlyThatGroup()
		{
			Graveyard y = new Graveyard(run.Dir);
			y.Bury(new List<Grave> { G(Day1, "a", 10, 5), G(Day1, "b", 10, 5), G(Day1, "c", 10, 6), G(Day1, "d", 10, 0) });
			// Group 0 is never undone as a group, even though the ungrouped grave d exists.
			Assert.False(y.Unbury(Day1, 0));
			Assert.True(y.Has(Day1, 5));
			Assert.True(y.Unbury(Day1, 5));
			Assert.False(y.Has(Day1, 5));
			// A second Unbury of the same group finds nothing and answers false.
			Assert.False(y.Unbury(Day1, 5));
			List<Grave> left = y.Day(Day1);
			Assert.Equal(2, left.Count);
			Assert.Equal("c d", left[0].Life.Name + " " + left[1].Life.Name);
		}

		[Fact]
		public void DaysSumAndClearKeepToOwnFiles()
		{
			Graveyard y = new Graveyard(run.Dir);
			Assert.Empty(y.Days());
			// Day2 is newer, so its graves are seen first and win ties.
			y.Bury(new List<Grave>
			{
				G(Day1, "older", 14400, 0, 3, 5), G(Day1, "infant", 59, 0), G(Day1, "normal", 60, 0),
				G(Day2, "newer", 14400, 0, 2, 5), G(Day2, "grand", 3600, 0),
			});
			// A file whose name is not a date is never read as a day, and a date-named file
			// without one good grave is not listed.
			File.WriteAllText(Path.Combine(run.Dir, "notes.tsv"), Graveyard.Format(G(Day1, "foreign", 9, 0)));
			File.WriteAllText(Path.Combine(run.Dir, "2024-05-03.tsv"), "junk\r\n");
			List<DayInfo> days = y.Days();
			Assert.Equal(2, days.Count);
			Assert.Equal(Day2, days[0].Day);
			Assert.Equal(2, days[0].Count);
			Assert.Equal(Day1, days[1].Day);
			Assert.Equal(3, days[1].Count);

			Totals t = y.Sum();
			// Five graves over two days; renames 3 + 2 = 5 and calls 5 + 5 = 10.
			Assert.Equal("5 2 5 10", t.Count + " " + t.Days + " " + t.Renames + " " + t.Calls);
			// Ages 59, 60 and 3600 fall in infant, normal and grand, and both 14400-second graves
			// in state.
			Assert.Equal("1 1 1 2", t.Infant + " " + t.Normal + " " + t.Grand + " " + t.State);
			// Oldest and MostCalled tie between older and newer, and newer wins because its day is
			// read first; MostRenamed has no tie, 3 against 2.
			Assert.Equal("newer", t.Oldest.Life.Name);
			Assert.Equal("older", t.MostRenamed.Life.Name);
			Assert.Equal("newer", t.MostCalled.Life.Name);
			Totals none = new Totals();
			Graveyard.Add(none, G(Day1, "quiet", 5, 0));
			// A grave with no renames and no calls is never taken as MostRenamed or MostCalled.
			Assert.True(none.MostRenamed == null && none.MostCalled == null);

			// Three date-named files go, the junk one included, while notes.tsv stays.
			Assert.Equal(3, y.Clear());
			Assert.Empty(y.Days());
			Assert.True(File.Exists(Path.Combine(run.Dir, "notes.tsv")));
		}
	}
}
