/*
 * Patches door handling and edits dungeon prefabs. EsfDoorUnlock skips vanilla unlocking for doors
 * that are already unlocked. EsfDoorAudios rewrites each AnimatedObjectTrigger's open and close
 * clip arrays when the trigger starts. EsfDungeonPrefabs runs after RoundManager.Awake and walks
 * the Level2Flow and Level3Flow dungeon flows, finding prefabs by name, then adds or retargets
 * audio sources and moves a collider's layer. Shared state lives on Esf: Manor stores the fancy
 * map door clips in Esf.WoodOpen and Esf.WoodClose, Mineshaft stores Esf.ButtonClip and Esf.Sfx,
 * and Manor reads Esf.Sfx as a mixer fallback. Each prefab edit first checks whether it was
 * already made.
 */
namespace RENLELIO.Controller;

using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

// An already unlocked door skips vanilla UnlockDoor and only turns off
// its navmesh carving.
[Absorbed]
[HarmonyPatch(typeof(DoorLock), nameof(DoorLock.UnlockDoor))]
static class EsfDoorUnlock
{
    static bool Prepare() => Esf.Use("문");
    // private navMeshObstacle
    static readonly AccessTools.FieldRef<DoorLock, UnityEngine.AI.NavMeshObstacle> Obstacle =
        AccessTools.FieldRefAccess<DoorLock, UnityEngine.AI.NavMeshObstacle>("navMeshObstacle");
    static bool Prefix(DoorLock __instance)
    {
        // Locked doors run vanilla UnlockDoor unchanged.
        if (__instance.isLocked) return true;
        // An unlocked door only loses navmesh carving. Returning false skips vanilla even when
        // reading the field threw.
        try { var o = Obstacle(__instance); if (o != null) o.carving = false; }
        catch (Exception e) { Ctl.Warn("esf unlock", e); }
        return false;
    }
}

// Open/close sounds come from AnimatedObjectTrigger. Swap true/false for
// power box and storage doors; the fancy map door on Rend and Adamance
// gets wood door sounds.
[Absorbed]
[HarmonyPatch(typeof(AnimatedObjectTrigger), "Start")]
static class EsfDoorAudios
{
    static bool Prepare() => Esf.Use("문");
    static void Postfix(AnimatedObjectTrigger __instance)
    {
        try
        {
            var t = __instance;
            // Power box doors, matched by the trigger's own name, and storage doors, matched by
            // the audio source's name, exchange their true and false clip arrays through a tuple
            // swap and stop here.
            if (t.thisAudioSource != null && (t.name == "PowerBoxDoor" || t.thisAudioSource.name == "storage door"))
            { (t.boolFalseAudios, t.boolTrueAudios) = (t.boolTrueAudios, t.boolFalseAudios); return; }
            // The fancy map door is found by its hierarchy: a Cube under DoorMesh, under SteelDoor
            // (1), under FancyDoorMapModel. It is changed only in the two scene names checked
            // below.
            if (t.name != "Cube" || t.transform.parent == null || t.transform.parent.name != "DoorMesh") return;
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (level == null || (level.sceneName != "Level5Rend" && level.sceneName != "Level10Adamance")) return;
            var rig = t.transform.parent.parent;
            if (rig == null || rig.name != "SteelDoor (1)" || rig.parent == null || rig.parent.name != "FancyDoorMapModel") return;
            Esf.WoodDoor(out var open, out var close);
            // If either wood array is missing or empty, the door keeps its own clips.
            if (open != null && open.Length > 0 && close != null && close.Length > 0)
            { t.boolTrueAudios = open; t.boolFalseAudios = close; }
        }
        catch (Exception e) { Ctl.Warn("esf door audios", e); }
    }
}

// Adjusts dungeon prefabs when the round manager wakes: Manor garbage bin
// and greenhouse cupboard audio, Mineshaft door blocker and elevator button.
[Absorbed]
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.Awake))]
static class EsfDungeonPrefabs
{
    static bool Prepare() => Esf.Use(null);
    static void Postfix(RoundManager __instance)
    {
        if (__instance.dungeonFlowTypes == null) return;
        foreach (var t in __instance.dungeonFlowTypes)
        {
            var f = t != null ? t.dungeonFlow : null;
            if (f == null) continue;
            // Each flow has its own try, so a failure in one is logged and the loop moves on to
            // the next flow.
            try
            {
                if (f.name == "Level2Flow") Manor(f);
                else if (f.name == "Level3Flow") Mineshaft(f);
            }
            catch (Exception e) { Ctl.Warn("esf dungeon " + f.name, e); }
        }
    }
    /// <summary>
    /// Yields every non-null tile set from the flow's nodes, then from each line's archetypes. A
    /// set used in several places is yielded each time, so callers must tolerate repeats.
    /// </summary>
    static IEnumerable<TileSet> Sets(DungeonFlow f)
    {
        if (f.Nodes != null) foreach (var n in f.Nodes)
            if (n?.TileSets != null) foreach (var s in n.TileSets) if (s != null) yield return s;
        if (f.Lines != null) foreach (var l in f.Lines)
            if (l?.DungeonArchetypes != null) foreach (var a in l.DungeonArchetypes)
                if (a != null && a.TileSets != null) foreach (var s in a.TileSets) if (s != null) yield return s;
    }
    /// <summary>
    /// Returns the first weighted tile whose prefab name matches. It returns null when none matches
    /// or the weights are missing.
    /// </summary>
    static GameObject Tile(TileSet s, string name)
    {
        if (s.TileWeights == null || s.TileWeights.Weights == null) return null;
        foreach (var w in s.TileWeights.Weights)
            if (w != null && w.Value != null && w.Value.name == name) return w.Value;
        return null;
    }
    /// <summary>
    /// Takes the spawnPrefab of the first SpawnSyncedObject under t. A null transform, such as the
    /// result of a failed Find, gives null.
    /// </summary>
    static GameObject Spawned(Transform t)
    {
        var c = t != null ? t.GetComponentInChildren<SpawnSyncedObject>() : null;
        return c != null ? c.spawnPrefab : null;
    }
    /// <summary>
    /// Only the first Doorway under t is searched for a connector prefab with the given name.
    /// </summary>
    static GameObject Connector(Transform t, string name)
    {
        var d = t != null ? t.GetComponentInChildren<Doorway>() : null;
        if (d == null || d.ConnectorPrefabWeights == null) return null;
        foreach (var c in d.ConnectorPrefabWeights)
            if (c != null && c.GameObject != null && c.GameObject.name == name) return c.GameObject;
        return null;
    }

    static void Manor(DungeonFlow flow)
    {
        if (!Esf.On("문")) return;
        // bin keeps the garbage bin's mixer group so the greenhouse cabinet source below can share
        // it.
        AudioMixerGroup bin = null;
        foreach (var s in Sets(flow))
        {
            if (s.name == "Level2CapTiles")
            {
                var tile = Tile(s, "GarageTile");
                var area = tile != null ? Spawned(tile.transform.Find("SpawnInteractables")) : null;
                var bn = area != null ? area.transform.Find("GarbageBinContainer/GarbageBin") : null;
                var doorA = bn != null ? bn.GetComponent<AnimatedObjectTrigger>() : null;
                // The bin trigger gets its own AudioSource, which copies the shared source's mixer
                // group and 3D settings, and the trigger is pointed at it. Because of the
                // GetComponent check, a later visit takes the else branch and only reads the mixer
                // group.
                if (doorA != null && doorA.thisAudioSource != null && doorA.GetComponent<AudioSource>() == null)
                {
                    var original = doorA.thisAudioSource;
                    var own = doorA.gameObject.AddComponent<AudioSource>();
                    own.playOnAwake = false;
                    own.outputAudioMixerGroup = bin = original.outputAudioMixerGroup;
                    own.pitch = original.pitch;
                    own.spatialBlend = original.spatialBlend;
                    own.dopplerLevel = original.dopplerLevel;
                    own.spread = original.spread;
                    own.rolloffMode = original.rolloffMode;
                    own.minDistance = original.minDistance;
                    own.maxDistance = original.maxDistance;
                    doorA.thisAudioSource = own;
                }
                else if (doorA != null && doorA.thisAudioSource != null) bin = doorA.thisAudioSource.outputAudioMixerGroup;
                continue;
            }
            // Only Level2HallwayTilesB is read for wood door clips, and only while Esf.WoodOpen is
            // still null, so the first capture wins.
            if (s.name != "Level2HallwayTilesB" || Esf.WoodOpen != null) continue;
            // Read the fancy map door's open/close sounds from the start room.
            var startRoom = Tile(s, "ManorStartRoomSmall");
            var fancy = Connector(startRoom != null ? startRoom.transform.Find("Doorways") : null, "FancyDoorMapSpawn");
            var dmap = fancy != null ? Spawned(fancy.transform) : null;
            var wood = dmap != null ? dmap.GetComponentInChildren<AnimatedObjectTrigger>() : null;
            if (wood != null) { Esf.WoodOpen = wood.boolTrueAudios; Esf.WoodClose = wood.boolFalseAudios; }
        }
        // This second pass runs after the bin loop has finished, so bin is already set whatever
        // order the sets come in.
        foreach (var s in Sets(flow))
        {
            if (s.name != "Level2RoomTiles") continue;
            var room = Tile(s, "GreenhouseTile");
            var red = room != null ? Spawned(room.transform.Find("GreenhouseSinkContainer/SpawnInteractables")) : null;
            // The named child marks a sink container that already has the cabinet source, so
            // repeat visits skip it.
            if (red == null || red.transform.Find("SwingOpenCabinetAudio") != null) continue;
            var p = new GameObject("SwingOpenCabinetAudio");
            p.transform.SetParent(red.transform, false);
            p.transform.SetLocalPositionAndRotation(new Vector3(-10.515533f, -5.3320847f, 5.7967625f), Quaternion.Euler(0, 90, 0));
            var a = p.AddComponent<AudioSource>();
            a.playOnAwake = false;
            // When no bin mixer group was found, this falls back to Esf.Sfx, which Mineshaft
            // assigns from the elevator button.
            a.outputAudioMixerGroup = bin != null ? bin : Esf.Sfx;
            a.volume = 0.717f; a.pitch = 0.91f; a.spatialBlend = 1f; a.spread = 41f;
            a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 1f; a.maxDistance = 12f;
            // Inactive children are included, and every trigger whose animator name starts with
            // BigCupboard shares this one source.
            foreach (var t in red.GetComponentsInChildren<AnimatedObjectTrigger>(true))
                if (t.triggerAnimator != null && t.triggerAnimator.name.StartsWith("BigCupboard"))
                    t.thisAudioSource = a;
        }
    }

    // Moves the mine door's line-of-sight blocker to layer 11, and takes the
    // elevator button clip and its mixer group.
    static void Mineshaft(DungeonFlow flow)
    {
        // Each flag turns false once its edit succeeds, which ends the search for that target in
        // the remaining sets.
        var veil = Esf.On("광산 문 차폐");
        // The button clip is captured only once across calls, because a non-null Esf.ButtonClip
        // turns this flag off.
        var thirdClick = Esf.On("크루저") && Esf.ButtonClip == null;
        foreach (var s in Sets(flow))
        {
            if (veil && s.name == "Level3TunnelTiles")
            {
                var split = Tile(s, "TunnelSplit");
                var mine = split != null ? Connector(split.transform.Find("DoorwayPointW"), "MineDoorSpawn") : null;
                var mine2 = mine != null ? Spawned(mine.transform) : null;
                if (mine2 == null) continue;
                // Only a LOSBlocker collider on layer 8 whose parent is MineDoorMesh moves to
                // layer 11. After the move the prefab no longer matches, so a repeated Awake
                // changes nothing.
                foreach (Collider col in mine2.GetComponentsInChildren<Collider>(true))
                    if (col.gameObject.layer == 8 && col.name == "LOSBlocker"
                        && col.transform.parent != null && col.transform.parent.name == "MineDoorMesh")
                    { col.gameObject.layer = 11; veil = false; break; }
            }
            else if (thirdClick && s.name == "MineshaftStartRooms")
            {
                var room = Tile(s, "MineshaftStartTile");
                var el = room != null ? Spawned(room.transform.Find("ElevatorSpawn")) : null;
                var bn = el != null ? el.transform.Find("AnimContainer/controlBox/redButton") : null;
                var doorA = bn != null ? bn.GetComponent<AnimatedObjectTrigger>() : null;
                if (doorA != null && doorA.boolFalseAudios != null && doorA.boolFalseAudios.Length > 0)
                {
                    // The first false-state clip becomes Esf.ButtonClip. Esf.Sfx takes the mixer
                    // group of an AudioSource on the button object itself, when one exists.
                    Esf.ButtonClip = doorA.boolFalseAudios[0];
                    var own = doorA.GetComponent<AudioSource>();
                    if (own != null) Esf.Sfx = own.outputAudioMixerGroup;
                    thirdClick = false;
                }
            }
        }
    }
}
