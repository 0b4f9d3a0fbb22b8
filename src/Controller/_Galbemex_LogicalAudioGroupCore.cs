/*
 * More patches tune ambient sound, music and player damage sound. Each class applies only when its
 * Prepare call to Esf.Use passes: the ambient key gates most classes, and the player key gates
 * EsfPlayer. Prefix and postfix pairs pass a value through Harmony's __state, so the postfix can
 * compare a field against its value before the original ran. The thunder and melee patches rewrite
 * IL through EsfIL.Swap, which points one call at a local wrapper that takes the same arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace RENLELIO.Controller {
    [Absorbed]
    [HarmonyPatch(typeof(StormyWeather), "PlayThunderEffects")]
    internal static class EsfThunder {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins) {
            FieldInfo f = AccessTools.Field(typeof(StartOfRound), "shipCreakSFX");
            // Calls that load shipCreakSFX within the window of 6 given to EsfIL.Before are sent
            // to Creak instead.
            return EsfIL.Swap(ins, "ship thunder creak", EsfIL.RandomClip,
                (l, i) => EsfIL.Before(l, i, 6, c => c.LoadsField(f)),
                AccessTools.Method(typeof(EsfThunder), nameof(Creak)));
        }

        /// <summary>
        /// Creak takes the same arguments as RoundManager.PlayRandomClip, so it can replace the
        /// call in place. Only maxIndex changes: it is capped at 6, so 10 becomes 6 while 4 stays
        /// 4.
        /// </summary>
        private static int Creak(AudioSource s, AudioClip[] clips, bool randomize, float vol, int noiseId, int maxIndex) {
            return RoundManager.PlayRandomClip(s, clips, randomize, vol, noiseId, Math.Min(maxIndex, 6));
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(EnemyVent), "OpenVentClientRpc")]
    internal static class EsfVent {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        /// <summary>
        /// The prefix records, before the RPC runs, whether the vent was already open and playing,
        /// because the postfix must know the state from before the original ran.
        /// </summary>
        private static void Prefix(EnemyVent __instance, bool ___isPlayingAudio, out bool __state) {
            __state = __instance.ventIsOpen && ___isPlayingAudio;
        }

        private static void Postfix(EnemyVent __instance, ref bool ___isPlayingAudio, bool __state) {
            try {
                // Every call clears the playing flag and stops ventAudio, whether or not the vent
                // was open.
                ___isPlayingAudio = false;
                if (__instance.ventAudio != null) {
                    __instance.ventAudio.Stop();
                }
                // The cave vent sound replays only when the vent is a cave vent, it was open and
                // playing before, and a PlayAudioAnimationEvent with both a source and a clip
                // exists.
                if (!__instance.caveVent || !__state
                    || !__instance.TryGetComponent(out PlayAudioAnimationEvent evt)
                    || evt.audioToPlay == null || evt.audioClip == null) {
                    return;
                }
                if (evt.audioToPlay.isPlaying) {
                    evt.audioToPlay.Stop();
                }
                evt.audioToPlay.PlayOneShot(evt.audioClip);
            } catch (Exception e) {
                Ctl.Warn("esf vent", e);
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(Landmine), "Detonate")]
    internal static class EsfMineFar {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        /// <summary>
        /// After Detonate, the far explosion clip plays on mineFarAudio at the same pitch as
        /// mineAudio, so the distant and near sounds match.
        /// </summary>
        private static void Postfix(Landmine __instance) {
            AudioSource source = __instance.mineFarAudio;
            if (source == null || __instance.mineDetonateFar == null) {
                return;
            }
            if (__instance.mineAudio != null) {
                source.pitch = __instance.mineAudio.pitch;
            }
            source.PlayOneShot(__instance.mineDetonateFar);
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(CozyLights), "SetAudio")]
    internal static class EsfDisco {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        private static void Postfix(CozyLights __instance, bool ___cozyLightsOn) {
            AudioSource source = __instance.turnOnAudio;
            // With the lights off and the source still playing above 0.3, the volume is cut to
            // 30%, so 1.0 becomes 0.3. A value of 0.3 no longer passes the test, so repeated
            // SetAudio calls cut the volume only once.
            if (!___cozyLightsOn && source != null && source.isPlaying && source.volume > 0.3f) {
                source.volume *= 0.3f;
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(ItemDropship), "Start")]
    internal static class EsfDropshipMusic {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        private static void Postfix(ItemDropship __instance) {
            Transform music = __instance.transform.Find("Music");
            if (music == null) {
                return;
            }
            // Transform.Find returns null for a missing child, and the loop skips that entry, so
            // either child can be absent.
            foreach (Transform child in new[] { music, music.Find("Music (1)") }) {
                AudioSource source = child != null ? child.GetComponent<AudioSource>() : null;
                if (source != null) {
                    // The dropship music gets 0.6 times the shared Esf.Doppler factor; the
                    // elevator jingle below uses 0.58.
                    source.dopplerLevel = 0.6f * Esf.Doppler;
                }
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(MineshaftElevatorController), "OnEnable")]
    internal static class EsfElevatorMusic {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        private static void Postfix(MineshaftElevatorController __instance) {
            if (__instance.elevatorJingleMusic != null) {
                __instance.elevatorJingleMusic.dopplerLevel = 0.58f * Esf.Doppler;
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(SoundManager))]
    internal static class EsfSoundManager {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        [HarmonyPatch("PlayRandomOutsideMusic")]
        [HarmonyPrefix]
        private static bool OutsideMusic() {
            // Outside music is skipped only when the EclipseNoMusic setting is on and the current
            // level is eclipsed; if no level is found, the music plays.
            if (Esf.EclipseNoMusic == null || !Esf.EclipseNoMusic.Value) {
                return true;
            }
            SelectableLevel level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            return level == null || level.currentWeather != LevelWeatherType.Eclipsed;
        }

        [HarmonyPatch("ServerSoundTimer")]
        [HarmonyPrefix]
        private static bool ServerTimer() {
            // Both sound timers run only after the day has started. With no TimeOfDay instance,
            // the original runs unchanged.
            return TimeOfDay.Instance == null || TimeOfDay.Instance.currentDayTimeStarted;
        }

        [HarmonyPatch("LocalPlayerSoundTimer")]
        [HarmonyPrefix]
        private static bool LocalTimer() {
            return TimeOfDay.Instance == null || TimeOfDay.Instance.currentDayTimeStarted;
        }

        [HarmonyPatch("PlayNonDiageticSound")]
        [HarmonyPrefix]
        private static bool NonDiagetic(SoundManager __instance, ref bool ___isInsanityMusicPlaying) {
            // On level ID 3 the original is skipped: ambience eases toward zero each frame, and
            // the insanity music flag is cleared. For example, a volume of 0.5 at a deltaTime of
            // 0.02 becomes 0.49.
            if (StartOfRound.Instance == null || StartOfRound.Instance.currentLevelID != 3) {
                return true;
            }
            AudioSource ambience = __instance.ambienceAudioNonDiagetic;
            if (ambience != null) {
                ambience.volume = Mathf.Lerp(ambience.volume, 0.0f, Time.deltaTime);
            }
            ___isInsanityMusicPlaying = false;
            return false;
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPost(SoundManager __instance) {
            if (__instance.musicSource != null) {
                __instance.musicSource.volume = 0.0f;
            }
            if (__instance.ringingEarsAudio != null) {
                __instance.ringingEarsAudio.volume = 0.5f;
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void UpdatePre(float ___timeSincePlayingLastMusic, out float __state) {
            // The prefix saves the timer before Update runs so the postfix can see how far Update
            // moved it.
            __state = ___timeSincePlayingLastMusic;
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePost(ref float ___timeSincePlayingLastMusic, float __state) {
            // When Update advanced the timer by exactly 1.0, that step is replaced by the frame
            // time. For example, a jump from 3.0 to 4.0 becomes 3.0167 at 60 fps.
            if (Mathf.Approximately(___timeSincePlayingLastMusic, __state + 1.0f)) {
                ___timeSincePlayingLastMusic = __state + Time.deltaTime;
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(RoundManager), "GenerateNewLevelClientRpc")]
    internal static class EsfAmbienceLibrary {
        private static bool Prepare() {
            return Esf.Use("환경음");
        }

        private static void Postfix(RoundManager __instance) {
            SoundManager sound = SoundManager.Instance;
            SelectableLevel level = __instance.currentLevel;
            if (sound == null || level == null) {
                return;
            }
            // After each level generation, the ambience library is pointed at the new level's
            // clips; the reference is only assigned when it differs.
            if (sound.currentLevelAmbience != level.levelAmbienceClips) {
                sound.currentLevelAmbience = level.levelAmbienceClips;
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
    internal static class EsfPlayer {
        private static bool Prepare() {
            return Esf.Use("플레이어");
        }

        [HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayer))]
        [HarmonyPrefix]
        private static void DamagePre(CauseOfDeath causeOfDeath, ref bool fallDamage) {
            // Any damage caused by Gravity is flagged as fall damage before DamagePlayer runs,
            // whatever the caller passed.
            if (causeOfDeath == CauseOfDeath.Gravity) {
                fallDamage = true;
            }
        }

        [HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayerFromOtherClientClientRpc))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> MeleeIL(IEnumerable<CodeInstruction> ins) {
            // The matcher accepts every DamagePlayer call in this RPC, so all of them go through
            // QuietDamage.
            return EsfIL.Swap(ins, "melee damage sound",
                AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer"),
                (l, i) => true,
                AccessTools.Method(typeof(EsfPlayer), nameof(QuietDamage)));
        }

        /// <summary>
        /// QuietDamage takes DamagePlayer's instance first and then its parameters, so it can stand
        /// in for the instance call. It forwards every argument except sfx, which is always passed
        /// as false.
        /// </summary>
        private static void QuietDamage(GameNetcodeStuff.PlayerControllerB p, int dmg, bool sfx, bool rpc,
                CauseOfDeath cause, int anim, bool fall, Vector3 force) {
            p.DamagePlayer(dmg, false, rpc, cause, anim, fall, force);
        }
    }
}
