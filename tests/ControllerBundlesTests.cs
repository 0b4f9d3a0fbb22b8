// Jobs K8 (LF bundle) and K9 (Bacon bundle, spectating); K9 with the other mods present is in ControllerBundlesTests3.cs, K10 (spawn-cycle, vent and spider fixes) in ControllerBundlesTests2.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using BepInEx.Bootstrap;
using Object = UnityEngine.Object;
using Xunit;

namespace RENLELIO.Tests;

[Collection("plugins")]
public partial class ControllerBundlesTests
{
    /// <summary>
    /// Fixture shared by every test in the "plugins" collection. Its Log holds every log line since
    /// the plugins started, so counts taken from it cover all tests run so far, not just the
    /// current one.
    /// </summary>
    readonly Started started;
    /// <summary>
    /// xUnit passes the collection's fixture in through this constructor for each test instance.
    /// </summary>
    public ControllerBundlesTests(Started started) { this.started = started; }

    /// <summary>
    /// Returns the Transform rather than its GameObject, so callers can reparent it or take
    /// .gameObject as needed.
    /// </summary>
    static Transform At(World w, string name, Vector3 p) { var t = w.Add<Transform>(name); t.position = p; return t; }
    static T New<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();
    /// <summary>
    /// Ground-plane point with y fixed at 0, so V(20, 20) is (20, 0, 20). Every point in the spawn
    /// test lies on this plane.
    /// </summary>
    static Vector3 V(float x, float z) => new Vector3(x, 0, z);
    /// <summary>
    /// Wraps Harmony's by-name field access. The delegate returns a ref, so a call can be assigned
    /// to, as done below with targetingMetalObject and hasLoadedSpectateUI.
    /// </summary>
    static AccessTools.FieldRef<T, F> Ref<T, F>(string field) => AccessTools.FieldRefAccess<T, F>(field);
    static Item Scrap(int min, int max) { var i = New<Item>(); i.isScrap = true; i.minValue = min; i.maxValue = max; return i; }
    /// <summary>
    /// scrapValue is set directly, so it need not lie in the item's min/max range. The scan tests
    /// sum these values.
    /// </summary>
    static GrabbableObject Loot(World w, Item item, int value) { var g = w.Add<GrabbableObject>(); g.itemProperties = item; g.scrapValue = value; return g; }

    [Fact]
    public void K8_TermScanCountsScrapOutsideTheShip()
    {
        using var w = World.Start();
        // Outside the ship phase the scan counts loot outside the ship. The 40 piece counts and
        // the 90 piece is left out because it sits in the ship room, giving 1 object and $40.
        w.Round.inShipPhase = false;
        var item = Scrap(40, 40);
        Loot(w, item, 40);
        Loot(w, item, 90).isInShipRoom = true;
        Assert.Equal("There are 1 objects outside the ship, totalling at an approximate value of $40.",
            w.Terminal.TextPostProcess("[scanForItems]", null));
    }

    /// <summary>
    /// Sets a config entry for the length of body and puts the old value back in finally. A failing
    /// assertion therefore cannot leave the setting changed for later tests that share the loaded
    /// plugins. Nested calls restore in reverse order.
    /// </summary>
    static void With<T>(BepInEx.Configuration.ConfigEntry<T> e, T v, Action body) { var was = e.Value; e.Value = v; try { body(); } finally { e.Value = was; } }

    [Fact]
    public void K8_TermScanExactShipPhaseAndBodies()
    {
        using var w = World.Start();
        w.Round.inShipPhase = false;
        var item = Scrap(10, 20);
        // Two loose pieces, 15 + 17 = 32, plus a ragdoll body worth 5 on the same item.
        Loot(w, item, 15); Loot(w, item, 17);
        var body = w.Add<RagdollGrabbableObject>(); body.itemProperties = item; body.scrapValue = 5;
        // With default settings the body is not counted, giving 2 objects and $32. ExactScan
        // switches the wording to "exact value".
        With(LF.ExactScan, true, () => Assert.Equal("There are 2 objects outside the ship, totalling at an exact value of $32.",
            w.Terminal.TextPostProcess("[scanForItems]", null)));
        // With ScanBodies off the body is counted as well, giving 3 objects and 32 + 5 = 37.
        With(LF.ScanBodies, false, () => With(LF.ExactScan, true, () => Assert.Contains("3 objects outside the ship, totalling at an exact value of $37.",
            w.Terminal.TextPostProcess("[scanForItems]", null))));
        // In the ship phase the token is replaced by the in-ship wording and the text around it,
        // here "x ", is kept. The body is again left out (2 objects, $32).
        w.Round.inShipPhase = true;
        Assert.Equal("x There are 2 objects in the ship, totalling at $32.", w.Terminal.TextPostProcess("x [scanForItems]", null));
        // Text without the token comes back unchanged.
        Assert.Equal("no token", w.Terminal.TextPostProcess("no token", null));
    }

    [Fact]
    public void K8_KickReason_TranspilerOnlyWarnsOnStandIn()
    {
        // Confirms that the controller's Harmony id owns a patch on KickPlayer before checking
        // what that patch logged.
        Assert.Contains("renlelio.controller", Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.KickPlayer))).Owners);
        var lines = started.Log.Where(l => l.Contains("KickPlayer")).ToList();
        // Without this check, Assert.All would pass on an empty list.
        Assert.NotEmpty(lines);
        // Every KickPlayer line logged since start must be this one warning naming
        // DisconnectClient, so the patch logs nothing else about that method.
        Assert.All(lines, l => Assert.Equal("[Warning:RENLELIO_Gift] LethalFixes: KickPlayer에서 DisconnectClient 호출을 못 찾음 (강퇴 사유 없음)", l));
    }

    [Fact]
    public void K8_LeverHoldsFourSecondsOnlyOnDeadlineLanding()
    {
        using var w = World.Start();
        var lever = w.Add<StartMatchLever>();
        lever.triggerScript = w.Add<InteractTrigger>();
        lever.triggerScript.timeToHold = 0.5f;
        lever.playersManager = w.Round;
        Engine.Step();
        w.Round.currentLevel = New<SelectableLevel>();
        w.Round.currentLevel.planetHasTime = true;
        // With planetHasTime set and no days left, holding the lever takes 4 seconds instead of
        // the 0.5 set above.
        w.Time.daysUntilDeadline = 0;
        lever.BeginHoldingInteractOnLever();
        Assert.Equal(4f, lever.triggerScript.timeToHold);
        // With the Lever setting off and 2 days left, the 4 seconds stay in place rather than
        // being reset. daysUntilDeadline stays 2 after this block because With restores only the
        // config entry.
        With(LF.Lever, false, () => { w.Time.daysUntilDeadline = 2; lever.BeginHoldingInteractOnLever(); Assert.Equal(4f, lever.triggerScript.timeToHold); });
        // With the setting back on and 2 days left, the hold time returns to the 0.5 it had before
        // the deadline case.
        lever.BeginHoldingInteractOnLever();
        Assert.Equal(0.5f, lever.triggerScript.timeToHold);
    }

    [Fact]
    public void K8_OutsideSpawnSkipsDenialPointsShipAndProps()
    {
        using var w = World.Start();
        var tree = At(w, "Tree", new Vector3(0, -500, 0)).gameObject;
        var obj = New<SpawnableOutsideObject>(); obj.prefabToSpawn = tree; obj.objectWidth = 5;
        w.Round.currentLevel = w.Manager.currentLevel = New<SelectableLevel>();
        w.Manager.currentLevel.spawnableOutsideObjects = new[] { new SpawnableOutsideObjectWithRarity { spawnableObject = obj } };
        w.Manager.mapPropsContainer = At(w, "props", Vector3.zero).gameObject;
        // A placed prop named as a clone of the prefab, 50 units along x inside the props
        // container, added before SpawnOutsideHazards runs. inProp at x 52 is 2 units from it,
        // inside the object width of 5.
        At(w, "Tree(Clone)", V(50, 0)).SetParent(w.Manager.mapPropsContainer.transform);
        w.Manager.SpawnOutsideHazards();
        // The denial point and the ship are set after the hazard spawn, 100 units either side
        // along z. The nodes at z 95 and -95 are each 5 units from one of them.
        w.Manager.spawnDenialPoints = new[] { At(w, "deny", V(0, 100)).gameObject };
        w.Round.shipLandingPosition = At(w, "ship", V(0, -100));
        var type = New<EnemyType>();
        GameObject[] Points(params Vector3[] ps) => ps.Select(p => At(w, "node", p).gameObject).ToArray();
        var inProp = V(52, 0);
        // A point outside any prop and away from the denial point and ship is returned as given,
        // even though a node is offered.
        Assert.Equal(V(20, 20), w.Manager.PositionWithDenialPointsChecked(V(20, 20), Points(V(30, 0)), type, 10f));
        // The prop point is moved to a node. (0, 95) is passed over for being 5 from the denial
        // point at radius 10, so (30, 0) is used.
        Assert.Equal(V(30, 0), w.Manager.PositionWithDenialPointsChecked(inProp, Points(V(0, 95), V(30, 0)), type, 10f));
        // The only node, 1 unit from the tree and inside its width, is still accepted.
        Assert.Equal(V(51, 0), w.Manager.PositionWithDenialPointsChecked(inProp, Points(V(51, 0)), type, 10f));
        // When every node is within 10 of the denial point or the ship, the original point comes
        // back unmoved.
        Assert.Equal(inProp, w.Manager.PositionWithDenialPointsChecked(inProp, Points(V(0, 95), V(0, -95)), type, 10f));
        // With a negative radius, the node 5 units from the ship is taken.
        Assert.Equal(V(0, -95), w.Manager.PositionWithDenialPointsChecked(inProp, Points(V(0, -95)), type, -1f));
        w.Manager.currentLevel.spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
        // A second hazard spawn with no spawnable outside objects. The test only needs it to
        // finish without throwing.
        w.Manager.SpawnOutsideHazards();
    }

    [Fact]
    public void K8_StormMetalListFollowsNewAndDestroyedItems()
    {
        using var w = World.Start();
        var storm = w.Add<StormyWeather>();
        var metal = Ref<StormyWeather, List<GrabbableObject>>("metalObjects");
        // BeginDay is not public, so it is invoked by reflection. It runs before any conductive
        // item exists.
        AccessTools.Method(typeof(StormyWeather), "BeginDay").Invoke(storm, null);
        var iron = Scrap(1, 1); iron.isConductiveMetal = true;
        Loot(w, iron, 1);
        Engine.Step();
        // The item made before the steps is not in the list after one frame.
        Assert.Empty(metal(storm));
        // Sixteen seconds of game time pass before the next items appear.
        Engine.Step(16f);
        var late = Loot(w, iron, 1); Loot(w, Scrap(1, 1), 1);
        Engine.Step();
        // After one frame only the new conductive item is listed. Neither the non-conductive piece
        // nor the earlier item is in the list.
        Assert.Equal(new[] { late }, metal(storm));
        Object.Destroy(late.gameObject);
        // Destroying the item removes it from the list with no step in between.
        Assert.Empty(metal(storm));
        metal(storm).Add(Loot(w, iron, 1));
        // Adds an item by hand and marks it as the current lightning target, so deactivation has
        // both to clear.
        Ref<StormyWeather, GrabbableObject>("targetingMetalObject")(storm) = metal(storm)[0];
        storm.gameObject.SetActive(false);
        // Deactivating the storm's object empties the list and drops the target.
        Assert.Empty(metal(storm));
        Assert.Null(Ref<StormyWeather, GrabbableObject>("targetingMetalObject")(storm));
    }

    [Fact]
    public void K8_SpikeTrapsStampedAndTheirLightFollowsTheToggle()
    {
        using var w = World.Start();
        var room = At(w, "room", Vector3.zero);
        var trap = w.Add<SpikeRoofTrap>(); trap.transform.SetParent(room);
        // Named "Spot Light" and placed under the same parent as the trap, which is the setup the
        // toggle checks below rely on.
        var light = w.Add<Light>("Spot Light"); light.transform.SetParent(room);
        w.Add<ShipTeleporter>().SpikeTrapsReactToInverseTeleport();
        // The inverse-teleport reaction stamps timeSinceMovingUp one second ahead of the current
        // real time.
        Assert.Equal(Time.realtimeSinceStartup + 1f, trap.timeSinceMovingUp);
        trap.ToggleSpikesEnabledLocalClient(false);
        Assert.False(light.enabled);
        trap.ToggleSpikesEnabledLocalClient(true);
        Assert.True(light.enabled);
        // A door used half a second ago counts as recent. With the trap active and slamming,
        // Update stamps timeSinceMovingUp with the current time.
        var door = w.Add<EntranceTeleport>(); door.timeAtLastUse = Time.realtimeSinceStartup - 0.5f;
        Ref<SpikeRoofTrap, EntranceTeleport>("nearEntrance")(trap) = door;
        trap.trapActive = trap.slammingDown = true; trap.timeSinceMovingUp = 0;
        trap.Update();
        Assert.Equal(Time.realtimeSinceStartup, trap.timeSinceMovingUp);
        // At 1.3 seconds since use the door no longer counts, and Update leaves the value at 0.
        // The cutoff therefore lies between 0.5 and 1.3 seconds.
        door.timeAtLastUse = Time.realtimeSinceStartup - 1.3f; trap.timeSinceMovingUp = 0;
        trap.Update();
        Assert.Equal(0f, trap.timeSinceMovingUp);
    }

    [Fact]
    public void K8_LogLevelsFollowTheirSettings()
    {
        using var w = World.Start();
        // Defaults are Normal for Netcode and Error for Dissonance's Network category.
        Assert.Equal(LogLevel.Normal, w.Net.LogLevel);
        Assert.Equal(Dissonance.LogLevel.Error, Dissonance.Logs.GetLogLevel(Dissonance.LogCategory.Network));
        // NetLevel 3 maps to Nothing on the running manager and on a manager added while the
        // setting is in effect.
        With(LF.NetLevel, 3, () =>
        {
            Assert.Equal(LogLevel.Nothing, w.Net.LogLevel);
            Assert.Equal(LogLevel.Nothing, w.Add<NetworkManager>().LogLevel);
        });
        // DissonanceLevel 1 gives Debug, checked here on the Playback category.
        With(LF.DissonanceLevel, 1, () => Assert.Equal(Dissonance.LogLevel.Debug, Dissonance.Logs.GetLogLevel(Dissonance.LogCategory.Playback)));
        // With RpcLog off, NetLevel 2 still leaves a new manager at Normal.
        With(LF.RpcLog, false, () => With(LF.NetLevel, 2, () => Assert.Equal(LogLevel.Normal, w.Add<NetworkManager>().LogLevel)));
    }

    [Fact]
    public void K8_HostRankAndVoiceIcon()
    {
        using var w = World.Start();
        w.Hud.localPlayerLevel = 3;
        // SetSavedValues copies the HUD's level, 3, onto the local player's playerLevelNumber.
        w.Hud.SetSavedValues();
        Assert.Equal(3, w.Me.playerLevelNumber);
        var comms = w.Add<Dissonance.DissonanceComms>();
        comms.LocalPlayerName = "me";
        // The local player, found through the comms' LocalPlayerName, is listed as speaking.
        comms.Players.Add(new Dissonance.VoicePlayerState { Name = "me", IsSpeaking = true });
        w.Round.voiceChatModule = comms;
        w.Hud.PTTIcon = w.Add<UnityEngine.UI.Image>();
        w.Hud.PTTIcon.enabled = false;
        var settings = w.Add<IngamePlayerSettings>();
        settings.settings.pushToTalk = true; settings.settings.micEnabled = true;
        Engine.Step();
        // With push-to-talk on, speaking does not turn the icon on.
        Assert.False(w.Hud.PTTIcon.enabled);
        settings.settings.pushToTalk = false;
        Engine.Step();
        // With push-to-talk off and the mic enabled, the icon shows while the local player speaks.
        Assert.True(w.Hud.PTTIcon.enabled);
    }

    [Fact]
    public void K8_PropShadowsOffOnLampsAndRestoredBySetting()
    {
        using var w = World.Start();
        // The item name decides the outcome. After one frame the lamp's child light loses its
        // shadows, while the Flashlight's light keeps Soft.
        var lamp = New<Item>(); lamp.name = "FancyLamp";
        var g = Loot(w, lamp, 0);
        var light = w.Add<Light>(); light.shadows = LightShadows.Soft; light.transform.SetParent(g.transform);
        var other = New<Item>(); other.name = "Flashlight";
        var g2 = Loot(w, other, 0);
        var light2 = w.Add<Light>(); light2.shadows = LightShadows.Soft; light2.transform.SetParent(g2.transform);
        Engine.Step();
        Assert.Equal(LightShadows.None, light.shadows);
        Assert.Equal(LightShadows.Soft, light2.shadows);
        // Turning PropShadows on restores Soft inside the block with no step. Turning it back off
        // sets None again.
        With(LF.PropShadows, true, () => Assert.Equal(LightShadows.Soft, light.shadows));
        Assert.Equal(LightShadows.None, light.shadows);
    }

    [Fact]
    public void K9_DeadPlayerSpectatingGetsClockAndChatHud()
    {
        using var w = World.Start();
        var clock = w.Add<TextMeshProUGUI>("clock");
        // The HUD clock's line break shows as a space in the spectator copy, so "12:00\nPM"
        // becomes "12:00 PM".
        clock.text = "12:00\nPM";
        w.Hud.clockNumber = clock;
        w.Round.currentLevel = New<SelectableLevel>();
        w.Round.currentLevel.planetHasTime = true;
        w.Hud.Inventory.targetAlpha = 1f;
        // Marks the spectate UI as loaded through the private flag.
        Ref<HUDManager, bool>("hasLoadedSpectateUI")(w.Hud) = true;
        w.Me.isPlayerDead = true;
        // Runs ten frames as a dead player. The clock object is then looked up by name.
        Engine.Run(10);
        var shown = GameObject.Find("RENLELIO_SpectatorClock");
        Assert.True(shown != null && shown.activeSelf);
        Assert.Equal("12:00 PM", shown.GetComponentInChildren<TextMeshProUGUI>().text);
        // While spectating, the inventory is faded to 0. Once the player is alive again, the clock
        // is hidden and the fade returns to 1.
        Assert.Equal(0f, w.Hud.Inventory.targetAlpha);
        w.Me.isPlayerDead = false;
        Engine.Run(10);
        Assert.False(shown.activeSelf);
        Assert.Equal(1f, w.Hud.Inventory.targetAlpha);
    }

    /// <summary>
    /// Counts matching lines in the whole shared log. Said(x) == 1 means x was logged exactly once
    /// since the plugins started, across all tests.
    /// </summary>
    int Said(string text) => started.Log.Count(l => l.Contains(text));

    [Fact]
    public void K9_DuplicatePrefabSkippedAndNamedOncePerHash()
    {
        using var w = World.Start();
        // Each call makes a new GameObject carrying a NetworkObject with the given
        // GlobalObjectIdHash. Duplicates are distinct objects that match only by hash and name.
        NetworkPrefab P(string name, uint hash) { var g = At(w, name, Vector3.zero).gameObject; g.AddComponent<NetworkObject>().GlobalObjectIdHash = hash; return new NetworkPrefab { Prefab = g }; }
        var prefabs = new NetworkPrefabs();
        // Three Crates share one hash. Only the first is kept, and the Info line is logged once,
        // not once per extra copy.
        prefabs.Add(P("Crate", 911001)); prefabs.Add(P("Crate", 911001)); prefabs.Add(P("Crate", 911001));
        // Box and Barrel share a hash under different names. The first, Box, is kept, and one
        // Warning names both.
        prefabs.Add(P("Box", 911002)); prefabs.Add(P("Barrel", 911002));
        Assert.Equal(new[] { "Crate", "Box" }, prefabs.Prefabs.Select(p => p.Prefab.name));
        Assert.Equal(1, Said("[Info:RENLELIO_Gift] controller/bacon: duplicate network prefab 'Crate' (911001) skipped"));
        Assert.Equal(1, Said("[Warning:RENLELIO_Gift] controller/bacon: network hash 911002 is shared by 'Box' and 'Barrel', keeping 'Box'"));
        // No "has a duplicate" line is logged for the Crate hash.
        Assert.Equal(0, Said("(911001) has a duplicate"));
    }

    [Fact]
    public void K9_DestroyedLightsLeaveThePoweredListBeforeEachStep()
    {
        using var w = World.Start();
        var alive = w.Add<Animator>(); var gone = w.Add<Animator>();
        w.Manager.allPoweredLightsAnimators.AddRange(new[] { alive, gone });
        // Destroying the object leaves a dead reference in allPoweredLightsAnimators.
        Object.Destroy(gone.gameObject);
        ((System.Collections.IEnumerator)AccessTools.Method(typeof(RoundManager), "turnOnLights").Invoke(w.Manager, new object[] { true })).MoveNext();
        // turnOnLights is fetched by reflection. After its first MoveNext only the live animator
        // is left, so the cleanup runs before the coroutine's first light step.
        Assert.Equal(new[] { alive }, w.Manager.allPoweredLightsAnimators);
    }

    /// <summary>
    /// Set by SeeMove while DoAIInterval runs. It is static because Harmony postfixes are static
    /// methods.
    /// </summary>
    static bool movingDuringTick;
    static void SeeMove(EnemyAI __instance) => movingDuringTick = __instance.moveTowardsDestination;

    [Fact]
    public void K9_OffNavMeshEnemyKeepsTickingAndAnswersNoPath()
    {
        using var w = World.Start();
        // Probe returns its Harmony instance, so the finally can remove this postfix even if an
        // assertion fails.
        var h = Probe(typeof(EnemyAI), nameof(EnemyAI.DoAIInterval), nameof(SeeMove));
        try
        {
            var e = w.Add<EnemyAI>("Lost");
            e.agent = e.gameObject.AddComponent<NavMeshAgent>();
            e.agent.isOnNavMesh = false;
            e.moveTowardsDestination = true;
            e.DoAIInterval();
            // Off the nav mesh, the tick sees moveTowardsDestination as false. The flag is true
            // again once the call returns.
            Assert.False(movingDuringTick);
            Assert.True(e.moveTowardsDestination);
            // The off-mesh warning for 'Lost' is logged once in the whole run.
            Assert.Equal(1, Said("'Lost' is off the nav mesh"));
            // With path1 null and the agent off the mesh, SetDestinationToPosition reports no
            // path. It leaves path1 set to a path with no corners.
            e.path1 = null;
            Assert.False(e.SetDestinationToPosition(Vector3.one, true));
            Assert.Empty(e.path1.corners);
            e.agent.isOnNavMesh = true;
            e.DoAIInterval();
            // Back on the mesh, the tick sees the move flag unchanged.
            Assert.True(movingDuringTick);
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K9_UnreadableMeshesLeftOutOfBakesAndNamedOnce()
    {
        // No World is started here. The bake filter is run directly through NavMeshBuilder.
        var hard = new Mesh { name = "RockUnreadable", isReadable = false };
        NavMeshBuildSource Src(UnityEngine.Object o, NavMeshBuildSourceShape shape = NavMeshBuildSourceShape.Mesh) => new NavMeshBuildSource { shape = shape, sourceObject = o };
        var ok = Src(new Mesh { name = "Floor" });
        var box = Src(hard, NavMeshBuildSourceShape.Box);
        // The unreadable mesh appears twice as a Mesh source and once as a Box source. Only the
        // Mesh-shaped entries are dropped, and the rest keep their order.
        var list = new List<NavMeshBuildSource> { ok, Src(hard), box, Src(hard) };
        NavMeshBuilder.UpdateNavMeshData(list);
        Assert.Equal(new[] { ok, box }, list);
        // A second bake with the same mesh logs nothing new. The single line reports the 2 from
        // the first bake, and the mesh name appears in the log only once.
        NavMeshBuilder.UpdateNavMeshData(new List<NavMeshBuildSource> { Src(hard) });
        Assert.Equal(1, Said("left 2 unreadable mesh(es) out of a nav mesh bake (Unity skips them anyway): RockUnreadable"));
        Assert.Equal(1, Said("RockUnreadable"));
    }

    [Fact]
    public void K9_SpectatorCyclesLivingPlayersAndLabelsTheDead()
    {
        using var w = World.Start();
        var settings = w.Add<IngamePlayerSettings>();
        settings.playerInput = w.Add<PlayerInput>();
        var wheel = settings.playerInput.actions.AddAction(new InputAction("SwitchItem"));
        wheel.Enable();
        var hud = w.Add<HUDManager>();
        var all = w.Round.allPlayerScripts;
        // Players 1, 2 and 3 are in the game, and player 2 is dead by Gravity.
        all[1].isPlayerControlled = all[3].isPlayerControlled = all[2].isPlayerControlled = true;
        all[2].isPlayerDead = true; all[2].causeOfDeath = CauseOfDeath.Gravity;
        // The world's own HUD is destroyed, so the HUDManager added above is the only one left.
        Object.Destroy(w.Hud.gameObject);
        Ref<HUDManager, bool>("hasLoadedSpectateUI")(hud) = true;
        w.Me.isPlayerDead = true;
        Engine.Run(10);
        // A scroll up moves to the next living player, all[1].
        wheel.Perform(1f);
        Assert.Same(all[1], w.Me.spectatedPlayerScript);
        // A second scroll with no frames in between is ignored.
        wheel.Perform(1f);
        Assert.Same(all[1], w.Me.spectatedPlayerScript);
        Engine.Run(10);
        wheel.Perform(1f);
        // After ten frames the next scroll skips the dead all[2] and lands on all[3].
        Assert.Same(all[3], w.Me.spectatedPlayerScript);
        Engine.Run(10);
        // Scrolling down returns to all[1], again passing over all[2].
        wheel.Perform(-1f);
        Assert.Same(all[1], w.Me.spectatedPlayerScript);
        var box = w.Add<Animator>("box");
        w.Add<TextMeshProUGUI>("name").transform.SetParent(box.transform);
        var tag = w.Add<TextMeshProUGUI>("tag"); tag.transform.SetParent(box.transform);
        // Ties the box to the dead all[2] through the private box map. Its "tag" text child
        // receives the cause-of-death label.
        Ref<HUDManager, Dictionary<Animator, PlayerControllerB>>("spectatingPlayerBoxes")(hud)[box] = all[2];
        // Loc.En is static and shared, so its old value is put back in finally.
        bool en = Loc.En;
        try
        {
            Loc.En = false; hud.UpdateBoxesSpectateUI();
            // The label is in Korean when Loc.En is off and in English when it is on. Both start
            // with a line break.
            Assert.Equal("\n사망: 추락", tag.text);
            Loc.En = true; hud.UpdateBoxesSpectateUI();
            Assert.Equal("\nDead: Gravity", tag.text);
        }
        finally { Loc.En = en; }
        w.Me.isPlayerDead = false;
        Engine.Run(10);
        // Once the player is alive, scrolling no longer changes the spectated player.
        wheel.Perform(1f);
        Assert.Same(all[1], w.Me.spectatedPlayerScript);
    }

    [Fact]
    public void K9_OtherModsByGuid_SlotFixPairPatchesAndFailedLoadsAreSkipped()
    {
        var slot = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlot));
        // Uses the same id as the plugin's own Harmony. These patches are listed under the
        // controller owner, and the owner-based unpatch in finally removes them.
        var h = new Harmony("renlelio.controller");
        var fixes = new[] { typeof(BaconStorePrice), typeof(BaconModData), typeof(BaconSoundPackMappings) };
        // GUIDs registered below with an empty PluginInfo and no Instance, which is the state of a
        // plugin that failed to load.
        var failed = new[] { "com.github.teamxiaolan.dawnlib", "MrovLib", "MaxWasUnavailable.LethalModDataLib", "me.loaforc.soundapi" };
        bool Patched() => Harmony.GetPatchInfo(slot)?.Owners.Contains("renlelio.controller") ?? false;
        Assert.False(Patched());
        // Without DestroyItemInSlotFix loaded, patching BaconDestroyItemSlot adds nothing to
        // DestroyItemInSlot.
        h.CreateClassProcessor(typeof(BaconDestroyItemSlot)).Patch();
        Assert.False(Patched());
        try
        {
            Load<DestroyItemInSlotFix.Plugin>();
            foreach (var g in failed) Chainloader.PluginInfos[g] = new BepInEx.PluginInfo();
            // Resets the fixes' ready state, so patching them again checks for their libraries
            // afresh under these entries.
            Fresh(fixes);
            foreach (var t in fixes.Append(typeof(BaconDestroyItemSlot))) h.CreateClassProcessor(t).Patch();
            // With the slot fix loaded, the class now adds a controller transpiler.
            Assert.Contains(Harmony.GetPatchInfo(slot).Transpilers, p => p.owner == "renlelio.controller");
            using (var w = World.Start())
            {
                var icon = w.Hud.itemSlotIcons[0] = w.Add<UnityEngine.UI.Image>();
                w.Me.DestroyItemInSlot(0);
                // Slot 0's icon stays enabled after the item in it is destroyed.
                Assert.True(icon.enabled);
            }
            // Each of the three fixes logs its skip line once while its library's GUID points at
            // an entry with nothing loaded.
            Assert.Equal(1, Said("controller/bacon: store price: MrovLib layout changed, skipped"));
            Assert.Equal(1, Said("controller/bacon: mod data: LethalModDataLib layout changed, skipped"));
            Assert.Equal(1, Said("controller/bacon: sound pack mappings: SoundAPI layout changed, skipped"));
        }
        finally
        {
            // Removes every controller transpiler on the method, unregisters the entries, and
            // resets the ready state so later tests start over.
            h.Unpatch(slot, HarmonyPatchType.Transpiler, "renlelio.controller");
            Unload(failed.Append("JacobG5.DestroyItemInSlotFix").ToArray());
            Fresh(fixes);
        }
    }
}
