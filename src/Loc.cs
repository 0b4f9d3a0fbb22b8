/*
 * Turns Korean interface strings into English when the En switch is on, and leaves them unchanged
 * otherwise. T tries these steps in order: a whole-string lookup in D, a per-line pass for
 * multi-line text, a Roman-numeral tier suffix, and then the compiled patterns in PR. A pattern
 * match copies its captured numbers as they are and passes its captured name back through T. En
 * starts false, so Init must run before T translates anything. Add and AddPattern extend the
 * tables at runtime; added patterns are tried before the built-in ones, but added phrases never
 * replace existing ones.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RENLELIO
{
    /// <summary>한글 표시 문자열을 영어로 옮긴다. 정확히 같은 문장은 대응표(D)로, 수치·이름이 든 문장은 패턴(P)으로 바꾼다.
    /// 로마 숫자 티어 꼬리는 앞부분만 번역하고 그대로 이어 붙인다.</summary>
    public static class Loc
    {
        /// <summary>
        /// Only T reads this switch; while it is false, every string passes through untouched.
        /// </summary>
        public static bool En;

        /// <summary>"English"면 켜고, "Korean"이면 끄고, 그 밖에는 OS 언어가 한국어가 아닐 때 켠다.</summary>
        public static void Init(string setting)
        {
            // && binds tighter than ||, so "English" gives true and "Korean" gives false whatever
            // the OS says; any other value, such as an empty setting, is true on a non-Korean
            // system and false on a Korean one.
            En = setting == "English" || setting != "Korean" && UnityEngine.Application.systemLanguage != UnityEngine.SystemLanguage.Korean;
        }

        /// <summary>
        /// Keys must equal the whole displayed string, including any trailing newlines. T checks
        /// this table before it splits lines, so multi-line keys such as the sealed-store message
        /// are translated as one block.
        /// </summary>
        private static readonly Dictionary<string, string> D = new Dictionary<string, string>
        {
            {"기타","Misc"}, {"무한","Infinite"}, {"일반","Common"}, {"고급","Uncommon"},
            {"희귀","Rare"}, {"서사","Epic"}, {"전설","Legendary"},
            {"전투","Combat"}, {"생존","Survival"}, {"구제","Bailout"},
            {"무기 지급","Weapon Supply"}, {"무기 강화","Weapon Upgrade"},
            {"운","Luck"}, {"이동","Movement"}, {"장비","Gear"},
            {"경제","Economy"}, {"고철","Scrap"}, {"시간","Time"},
            {"할당량","Quota"}, {"무기","Weapons"}, {"함선 업그레이드","Ship upgrade"},
            {"보급","Supply"}, {"몬스터","Monsters"}, {"날씨","Weather"}, {"행성","Moons"}, {"적","Enemies"}, {"시야","Senses"}, {"역병","Plague"}, {"저주","Curse"},

            // ── 재능 ──
            {"짐꾼","Porter"}, {"도마뱀 사냥꾼","Lizard Hunter"},
            {"포자 도마뱀의 무적 해제","Spore Lizards can be killed"},
            {"고요한 호흡","Calm Breath"}, {"몬스터가 안 보일 때 체력 회복","Regenerate health while no monster is in sight"},
            {"투척 훈련","Throwing Drills"}, {"던진 아이템이 맞은 적에게 피해","Thrown items damage enemies they land on; left-click throws one-handed scrap"},
            {"구제 요청","Request Bailout"}, {"역병을 받고 같은 할당량으로 기한을 한 번 더 받음","Take a plague and get one more deadline for the same quota"},
            {"해고 수락","Accept Firing"}, {"런 종료","End the run"},
            {"공구함","Toolbox"}, {"함선에 삽 1개 지급","1 Shovel delivered"},
            {"철거된 표지판","Torn-down Sign"}, {"함선에 정지 표지판 1개 지급","1 Stop Sign delivered"},
            {"주방 습격","Kitchen Raid"}, {"함선에 식칼 1개 지급","1 Kitchen Knife delivered"},
            {"무기고 열쇠","Armory Key"}, {"함선에 산탄총 1정과 탄약 2발 지급","1 Shotgun and 2 shells delivered"},
            {"탄약 상자","Ammo Crate"}, {"함선에 탄약 4발 지급","4 shells delivered"},
            {"숫돌","Whetstone"}, {"식칼 피해 +2","Knife damage +2"},
            {"두 번째 숨","Second Wind"}, {"출격마다 치명상 1회 버팀","Survive one fatal blow per landing"},
            {"넓은 시야","Wide View"}, {"재능·저주 선택지 +1","+1 choice on talent and curse pages"},

            // ── 재능(스탯) ──
            {"가벼운 발","Light Feet"}, {"강철 폐","Steel Lungs"}, {"절전 회로","Power Saver"}, {"두꺼운 피부","Thick Skin"}, {"낙법","Breakfall"},
            {"도약","Leap"}, {"사다리 달인","Ladder Master"}, {"흥정꾼","Haggler"}, {"감정사","Appraiser"}, {"풍작","Bumper Crop"}, {"느긋한 태양","Lazy Sun"},
            {"성과급","Bonus Pay"}, {"회계 조작","Cooked Books"}, {"삽 숙련","Shovel Mastery"}, {"칼잡이","Knife Fighter"}, {"두 번째 기회","Second Chance"},
            {"보급품","Supplies"}, {"봉쇄 작전","Lockdown"}, {"기상 위성","Weather Satellite"}, {"외곽 경비","Perimeter Guard"},

            // ── 저주 ──
            {"질긴 가죽","Tough Hide"}, {"적 체력 +1","Enemy health +1"}, {"군비 경쟁","Arms Race"}, {"적 피해량 +10%","Enemy damage +10%"},
            {"성급한 사냥","Hasty Hunt"}, {"적 이동 속도 +5%","Enemy speed +5%"}, {"탐욕의 대가","Price of Greed"}, {"할당량 +3%","Quota +3%"},
            {"날 선 감각","Keen Senses"}, {"적 감지 범위 +10%","Enemy detection range +10%"}, {"무딘 날","Dull Blade"}, {"삽·표지판·식칼 피해 -1","Shovel, sign and knife damage -1"},
            {"깨진 전지","Cracked Cells"}, {"무거운 공기","Heavy Air"}, {"헐값","Lowball"}, {"불길한 정적","Ominous Silence"}, {"밤의 손님","Night Visitors"}, {"짧은 하루","Short Day"},
            {"녹슨 수확","Rusty Haul"}, {"털린 시설","Looted Facility"}, {"벌금 고지서","Fine Notice"},
            {"무거운 다리","Heavy Legs"}, {"굳은 관절","Stiff Joints"}, {"약한 발목","Weak Ankles"}, {"미끄러운 손","Slippery Hands"}, {"유리 몸","Glass Body"},
            {"장산범","Mimic Voice"}, {"가면 쓴 적이 동료의 목소리와 말투를 흉내 냄","Masked enemies imitate your crewmates' voices"},
            {"비","Rain"}, {"안개","Fog"}, {"먼지구름","Dust Clouds"}, {"폭풍","Storms"}, {"홍수","Floods"}, {"지진","Earthquakes"},
            {"버림받은 땅","Forsaken"}, {"망령의 밤","Hallowed"}, {"허리케인","Hurricane"}, {"지뢰밭","Minefield"},
            {"일식의 시대","Age of Eclipse"}, {"모든 행성에 일식이 올 확률 +35%","Eclipse chance on every moon +35%"},
            {"끝없는 뇌우","Endless Thunder"}, {"모든 행성에 폭풍이 올 확률 +60%","Storm chance on every moon +60%"},
            {"불 좀 꺼줄래","Lights Out"}, {"시설 전원이 꺼진 채 시작하고 다시 켤 수 없음","Facility power starts off and cannot be restored"},
            {"지워진 발자취","Erased Tracks"}, {"함선 레이더 지도가 꺼져 지나온 길도 보이지 않음","Ship radar map is offline"},
            {"저무는 태양","Setting Sun"}, {"행성의 하루가 25% 빠르게 흐름","Days pass 25% faster"},
            {"황폐한 시설","Barren Facility"}, {"시설 안 고철 수 -25%","Facility scrap count -25%"},
            {"사냥꾼의 밤","Night of Hunters"}, {"실외 몬스터 한도 +6","Outdoor monster cap +6"},
            {"광기의 군세","Mad Host"}, {"적 피해량 +30%","Enemy damage +30%"}, {"적 감지 범위 +20%","Enemy detection range +20%"},
            {"쉴 틈 없는 공세","Relentless Assault"}, {"실내 몬스터 한도 +6","Indoor monster cap +6"},
            {"시간 팽창","Time Dilation"}, {"적 이동 속도 +15%","Enemy speed +15%"},
            {"악마의 불굴","Fiendish Grit"}, {"적 체력 +3","Enemy health +3"},
            {"맨땅 러너","Barefoot Runner"}, {"착륙할 때마다 크레딧 -40","-40 credits on every landing"},

            // ── 역병 ──
            {"부패한 장부","Rotten Ledger"}, {"할당량 +25%","Quota +25%"}, {"썩은 뼈","Rotten Bones"}, {"받는 피해 +30%","Damage taken +30%"},
            {"검은 누수","Black Leak"}, {"배터리 소모 +50%","Battery drain +50%"}, {"스태미나 회복 -25%","Stamina regen -25%"},
            {"다음 저주 선택 면제","Skips the next curse page"},

            // ── 자동 알림 ──
            {"할당량 미달 — 구제 요청 투표","Quota missed — Bailout vote"},
            {"행성 해금 — 회사 납품 보상","Moon unlock — delivery reward"},

            // ── 선택 화면 ──
            {"상급 재능 선택 (1/2)","High-tier talent (1/2)"},
            {"하급 재능 선택 (1/2)","Low-tier talent (1/2)"},
            {"저주 선택 (2/2)","Curse (2/2)"},
            {"투표 완료됨","Vote locked"}, {"투표 완료","Lock vote"}, {"찬성","Yes"}, {"반대","No"}, {"리롤 부결","Reroll rejected"},

            // ── 효과 스탯 이름 ──
            {"이동 속도","Move speed"}, {"점프력","Jump"}, {"사다리 속도","Ladder speed"}, {"스태미나 회복","Stamina regen"},
            {"받는 피해","Damage taken"}, {"낙하 피해","Fall damage"}, {"배터리 소모","Battery drain"},
            {"회사 매입가","Company buy rate"}, {"고철 가치","Scrap value"}, {"시설 안 고철 수","Facility scrap count"},
            {"하루 흐르는 속도","Day speed"}, {"실내 몬스터 한도","Indoor monster cap"}, {"실외 몬스터 한도","Outdoor monster cap"},
            {"삽·표지판 피해","Shovel/sign damage"}, {"식칼 피해","Knife damage"}, {"적 체력","Enemy health"}, {"적 피해량","Enemy damage"}, {"적 이동 속도","Enemy speed"},
            {"적 감지 범위","Enemy detection"}, {"맑은 날씨 확률","Clear weather chance"}, {"선택지 수","Choices"},
            {"목록 닫기","Close list"}, {"재능 · 저주 목록","Talents · Curses"}, {"효과 합산","Total effects"}, {"상점","Shop"},

            // ── 정보·재능 상점 ──
            {"정보","Intel"}, {"미니맵 와치","Minimap Watch"}, {"시설 내부","Facility"}, {"정문","Main"}, {"비상구","Fire Exit"}, {"함선","Ship"}, {"외부","Outside"},
            {"오른쪽 아래 미니맵, M키로 밝힌 지도 전체 보기","Minimap at bottom-right; press M for the full explored map"},
            {"어둠 속 반딧불","Fireflies in the Dark"}, {"스캔하면 반딧불 무리가 출구로 가는 길과 근처 위험을 비춤","On scan: a firefly swarm lights the way to the nearest exit and marks nearby dangers"},
            {"비밀 거래처","Secret Supplier"}, {"재능 상점 칸 +1","+1 talent shop slot"},
            {"단골 손님","Regular Customer"}, {"재능 상점 가격 -10%","Talent shop prices -10%"},
            {"특가 상품","Special Deal"}, {"구매 안 함","Buy nothing"}, {"이번에는 아무것도 사지 않음","Skip this purchase"},
            {"재능 상점 — 구매 투표","Talent shop — purchase vote"}, {"재능 상점","Talent shop"},
            {"아직 수치 효과 없음","No stat effects yet"}, {"없음","None"},
            {"좌표가 확보되지 않은 행성입니다.\n행성 카드로 해금하세요.\n\n","Coordinates for this moon are locked.\nUnlock it with a moon card.\n\n"},
            {"회사 상점이 봉쇄되었습니다.\n물자는 보급 재능으로만 받을 수 있습니다.\n\n","The Company store is sealed.\nSupplies only arrive through supply talents.\n\n"},
        };

        /// <summary>수치·이름이 든 문장은 패턴으로 옮긴다. {0},{1},{2}는 수치로 그대로 옮기고, {n}은 이름으로 다시 번역한다.</summary>
        private static readonly (string ko, string en)[] P = {
            // 스탯·수치
            ("이동 속도 {0}%","Move speed {0}%"), ("스태미나 회복 {0}%","Stamina regen {0}%"), ("배터리 소모 {0}%","Battery drain {0}%"), ("받는 피해 {0}%","Damage taken {0}%"),
            ("낙하 피해 {0}%","Fall damage {0}%"), ("점프력 {0}%","Jump {0}%"), ("사다리 오르는 속도 {0}%","Ladder climb speed {0}%"),
            ("회사 매입가 {0}%","Company buy rate {0}%"), ("고철 가치 {0}%","Scrap value {0}%"), ("시설 안 고철 수 {0}%","Facility scrap count {0}%"),
            ("행성의 하루가 {0}% 느리게 흐름","Days pass {0}% slower"), ("행성의 하루가 {0}% 빠르게 흐름","Days pass {0}% faster"),
            ("크레딧 {0}","Credits {0}"), ("할당량 {0}%","Quota {0}%"), ("삽·표지판 피해 {0}","Shovel/sign damage {0}"), ("식칼 피해 {0}","Knife damage {0}"),
            ("리롤 {0}","Rerolls {0}"), ("상점 아이템 {0}개 무료 배송","{0} free store item(s) delivered"),
            ("실내 몬스터 한도 {0}","Indoor monster cap {0}"), ("실외 몬스터 한도 {0}","Outdoor monster cap {0}"), ("행성이 {0}% 확률로 맑은 날씨","{0}% chance a moon has clear weather"),
            ("{n} 퇴치 계약","{n} Extermination"), ("{n} 출현 확률 {0}%","{n} spawn chance {0}%"), ("{n} 증식","{n} Swarm"), ("{n} 군락","{n} Nest"), ("{n} 출몰","{n} Sighting"),
            ("{n}이(가) 행성에 나타나기 시작함","{n} starts appearing on moons"), ("이상 기후: {n}","Abnormal Weather: {n}"), ("새 날씨 '{n}'이(가) 행성에 나타나기 시작","New weather '{n}' starts appearing"), ("{n} 예보","{n} Forecast"),
            ("모든 행성에 {n}이(가) 올 확률 {0}%","{n} chance on every moon {0}%"),
            // 알림·상점·투표
            ("좌표: {n}","Coordinates: {n}"), ("행성 {n} 해금","Unlock moon {n}"), ("함선에 {n} 1개 지급","1 {n} delivered"), ("보급: {n}","Supply: {n}"), ("업그레이드: {n}","Upgrade: {n}"),
            ("함선에 {n} 설치","Installs {n} on the ship"), ("구제 승인 — 역병 {n}","Bailout approved — plague {n}"), ("역병: {n}","Plague: {n}"), ("남은 시간 {0}초","{0}s left"),
            ("리롤 제안 ({0})","Propose reroll ({0})"), ("리롤 {0} (호스트)","Reroll {0} (host)"), ("리롤 {0}회 남음","{0} rerolls left"),
            ("호스트가 리롤을 제안했습니다 — 찬성 {0} / 반대 {1} / {2}","Host proposed a reroll — Yes {0} / No {1} / {2}"),
            ("찬성 {n}","Yes {n}"), ("반대 {n}","No {n}"),
            ("완료 {0} / {1}  ·  동수면 호스트 표로 결정","Locked {0} / {1}  ·  ties: host's vote, else lowest player number"),
            ("들고 있는 물건의 무게 부담 -{0}%","Carried weight burden -{0}%"), ("가격 {0}","Price {0}"), ("재사용 대기 {0}초","Ready in {0}s"),
            ("특가 {0} (정가 {1})","Deal {0} (was {1})"), ("재능 상점 맨 왼쪽 재능 {0}% 할인","Leftmost talent shop item {0}% off"),
            ("구매: {n} ({0})","Bought: {n} ({0})"), ("크레딧 부족 — {n} ({0})","Not enough credits — {n} ({0})"),
            ("재능 ({0})","Talents ({0})"), ("저주 · 역병 ({0})","Curses · Plagues ({0})"),
        };

        /// <summary>
        /// Static initializers run in textual order, so P is already filled when CompilePatterns
        /// enumerates it; if this field were declared above P, the foreach would hit a null array.
        /// List order is match priority, because T returns on the first pattern that matches.
        /// </summary>
        private static readonly List<(Regex re, string en)> PR =
            new List<(Regex re, string en)>(CompilePatterns());

        /// <summary>P의 각 줄을 정규식으로 컴파일한다.</summary>
        private static IEnumerable<(Regex re, string en)> CompilePatterns()
        {
            // Patterns are yielded in declaration order, so an earlier entry in P shadows any
            // later one that would also match.
            foreach (var (ko, en) in P)
            {
                // Regex.Escape turns "{" into "\{" but leaves "}", which is why the placeholders
                // are searched as "\{0}" and so on. Number groups take an optional sign followed
                // by digits, dots or commas, for example "+15", "-0.5" or "1,200". The lazy name
                // group still grows as needed because ^ and $ anchor the whole string. Example:
                // "이동 속도 -10%" captures a="-10" and yields "Move speed -10%".
                var pat = "^" + Regex.Escape(ko)
                    .Replace(@"\{0}", @"(?<a>[+\-]?[\d.,]+)")
                    .Replace(@"\{1}", @"(?<b>[+\-]?[\d.,]+)")
                    .Replace(@"\{2}", @"(?<c>[+\-]?[\d.,]+)")
                    .Replace(@"\{n}", @"(?<n>.+?)") + "$";
                // The English template is kept beside its regex so that T can substitute the
                // captured groups into it.
                yield return (new Regex(pat), en);
            }
        }
        /// <summary>패턴을 맨 앞에 등록해 기존 패턴보다 먼저 대조되게 한다.</summary>
        public static void AddPattern(string ko, string en) => PR.Insert(0, (
            new Regex("^" + Regex.Escape(ko)
                .Replace(@"\{0}", @"(?<a>[+\-]?[\d.,]+)")
                .Replace(@"\{1}", @"(?<b>[+\-]?[\d.,]+)")
                .Replace(@"\{2}", @"(?<c>[+\-]?[\d.,]+)")
                .Replace(@"\{n}", @"(?<n>.+?)") + "$"), en));
        private static readonly Regex Roman = new Regex(@"^(.*) (I|II|III|IV|V|Ⅰ|Ⅱ|Ⅲ|Ⅳ|Ⅴ)$");

        /// <summary>
        /// Null or empty keys are ignored, and an existing key is never overwritten, so built-in
        /// phrases and the first registration of a key always win.
        /// </summary>
        public static void Add(string ko, string en)
        {
            if (!string.IsNullOrEmpty(ko) && !D.ContainsKey(ko)) D[ko] = en;
        }

        /// <summary>
        /// A string with no Hangul, no table entry and no matching pattern comes back exactly as
        /// given, so untranslated text still shows in Korean instead of disappearing.
        /// </summary>
        public static string T(string s)
        {
            // [가-힣] covers the precomposed Hangul syllables. Text made only of Latin letters,
            // digits or symbols returns at once, and this also stops the recursive calls from
            // reworking fragments that are already English.
            if (!En || string.IsNullOrEmpty(s) || !Regex.IsMatch(s, "[가-힣]")) return s;
            // The exact match is tried before the newline split, so whole multi-line keys win over
            // line-by-line translation.
            if (D.TryGetValue(s, out var e)) return e;
            // Each line goes back through T on its own and lines are rejoined with "\n". Example:
            // "보급\n운" becomes "Supply\nLuck", while empty or English-only lines stay as they are.
            if (s.Contains("\n")) return string.Join("\n", s.Split('\n').Select(T));
            // 로마 숫자 티어 꼬리 → 앞부분만 번역해 이어 붙인다.
            var roman = Roman.Match(s);
            // Only the prefix is translated, and it may itself hit D or a pattern. Example: "짐꾼
            // II" becomes "Porter II".
            if (roman.Success) return T(roman.Groups[1].Value) + " " + roman.Groups[2].Value;
            // The first match in PR order wins, so patterns added through AddPattern, which sit at
            // the front, are tried before those from P.
            foreach (var (re, en) in PR)
                if (re.Match(s) is var m && m.Success)
                    return en.Replace("{0}", m.Groups["a"].Value).Replace("{1}", m.Groups["b"].Value).Replace("{2}", m.Groups["c"].Value).Replace("{n}", T(m.Groups["n"].Value));
            return s;
        }
    }
}
