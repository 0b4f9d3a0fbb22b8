/*
 * Rewrites Korean or partial words typed into the terminal into the game's English keywords before
 * the terminal parses the sentence. The prefix takes only the freshly typed tail of the screen
 * text and resolves each word in turn: an exact keyword match, the alias table, prefix completion
 * against alias targets, and finally a moon name from the route list. It then writes the tail back
 * with textAdded resized, so the vanilla parser reads the rewritten words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace RENLELIO.Gift
{
    /// <summary>
    /// 터미널 명령어를 한글로 입력하면 영문 명령으로 바꿔서 처리합니다.
    /// 입력된 단어가 키워드에 없으면 별칭 표나 행성 이름으로 치환해
    /// 원래 명령이 평소처럼 처리되게 합니다.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class KoreanCommands
    {
        /// <summary>
        /// Keys are the typed aliases and values are English keywords. The values also serve as the
        /// pool for prefix completion, so a partial English word can be completed to one of them.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            { "위성", "moons" },     { "행성", "moons" },     { "달", "moons" },
            { "상점", "shop" },      { "가게", "shop" },
            { "도감", "bestiary" },  { "몬스터", "bestiary" },
            { "저장고", "storage" }, { "보관", "storage" },   { "기타", "other" },
            { "스캔", "scan" },
            { "도움", "help" },      { "도움말", "help" },
            { "확인", "confirm" },   { "예", "confirm" },     { "네", "confirm" },
            { "취소", "deny" },      { "아니", "deny" },      { "아니오", "deny" },
            { "정보", "info" },
            { "이동", "route" },     { "경로", "route" },
            { "구매", "buy" },       { "사기", "buy" },
            { "전송", "transmit" },
            { "모니터", "view monitor" },
            { "회사", "company" },   { "날씨", "weather" },
            { "로그", "sigurd" },    { "전환", "switch" },    { "핑", "ping" },
        };

        private static void Prefix(Terminal __instance)
        {
            if (!Plugin.CfgKoreanTerminal) return;
            try
            {
                string t = __instance.screenText.text;
                // textAdded counts the characters typed since the last node; a zero count, or one
                // larger than the text, returns early because Substring would throw.
                int added = __instance.textAdded;
                if (added <= 0 || added > t.Length) return;
                // Only the typed tail is split, so earlier screen output above it is never
                // touched.
                string[] parts = t.Substring(t.Length - added).Split(' ');
                bool changed = false;
                // Any word the game already knows, compared in lowercase, is skipped unchanged.
                var valid = new HashSet<string>();
                foreach (TerminalKeyword k in __instance.terminalNodes.allKeywords)
                    if (k != null && k.word != null) valid.Add(k.word.ToLowerInvariant());
                for (int i = 0; i < parts.Length; i++)
                {
                    string w = parts[i].Trim().ToLowerInvariant();
                    if (w.Length == 0 || valid.Contains(w)) continue;
                    string target;
                    if (!Map.TryGetValue(w, out target)) target = w;
                    // Completion applies only to unknown, non-alias words of three or more
                    // letters; for example "weat" becomes "weather", the only target starting with
                    // that prefix.
                    if (!valid.Contains(target) && !Map.ContainsKey(w) && w.Length >= 3)
                        foreach (string v in Map.Values)
                            if (v.StartsWith(w)) { target = v; break; }
                    // If the target is not itself a keyword, another alias that maps to the same
                    // target and is a real keyword is used instead.
                    string hit = null;
                    if (target.Split(' ').All(s => valid.Contains(s))) hit = target;
                    else foreach (var kv in Map)
                        if (kv.Value == target && valid.Contains(kv.Key)) { hit = kv.Key; break; }
                    // 라우트 선택지의 단어·행성 이름 중 접두 일치하는 것으로 잡아낸다.
                    if (hit == null && w.Length >= 2) hit = MoonWord(__instance, w);
                    if (hit == null) continue;
                    parts[i] = hit;
                    changed = true;
                }
                if (!changed) return;
                // Parts are rejoined with single spaces, and textAdded is set to the new length so
                // the parser reads exactly the rewritten tail.
                string joined = string.Join(" ", parts);
                __instance.screenText.text = t.Substring(0, t.Length - added) + joined;
                __instance.textAdded = joined.Length;
            }
            catch { }
        }

        /// <summary>
        /// Returns the noun word of the first route option whose noun, planet name or scene name,
        /// lowercased with spaces removed, starts with the typed word. For example, a planet named
        /// "41 Experimentation" is stripped to "experimentation", so typing "exp" selects that
        /// option's noun.
        /// </summary>
        private static string MoonWord(Terminal t, string w)
        {
            TerminalKeyword route = Moons.RouteKeyword(t);
            if (route == null) return null;
            var levels = StartOfRound.Instance?.levels;
            foreach (CompatibleNoun cn in route.compatibleNouns)
            {
                if (cn.noun == null || cn.result == null) continue;
                var names = new List<string> { cn.noun.word ?? "" };
                // LevelOf resolves the level a route node leads to, and every level with that ID
                // adds its stripped planet name and scene name as candidates.
                int id = Moons.LevelOf(cn.result);
                if (levels != null) foreach (SelectableLevel l in levels)
                    if (l != null && l.levelID == id)
                    {
                        names.Add(System.Text.RegularExpressions.Regex.Replace(l.PlanetName ?? "", @"^[\d\s\-]+", ""));
                        names.Add(System.Text.RegularExpressions.Regex.Replace(l.sceneName ?? "", @"^Level\d*", ""));
                    }
                if (names.Any(nm => nm.ToLowerInvariant().Replace(" ", "").StartsWith(w))) return cn.noun.word;
            }
            return null;
        }
    }
}
