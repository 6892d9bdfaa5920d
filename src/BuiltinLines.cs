/*
 * Fills a LineBook with the program's Korean text under dotted keys, each key getting one or more
 * lines through Pool. AddCore covers the notice cards, AddLife the lines keyed by a window's
 * lifetime tier and by facts of its life, AddApps one pool per window kind, and AddMoments group
 * burials, the evening summary and logoff. The methods only register lines; nothing here chooses
 * among a key's lines or fills its placeholders.
 */
using System;

namespace WindowFuneral
{
    /// <summary>
    /// The lines the program ships with, in four packs that LineBook.Builtin adds in order. Every
    /// key here is one Eulogy asks for. Placeholders in braces are filled by Wording.Fill, which
    /// then settles the particle pairs such as (이/가) against the inserted words.
    /// </summary>
    public static class BuiltinLines
    {
        /// <summary>
        /// Adds each given line under the one key, in the order given, so a key gets as many lines
        /// as are passed; with no lines nothing is added.
        /// </summary>
        private static void Pool(LineBook b, string key, params string[] lines)
        {
            foreach (string line in lines) b.Add(key, line);
        }

        /// <summary>Notices, and the words every notice card needs.</summary>
        public static void AddCore(LineBook b)
        {
            Pool(b, "notice.header", "창 장례식장");

            // Each notice comes as three keys: a .name line, a .bio line, and the bare key holding
            // two or three lines, so every new notice needs all three added.
            Pool(b, "notice.hello.name", "창 장례식장이 문을 열었다");
            Pool(b, "notice.hello.bio", "창이 닫히면 이 자리에 부고가 뜨고 추모 공원에 묘비가 선다. 트레이의 비석을 누르면 공원이 열린다.");
            Pool(b, "notice.hello", "오늘부터 어떤 창도 쓸쓸히 떠나지 않는다.", "상주는 우리가 맡는다. 하던 일을 계속하시라.", "모든 창은 언젠가 닫힌다. 그때 우리가 있다.");

            Pool(b, "notice.none.name", "아직 떠난 창이 없다");
            Pool(b, "notice.none.bio", "창이 하나 떠나면 그 부고를 여기서 다시 볼 수 있다.");
            Pool(b, "notice.none", "조용한 하루다. 장례식장에는 좋은 일이다.", "모두 아직 열려 있다. 지금은.", "상복은 다려 두었다.");

            Pool(b, "notice.moved.name", "부고 자리를 옮겼다");
            Pool(b, "notice.moved.bio", "이제 부고는 이 구석에 뜬다.");
            Pool(b, "notice.moved", "조문객의 동선을 고려했다.", "자리는 바뀌어도 예는 그대로다.");

            Pool(b, "notice.mute.name", "부고를 띄우지 않는다");
            Pool(b, "notice.mute.bio", "창이 떠나도 카드는 뜨지 않는다. 묘비는 그대로 세운다.");
            Pool(b, "notice.mute", "장례는 가족끼리 조용히 치른다.", "조용히 묻는다. 조문은 공원에서.");

            Pool(b, "notice.unmute.name", "부고를 다시 띄운다");
            Pool(b, "notice.unmute.bio", "창이 떠나면 다시 이 자리에 부고가 뜬다.");
            Pool(b, "notice.unmute", "다시 문상객을 받는다.", "떠나는 창마다 인사를 하겠다.");

            Pool(b, "notice.hide.name", "창 이름을 가린다");
            Pool(b, "notice.hide.bio", "이제 묘비에는 앱 이름만 새긴다. 창의 제목은 남기지 않는다.");
            Pool(b, "notice.hide", "고인의 사생활은 지켜 드린다.", "이름 없는 비석도 비석이다.");

            Pool(b, "notice.show.name", "창 이름을 다시 새긴다");
            Pool(b, "notice.show.bio", "이제 묘비에 창의 제목을 새긴다.");
            Pool(b, "notice.show", "이름을 불러 주어야 꽃이 된다.", "고인의 이름을 다시 부른다.");

            // The text names six in the evening outright, matching SummaryHour's default of 18;
            // moving that default leaves these two lines out of step.
            Pool(b, "notice.summary-on.name", "저녁 6시에 하루를 결산한다");
            Pool(b, "notice.summary-on.bio", "떠난 창이 있는 날이면 저녁 6시에 그날의 결산을 띄운다.");
            Pool(b, "notice.summary-on", "하루의 끝에 명단을 읽겠다.", "저녁마다 명복을 빈다.");

            Pool(b, "notice.summary-off.name", "하루 결산을 쉰다");
            Pool(b, "notice.summary-off.bio", "저녁 결산을 띄우지 않는다. 공원의 기록은 그대로 남는다.");
            Pool(b, "notice.summary-off", "명단은 공원에 있다. 낭독만 쉰다.", "저녁은 조용히 보낸다.");

            Pool(b, "notice.cleared.name", "추모 공원을 비웠다");
            Pool(b, "notice.cleared.bio", "모든 묘비를 치웠다. 오늘부터 다시 센다.");
            Pool(b, "notice.cleared", "잊는 것도 장례의 일이다.", "빈 잔디밭에 바람만 분다.");
        }

        /// <summary>By tier, and by what stood out in a life.</summary>
        public static void AddLife(LineBook b)
        {
            // Only some tier lines use {age}, so the caller must supply it whenever a tier key is
            // drawn, even if the chosen line doesn't show it.
            Pool(b, "tier.infant", "이름을 외우기도 전에 떠났다.", "열자마자 닫혔다. 실수였을까, 운명이었을까.",
                "짧았지만 분명히 열렸었다.", "{age}. 인사할 틈도 없었다.");
            Pool(b, "tier.normal", "할 일을 하고 조용히 갔다.", "특별할 것 없는 생이었다. 그래서 다행이었다.",
                "{age}(을/를) 성실히 채우고 떠났다.", "창은 닫혔지만 일은 남았다.");
            Pool(b, "tier.grand", "오래 열려 있었다는 건 그만큼 필요했다는 뜻이다.", "한 시대가 닫혔다.",
                "떠난 자리가 넓다.", "{age}, 누구보다 오래 곁을 지켰다.");
            Pool(b, "tier.state", "{age}. 이 정도면 나라가 예를 갖춘다.", "하루의 절반을 함께한 창이 떠났다. 조기를 건다.",
                "전설은 닫혀도 전설이다.", "모니터 한쪽이 허전하다.");

            // {renames} and {calls} take counts; both pools also hold lines without the
            // placeholder, so the count is not always printed.
            Pool(b, "life.renames", "최종이라던 이름이 끝내 유언이 되었다.", "이름을 {renames}번 바꿨다. 끝내 자신을 찾았을까.",
                "개명 {renames}번. 어느 이름으로 기억해야 할지 모르겠다.", "이름은 바뀌어도 창은 하나였다.");
            Pool(b, "life.calls", "{calls}번 불려 나왔다. 쉴 틈이 없던 생이었다.", "부르면 언제든 앞으로 나왔다. {calls}번이나.",
                "가장 자주 찾던 창이었다.");
            // The first line needs two values at once, {age} and {focus}; the others need none.
            Pool(b, "life.unseen", "{age}(을/를) 열려 있었지만 앞에 선 건 {focus}뿐이었다.", "늘 뒤에 있었다. 아무도 찾지 않았다.",
                "있는 줄도 몰랐다. 떠나고 나서야 알았다.");
            Pool(b, "life.private", "이름을 남기지 않았다. 그것이 고인의 뜻이었다.", "무엇을 보았는지는 함께 묻는다.",
                "기록은 없다. 기억도 없는 편이 낫다.");
            Pool(b, "life.old", "우리가 오기 전부터 거기 있었다.", "언제 태어났는지 아무도 모른다. {age}(은/는) 최소한이다.",
                "켜 보니 이미 열려 있던 창이었다.");
            // {app} appears in two lines and {survivors} in two, so both are needed whenever this
            // pool is used.
            Pool(b, "life.survivors", "남은 {app} 창 {survivors}개가 빈소를 지킨다.", "{app}(은/는) 아직 끝나지 않았다. 남은 창이 있다.",
                "형제 창 {survivors}개가 뒤를 잇는다.");
            // The second line needs both {former} and {name}; the particle after each closing
            // bracket is settled against the name inside it.
            Pool(b, "life.former", "한때는 「{former}」(이었/였)다.", "「{former}」(으로/로) 태어나 「{name}」(으로/로) 떠났다.",
                "처음 이름은 「{former}」. 이제 아무도 그렇게 부르지 않는다.");
        }

        /// <summary>By kind, the keys of Naming.Kind.</summary>
        public static void AddApps(LineBook b)
        {
            // Every kind key gets exactly three lines and no placeholders, so these pools need no
            // values from the caller.
            Pool(b, "kind.sheet", "셀은 비워져도 수식은 남는다.", "합계가 맞았는지는 이제 아무도 모른다.", "마지막 저장이 언제였는지는 묻지 않기로 한다.");
            Pool(b, "kind.doc", "마침표를 찍지 못한 문장이 남았다.", "저장했기를 빈다.", "빈 줄이 많은 생이었다.");
            Pool(b, "kind.mail", "읽지 않은 편지는 남은 자의 몫이다.", "받은편지함은 끝내 비지 않았다.", "답장은 하지 못했다.");
            Pool(b, "kind.code", "컴파일은 되었다. 그것으로 충분했다.", "주석 하나 남기지 않고 떠났다.", "마지막 커밋이 유언이 되었다.");
            Pool(b, "kind.explorer", "수많은 폴더를 지나 마지막 폴더에 이르렀다.", "길을 안내하던 창이 길을 떠났다.", "찾던 파일은 끝내 찾았을까.");
            Pool(b, "kind.browser", "탭들은 어디로 갔을까.", "뒤로 가기는 더 이상 없다.", "방문 기록에만 남았다.");
            Pool(b, "kind.slides", "마지막 슬라이드는 '감사합니다'였다.", "발표는 끝났다. 질문은 받지 않는다.", "애니메이션 효과와 함께 퇴장했다.");
            Pool(b, "kind.calc", "계산은 끝났다. 답은 남지 않았다.", "마지막 결과를 아무도 적어 두지 않았다.", "더하고 빼다 보니 0이 되었다.");
            Pool(b, "kind.chat", "읽음 표시는 남고 창은 떠났다.", "마지막 메시지에 답이 오지 않았다.", "대화는 계속된다. 이 창 없이.");
            Pool(b, "kind.task", "끝내 작업을 끝내지 못하고 끝났다.", "응답 없는 프로그램을 지켜보다 응답을 멈췄다.", "다른 창의 죽음을 지켜보던 창이었다.");
            // The fallback key is built from Naming.Generic, not written out, so it stays the same
            // key that constant names.
            Pool(b, "kind." + Naming.Generic, "무슨 창이었는지는 몰라도 창이었다.", "조용히 열렸다가 조용히 닫혔다.", "이름 모를 창에도 명복을 빈다.");
        }

        /// <summary>Joint funerals, the evening summary, and logoff.</summary>
        public static void AddMoments(LineBook b)
        {
            // Titles use {who} and {count}; the body pool below reuses {count} in three of its
            // four lines.
            Pool(b, "joint.name", "{who} {count}위, 한날한시에 떠나다", "{who} {count}위가 나란히 눕다", "{who} {count}위 합동 영결식");
            Pool(b, "joint", "함께 열렸는지는 몰라도 함께 닫혔다.", "{count}위가 한꺼번에. 누군가 마음을 정했다.",
                "한 번의 클릭이 {count}개의 생을 거두었다.", "나란히 누운 {count}위에게 명복을.");
            Pool(b, "summary.name", "오늘 {count}위가 떠났다", "오늘의 명단, {count}위", "{count}위를 보낸 하루");
            Pool(b, "summary", "오늘도 많은 창이 수고했다.", "닫힌 창들 덕에 하루가 닫힌다.", "내일도 누군가는 열리고 닫힐 것이다.", "오늘의 명복을 빈다.");
            // One line needs {others} and two need {count}, so both counts are needed for a
            // shutdown; shutdown.alone takes no values.
            Pool(b, "shutdown", "다른 창 {others}개(과/와) 함께 불이 꺼졌다.", "전원이 내려가고 {count}위가 한꺼번에 잠들었다.",
                "마지막까지 켜져 있던 {count}위 가운데 하나였다.");
            Pool(b, "shutdown.alone", "마지막까지 홀로 켜져 있었다.", "불이 꺼질 때 곁에 아무도 없었다.");
        }
    }
}
