/*
 * Turns down music-like audio in non-vanilla interiors by the CfgInteriorMusic setting. After each
 * level finishes generating, a single hidden, persistent component restarts its scans. Because the
 * waits add up, scans run at about 0, 5, 20 and 60 seconds, each collecting music-like sources
 * under the dungeon root. Every LateUpdate then scales the collected sources' volume, and all
 * tracking state is cleared for each new level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift {
    // ==== 비바닐라 인테리어 음악 볼륨 조절 ====
    public class InteriorMusic : MonoBehaviour {
        /// <summary>
        /// The one shared instance, created on first use and kept across scene loads.
        /// </summary>
        static InteriorMusic I;
        /// <summary>
        /// set holds the last volume written. Its starting value of -1 never matches a real volume,
        /// so the multiplier is always applied on first sight.
        /// </summary>
        class Src { public AudioSource a; public float set = -1; }
        readonly List<Src> tracked = new List<Src>();
        /// <summary>
        /// Records every source already checked, music or not, so later scans skip it.
        /// </summary>
        readonly HashSet<AudioSource> seen = new HashSet<AudioSource>();

        public static void OnLevelReady() {
            if (I == null) {
                GameObject go = new GameObject("RENLELIO_InteriorMusic");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                I = go.AddComponent<InteriorMusic>();
            }
            // Stopping earlier coroutines and clearing both lists keeps scans from a previous
            // level from adding to this one.
            I.StopAllCoroutines();
            I.tracked.Clear();
            I.seen.Clear();
            I.StartCoroutine(I.Scans());
        }
        IEnumerator Scans() {
            float[] ts = { 0f, 5f, 15f, 40f };
            for (int i = 0; i < ts.Length; i++) {
                yield return new WaitForSeconds(ts[i]);
                try { Collect(); } catch (Exception e) { Plugin.Log.LogWarning("interior music: " + e.Message); }
            }
        }
        void Collect() {
            DungeonGenerator gen = RoundManager.Instance?.dungeonGenerator?.Generator;
            if (gen == null || gen.Root == null) return;
            if (VanillaInterior.IsVanilla(gen.DungeonFlow)) return;
            AudioSource[] all = gen.Root.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < all.Length; i++) {
                AudioSource a = all[i];
                if (a == null || !seen.Add(a)) continue;
                if (!IsMusic(a)) continue;
                tracked.Add(new Src { a = a });
                Plugin.Log.LogInfo(string.Format("interior music: {0} ({1}, {2:0}s)", a.name, a.clip.name, a.clip.length));
            }
        }
        static bool IsMusic(AudioSource a) {
            AudioClip c = a.clip;
            if (c == null) return false;
            string s = (c.name + " " + a.name).ToLowerInvariant();
            bool namedMusic = s.Contains("music") || s.Contains("bgm") || s.Contains("song") || s.Contains("theme") || s.Contains("radio");
            // A source counts as music if its clip or object name contains a keyword, or if it
            // loops with a clip at least 20 seconds long. Sources under an enemy, grabbable item
            // or player are then excluded.
            if (!namedMusic && !(a.loop && c.length >= 20f)) return false;              // 짧거나 루프가 아닌 효과음 배제
            if (a.GetComponentInParent<EnemyAI>() != null) return false;
            if (a.GetComponentInParent<GrabbableObject>() != null) return false;        // 아이템 소리
            if (a.GetComponentInParent<PlayerControllerB>() != null) return false;
            return true;
        }
        void LateUpdate() {
            if (tracked.Count == 0) return;
            // Without a config entry the multiplier is 1, so volumes stay as found.
            float m = Plugin.CfgInteriorMusic != null ? Mathf.Clamp01(Plugin.CfgInteriorMusic.Value) : 1f;
            // Iterating backwards lets destroyed sources be removed in place.
            for (int i = tracked.Count - 1; i >= 0; i--) {
                Src s = tracked[i];
                if (s.a == null) { tracked.RemoveAt(i); continue; }
                float v = s.a.volume;                 // 다른 코드가 바꿨을 수 있는 값
                // Volume is rescaled only when it no longer matches the last written value, that
                // is, on first sight or after other code changed it. Example: 0.8 with m at 0.5
                // becomes 0.4, and on the next frame 0.4 matches and is left alone.
                if (!Mathf.Approximately(v, s.set)) { s.set = v * m; s.a.volume = s.set; }
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    internal static class InteriorMusicHook {
        /// <summary>
        /// Restarts the music scans once the level-finished call completes, logging rather than
        /// throwing on failure.
        /// </summary>
        private static void Postfix() { try { InteriorMusic.OnLevelReady(); } catch (Exception e) { Plugin.Log.LogWarning("interior music: " + e.Message); } }
    }

}
