/*
 * Replaces the terminal's displayed text with the mod's own pages, from three Harmony postfixes on
 * Terminal that share one static hold. Page decides, from the node's identity, its name or marker
 * text inside it, which page builder applies, or returns null to keep the game's text. The
 * TextPostProcess postfix swaps that page into the processed result. The LoadNewNode postfix
 * builds the same page, writes it to the screen and records it in Hold, HoldNode and HoldUntil. On
 * each Update, the hold check puts the page back if something else changed the screen, until 1.5
 * seconds pass, the node changes, the player types or leaves the terminal.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Controller
{
    // 터미널 노드 텍스트를 우리 페이지로 바꿔 보여 준다.
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    [HarmonyPriority(Priority.Last)]
    static class TermRender
    {
        // 확인용: 노드 이름·앞부분을 한 번씩 로그
        static readonly HashSet<string> logged = new HashSet<string>();

        /// <summary>
        /// When Page returns null, __result keeps the text the game produced.
        /// </summary>
        static void Postfix(Terminal __instance, string modifiedDisplayText, TerminalNode node, ref string __result)
        {
            string page = Page(__instance, node, modifiedDisplayText);
            if (page != null) __result = page;
        }

        /// <summary>
        /// The first matching branch wins, so the fixed mod nodes are checked before keyword,
        /// asset-name and marker tests. Acx is true when the node is the keyword's special node,
        /// its asset name matches ignoring case, or any marker string appears in the raw text. Null
        /// always means "leave the game's text alone".
        /// </summary>
        public static string Page(Terminal t, TerminalNode node, string modifiedDisplayText)
        {
            if (node == null) return null;
            // Falls back to the node's displayText and then to an empty string, so the length and
            // Contains checks below never see null.
            string raw = modifiedDisplayText ?? node.displayText ?? "";
            string nm = node.name ?? "";
            // A signature is the node name plus at most the first 30 characters, so each distinct
            // name/prefix pair is logged once; the set keeps growing with every new signature.
            string sig = nm + "|" + (raw.Length > 30 ? raw.Substring(0, 30) : raw);
            if (logged.Add(sig))
                Plugin.Log.LogInfo("terminal node '" + nm + "' off=" + Term.Off + " text='" + (raw.Length > 60 ? raw.Substring(0, 60) : raw).Replace("\n", "\\n") + "'");
            // Logging runs before this check, so nodes are recorded even while the mod's pages are
            // off.
            if (Term.Off) return null;

            // 이름 / 내용으로 판별
            bool Acx(string word, string asset, params string[] marks) =>
                node == Term.Special(t, word) || nm.Equals(asset, System.StringComparison.OrdinalIgnoreCase) || marks.Any(m => raw.Contains(m));

            string page = null;
            try
            {
                if (node == Term.HomeNode) page = Term.HomePage(t);
                else if (node == Term.CardsNode) page = Term.CardsPage(t);
                else if (node == Term.MoonsAllNode) page = Term.MoonsPage(t, true);
                else if (Acx("moons", "MoonsCatalogue", "exomoons catalogue", "[moonsCatalogue]")) page = Term.MoonsPage(t, false);
                else if (Acx("scan", "ScanInfo", "[scanForItems]")) page = Term.ScanPage(t);
                else if (Acx("storage", "StorageList", "[unlockablesSelectionList]", "[storedUnlockablesList]"))
                    page = Term.StoragePage(t);
                else if (Acx("bestiary", "BestiaryCatalogue", "[currentScannedEnemiesList]")) page = Term.BestiaryPage(t);
                else if (Acx("help", "HelpCommands", "FORTUNE-9", ">MOONS")) page = Term.HomePage(t);
                // 항로 확인 노드: 옵션 중 행성 이동 결과가 있으면 항로 미리보기
                else if (node.buyRerouteToMoon < 0 && node.terminalOptions != null)
                {
                    // A confirmation node does not reroute itself; the first option whose result
                    // reroutes gives the moon ID, and the confirming node's itemCost is passed as
                    // the price.
                    CompatibleNoun go = node.terminalOptions.FirstOrDefault(o => o?.result != null && o.result.buyRerouteToMoon >= 0);
                    if (go != null) page = Term.RoutePreview(t, go.result.buyRerouteToMoon, node.itemCost);
                }
                // 항로 이동 노드: buyRerouteToMoon>=0 & 하위 옵션 0개
                else if (node.buyRerouteToMoon >= 0 && (node.terminalOptions == null || node.terminalOptions.Length == 0))
                    page = Term.Routed(t, node.buyRerouteToMoon);
            }
            catch (System.Exception e)
            {
                // Errors are only logged; page keeps whatever was assigned before the throw, which
                // is null when the builder itself threw.
                Plugin.Log.LogWarning("terminal page: " + e.Message);
            }
            return page;
        }
    }

    // 노드를 연 직후(LoadNewNode)에 우리 페이지를 보여 주고, 잠시 동안 Update 에서 유지한다.
    // 홀드 타임아웃 후엔 일반 경로에 맡긴다.
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("imabatby.lethallevelloader")] // LLL 최종 displayText 가 우리 페이지를 덮지 않도록
    static class TermRenderFinal
    {
        /// <summary>
        /// Null means no hold is active; it is set to null on every new node when no mod page
        /// applies.
        /// </summary>
        public static string Hold;                 // 홀드할 페이지 (null 이면 해제됨)
        public static TerminalNode HoldNode;       // 홀드가 시작된 노드
        public static float HoldUntil;             // 홀드 만료 (unscaledTime)

        static void Postfix(Terminal __instance, TerminalNode node)
        {
            try
            {
                if (Term.Off || node == null || __instance.screenText == null) return;
                string page = TermRender.Page(__instance, node, node.displayText);
                Hold = page;
                HoldNode = node;
                // Unscaled time is used, so a changed time scale does not stretch or shorten the
                // 1.5 second window.
                HoldUntil = UnityEngine.Time.unscaledTime + 1.5f;
                if (page != null) Put(__instance, page);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("terminal final: " + e.Message); }
        }

        /// <summary>
        /// Also sets textAdded to 0, so none of the page counts as typed input. The equality check
        /// skips the write when the page is already shown, which leaves textAdded untouched.
        /// </summary>
        public static void Put(Terminal t, string page)
        {
            if (t.screenText.text == page) return;
            t.screenText.text = page;
            t.currentText = page;
            t.textAdded = 0;
        }
    }

    // 홀드 유지: 다른 패치가 덮어쓰면 다시 되돌린다
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "Update")]
    static class TermRenderHold
    {
        static void Postfix(Terminal __instance)
        {
            string hold = TermRenderFinal.Hold;
            if (hold == null) return;
            try
            {
                // textAdded above zero means the player has started typing; a different
                // currentNode means another node has loaded. Either one ends the hold, and so does
                // the timeout or leaving the terminal.
                if (UnityEngine.Time.unscaledTime > TermRenderFinal.HoldUntil ||
                    __instance.currentNode != TermRenderFinal.HoldNode ||
                    __instance.textAdded > 0 || !__instance.terminalInUse) // 입력 중이거나 터미널을 떠나면 해제
                {
                    TermRenderFinal.Hold = null;
                    return;
                }
                // Only writes when the text differs, so the log line marks each real overwrite.
                if (__instance.screenText.text != hold)
                {
                    Plugin.Log.LogInfo("terminal: page was overwritten by another mod, restored");
                    TermRenderFinal.Put(__instance, hold);
                }
            }
            catch { TermRenderFinal.Hold = null; }
        }
    }
}
