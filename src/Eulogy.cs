using System;
using System.Collections.Generic;

namespace WindowFuneral
{
    /// <summary>
    /// Turns deaths into the Obituary that CardPainter draws and the flavor line each grave keeps.
    /// The facts are written here; every line of character comes from the LineBook.
    /// </summary>
    public sealed class Eulogy
    {
        private readonly LineBook book;
        private readonly Random rng;
        /// <summary>Shared by every pick, so no line repeats on consecutive cards while a fresh one is left.</summary>
        private readonly List<string> recent = new List<string>();

        /// <summary>A joint card lists this many windows by name when it can't list them all.</summary>
        private const int JointItems = 4;

        public Eulogy(LineBook book, Random rng)
        {
            this.book = book;
            this.rng = rng;
        }

        /// <summary>A line from the book with its placeholders filled; "" when the pool is empty.</summary>
        private string Line(string key, params string[] pairs)
        {
            return Wording.Fill(book.Pick(key, rng, recent), pairs);
        }

        private static string TierKey(Tier t)
        {
            return t == Tier.Infant ? "infant" : t == Tier.Normal ? "normal" : t == Tier.Grand ? "grand" : "state";
        }

        /// <summary>The placeholders a line about one death may use.</summary>
        private static string[] Facts(Death d)
        {
            return new string[] {
                "name", d.Name, "app", string.IsNullOrEmpty(d.App) ? "어느 앱" : d.App, "age", AgeOf(d),
                "renames", Wording.Count(d.Renames), "calls", Wording.Count(d.Calls), "focus", Wording.Age(d.Focus),
                "former", d.Former ?? "", "survivors", Wording.Count(d.Survivors) };
        }

        public string Flavor(Death d)
        {
            // Every pool the life fits is a candidate, so a notable life gets its own line only
            // some of the time and the app and the tier still have their say.
            List<string> keys = new List<string>();
            keys.Add("tier." + TierKey(d.Tier));
            keys.Add("kind." + (string.IsNullOrEmpty(d.Kind) ? Naming.Generic : d.Kind));
            if (d.Renames >= 5) keys.Add("life.renames");
            if (d.Calls >= 20) keys.Add("life.calls");
            // Hardly ever in front: ten minutes alive and under a twentieth of it on top.
            if (d.Age >= 600 && d.Focus < d.Age / 20) keys.Add("life.unseen");
            if (d.Anonymous) keys.Add("life.private");
            if (d.Old) keys.Add("life.old");
            if (d.Survivors > 0) keys.Add("life.survivors");
            if (d.Former != null && !d.Anonymous) keys.Add("life.former");
            for (int i = keys.Count - 1; i >= 0; i--)
                if (!book.Has(keys[i])) keys.RemoveAt(i);
            if (keys.Count == 0) return "";
            return Line(keys[rng.Next(keys.Count)], Facts(d));
        }

        public static Obituary Single(Death d, string flavor)
        {
            Obituary o = new Obituary();
            o.Kind = CardKind.Single;
            o.Tier = d.Tier;
            o.Anonymous = d.Anonymous;
            // The board's own words for each tier.
            o.Header = d.Tier == Tier.Infant ? "요절" : d.Tier == Tier.Normal ? "부고" : d.Tier == Tier.Grand ? "성대한 장례" : "국장";
            o.Name = d.Name;
            o.Sub = (string.IsNullOrEmpty(d.App) ? "" : d.App + " · ") + "향년 " + AgeOf(d);
            o.Bio = BioOf(d);
            o.Flavor = flavor ?? "";
            // One note at most: the card is a glance, the park keeps the rest.
            if (d.Survivors > 0) o.Notes.Add(Mourners(d));
            else if (d.Old) o.Notes.Add(MissedBirth);
            o.Hold = d.Tier == Tier.Infant ? 5 : d.Tier == Tier.Normal ? 7 : d.Tier == Tier.Grand ? 9 : 12;
            return o;
        }

        private static string BioOf(Death d)
        {
            string age = AgeOf(d);
            string bio;
            if (d.Renames > 0 && d.Calls > 0)
                bio = age + " 동안 이름을 " + Wording.Count(d.Renames) + "번 바꾸고 " + Wording.Count(d.Calls) + "번 불려 나왔다.";
            else if (d.Renames > 0) bio = age + " 동안 이름을 " + Wording.Count(d.Renames) + "번 바꿨다.";
            else if (d.Calls > 0) bio = age + " 동안 " + Wording.Count(d.Calls) + "번 불려 나왔다.";
            else bio = Wording.ApplyJosa(age + "(을/를) 살다 갔다.");
            if (d.Former != null && !d.Anonymous) bio += " 옛 이름은 「" + d.Former + "」.";
            if (d.Calls > 0 && d.Focus >= 1) bio += " 맨 앞에 머문 시간은 " + Wording.Age(d.Focus) + ".";
            return bio;
        }

        public Obituary Joint(List<Death> batch)
        {
            Obituary o = new Obituary();
            o.Kind = CardKind.Joint;
            o.Count = batch.Count;
            o.Header = "합동 영결식";
            // One app's windows are named by the app; a mixed group is just windows.
            string app = batch.Count > 0 ? batch[0].App : "";
            Death oldest = null;
            foreach (Death d in batch)
            {
                if (d.App != app) app = "";
                if (oldest == null || d.Age > oldest.Age) oldest = d;
            }
            string who = string.IsNullOrEmpty(app) ? "창" : app + " 창";
            string count = Wording.Count(batch.Count);
            o.Name = Line("joint.name", "who", who, "count", count);
            if (oldest != null) o.Sub = "최장수 " + AgeOf(oldest);
            // A group one longer than the list still fits whole; a bigger one is cut, the rest
            // counted on one dim line.
            int shown = batch.Count <= JointItems + 1 ? batch.Count : JointItems;
            for (int i = 0; i < shown; i++) o.Items.Add(batch[i].Name + " · " + AgeOf(batch[i]));
            if (shown < batch.Count) o.Items.Add("외 " + Wording.Count(batch.Count - shown) + "위");
            o.Flavor = Line("joint", "who", who, "count", count);
            o.Hold = 9;
            return o;
        }

        public Obituary Summary(List<Grave> day)
        {
            Totals t = new Totals();
            foreach (Grave g in day) Graveyard.Add(t, g);
            Obituary o = new Obituary();
            o.Kind = CardKind.Summary;
            o.Count = t.Count;
            o.Header = day.Count > 0 ? "하루 결산 · " + ParkPainter.DayShort(day[0].Life.Died) : "하루 결산";
            string count = Wording.Count(t.Count);
            o.Name = Line("summary.name", "count", count);
            o.Sub = "국장 " + Wording.Count(t.State) + " · 성대한 장례 " + Wording.Count(t.Grand)
                + " · 부고 " + Wording.Count(t.Normal) + " · 요절 " + Wording.Count(t.Infant);
            // The records, in the words of the park's board.
            if (t.Oldest != null) o.Items.Add("최장수  " + t.Oldest.Life.Name + " (" + AgeOf(t.Oldest.Life) + ")");
            if (t.MostRenamed != null) o.Items.Add("개명왕  " + t.MostRenamed.Life.Name + " (" + Wording.Count(t.MostRenamed.Life.Renames) + "번)");
            if (t.MostCalled != null) o.Items.Add("인기인  " + t.MostCalled.Life.Name + " (" + Wording.Count(t.MostCalled.Life.Calls) + "번)");
            o.Flavor = Line("summary", "count", count);
            o.Hold = 10;
            return o;
        }

        public Obituary Notice(string key)
        {
            Obituary o = new Obituary();
            o.Kind = CardKind.Notice;
            o.Header = Line("notice.header");
            o.Name = Line("notice." + key + ".name");
            o.Bio = Line("notice." + key + ".bio");
            o.Flavor = Line("notice." + key);
            o.Hold = 5;
            return o;
        }

        public string ShutdownFlavor(Death d, int count)
        {
            List<string> pairs = new List<string>(Facts(d));
            pairs.Add("count"); pairs.Add(Wording.Count(count));
            pairs.Add("others"); pairs.Add(Wording.Count(Math.Max(0, count - 1)));
            return Line(count > 1 ? "shutdown" : "shutdown.alone", pairs.ToArray());
        }

        public static string AgeOf(Death d)
        {
            // A window open at launch was born before anyone looked: its age is a floor.
            return Wording.Age(d.Age) + (d.Old ? " 이상" : "");
        }

        private const string MissedBirth = "켜기 전부터 열려 있어 태어난 때는 모른다.";
        private static string Mourners(Death d) { return "같은 앱의 창 " + Wording.Count(d.Survivors) + "개가 남아 배웅했다."; }

        public static List<string> NotesOf(Death d)
        {
            List<string> notes = new List<string>();
            if (d.Former != null && !d.Anonymous) notes.Add("옛 이름 「" + d.Former + "」");
            List<string> counts = new List<string>();
            if (d.Renames > 0) counts.Add("개명 " + Wording.Count(d.Renames) + "번");
            if (d.Calls > 0) counts.Add("부름 " + Wording.Count(d.Calls) + "번");
            if (d.Focus >= 1) counts.Add("맨 앞에 머문 시간 " + Wording.Age(d.Focus));
            if (counts.Count > 0) notes.Add(string.Join(" · ", counts.ToArray()));
            if (d.Survivors > 0) notes.Add(Mourners(d));
            if (d.Old) notes.Add(MissedBirth);
            return notes;
        }
    }
}
