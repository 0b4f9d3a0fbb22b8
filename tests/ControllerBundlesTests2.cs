// Job K10 (spawn-cycle, vent and spider fixes); the class is shared with ControllerBundlesTests.cs.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Controller;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RENLELIO.Tests;

public partial class ControllerBundlesTests
{
    [Fact]
    public void K10_VentTimesRebuiltFromOccupiedVents()
    {
        using var w = World.Start();
        // Only vents above 100 seconds are occupied, namely 300.7 and 120. The vent at 50 is free.
        w.Manager.allEnemyVents = new[] { 300.7f, 120f, 50f }.Select(s => { var v = w.Add<EnemyVent>(); v.spawnTime = s; v.occupied = s > 100; return v; }).ToArray();
        w.Manager.enemySpawnTimes.Add(999);
        w.Manager.currentEnemySpawnIndex = 3;
        // The list is rebuilt from the occupied vents in ascending order and cut to whole seconds,
        // giving 120 then 300. The leftover 999 is dropped and the index returns to 0.
        w.Manager.PlotOutEnemiesForNextHour();
        Assert.Equal(new[] { 120, 300 }, w.Manager.enemySpawnTimes);
        Assert.Equal(0, w.Manager.currentEnemySpawnIndex);
    }

    // Test probes, patched in ahead of the plugin's postfixes: they read what the game's method would see, or play its success.
    static Harmony Probe(System.Type t, string method, string probe)
    {
        // A separate Harmony id keeps probes apart from the plugin's patches, so UnpatchAll(h.Id)
        // removes only the probe.
        var h = new Harmony("renlelio.tests.probe");
        // Priority.First puts the probe ahead of other postfixes on the method.
        h.Patch(AccessTools.Method(t, method), postfix: new HarmonyMethod(typeof(ControllerBundlesTests), probe) { priority = Priority.First });
        return h;
    }
    /// <summary>
    /// Filled by the probes and cleared by each test before use. It is static because postfixes are
    /// static, and it is shared by tests that xUnit runs one at a time within this collection.
    /// </summary>
    static readonly List<bool> seen = new List<bool>();
    /// <summary>
    /// The enemy type that SeeDisabled reads. The test sets it before the probe is patched.
    /// </summary>
    static EnemyType watched;
    static void SeeDisabled() => seen.Add(watched.spawningDisabled);
    static void SeeStreak() => seen.Add(StartOfRound.Instance.daysPlayersSurvivedInARow == 0);
    static void SeeSubtract() => seen.Add(true);
    /// <summary>
    /// Harmony's __runOriginal is false when a prefix skipped the method. Only when the method ran
    /// does the probe mark the vent taken and report success.
    /// </summary>
    static void VentTaken(EnemyVent vent, ref bool __result, bool __runOriginal) { if (__runOriginal) { vent.occupied = true; __result = true; } }
    /// <summary>
    /// Forces a found wall spot, so any false result in the spider test comes from a postfix that
    /// runs after this one.
    /// </summary>
    static void WallFound(ref bool __result) => __result = true;

    [Fact]
    public void K10_VentPlacementRandom_TranspilerOnlyWarnsOnStandIn()
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlotOutEnemiesForNextHour)));
        // The controller must own a transpiler on PlotOutEnemiesForNextHour.
        Assert.Contains(info.Transpilers, p => p.owner == "renlelio.controller");
        var lines = started.Log.Where(l => l.Contains("vent placement random")).ToList();
        Assert.NotEmpty(lines);
        // Every matching line must be this warning reporting 0 of 2 replaced. The NotEmpty check
        // above keeps Assert.All from passing when there are no lines.
        Assert.All(lines, l => Assert.Equal("[Warning:RENLELIO_Gift] controller: SpawnCycle vent placement random replaced 0/2", l));
    }

    [Fact]
    public void K10_NestlessOutsideTypesHeldForOneSpawnAtThePowerCap()
    {
        using var w = World.Start();
        var prefabs = At(w, "prefabs", Vector3.zero);
        watched = New<EnemyType>();
        // This type needs nests to spawn. Its nest prefab is placed under a "prefabs" holder.
        watched.isOutsideEnemy = watched.requireNestObjectsToSpawn = true;
        watched.nestSpawnPrefab = At(w, "BirdNest", Vector3.zero).gameObject;
        watched.nestSpawnPrefab.transform.SetParent(prefabs);
        var off = New<EnemyType>();
        // Already disabled before the calls, and it must still be disabled after them.
        off.isOutsideEnemy = off.requireNestObjectsToSpawn = off.spawningDisabled = true;
        w.Manager.currentLevel = New<SelectableLevel>();
        w.Manager.currentLevel.OutsideEnemies.AddRange(new[] { new SpawnableEnemyWithRarity { enemyType = watched }, new SpawnableEnemyWithRarity { enemyType = off } });
        w.Manager.currentMaxOutsidePower = 10;
        var h = Probe(typeof(RoundManager), nameof(RoundManager.SpawnRandomOutsideEnemy), nameof(SeeDisabled));
        try
        {
            seen.Clear();
            // At power 9, under the cap of 10, the probe sees spawning enabled. At 10, the cap
            // itself, it sees the type disabled for that call.
            w.Manager.currentOutsideEnemyPowerNoDeaths = 9; w.Manager.SpawnRandomOutsideEnemy();
            w.Manager.currentOutsideEnemyPowerNoDeaths = 10; w.Manager.SpawnRandomOutsideEnemy();
            // Afterwards the watched type is enabled again, and the type that was already disabled
            // is not switched on.
            Assert.False(watched.spawningDisabled);
            Assert.True(off.spawningDisabled);
            // With a nest clone in the scene, the next call at the cap leaves the type enabled, so
            // the probe records false, true, false in order.
            At(w, "BirdNest(Clone)", Vector3.zero);
            w.Manager.SpawnRandomOutsideEnemy();
            Assert.Equal(new[] { false, true, false }, seen);
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K10_HourlySpawnQuotaRuleAndChallengeStreak()
    {
        using var w = World.Start();
        w.Time.daysUntilDeadline = 2; w.Time.normalizedTimeOfDay = 0.5f; w.Time.profitQuota = 1000;
        // With 2 days left, halfway through the day, and 800 of a 1000 quota found, no minimum is
        // set.
        w.Manager.valueOfFoundScrapItems = 800;
        w.Manager.AdvanceHourAndSpawnNewBatchOfEnemies();
        Assert.Equal(0, w.Manager.minEnemiesToSpawn);
        w.Manager.valueOfFoundScrapItems = 850;
        // 850 found with 3 days left still gives 0.
        w.Time.daysUntilDeadline = 3;
        w.Manager.AdvanceHourAndSpawnNewBatchOfEnemies();
        Assert.Equal(0, w.Manager.minEnemiesToSpawn);
        w.Time.daysUntilDeadline = 2;
        // The same 850 with 2 days left sets a minimum of one enemy.
        w.Manager.AdvanceHourAndSpawnNewBatchOfEnemies();
        Assert.Equal(1, w.Manager.minEnemiesToSpawn);
        var h = Probe(typeof(RoundManager), nameof(RoundManager.AdvanceHourAndSpawnNewBatchOfEnemies), nameof(SeeStreak));
        try
        {
            seen.Clear();
            w.Round.daysPlayersSurvivedInARow = 5;
            // The probe sees a streak of 5 in a normal file and 0 in a challenge file. The streak
            // is 5 again after the call.
            w.Manager.AdvanceHourAndSpawnNewBatchOfEnemies();
            w.Round.isChallengeFile = true;
            w.Manager.AdvanceHourAndSpawnNewBatchOfEnemies();
            Assert.Equal(new[] { false, true }, seen);
            Assert.Equal(5, w.Round.daysPlayersSurvivedInARow);
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K10_CadaverPowerReturnedOnceAllTilesAreCleared()
    {
        using var w = World.Start();
        var c = w.Add<CadaverGrowthAI>();
        // One tile is already cleared, one is not, and one entry is null.
        c.GrowthTiles.AddRange(new[] { new TileWithGrowth { eradicated = true }, new TileWithGrowth(), null });
        var h = Probe(typeof(EnemyAI), nameof(EnemyAI.SubtractFromPowerLevel), nameof(SeeSubtract));
        try
        {
            seen.Clear();
            // The already-cleared tile, an index past the end and the null entry cause no power
            // subtraction and no exception.
            c.RemoveWeedFromTile(0);
            c.GrowthTiles[1].eradicated = true;
            c.RemoveWeedFromTile(5);
            c.RemoveWeedFromTile(2);
            Assert.Empty(seen);
            // Calling on tile 1 once every real tile is cleared subtracts the power once. With
            // removedPowerLevel set, a further call does not subtract again.
            c.RemoveWeedFromTile(1);
            Assert.Single(seen);
            c.removedPowerLevel = true;
            c.RemoveWeedFromTile(1);
            Assert.Single(seen);
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K10_OccupiedVentRedirectedAndGroupFillsFreeVentsWithinPower()
    {
        using var w = World.Start();
        var t = New<EnemyType>();
        // Groups of 3, up to 5 in total, 1 already spawned, and each costs 1 power.
        t.spawnInGroupsOf = 3; t.MaxCount = 5; t.numberSpawned = 1; t.PowerLevel = 1;
        w.Manager.currentLevel = New<SelectableLevel>();
        w.Manager.currentLevel.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = t });
        w.Manager.timeScript = w.Time;
        var vents = Enumerable.Range(0, 4).Select(i => w.Add<EnemyVent>()).ToArray();
        foreach (var v in vents) { v.enemyType = t; v.spawnTime = 200.5f; }
        // The vent that will be asked for is already taken, and the other three are free.
        vents[0].occupied = true;
        w.Manager.allEnemyVents = vents;
        w.Manager.enemySpawnTimes.Add(100);
        // 8.5 of 10 inside power is used, so one more spawn of cost 1 brings it to 9.5.
        w.Manager.currentMaxInsidePower = 10; w.Manager.currentEnemyPower = 8.5f;
        var h = Probe(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent), nameof(VentTaken));
        try
        {
            // The occupied vent is redirected and the call succeeds. Three vents end up occupied,
            // and 200 (200.5 cut to whole seconds) joins the spawn times. One spawn is counted:
            // numberSpawned goes from 1 to 2 and power from 8.5 to 9.5.
            Assert.True(w.Manager.AssignRandomEnemyToVent(vents[0]));
            Assert.Equal(3, vents.Count(v => v.occupied));
            Assert.Equal(new[] { 100, 200 }, w.Manager.enemySpawnTimes);
            Assert.Equal((2, 9.5f), (t.numberSpawned, w.Manager.currentEnemyPower));
            // A second call fills the last free vent. A third call, with no vent free, fails.
            Assert.True(w.Manager.AssignRandomEnemyToVent(vents[0]));
            Assert.All(vents, v => Assert.True(v.occupied));
            Assert.False(w.Manager.AssignRandomEnemyToVent(vents[0]));
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K10_VentModuleStepsAsideForVentSpawnFixAndNamesItsGuid()
    {
        var assign = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent));
        // Registering VentSpawnFix's GUID and restarting the controller makes it leave
        // AssignRandomEnemyToVent unpatched and log why.
        BepInEx.Bootstrap.Chainloader.PluginInfos[Ctl.GuidVentSpawnFix] = new BepInEx.PluginInfo();
        try
        {
            World.RestartController();
            Assert.False(World.ControllerPatched(assign));
            Assert.Contains(started.Log, l => l.Contains($"VentSpawnFix ({Ctl.GuidVentSpawnFix}) is installed"));
        }
        finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Ctl.GuidVentSpawnFix); World.RestartController(); }
        // After the GUID is removed and the controller restarted, the patch is back, so later
        // tests see the usual setup.
        Assert.True(World.ControllerPatched(assign));
    }

    static SandSpiderAI Spider(World w)
    {
        var s = w.Add<SandSpiderAI>();
        s.agent = s.gameObject.AddComponent<NavMeshAgent>();
        s.meshContainer = At(w, "mesh", Vector3.zero);
        // The speed the agent is expected to take in the movement test.
        s.spiderSpeed = 6;
        return s;
    }

    [Fact]
    public void K10_SpiderWallSpotOnUnreachableFloorRefusedTenTimesThenLetThrough()
    {
        using var w = World.Start();
        var s = Spider(w);
        var wall = AccessTools.Method(typeof(SandSpiderAI), "GetWallPositionForSpiderMesh");
        var h = Probe(typeof(SandSpiderAI), wall.Name, nameof(WallFound));
        try
        {
            // At (1, 0, 1) the floor is reachable and the spot is accepted. At the origin it is
            // not.
            s.floorPosition = new Vector3(1, 0, 1);
            Assert.True((bool)wall.Invoke(s, null));
            s.floorPosition = Vector3.zero;
            var got = Enumerable.Range(0, 12).Select(_ => (bool)wall.Invoke(s, null)).ToList();
            // Ten refusals in a row, then one spot let through, then the refusals start again.
            Assert.Equal(Enumerable.Repeat(false, 10).Append(true).Append(false), got);
            s.floorPosition = new Vector3(1, 0, 1);
            // A reachable floor is accepted and restarts the count, so the next unreachable one is
            // refused.
            Assert.True((bool)wall.Invoke(s, null));
            s.floorPosition = Vector3.zero;
            Assert.False((bool)wall.Invoke(s, null));
            // With the agent off the nav mesh, the spot is accepted without the floor check.
            s.agent.isOnNavMesh = false;
            Assert.True((bool)wall.Invoke(s, null));
        }
        finally { h.UnpatchAll(h.Id); }
    }

    [Fact]
    public void K10_SpiderAgentStopsOnWallsAvoidsJumpsIndoorsAndWaitsForItsBody()
    {
        using var w = World.Start();
        var s = Spider(w);
        var onWall = Ref<SandSpiderAI, bool>("onWall");
        Engine.Step();
        // Indoors, the agent's area mask leaves out the area bit with value 4. Its speed follows
        // spiderSpeed.
        Assert.Equal(NavMesh.AllAreas & ~4, s.agent.areaMask);
        Assert.Equal(6f, s.agent.speed);
        onWall(s) = true;
        Engine.Step();
        // On a wall the agent is disabled and given avoidance priority 99. Back off the wall, it
        // is enabled again at 50.
        Assert.Equal((false, 99), (s.agent.enabled, s.agent.avoidancePriority));
        onWall(s) = false;
        Engine.Step();
        Assert.Equal((true, 50), (s.agent.enabled, s.agent.avoidancePriority));
        s.meshContainer.position = new Vector3(3, 0, 0);
        Engine.Step();
        // With its mesh 3 units away from the agent, the speed drops to 2.
        Assert.Equal(2f, s.agent.speed);
        s.isOutside = true;
        Engine.Step();
        // Outside, the mask covers all areas again.
        Assert.Equal(NavMesh.AllAreas, s.agent.areaMask);
    }
}
