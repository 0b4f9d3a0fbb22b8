/*
 * The mod's own terminal pages and nodes, shared by TermCommands (which returns the home, cards and
 * all-moons nodes from the parser) and TermRender (which swaps the game's text for these pages).
 * Every builder returns the whole plain-text screen: a title and the crew's credits, then the
 * page. Moon data comes from Moons and ModWeather, cards from Plugin.Owned, the scrap count from
 * LF_TermScan's own [scanForItems] line. Off follows Gift's Korean terminal switch, read live, so
 * turning it off leaves both the typed words and the screens to the game.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;

namespace RENLELIO.Controller
{
    // 터미널 페이지·노드
    static class Term
    {
        /// <summary>
        /// Gift's "한글 터미널 명령" option (Korean and short moon/command words) also covers the
        /// aliases and pages here; it is a plain field, so every read sees the loaded setting.
        /// </summary>
        public static bool Off => !Plugin.CfgKoreanTerminal;

        // 모드 노드: 처음 쓸 때 만든다. 글자는 TermRender 가 페이지로 바꾼다
        static TerminalNode home, cards, moonsAll;
        public static TerminalNode HomeNode => home != null ? home : (home = Node("TermHome"));
        public static TerminalNode CardsNode => cards != null ? cards : (cards = Node("TermCards"));
        public static TerminalNode MoonsAllNode => moonsAll != null ? moonsAll : (moonsAll = Node("TermMoonsAll"));

        static TerminalNode Node(string name)
        {
            var n = ScriptableObject.CreateInstance<TerminalNode>();
            n.name = name;
            n.clearPreviousText = true;
            n.displayText = "\n\n";
            return n;
        }

        /// <summary>
        /// The node a keyword such as "moons" or "scan" opens, or null when the word is missing.
        /// </summary>
        public static TerminalNode Special(Terminal t, string word)
            => t?.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == word)?.specialKeywordResult;

        // 제목 + 크레딧
        static StringBuilder Head(Terminal t, string title)
            => new StringBuilder("\n\n  ").Append(title).Append("\n  ").Append(Ctl.L("크레딧", "Credits"))
                .Append(": $").Append(t.groupCredits).Append("\n\n");

        static SelectableLevel Level(int id)
            => StartOfRound.Instance?.levels?.FirstOrDefault(l => l != null && l.levelID == id);

        // -1 은 맑음: 표시하지 않는다
        static string Weather(SelectableLevel lv)
            => lv == null || lv.currentWeather == (LevelWeatherType)(-1) ? "" : " (" + ModWeather.CurrentName(lv) + ")";

        public static string HomePage(Terminal t)
        {
            var sb = Head(t, Ctl.L("명령어", "COMMANDS"));
            void Row(string cmd, string ko, string en) => sb.Append("  ").Append(cmd.PadRight(18)).Append(Ctl.L(ko, en)).Append('\n');
            Row("moons (m)", "행성 목록", "moon list");
            Row("moons all (ma)", "잠긴 행성까지 전체", "every moon, locked too");
            Row("route (r) 7", "7번 행성으로 이동", "route to moon 7");
            Row("7", "route 7 과 같음", "same as route 7");
            Row("info (i) 7", "7번 행성 정보", "moon 7 info");
            Row("scan (sc)", "남은 폐품 수·가치", "scrap count and value");
            Row("storage (st)", "함선 보관함", "ship storage");
            Row("bestiary (b)", "몬스터 도감", "creature files");
            Row("shop (sh)", "재능 상점", "talent shop");
            Row("decor (d)", "함선 꾸미기 (무료)", "ship decor (free)");
            Row("view monitor (v)", "모니터 보기", "view monitor");
            if (MapNumbers.Prep()) Row("switch (sw) 2", "2번 레이더 대상 보기", "watch radar target 2");
            Row("cards (c)", "보유 카드", "owned cards");
            Row("home (h)", "이 화면", "this page");
            Row("confirm (y)", "확인", "confirm");
            Row("deny (n)", "취소", "deny");
            return sb.Append("\n\n").ToString();
        }

        /// <summary>
        /// Copies of one card share a row with their count, talents first, then curses and plagues.
        /// </summary>
        public static string CardsPage(Terminal t)
        {
            var sb = Head(t, Ctl.L("보유 카드", "OWNED CARDS"));
            var all = Plugin.Owned.GroupBy(c => c.Id).Select(g => (card: g.First(), n: g.Count())).ToList();
            foreach (bool curse in new[] { false, true })
            {
                var part = all.Where(g => g.card.Curse == curse).OrderBy(g => g.card.Plague).ToList();
                sb.Append("  ").Append(curse ? Ctl.L("저주 · 역병", "CURSES · PLAGUES") : Ctl.L("재능", "TALENTS"))
                    .Append(" (").Append(part.Sum(g => g.n)).Append(")\n");
                if (part.Count == 0) sb.Append("    ").Append(Ctl.L("없음", "none")).Append('\n');
                foreach (var (c, n) in part)
                    sb.Append("  * ").Append(Loc.T(c.Name)).Append(n > 1 ? " x" + n : "")
                        .Append(c.Plague ? " [" + Loc.T("역병") + "]" : "").Append("\n    ")
                        .Append(Loc.T(c.Desc ?? "").Replace("\n", " ")).Append('\n');
                sb.Append('\n');
            }
            return sb.Append('\n').ToString();
        }

        /// <summary>
        /// One row per moon in the route list: the number that starts its planet name (the one
        /// TermCommands routes by), name, price and weather. Without all, moons still locked by the
        /// moon cards are left out and only counted.
        /// </summary>
        public static string MoonsPage(Terminal t, bool all)
        {
            var sb = Head(t, all ? Ctl.L("전체 행성", "ALL MOONS") : Ctl.L("행성 목록", "MOONS"));
            int hidden = 0, here = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevelID : -1;
            foreach (var (name, price, id) in Moons.Scanned())
            {
                bool locked = Moons.IsLocked(id);
                if (locked && !all) { hidden++; continue; }
                SelectableLevel lv = Level(id);
                string num = System.Text.RegularExpressions.Regex.Match(lv?.PlanetName ?? "", @"^\d+").Value;
                sb.Append(num.PadLeft(5)).Append("  ").Append(name.PadRight(16)).Append(" $").Append(price)
                    .Append(Weather(lv)).Append(locked ? " [" + Ctl.L("잠김", "LOCKED") + "]" : "")
                    .Append(id == here ? " <" : "").Append('\n');
            }
            if (hidden > 0)
                sb.Append('\n').Append("  ").Append(Ctl.L($"잠긴 행성 {hidden}개 — 행성 카드로 해금 (ma: 전체 보기)",
                    $"{hidden} locked moons — unlock with moon cards (ma: show all)")).Append('\n');
            return sb.Append('\n').Append("  ").Append(Ctl.L("번호로 이동: 7 또는 r 7", "Route by number: 7 or r 7")).Append("\n\n").ToString();
        }

        // LF_TermScan 이 [scanForItems] 자리에 넣는 줄을 그대로 빌려 쓴다
        static readonly MethodInfo ScanLine = AccessTools.Method(typeof(LF_TermScan), "Prefix");

        /// <summary>
        /// Null while the LethalFixes scan is off (entries unbound, or both scan options off), so
        /// the game's own scan screen stays.
        /// </summary>
        public static string ScanPage(Terminal t)
        {
            if (LF.TermScan == null || ScanLine == null) return null;
            var args = new object[] { "[scanForItems]" };
            ScanLine.Invoke(null, args);
            string line = args[0] as string;
            if (line == null || line.Contains("[scanForItems]")) return null;
            return Head(t, Ctl.L("폐품 스캔", "SCRAP SCAN")).Append("  ").Append(line).Append("\n\n").ToString();
        }

        /// <summary>
        /// The crew's bought upgrades and decor from the unlockables list, and how many free decor
        /// pieces are still waiting behind DECOR.
        /// </summary>
        public static string StoragePage(Terminal t)
        {
            var sb = Head(t, Ctl.L("함선 보관함", "SHIP STORAGE"));
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            var mine = list == null ? new System.Collections.Generic.List<UnlockableItem>()
                : list.Where(u => u != null && u.hasBeenUnlockedByPlayer && !string.IsNullOrEmpty(u.unlockableName)).ToList();
            foreach (bool up in new[] { true, false })
            {
                var part = mine.Where(u => up ? Shop.IsUpgrade(u) : Shop.IsDecor(u)).ToList();
                sb.Append("  ").Append(up ? Ctl.L("업그레이드", "UPGRADES") : Ctl.L("장식", "DECOR")).Append('\n');
                if (part.Count == 0) sb.Append("    ").Append(Ctl.L("없음", "none")).Append('\n');
                foreach (var u in part) sb.Append("  * ").Append(u.unlockableName).Append('\n');
                sb.Append('\n');
            }
            int free = list == null ? 0 : list.Count(u => u != null && !u.hasBeenUnlockedByPlayer && Shop.IsDecor(u));
            if (free > 0) sb.Append("  ").Append(Ctl.L($"받을 수 있는 장식 {free}개: decor (d)", $"{free} decor pieces to take: decor (d)")).Append('\n');
            return sb.Append("  ").Append(Ctl.L("보관한 가구는 이름을 입력하면 꺼냅니다.", "Type a stored object's name to take it out."))
                .Append("\n\n").ToString();
        }

        public static string BestiaryPage(Terminal t)
        {
            var sb = Head(t, Ctl.L("몬스터 도감", "BESTIARY"));
            var files = t.enemyFiles;
            var names = new System.Collections.Generic.List<string>();
            if (t.scannedEnemyIDs != null && files != null)
                foreach (int i in t.scannedEnemyIDs)
                    if (i >= 0 && i < files.Count && files[i] != null && !names.Contains(files[i].creatureName))
                        names.Add(files[i].creatureName);
            if (names.Count == 0) sb.Append("  ").Append(Ctl.L("아직 스캔한 몬스터가 없습니다.", "No creatures scanned yet.")).Append('\n');
            foreach (string n in names) sb.Append("  * ").Append(n).Append('\n');
            return sb.Append('\n').Append("  ").Append(Ctl.L("이름을 입력하면 기록을 봅니다.", "Type a name to read its file."))
                .Append("\n\n").ToString();
        }

        // 이동 확인: 행성·날씨·비용, 잠김이나 크레딧 부족이면 알림
        public static string RoutePreview(Terminal t, int levelId, int cost)
        {
            SelectableLevel lv = Level(levelId);
            var sb = Head(t, Ctl.L("항로 확인", "ROUTE"));
            sb.Append("  ").Append(lv?.PlanetName ?? "?").Append(Weather(lv)).Append('\n')
                .Append("  ").Append(Ctl.L("비용", "Cost")).Append(": $").Append(cost).Append("\n\n");
            if (Moons.IsLocked(levelId))
                sb.Append("  ").Append(Ctl.L("잠긴 행성입니다. 행성 카드로 해금하세요.", "This moon is locked. Unlock it with a moon card.")).Append("\n\n");
            else if (cost > t.groupCredits)
                sb.Append("  ").Append(Ctl.L("크레딧이 부족합니다.", "Not enough credits.")).Append("\n\n");
            return sb.Append("  ").Append(Ctl.L("확인 (y) / 취소 (n)", "CONFIRM (y) / DENY (n)")).Append("\n\n").ToString();
        }

        public static string Routed(Terminal t, int levelId)
        {
            SelectableLevel lv = Level(levelId);
            return Head(t, Ctl.L("항로 설정", "ROUTED")).Append("  ").Append(lv?.PlanetName ?? "?").Append(Weather(lv))
                .Append("\n  ").Append(Ctl.L("자동 항법으로 이동합니다.", "Routing autopilot.")).Append("\n\n").ToString();
        }
    }
}
