/*
 * Harmony patches quiet item sounds. A prefix on PlayDropSFX drops the sound for a lock picker on
 * a door, a deactivated item, an opened gift box or a thrown impact grenade, and the gift box
 * postfixes set the used flag that this prefix reads. Further patches clear the ladder warning
 * flag and reroute the flashlight click call. EsfWalkieChatter is a separate component: it polls
 * five times a second and loops the not-held talking clip on its own child source while another
 * player transmits; EsfWalkieChatterHook adds it to each walkie-talkie as the item starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace RENLELIO.Controller {
    [Absorbed]
    [HarmonyPatch(typeof(GrabbableObject), "PlayDropSFX")]
    internal static class EsfDropSound {
        /// <summary>
        /// Harmony calls Prepare before patching and skips the whole class when it returns false,
        /// so Esf.Use with the category key decides whether this patch is installed at all; the
        /// same holds for every Prepare below.
        /// </summary>
        private static bool Prepare() {
            return Esf.Use("아이템");
        }

        private static readonly AccessTools.FieldRef<GiftBoxItem, bool>
            Used = AccessTools.FieldRefAccess<GiftBoxItem, bool>("hasUsedGift");
        private static readonly AccessTools.FieldRef<StunGrenadeItem, bool>
            OnThrow = AccessTools.FieldRefAccess<StunGrenadeItem, bool>("explodeOnThrow");
        private static readonly AccessTools.FieldRef<StunGrenadeItem, GameNetcodeStuff.PlayerControllerB>
            Thrower = AccessTools.FieldRefAccess<StunGrenadeItem, GameNetcodeStuff.PlayerControllerB>("playerThrownBy");

        /// <summary>
        /// Returning false skips the original PlayDropSFX so no sound plays; returning true lets it
        /// run.
        /// </summary>
        private static bool Prefix(GrabbableObject __instance) {
            try {
                if (__instance is LockPicker lockPicker && lockPicker.isOnDoor) {
                    return false;
                }
                // A grenade is silenced only when all of these hold: it explodes on collision, its
                // pin is pulled, it explodes on throw, and a thrower is recorded.
                bool skip = __instance.deactivated
                    || (__instance is GiftBoxItem gift && Used(gift))
                    || (__instance is StunGrenadeItem stun && stun.explodeOnCollision
                        && stun.pinPulled && OnThrow(stun) && Thrower(stun) != null);
                if (!skip) {
                    return true;
                }
                // Even when the sound is skipped, the item is still marked as grounded, so code
                // that checks hasHitGround sees the landing.
                __instance.hasHitGround = true;
                return false;
            } catch (Exception e) {
                // On any error the original runs, so a failure here never silences a drop sound.
                Ctl.Warn("esf drop sfx", e);
                return true;
            }
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(GiftBoxItem))]
    internal static class EsfGiftOpened {
        private static bool Prepare() {
            return Esf.Use("아이템");
        }

        [HarmonyPatch("OpenGiftBoxClientRpc")]
        [HarmonyPostfix]
        private static void A(ref bool ___hasUsedGift) {
            ___hasUsedGift = true;
        }

        [HarmonyPatch("OpenGiftBoxNoPresentClientRpc")]
        [HarmonyPostfix]
        private static void B(ref bool ___hasUsedGift) {
            ___hasUsedGift = true;
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(ExtensionLadderItem), "StartLadderAnimation")]
    internal static class EsfLadder {
        private static bool Prepare() {
            return Esf.Use("아이템");
        }

        /// <summary>
        /// This runs after the original, so the false value overrides whatever StartLadderAnimation
        /// set.
        /// </summary>
        private static void Postfix(ref bool ___ladderBlinkWarning) {
            ___ladderBlinkWarning = false;
        }
    }

    [Absorbed]
    [HarmonyPatch(typeof(FlashlightItem), "ItemActivate")]
    internal static partial class EsfFlashClick {
        private static bool Prepare() {
            return Esf.Use("아이템");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins) {
            FieldInfo f = AccessTools.Field(typeof(FlashlightItem), "flashlightAudio");
            // The matcher gives EsfIL.Before a window of 12 and a test for loading
            // flashlightAudio, so only calls near that source are targeted, and they are rerouted
            // to Click.
            return EsfIL.Swap(ins, "flashlight click", EsfIL.OneShot,
                (l, i) => EsfIL.Before(l, i, 12, c => c.LoadsField(f)),
                AccessTools.Method(typeof(EsfFlashClick), nameof(Click)),
                keepFirst: true);
        }

        /// <summary>
        /// Stands in for PlayOneShot: the click plays and also goes out through walkie-talkies, as
        /// other item sounds do.
        /// </summary>
        public static void Click(AudioSource s, AudioClip c) {
            if (s == null || c == null) return;
            s.PlayOneShot(c);
            WalkieTalkie.TransmitOneShotAudio(s, c, 1f);
        }
    }

    // Gives each walkie-talkie its chatter component when the item starts.
    [Absorbed]
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Start))]
    internal static class EsfWalkieChatterHook {
        private static bool Prepare() {
            return Esf.Use();
        }

        private static void Postfix(GrabbableObject __instance) {
            if (__instance is WalkieTalkie && __instance.GetComponent<EsfWalkieChatter>() == null) {
                __instance.gameObject.AddComponent<EsfWalkieChatter>();
            }
        }
    }

    /// <summary>
    /// This component loops a walkie's not-held talking clip on a second source while some other
    /// player speaks into a held walkie-talkie.
    /// </summary>
    internal sealed class EsfWalkieChatter : MonoBehaviour {
        private WalkieTalkie w;
        private AudioSource a;
        private float next;

        private void Awake() {
            w = GetComponent<WalkieTalkie>();
            AudioSource source = GetComponent<AudioSource>();
            // If the walkie, its source or the clip is missing, the component disables itself and
            // a stays null, which is why Set checks a before use.
            if (w == null || source == null || w.talkingOnWalkieTalkieNotHeldSFX == null) {
                enabled = false;
                return;
            }
            // A child object carries the loop source, so the walkie's own source stays free. The
            // new source copies the mixer group, doppler, spread, blend, rolloff and range, so the
            // chatter comes from the same spot and fades the same way.
            var o = new GameObject("RENLELIO_WalkieChatter");
            o.transform.SetParent(transform, false);
            a = o.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = true;
            a.clip = w.talkingOnWalkieTalkieNotHeldSFX;
            a.outputAudioMixerGroup = source.outputAudioMixerGroup;
            a.dopplerLevel = source.dopplerLevel;
            a.spread = source.spread;
            a.SetCustomCurve(AudioSourceCurveType.SpatialBlend, source.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
            // The copied rolloff curve only takes effect when the rolloff mode is Custom.
            a.rolloffMode = AudioRolloffMode.Custom;
            a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            a.maxDistance = source.maxDistance;
        }

        private void Update() {
            // Checks run at most every 0.2 s of unscaled time, so the player scan runs about five
            // times a second whatever timeScale is.
            if (Time.unscaledTime < next) {
                return;
            }
            next = Time.unscaledTime + 0.2f;
            bool on = false;
            try {
                on = Should();
            } catch (Exception e) {
                Ctl.Warn("esf walkie", e);
            }
            Set(on);
        }

        private bool Should() {
            if (!w.isBeingUsed || Esf.WalkieChatter == null || !Esf.WalkieChatter.Value) {
                return false;
            }
            GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            StartOfRound start = StartOfRound.Instance;
            if (p == null || start == null) {
                return false;
            }
            // The chatter stays silent while the local player, or the player a dead local player
            // spectates, holds a walkie.
            if (p.holdingWalkieTalkie || (p.isPlayerDead && p.spectatedPlayerScript != null && p.spectatedPlayerScript.holdingWalkieTalkie)) {
                return false;
            }
            foreach (GameNetcodeStuff.PlayerControllerB player in start.allPlayerScripts) {
                // Returns true for any player speaking into a held walkie other than this one, so
                // a unit never chatters for its own holder.
                if (player != null && player.holdingWalkieTalkie && player.speakingToWalkieTalkie && player.currentlyHeldObjectServer != w) {
                    return true;
                }
            }
            return false;
        }

        private void Set(bool on) {
            if (a == null) {
                return;
            }
            if (on && !a.isPlaying) {
                // Each start picks a pitch from 0.94 to 1.06 and a random position that ends at
                // least 0.1 s before the clip's end, so several walkies do not play in unison. For
                // example, a 5 s clip starts anywhere from 0 to 4.9 s.
                a.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                a.Play();
                if (a.clip != null) {
                    a.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, a.clip.length - 0.1f));
                }
            } else if (!on && a.isPlaying) {
                a.Stop();
            }
        }

        private void OnDisable() {
            // Update no longer runs once the component is disabled, so the loop is stopped here.
            Set(false);
        }
    }
}
