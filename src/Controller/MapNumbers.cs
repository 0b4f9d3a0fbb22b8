/*
 * Numbers each radar map dot by its position in the map screen's target list and lets the terminal
 * switch the monitor by that number. Game events call RefreshSoon: round start, targets added,
 * removed or reordered, deaths, bodies, masked enemies going outside, and players joining.
 * RefreshSoon merges a burst of calls into one Refresh 0.3 s later. Refresh walks radarTargets,
 * collects each target's dots and creates or updates TextMeshPro children cached in labels, and
 * MapNumberFacing turns those children toward the shared Cam every frame. Reset runs at round
 * start because the cached objects from before are gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using TMPro;
using UnityEngine;

namespace RENLELIO.Controller
{
    /// <summary>레이더 지도 점에 번호를 붙이고 터미널에서 모니터 전환(원본 PlayerMapNumbers 대체).</summary>
    internal static class MapNumbers
    {
        private const string Key = "레이더 번호";
        /// <summary>
        /// Maps each dot to its label and keeps entries between refreshes, so hidden labels can be
        /// shown again.
        /// </summary>
        private static readonly Dictionary<Transform, TextMeshPro> labels = new Dictionary<Transform, TextMeshPro>();
        /// <summary>
        /// A reused scratch list of entries to drop, because the dictionary cannot change while it
        /// is enumerated.
        /// </summary>
        private static readonly List<Transform> stale = new List<Transform>();
        /// <summary>
        /// Stays non-null while a delayed refresh is waiting, which stops repeated calls from
        /// queuing more.
        /// </summary>
        private static Coroutine pending;

        public static Transform Cam;

        public static bool Prep()
        {
            return Ctl.Use(
                Key,
                "레이더 지도 점에 번호, 터미널 'switch 2'/'전환 2'로 모니터 전환 (원본 PlayerMapNumbers 대체, 재시작 후 적용)",
                "PlayerMapNumbers", "PlayerMapNumbers");
        }

        public static void RefreshSoon()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            // Calls made during the 0.3 s wait are absorbed, since the waiting refresh will see
            // their changes.
            if (pending != null) return;
            pending = round.StartCoroutine(Later());
        }

        private static IEnumerator Later()
        {
            yield return new WaitForSeconds(0.3f);
            // Cleared before refreshing, so a later call schedules a new pass.
            pending = null;
            try { Refresh(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }

        /// <summary>라운드(화면 오브젝트) 재구축 때 지워진 캐시 비우기.</summary>
        public static void Reset()
        {
            labels.Clear();
            pending = null;
            Cam = null;
        }

        public static void Refresh()
        {
            var screen = StartOfRound.Instance?.mapScreen;
            if (screen == null) return;
            // Cam is read again on each pass, so the facing component follows a rebuilt screen.
            Cam = screen.mapCamera != null ? screen.mapCamera.transform : null;
            var live = new HashSet<Transform>();
            for (var i = 0; i < screen.radarTargets.Count; i++)
            {
                var t = screen.radarTargets[i]?.transform;
                if (t == null) continue;
                // Numbers are one-based list positions: index 0 shows 1 and index 2 shows 3.
                var num = (i + 1).ToString();
                foreach (var dot in Dots(t))
                    if (dot != null && live.Add(dot)) Label(dot, num);
            }

            stale.Clear();
            foreach (var kv in labels)
            {
                // Unity's null test is true for destroyed objects, so entries whose dot or label
                // died are dropped. A dot that still exists but is no longer listed only has its
                // label hidden.
                if (kv.Key == null || kv.Value == null) stale.Add(kv.Key);
                else if (!live.Contains(kv.Key)) kv.Value.gameObject.SetActive(false);
            }
            foreach (var t in stale) labels.Remove(t);
        }

        /// <summary>
        /// A player yields its own dot and, once dead, also its body's dot and the dot of the enemy
        /// it redirects to. Any other target is looked up as a radar booster. Child lookups may
        /// give null, which Refresh skips.
        /// </summary>
        private static IEnumerable<Transform> Dots(Transform t)
        {
            var player = t.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                if (player.mapRadarDotAnimator != null) yield return player.mapRadarDotAnimator.transform;
                else yield return t.Find("Misc/MapDot");
                if (player.isPlayerDead)
                {
                    if (player.deadBody != null)
                        yield return player.deadBody.radarDot != null ? player.deadBody.radarDot : player.deadBody.transform.Find("MapDot");
                    if (player.redirectToEnemy != null) yield return player.redirectToEnemy.transform.Find("Misc/MapDot");
                }
                yield break;
            }

            var radar = t.GetComponent<RadarBoosterItem>();
            if (radar != null && radar.radarDot != null) yield return radar.radarDot.transform;
            else yield return t.Find("RadarBoosterDot");
        }

        private static void Label(Transform dot, string num)
        {
            // A cached label that Unity has destroyed compares equal to null, so it is rebuilt.
            if (!labels.TryGetValue(dot, out var label) || label == null)
            {
                // The label takes the dot's layer so the cameras that draw the dot also draw it.
                // Parenting it with local values keeps it half a unit above the dot at half scale.
                var go = new GameObject("RENLELIO_MapNumber") { layer = dot.gameObject.layer };
                go.transform.SetParent(dot, false);
                go.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                go.transform.localScale = Vector3.one * 0.5f;
                label = go.AddComponent<TextMeshPro>();
                label.alignment = TextAlignmentOptions.Center;
                label.enableWordWrapping = false;
                label.fontStyle = FontStyles.Bold;
                label.color = Color.white;
                go.AddComponent<MapNumberFacing>();
                labels[dot] = label;
            }

            // Text and active state are assigned only when they differ, which avoids marking the
            // text for rebuild on every refresh.
            if (label.text != num) label.text = num;
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }
    }

    /// <summary>번호가 항상 정면(카메라)을 향하게 한다.</summary>
    internal class MapNumberFacing : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after the frame's movement, so copying the camera rotation here keeps
        /// the number facing the map view.
        /// </summary>
        private void LateUpdate()
        {
            var cam = MapNumbers.Cam;
            if (cam != null) transform.rotation = cam.rotation;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [Absorbed]
    internal static class MapNumbersStart
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            // Reset comes first because a new round has rebuilt the screen objects that the cache
            // and the pending coroutine referred to.
            try { MapNumbers.Reset(); MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.AddTransformAsTargetToRadar))]
    [Absorbed]
    internal static class MapNumbersAdd
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.RemoveTargetFromRadar))]
    [Absorbed]
    internal static class MapNumbersRemove
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.SyncOrderOfRadarBoostersInList))]
    [Absorbed]
    internal static class MapNumbersSort
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
    [Absorbed]
    internal static class MapNumbersBody
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    [Absorbed]
    internal static class MapNumbersKilled
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.SetEnemyOutside))]
    [Absorbed]
    internal static class MapNumbersMasked
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix(MaskedPlayerEnemy __instance)
        {
            try
            {
                // Refreshes only for a masked enemy that mimics a player, since a dead player's
                // dots include the dot of the enemy it redirects to.
                if (__instance.mimickingPlayer != null) MapNumbers.RefreshSoon();
            }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SendNewPlayerValuesClientRpc")]
    [Absorbed]
    internal static class MapNumbersJoin
    {
        private static bool Prepare() => MapNumbers.Prep();
        private static void Postfix()
        {
            try { MapNumbers.RefreshSoon(); }
            catch (Exception e) { Ctl.Warn("map numbers", e); }
        }
    }

    /// <summary>'switch 2' / '전환 2': 2번 레이더 대상으로 모니터를 바로 전환한다.</summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPriority(820)]
    [Absorbed]
    internal static class MapNumbersSwitch
    {
        /// <summary>
        /// A single node is built on the first miss and reused, and its text is rewritten on each
        /// call.
        /// </summary>
        private static TerminalNode missing;
        private static readonly HashSet<string> Verbs = new HashSet<string> { "switch", "sw", "전환" };

        private static bool Prepare() => MapNumbers.Prep();

        /// <summary>
        /// At priority 820 this prefix runs ahead of lower-priority prefixes. Returning false with
        /// __result set replaces the game's answer, while returning true passes the sentence on
        /// unchanged. Example: 'sw #3' gives the words sw and #3, then num 3 and index 2.
        /// </summary>
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                var text = __instance.screenText.text;
                var added = __instance.textAdded;
                // Only the last textAdded characters of the screen text are parsed. A count of
                // zero or more than the text length leaves nothing to read.
                if (added <= 0 || added > text.Length) return true;
                var words = text.Substring(text.Length - added).Trim().ToLowerInvariant()
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 2 || !Verbs.Contains(words[0]) || !int.TryParse(words[1].TrimStart('#'), out var num))
                    return true;

                var screen = StartOfRound.Instance?.mapScreen;
                if (screen == null) return true;
                var i = num - 1;
                // A number that is out of range or points at an invalid target still consumes the
                // command and shows the missing message.
                if (i < 0 || i >= screen.radarTargets.Count || !Valid(screen.radarTargets[i]))
                {
                    __result = Missing(num);
                    return false;
                }

                screen.SwitchRadarTargetAndSync(i);
                var nodes = __instance.terminalNodes?.specialNodes;
                __result = nodes != null && nodes.Count > 20 ? nodes[20] : null;
                return false;
            }
            catch (Exception e)
            {
                Ctl.Warn("map switch", e);
                // On any failure the sentence goes on to the game's parser.
                return true;
            }
        }

        /// <summary>
        /// A non-player target is accepted as long as it exists. A player target must be
        /// controlled, dead, or redirected to an enemy.
        /// </summary>
        private static bool Valid(TransformAndName t)
        {
            if (t?.transform == null) return false;
            var p = t.transform.GetComponent<PlayerControllerB>();
            return p == null || p.isPlayerControlled || p.isPlayerDead || p.redirectToEnemy != null;
        }

        private static TerminalNode Missing(int num)
        {
            if (missing == null)
            {
                // DontDestroyOnLoad and HideAndDontSave keep the single node alive across scene
                // loads and keep it out of saving.
                missing = ScriptableObject.CreateInstance<TerminalNode>();
                missing.clearPreviousText = true;
                UnityEngine.Object.DontDestroyOnLoad(missing);
                missing.hideFlags = HideFlags.HideAndDontSave;
            }
            missing.displayText = Ctl.L($"레이더 대상 {num}번 없음\n\n", $"No radar target {num}\n\n");
            return missing;
        }
    }
}
