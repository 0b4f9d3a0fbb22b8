/*
 * Moves the local player's new head costume from the first-person container to the third-person
 * one, and makes it and new lower-torso costumes cast shadows only. The local view then shows
 * their shadow but not their mesh. The prefix rewrites the container argument and raises
 * localChanged, and the postfix on the same call consumes that flag. The SwitchSuitForPlayer
 * postfix re-runs the lower-torso change for the new suit.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;
using UnityEngine.Rendering;

namespace RENLELIO.Controller
{
    [HarmonyPatch(typeof(UnlockableSuit))]
    [Absorbed]
    internal static class BF_Suit
    {
        // ButteryFixes BodyEquipPatch의 로컬 머리 갑옷 그림자 패치 그대로.
        private static bool localChanged;

        private static bool Prepare() { return BF.Ready(); }

        [HarmonyPatch(nameof(UnlockableSuit.ChangePlayerCostumeElement))]
        [HarmonyPrefix]
        private static void Pre(ref Transform costumeContainer, GameObject newCostume)
        {
            PlayerControllerB player = BF.Local;
            if (player == null || !BF.F("LocalCostumeShadow")) { return; }
            if (costumeContainer == player.headCostumeContainerLocal) // container used in first person
            {
                // Children tagged DoNotSet are kept; every other child is destroyed so no
                // first-person copy remains.
                foreach (Transform transform in costumeContainer)
                {
                    if (!transform.CompareTag("DoNotSet"))
                    {
                        UnityEngine.Object.Destroy(transform.gameObject);
                    }
                }
                costumeContainer = player.headCostumeContainer; // set as container used in third person
                if (newCostume != null) // defaulting to empty container is already third person
                {
                    localChanged = true;
                }
            }
            else if (costumeContainer == player.lowerTorsoCostumeContainer && newCostume != null) // null value is same as head
            {
                localChanged = true;
            }
        }

        [HarmonyPatch(nameof(UnlockableSuit.ChangePlayerCostumeElement))]
        [HarmonyPostfix]
        private static void Post(Transform costumeContainer)
        {
            // Only calls marked by the prefix set renderers to ShadowsOnly; any other call returns
            // and leaves the container unchanged.
            if (!localChanged) { return; }
            localChanged = false;
            foreach (Renderer renderer in costumeContainer.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        [HarmonyPatch(nameof(UnlockableSuit.SwitchSuitForPlayer))]
        [HarmonyPostfix]
        private static void Switch(PlayerControllerB player, int suitID)
        {
            // Only the local player's suit change is handled, and only when BF.F allows
            // LocalCostumeShadow.
            if (player != BF.Local || !BF.F("LocalCostumeShadow")) { return; }
            try
            {
                // This call passes through the prefix and postfix again, so the new lower-torso
                // costume ends up shadow-only. An out-of-range suitID throws on the list index and
                // is only logged.
                UnlockableSuit.ChangePlayerCostumeElement(player.lowerTorsoCostumeContainer, StartOfRound.Instance.unlockablesList.unlockables[suitID].lowerTorsoCostumeObject); // new lower torso costume
            }
            catch (Exception e) { BF.Warn("suit costume", e); }
        }
    }
}
