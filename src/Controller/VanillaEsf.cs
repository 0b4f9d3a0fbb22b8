/*
 * Patches enemy code through Harmony to fill in missing hit audio, to track which enemy is being
 * hit, and to adjust enemy prefab sound settings. The hit-voice prefix plays an enemy's voice clip
 * only for types that have no body hit clip. The tracker wraps selected HitEnemy overrides and
 * publishes the struck enemy in Esf.LethalHit, putting the earlier value back afterwards so nested
 * hits unwind in order. Prefab tuning runs once the quick menu starts: it gathers enemy types,
 * captures a shared body-hit clip, then edits each type. EsfIL supplies transpiler helpers that
 * swap matched audio calls for the methods beside them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Controller
{
    /// <summary>
    /// Runs after RoundManager.ResetEnemyVariables so that Esf.FireReset follows every enemy reset;
    /// when Prepare returns false, Harmony skips the patch entirely.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.ResetEnemyVariables))]
    internal static class EsfResetHook
    {
        static bool Prepare() { return Esf.Use(); }
        static void Postfix() { Esf.FireReset(); }
    }

    [Absorbed]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy))]
    internal static class EsfHitVoiceOnly
    {
        static bool Prepare() { return Esf.Use("공통 피격음"); }
        /// <summary>
        /// Runs before the game's HitEnemy, so the voice plays alongside whatever the game does
        /// next. It plays only on a hit that requests sound, on a living enemy whose type has no
        /// hitBodySFX but does have a voice clip and a creatureVoice source.
        /// </summary>
        static void Prefix(EnemyAI __instance, bool playHitSFX)
        {
            // Exceptions are caught and logged, so a failure here never stops the original
            // HitEnemy from running.
            try
            {
                var t = __instance.enemyType;
                if (!playHitSFX || __instance.isEnemyDead || t == null) return;
                if (t.hitBodySFX != null
                    || t.hitEnemyVoiceSFX == null || __instance.creatureVoice == null) return;
                __instance.creatureVoice.PlayOneShot(t.hitEnemyVoiceSFX);
                // The same clip is also passed to WalkieTalkie.TransmitOneShotAudio at volume 1.
                WalkieTalkie.TransmitOneShotAudio(__instance.creatureVoice, t.hitEnemyVoiceSFX, 1f);
            }
            catch (Exception e) { Ctl.Warn("esf hit voice", e); }
        }
    }

    /// HitEnemy가 도는 동안 맞은 개체를 Esf.LethalHit에 두고, 끝나면 이전 값으로 되돌린다.
    [Absorbed]
    [HarmonyPatch]
    internal static class EsfLethalHitTrack
    {
        /// <summary>
        /// Pairs each enemy class with the label checked by Esf.On; a type is patched only while
        /// its label is on.
        /// </summary>
        static readonly (Type, string)[] Targets =
        {
            (typeof(FlowermanAI), "브래컨"),
            (typeof(HoarderBugAI), "비축 벌레"),
            (typeof(MaskedPlayerEnemy), "가면 쓴 사람"),
            (typeof(MouthDogAI), "눈 없는 개"),
            (typeof(CaveDwellerAI), "맨이터"),
            (typeof(FlowerSnakeEnemy), "튤립 뱀"),
        };

        static bool Prepare() { return Esf.Use(); }

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, label) in Targets)
            {
                if (!Esf.On(label)) continue;
                // DeclaredMethod finds only an override declared on that class itself, so a class
                // without its own HitEnemy yields null and is skipped rather than patching the
                // base EnemyAI method.
                var m = AccessTools.DeclaredMethod(type, nameof(EnemyAI.HitEnemy));
                if (m != null) yield return m;
            }
        }

        static void Prefix(EnemyAI __instance, bool playHitSFX, out EnemyAI __state)
        {
            __state = Esf.LethalHit;
            // Example: a hit with playHitSFX false, or a hit on an already dead enemy, sets
            // LethalHit to null for the duration of the call.
            Esf.LethalHit = playHitSFX && __instance != null && !__instance.isEnemyDead ? __instance : null;
        }

        /// <summary>
        /// Finalizers run even when HitEnemy throws, so the saved value is always restored; after
        /// an inner hit finishes, LethalHit points at the outer hit's enemy again.
        /// </summary>
        static void Finalizer(EnemyAI __state) { Esf.LethalHit = __state; }
    }

    /// 적 프리팹의 소리 설정을 손본다.
    [Absorbed]
    [HarmonyPatch(typeof(QuickMenuManager), "Start")]
    internal static class EsfEnemyPrefabs
    {
        static bool Prepare() { return Esf.Use(); }

        static void Postfix(QuickMenuManager __instance)
        {
            try { Apply(__instance.testAllEnemiesLevel); }
            catch (Exception e) { Ctl.Warn("esf enemy prefabs", e); }
        }

        /// <summary>
        /// Builds a distinct list of types across the three spawn lists, because one type can
        /// appear in several lists. It then stores the first clip named "HitEnemyBody" in
        /// Esf.HitBody. This must happen before the per-type pass, because GiantKiwi and MouthDog
        /// copy it. If no type has that clip, Esf.HitBody keeps its previous value.
        /// </summary>
        static void Apply(SelectableLevel lv)
        {
            if (lv == null) return;
            var types = new List<EnemyType>();
            foreach (var list in new[] { lv.Enemies, lv.OutsideEnemies, lv.DaytimeEnemies })
            {
                if (list == null) continue;
                foreach (var s in list)
                    if (s != null && s.enemyType != null && !types.Contains(s.enemyType)) types.Add(s.enemyType);
            }
            foreach (var t in types)
            {
                if (t.hitBodySFX != null && t.hitBodySFX.name == "HitEnemyBody")
                {
                    Esf.HitBody = t.hitBodySFX;
                    break;
                }
            }
            foreach (var t in types)
            {
                // Each type has its own try, so one failure is logged and the remaining types are
                // still processed.
                try { One(t); }
                catch (Exception e) { Ctl.Warn("esf prefab " + t.name, e); }
            }
        }

        /// <summary>
        /// Dispatches on the EnemyType name, and each case checks its Esf.On label first. The
        /// changes go to the shared EnemyType and to its prefab's components, so enemies spawned
        /// afterwards carry them.
        /// </summary>
        static void One(EnemyType t)
        {
            var prefab = t.enemyPrefab;
            switch (t.name)
            {
                case "CadaverGrowths":
                    if (!Esf.On("카데바")) return;
                    t.timeToPlayAudio = 1f;
                    t.loudnessMultiplier = 0.1f;
                    return;
                case "CaveDweller":
                {
                    if (!Esf.On("맨이터") || prefab == null) return;
                    var ai = prefab.GetComponent<CaveDwellerAI>();
                    if (ai == null) return;
                    // Unity's object truth test treats a missing or destroyed AudioSource as
                    // false, so only sources that exist are muted.
                    if (ai.clickingAudio1) ai.clickingAudio1.volume = 0f;
                    if (ai.clickingAudio2) ai.clickingAudio2.volume = 0f;
                    return;
                }
                case "Centipede":
                {
                    if (!Esf.On("올가미 벼룩") || prefab == null) return;
                    var ai = prefab.GetComponent<CentipedeAI>();
                    if (ai == null || !ai.creatureSFX) return;
                    ai.creatureSFX.loop = true;
                    return;
                }
                case "Crawler":
                {
                    if (!Esf.On("썸퍼") || prefab == null) return;
                    var ai = prefab.GetComponent<CrawlerAI>();
                    if (ai == null || ai.enemyBehaviourStates == null) return;
                    foreach (var state in ai.enemyBehaviourStates)
                    {
                        // Only states named exactly "searching" lose their voice clip and their
                        // one-shot flag; every other state keeps its voice.
                        if (state != null && state.name == "searching")
                        {
                            state.VoiceClip = null;
                            state.playOneShotVoice = false;
                        }
                    }
                    return;
                }
                case "DressGirl":
                {
                    if (!Esf.On("유령 소녀") || prefab == null) return;
                    var ai = prefab.GetComponent<DressGirlAI>();
                    if (ai == null || !ai.creatureVoice) return;
                    // A Doppler level of 0 stops the voice's pitch from shifting with relative
                    // motion.
                    ai.creatureVoice.dopplerLevel = 0f;
                    return;
                }
                case "ForestGiant":
                {
                    if (!Esf.On("숲지기") || prefab == null) return;
                    var ai = prefab.GetComponent<ForestGiantAI>();
                    if (ai != null)
                    {
                        // A spatial blend of 1 makes the source fully 3D.
                        if (ai.creatureSFX) ai.creatureSFX.spatialBlend = 1f;
                        if (ai.giantBurningAudio) ai.giantBurningAudio.volume = 0f;
                    }
                    // A fallback hit clip is used only when the type has none. It is the
                    // hitSurfaceSFX of the first footstep surface tagged "Wood". If
                    // StartOfRound.Instance or its surfaces are absent at this point, the type
                    // keeps no clip.
                    if (t.hitBodySFX != null || StartOfRound.Instance == null
                        || StartOfRound.Instance.footstepSurfaces == null) return;
                    foreach (var surface in StartOfRound.Instance.footstepSurfaces)
                    {
                        if (surface != null && surface.surfaceTag == "Wood" && surface.hitSurfaceSFX != null)
                        {
                            t.hitBodySFX = surface.hitSurfaceSFX;
                            return;
                        }
                    }
                    return;
                }
                case "GiantKiwi":
                {
                    if (!Esf.On("거대 딱따구리")) return;
                    // A missing prefab only skips the feather tweak; the hit clip fallback below
                    // still applies.
                    var ai = prefab != null ? prefab.GetComponent<GiantKiwiAI>() : null;
                    var feathers = ai != null && ai.feathersPrefab != null ? ai.feathersPrefab.GetComponent<AudioSource>() : null;
                    if (feathers != null) feathers.spatialBlend = 1f;
                    // When Esf.HitBody was never found, this assigns null, so the type keeps no
                    // hit clip.
                    if (t.hitBodySFX == null) t.hitBodySFX = Esf.HitBody;
                    return;
                }
                case "MouthDog":
                    if (Esf.On("눈 없는 개") && t.hitBodySFX == null) t.hitBodySFX = Esf.HitBody;
                    return;
            }
        }
    }

    /// IL transpiler 공용. 대상 호출을 with로 바꾸고, pushThis면 그 앞에 this를 넣는다.
    internal static class EsfIL
    {
        /// <summary>
        /// Reflection handles are resolved once; the lookups pick the single-clip PlayOneShot
        /// overload and the parameterless Stop.
        /// </summary>
        public static readonly MethodInfo OneShot = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip) });
        public static readonly MethodInfo RandomClip = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayRandomClip));
        public static readonly MethodInfo Stop = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Stop), Type.EmptyTypes);
        public static readonly FieldInfo CreatureVoice = AccessTools.Field(typeof(EnemyAI), nameof(EnemyAI.creatureVoice));

        /// <summary>
        /// Rewrites each call or callvirt to `call` when its target equals `call` and `match`
        /// accepts its position. The receiver and arguments stay on the stack, so `with` must be
        /// static and take the receiver first, as NoOneShot(AudioSource, AudioClip) does for
        /// PlayOneShot(AudioClip). With pushThis, ldarg.0 goes directly before the call, after the
        /// arguments, so `this` becomes the last parameter, as in OneShotIfAlive(s, c, e). With
        /// keepFirst, the first matching call stays as it is and counts as a hit.
        /// </summary>
        public static List<CodeInstruction> Swap(IEnumerable<CodeInstruction> src, string tag,
            MethodInfo call, Func<List<CodeInstruction>, int, bool> match, MethodInfo with, bool pushThis = false, bool keepFirst = false)
        {
            var list = new List<CodeInstruction>(src);
            int hits = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var ins = list[i];
                if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt) continue;
                if (!(ins.operand is MethodInfo mi) || mi != call || !match(list, i)) continue;
                if (keepFirst && hits == 0) { hits++; continue; }
                ins.opcode = OpCodes.Call;
                ins.operand = with;
                if (pushThis)
                {
                    var self = new CodeInstruction(OpCodes.Ldarg_0);
                    // Moving the labels and blocks keeps jumps and exception boundaries that
                    // targeted the call landing on the inserted load; i++ then steps past the
                    // shifted call.
                    self.labels.AddRange(ins.labels);
                    ins.labels.Clear();
                    self.blocks.AddRange(ins.blocks);
                    ins.blocks.Clear();
                    list.Insert(i, self);
                    i++;
                }
                hits++;
            }
            // When nothing matched, a warning is logged and the unchanged copy is returned.
            if (hits == 0) Plugin.Log.LogWarning("controller EnemySoundFixes: " + tag + " - pattern not found, vanilla kept");
            return list;
        }

        public static bool Before(List<CodeInstruction> l, int i, int range, Func<CodeInstruction, bool> f)
        {
            // Checks at most `range` instructions just before i and never goes below index 0; for
            // example, i=5 with range 3 checks indices 4, 3 and 2.
            for (int j = i - 1; j >= 0 && j >= i - range; j--) if (f(l[j])) return true;
            return false;
        }

        /// <summary>
        /// These have empty bodies, so swapping a call to one of them consumes the same stack
        /// arguments and makes no sound.
        /// </summary>
        public static void NoOneShot(AudioSource s, AudioClip c) { }
        public static void NoStop(AudioSource s) { }
        public static void NoTransmit(AudioSource s, AudioClip c, float v) { }

        /// 재생 중인 소리를 멈추고 다시 낸다.
        public static void RestartOneShot(AudioSource s, AudioClip c)
        {
            // Calling Stop before PlayOneShot cuts off the source's current playback.
            if (s == null) return;
            s.Stop();
            s.PlayOneShot(c);
        }

        /// 개체가 죽었으면 소리를 내지 않는다.
        public static void OneShotIfAlive(AudioSource s, AudioClip c, EnemyAI e)
        {
            // A null enemy does not block playback; only a non-null dead enemy silences it.
            if (s == null || (e != null && e.isEnemyDead)) return;
            s.PlayOneShot(c);
        }

        /// <summary>
        /// Takes the same parameters as RoundManager.PlayRandomClip, so it can replace that static
        /// call without pushThis. It finds the enemy through GetComponentInParent on the source. It
        /// returns -1 instead of a clip index when the source is null or the enemy is dead.
        /// </summary>
        public static int RandomClipIfAlive(AudioSource s, AudioClip[] clips, bool randomize, float vol, int noiseId, int maxIndex)
        {
            if (s == null) return -1;
            var e = s.GetComponentInParent<EnemyAI>();
            if (e != null && e.isEnemyDead) return -1;
            return RoundManager.PlayRandomClip(s, clips, randomize, vol, noiseId, maxIndex);
        }
    }
}
