/*
 * Harmony patches that change ceiling spike traps, each gated by its own LF setting and all
 * skipped at patch time when LF.Prep() is false. A prefix on the trap's Update restamps the trap's
 * timer while its nearby entrance was just used. Another prefix replaces the inverse-teleport
 * reaction by stamping every trap one second ahead. A postfix on the local toggle plays a landmine
 * clip and switches the sibling spot light. The clip is looked up once and shared through the
 * static clip and searched fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Controller;

// Spike roof trap patches taken over from LethalFixes. Each one only acts when its setting is on.
[Absorbed]
[HarmonyPatch]
internal static class LF_SpikeTrap
{
    private static AudioClip clip;
    /// <summary>
    /// Set on the first lookup so a failed search is never repeated; clip then stays null for the
    /// rest of the session.
    /// </summary>
    private static bool searched;

    /// <summary>
    /// Harmony calls Prepare before patching, and when it returns false none of this class's
    /// patches are applied.
    /// </summary>
    private static bool Prepare() => LF.Prep();

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.Update))]
    private static void Entrance(SpikeRoofTrap __instance, EntranceTeleport ___nearEntrance)
    {
        // Only a trap that is active, mid slam and next to an entrance is touched; the other traps
        // run Update unchanged.
        if (___nearEntrance == null || !__instance.trapActive || !__instance.slammingDown
            || !LF.SpikeEntrance.Value) return;
        // Example: entrance used at 100.0 and now 100.5 gives 0.5 < 1.2, so timeSinceMovingUp is
        // set to now; at 101.3 the gap is 1.3 and nothing is stamped.
        if (Time.realtimeSinceStartup - ___nearEntrance.timeAtLastUse < 1.2f)
            __instance.timeSinceMovingUp = Time.realtimeSinceStartup;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.SpikeTrapsReactToInverseTeleport))]
    private static bool InverseTeleport()
    {
        // Returning true lets the game's own reaction run unchanged.
        if (!LF.SpikeInverseTp.Value) return true;
        try
        {
            // The stamp is one second in the future, not the current time.
            float when = Time.realtimeSinceStartup + 1f;
            var traps = UnityEngine.Object.FindObjectsByType<SpikeRoofTrap>(FindObjectsSortMode.None);
            foreach (var t in traps) if (t != null) t.timeSinceMovingUp = when;
            // Returning false skips the original method, so only this stamping takes effect.
            return false;
        }
        catch (Exception e)
        {
            Ctl.Warn("LethalFixes spike inverse tp", e);
            // On any exception the original reaction runs instead.
            return true;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.ToggleSpikesEnabledLocalClient))]
    private static void Toggle(SpikeRoofTrap __instance, bool enabled)
    {
        try
        {
            var sound = enabled ? LF.SpikeOnSound.Value : LF.SpikeOffSound.Value;
            // Clip is only searched when that toggle direction's sound setting is on.
            var play = sound ? Clip() : null;
            if (play != null && __instance.spikeTrapAudio != null)
            {
                __instance.spikeTrapAudio.PlayOneShot(play);
                // The same clip is also passed to the walkie-talkie transmit at volume 1.
                WalkieTalkie.TransmitOneShotAudio(__instance.spikeTrapAudio, play, 1f);
            }
            if (!LF.SpikeOffMark.Value) return;
            var parent = __instance.transform.parent;
            // The light is looked up by name among the parent's children, so a trap without a
            // parent or without that child only gets the sound.
            var lightT = parent != null ? parent.Find("Spot Light") : null;
            var light = lightT != null ? lightT.GetComponent<Light>() : null;
            if (light != null) light.enabled = enabled;
        }
        catch (Exception e)
        {
            Ctl.Warn("LethalFixes spike toggle", e);
        }
    }

    private static AudioClip Clip()
    {
        // Cached clip or a finished search returns at once; the flag is set before searching so an
        // exception mid search also ends further lookups.
        if (clip != null || searched) return clip;
        searched = true;
        // Take the landmine deactivate clip from the levels' map object prefabs, else from any loaded mine.
        var sor = StartOfRound.Instance;
        if (sor != null && sor.levels != null)
        {
            foreach (var level in sor.levels)
            {
                if (level == null || level.spawnableMapObjects == null) continue;
                foreach (var spawn in level.spawnableMapObjects)
                {
                    if (spawn == null || spawn.prefabToSpawn == null) continue;
                    // The true argument includes inactive children, so prefabs whose mine object
                    // is disabled are still found.
                    var mine = spawn.prefabToSpawn.GetComponentInChildren<Landmine>(true);
                    if (mine != null && mine.mineDeactivate != null) return clip = mine.mineDeactivate;
                }
            }
        }
        // Fallback searches every loaded Landmine object, including inactive ones, and takes the
        // first with a clip.
        foreach (var mine in Resources.FindObjectsOfTypeAll<Landmine>())
            if (mine != null && mine.mineDeactivate != null) return clip = mine.mineDeactivate;
        return null;
    }
}
