/*
 * Rewrites what the player typed into the terminal before the game parses it, as a high-priority
 * prefix on ParsePlayerSentence. The typed part is the last textAdded characters of the screen
 * text, lowercased and trimmed. Home, cards and all-moons words end parsing by returning the mod's
 * node directly. Otherwise the first word may be swapped for its full command and a number for a
 * moon's noun word. The rewritten sentence is written back into the screen text and textAdded, and
 * the game then parses it as usual.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Gift;
using static RENLELIO.Gift.Moons;

namespace RENLELIO.Controller
{
    // 타자기 명령 별칭·행성 번호
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPriority(Priority.First + 10)]
    static class TermCommands
    {
        // 짧은 별칭 → 원래 명령
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            ["m"] = "moons", ["sc"] = "scan", ["st"] = "storage", ["b"] = "bestiary",
            ["r"] = "route", ["i"] = "info", ["sh"] = "shop", ["v"] = "view monitor", ["d"] = "decor",
            ["y"] = "confirm", ["n"] = "deny",
        };

        // 어느 화면에서든 통하는 명령
        static readonly HashSet<string> Home = new HashSet<string> { "home", "h", "홈", "메인", "help", "도움", "도움말", "?" };
        /// <summary>
        /// Entries are compared after spaces are removed, so a typed "all moons" matches
        /// "allmoons".
        /// </summary>
        static readonly HashSet<string> Cards = new HashSet<string> { "cards", "card", "c", "카드", "보유", "덱" };
        static readonly HashSet<string> MoonsAll = new HashSet<string>
            { "moonsall", "ma", "allmoons", "행성전체", "전체행성", "행성모두" };

        /// <summary>
        /// Returns false only for the home, cards and all-moons words, so the game uses __result as
        /// the chosen node; every other path returns true and the game parses normally.
        /// </summary>
        static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            if (Term.Off) return true;

            try
            {
                string text = __instance.screenText.text;
                int added = __instance.textAdded;
                // Skips when nothing was typed or textAdded runs past the screen text, which would
                // make the Substring throw.
                if (added <= 0 || added > text.Length) return true;
                string typed = text.Substring(text.Length - added).Trim().ToLowerInvariant();

                string squashed = typed.Replace(" ", "");
                if (Home.Contains(squashed)) { __result = Term.HomeNode; return false; }
                // 확인창 중의 "c" 는 넘긴다
                bool confirm = __instance.currentNode != null && __instance.currentNode.isConfirmationNode;
                // A bare "c" while a confirmation node is open goes on to the game; "cards" still
                // opens the cards page there.
                if (Cards.Contains(squashed) && !(squashed == "c" && confirm)) { __result = Term.CardsNode; return false; }
                // ma = 행성 카탈로그 전체
                if (MoonsAll.Contains(squashed)) { __result = Term.MoonsAllNode; return false; }

                List<string> words = typed.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                if (words.Count == 0) return true;

                bool changed = false;
                // Only the first word is aliased: "r 7" becomes "route 7" before the number step.
                if (Alias.TryGetValue(words[0], out string aliased)) { words[0] = aliased; changed = true; }

                int num = -1;
                // After route or info, a numeric second word becomes the moon's noun word, so
                // "r 7" ends as "route" followed by that word when one matches.
                if (words.Count >= 2 && (words[0] == "route" || words[0] == "info") && int.TryParse(words[1], out num))
                {
                    string w = MoonWord(__instance, num);
                    if (w != null) { words[1] = w; changed = true; }
                }
                else if (words.Count == 1 && int.TryParse(words[0], out num))
                {
                    // A lone number is read as a route command: "7" becomes "route" plus the
                    // matching word.
                    string w = MoonWord(__instance, num);
                    if (w != null) { words = new List<string> { "route", w }; changed = true; }
                }
                if (!changed) return true;

                // 화면에 찍힌 글자도 실제로 실행된 명령과 같게 맞춘다
                string rewritten = string.Join(" ", words);
                // Only the typed tail is replaced, and textAdded is set to the new length so the
                // game's parser reads the rewritten sentence.
                __instance.screenText.text = text.Substring(0, text.Length - added) + rewritten;
                __instance.textAdded = rewritten.Length;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("terminal alias: " + e.Message);
            }

            return true;
        }

        // 행성 이름 앞 번호를 route 밑 noun 단어로
        static string MoonWord(Terminal t, int num)
        {
            // Searches the nouns listed under the route keyword and matches each noun's level to a
            // planet name through the level ID.
            TerminalKeyword route = RouteKeyword(t);
            if (route == null) return null;
            string d = num.ToString();
            foreach (CompatibleNoun c in route.compatibleNouns)
            {
                if (c?.noun == null || c.result == null) continue;
                SelectableLevel l = StartOfRound.Instance?.levels?.FirstOrDefault(lv => lv != null && lv.levelID == LevelOf(c.result));
                string name = l?.PlanetName ?? "";
                // The name must begin with the digits and be followed by a non-digit, so for 1 a
                // name "12 X" is rejected (name[1] is '2') while "1 X" matches. The first match in
                // noun order is returned, and nouns whose level is not found get an empty name and
                // never match.
                if (name.StartsWith(d) && name.Length > d.Length && !char.IsDigit(name[d.Length]))
                    return c.noun.word;
            }
            return null;
        }
    }
}
