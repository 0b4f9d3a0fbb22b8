// Jobs G8 and G9: player and round effects on the host's stand-in scene, and the helpers that
// GiftEffectsTests2.cs (G10 to G13) uses too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests;

[Collection("plugins")]
public partial class GiftEffectsTests
{
    /// <summary>
    /// Shared collection fixture; tests here read its Log, which holds every console line since the
    /// plugins started, to find lines the plugins wrote.
    /// </summary>
    readonly Started started;
    public GiftEffectsTests(Started started) { this.started = started; }

    /// <summary>
    /// Host scenes save under this name, and Clean deletes the ES3 file of that name, so one test's
    /// save does not reach the next.
    /// </summary>
    const string SaveFile = "GiftEffectsTests";
    /// <summary>
    /// Throws when the id is not registered, so a missing card fails the test at the lookup rather
    /// than as a null later.
    /// </summary>
    static Card C(string id) => Plugin.ById(id) ?? throw new Exception("no card " + id);
    /// <summary>
    /// Adding the same id twice puts two entries in Owned. G9_SpawnedEnemyGetsOwnedCurseHealth
    /// relies on that, owning c_hp twice and expecting 3 HP to become 5.
    /// </summary>
    static void Own(params string[] ids) { foreach (var id in ids) Plugin.Owned.Add(C(id)); }
    static void Own(Card c) => Plugin.Owned.Add(c);
    /// <summary>
    /// Reads the messaging manager's record of sent messages, so a test can check that the plugin
    /// broadcast a named message without a real client.
    /// </summary>
    static bool SentAny(World w, string name) => w.Net.CustomMessagingManager.Sent.Any(s => s.Name == name);

    /// <summary>A host scene saving to its own file; on dispose drops that file and the queues and run values these tests touch.</summary>
    static World Host()
    {
        var w = World.Start();
        // Points save writes at SaveFile, the one file Clean removes.
        w.Game.currentSaveFileName = SaveFile;
        return w;
    }
    /// <summary>
    /// Used as "using var clean" after the world, so it is disposed first and restores the plugin's
    /// statics before the world itself goes.
    /// </summary>
    sealed class Clean : IDisposable
    {
        /// <summary>
        /// Field initializers run when Clean is constructed, so these are the values from before
        /// the test changed them, and Dispose puts them back.
        /// </summary>
        readonly int rerolls = Plugin.Rerolls, bans = Ban.Bonus;
        public void Dispose()
        {
            ES3.DeleteFile(SaveFile);
            Shop.Pending.Clear(); Shop.PendingVehicles.Clear(); Shop.PendingScrap.Clear();
            Plugin.Rerolls = rerolls; Ban.Bonus = bans; Plugin.SecondWindUsed = false;
            TalentShop.Decode(""); TalentShop.IOpened = false; TimeStop.BeaconUsedToday = false;
            // Cards with these prefixes are made from the game's item, vehicle and unlockable
            // lists when a round starts (i_Shovel, v_Cruiser, u_Teleporter below). Dropping them
            // keeps one test's lists out of the next.
            Plugin.All.RemoveAll(c => c.Id.StartsWith("i_") || c.Id.StartsWith("v_") || c.Id.StartsWith("u_"));
            Plugin.Owned.Clear(); Vote.Close(); Vote.ShopPrices.Clear();
        }
    }

    /// <summary>Sees a game method's arguments after the plugin's prefixes ran and counts its calls; the stand-in bodies are empty.</summary>
    sealed class Probe : IDisposable
    {
        /// <summary>
        /// Static because Harmony calls the static prefix. Each new Probe resets them, so only one
        /// Probe may be live at a time.
        /// </summary>
        public static object[] Args; public static int Calls; public static object Snap;
        static Func<object, object> snapOf;
        readonly Harmony h = new Harmony("tests.giftfx");
        readonly MethodBase m;
        /// <summary>
        /// see names the static prefix to install. SeeDamage and SeeRange are for methods whose
        /// argument the plugin changes through ref.
        /// </summary>
        public Probe(MethodBase m, Func<object, object> snap = null, string see = nameof(See))
        {
            this.m = m; Args = null; Calls = 0; Snap = null; snapOf = snap;
            // Harmony runs prefixes in descending priority, so Priority.Last puts this one after
            // the plugin's prefixes and it records their changes.
            h.Patch(m, prefix: new HarmonyMethod(typeof(Probe), see) { priority = Priority.Last });
        }
        /// <summary>
        /// The arguments are cloned so later writes to __args do not alter what was recorded. Snap
        /// keeps whatever snapOf reads from the instance at call time, for example the scrap
        /// multipliers during spawning.
        /// </summary>
        static void See(object __instance, object[] __args) { Args = (object[])__args.Clone(); Calls++; Snap = snapOf?.Invoke(__instance); }
        // ref-changed arguments show in the parameter, not in __args
        static void SeeDamage(int damageNumber) => Args = new object[] { damageNumber };
        static void SeeRange(int range) => Args = new object[] { range };
        /// <summary>
        /// Removes only patches owned by this Harmony id and leaves the plugin's patches on the
        /// same method in place.
        /// </summary>
        public void Dispose() => h.Unpatch(m, HarmonyPatchType.All, h.Id);
    }
    static MethodBase M<T>(string name) => AccessTools.Method(typeof(T), name);

    static Item NewItem(string name, int credits = 0, float weight = 1f, bool scrap = false)
    {
        var it = ScriptableObject.CreateInstance<Item>();
        it.itemName = name; it.creditsWorth = credits; it.weight = weight; it.isScrap = scrap;
        return it;
    }
    /// <summary>
    /// Fakes typing: the screen holds the prompt followed by the typed words, and textAdded counts
    /// the typed characters. G12 checks that a rewrite keeps both in step.
    /// </summary>
    static void Type(Terminal t, string typed)
    {
        if (t.screenText == null) t.screenText = t.gameObject.AddComponent<TMP_InputField>();
        t.screenText.text = "\n\n>" + typed; t.textAdded = typed.Length;
    }
    static TerminalKeyword Word(string w) { var k = ScriptableObject.CreateInstance<TerminalKeyword>(); k.word = w; return k; }
    /// <summary>
    /// -1 by default means the node refers to no ship unlockable.
    /// </summary>
    static TerminalNode Node(string text = "", int unlockable = -1)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text; n.shipUnlockableID = unlockable; return n;
    }

    // ---------------- G8 player effects ----------------

    [Fact]
    public void G8_OwnedSpeedCardScalesLocalPlayerSpeedEachFrame()
    {
        using var w = World.Start();
        // One frame first, so the base speed is read after any per-frame work the plugin does on
        // its own.
        Engine.Step();
        float baseSpeed = w.Me.movementSpeed;
        Own("f_spd3");
        // Three frames with the card still give exactly 1.05 times the base, so the factor is
        // applied to the base each frame and does not compound.
        Engine.Run(3);
        Assert.Equal(baseSpeed * 1.05f, w.Me.movementSpeed, 4);
        Plugin.Owned.Clear();
        Engine.Step();
        Assert.Equal(baseSpeed, w.Me.movementSpeed, 4);
    }

    [Fact]
    public void G8_JumpClimbFloor_JumpPenaltyLiftedNearShip_WeightCutCapped()
    {
        using var w = World.Start();
        Engine.Step();
        float j0 = w.Me.jumpForce, c0 = w.Me.climbSpeed;
        // 1 + (-0.9) would leave 0.1 of the jump and climb, but the test expects 0.3, a floor on
        // how far these can fall.
        Own(new Card { Id = "t_heavy", Jump = -0.9f, Climb = -0.9f });
        Engine.Run(2);
        Assert.Equal(j0 * 0.3f, w.Me.jumpForce, 4);
        Assert.Equal(c0 * 0.3f, w.Me.climbSpeed, 4);
        var ship = w.Add<BoxCollider>("ship").transform;
        w.Round.elevatorTransform = ship;
        // With the ship's transform 11 units away the penalty is lifted and the jump is back to
        // j0; the bonus card below still applies away from the penalty.
        ship.position = w.Me.transform.position + new Vector3(11f, 0, 0);
        Engine.Step();
        Assert.Equal(j0, w.Me.jumpForce, 4);
        Plugin.Owned.Clear(); Own(new Card { Id = "t_leap", Jump = 0.5f });
        Engine.Step();
        Assert.Equal(j0 * 1.5f, w.Me.jumpForce, 4);

        var box = w.Add<PhysicsProp>("box"); box.itemProperties = NewItem("box", weight: 1.5f);
        var lamp = w.Add<FlashlightItem>("lamp"); lamp.itemProperties = NewItem("lamp", weight: 1.2f);
        w.Me.ItemSlots[0] = box; w.Me.ItemSlots[1] = lamp;
        // 7 is left untouched until a weight card is owned; the card's result is computed from the
        // held items: 1 + (1.5 - 1) + (1.2 - 1), so 0.7 above the base of 1.
        w.Me.carryWeight = 7f;
        Engine.Step();
        Assert.Equal(7f, w.Me.carryWeight);
        Own("f_wgt5");
        Engine.Step();
        // f_wgt5 cuts the extra weight by 7%: 1 + 0.7 × 0.93.
        Assert.Equal(1f + 0.7f * 0.93f, w.Me.carryWeight, 4);
        Own(new Card { Id = "t_cut", WeightCut = 0.9f });
        Engine.Step();
        // f_wgt5 plus WeightCut 0.9 would cut 97%, but the cut stops at half: 1 + 0.7 × 0.5.
        Assert.Equal(1f + 0.7f * 0.5f, w.Me.carryWeight, 4);
    }

    [Fact]
    public void G8_StaminaRegenNotWhileSprinting_Clamped()
    {
        using var w = World.Start();
        Own(new Card { Id = "t_lungs", StaminaRegen = 0.5f });
        w.Me.sprintMeter = 0.5f;
        Engine.Step(0.1f);
        // Regeneration is rate times frame time: 0.5 + 0.5 × 0.1 = 0.55.
        Assert.Equal(0.55f, w.Me.sprintMeter, 4);
        w.Me.isSprinting = true;
        Engine.Step(0.1f);
        Assert.Equal(0.55f, w.Me.sprintMeter, 4);
        w.Me.isSprinting = false;
        Plugin.Owned.Clear(); Own(new Card { Id = "t_drain", StaminaRegen = -100f });
        Engine.Step(0.1f);
        // -100 × 0.1 would drive the meter far below zero; it is clamped at 0.
        Assert.Equal(0f, w.Me.sprintMeter);
    }

    [Fact]
    public void G8_DamageScalesByCause_SecondWindOncePerLanding()
    {
        using var w = World.Start(); using var clean = new Clean();
        using var probe = new Probe(M<PlayerControllerB>(nameof(PlayerControllerB.DamagePlayer)), see: "SeeDamage");
        Own(new Card { Id = "t_glass", DamageTaken = 0.2f, EnemyDamage = 0.5f, FallDamage = -2f });
        w.Me.DamagePlayer(20, causeOfDeath: CauseOfDeath.Mauling);
        // The factors multiply: 20 × (1 + 0.2) × (1 + 0.5) = 36 for enemy damage.
        Assert.Equal(36, Probe.Args[0]);
        w.Me.DamagePlayer(20, causeOfDeath: CauseOfDeath.Gravity);
        // For a fall the factor is 1 + (-2) = -1, which would give negative damage; the result is
        // raised to 1.
        Assert.Equal(1, Probe.Args[0]);
        Own("b_breath");
        w.Me.health = 30;
        w.Me.DamagePlayer(40, causeOfDeath: CauseOfDeath.Mauling);
        // 40 × 1.8 = 72 would kill at 30 health, so the second wind cuts the hit to 29 and leaves
        // 1 HP.
        Assert.Equal(29, Probe.Args[0]);
        Assert.True(Plugin.SecondWindUsed);
        w.Me.DamagePlayer(40, causeOfDeath: CauseOfDeath.Mauling);
        // Once used, the same hit passes at its full 72.
        Assert.Equal(72, Probe.Args[0]);
        w.Round.SetShipReadyToLand();
        // Getting the ship ready to land resets the flag, giving one second wind per landing.
        Assert.False(Plugin.SecondWindUsed);
    }

    [Fact]
    public void G8_CalmBreathHealsEightSecondsAfterLastEnemySeen()
    {
        using var w = World.Start();
        Own("b_calm");
        w.Me.gameplayCamera = w.Add<Camera>("eyes");
        var foe = w.Add<EnemyAI>("foe");
        foe.transform.position = new Vector3(10, 0, 0);
        w.Manager.SpawnedEnemies.Add(foe);
        w.Me.health = 90;
        // The foe at 10 units is seen for 10 seconds (20 steps of 0.5), and no healing starts.
        Engine.Run(20, 0.5f);
        Assert.Equal(90, w.Me.health);
        foe.transform.position = new Vector3(40, 0, 0);
        // At 40 units the foe is no longer counted as seen. After 7.5 seconds there is still no
        // healing, and after 3 more seconds health has risen by 1 to 3.
        Engine.Run(15, 0.5f);
        Assert.Equal(90, w.Me.health);
        Engine.Run(6, 0.5f);
        Assert.InRange(w.Me.health, 91, 93);
        Assert.True(SentAny(w, "RENLELIO_Hp"));
        w.Me.health = 100;
        // At 100 health the card adds nothing more.
        Engine.Run(4, 0.5f);
        Assert.Equal(100, w.Me.health);
    }

    [Fact]
    public void G8_ThrowMarkedOnlyWithCard_LandingConsumesMark()
    {
        using var w = World.Start();
        var cup = w.Add<PhysicsProp>("cup"); cup.itemProperties = NewItem("cup", scrap: true);
        w.Me.currentlyHeldObjectServer = cup;
        w.Me.DiscardHeldObject(true, null, Vector3.zero);
        // Without b_throw a throw is not recorded in ItemPatches.Thrown.
        Assert.DoesNotContain(cup, ItemPatches.Thrown);
        Own("b_throw");
        w.Me.DiscardHeldObject(true, null, Vector3.zero);
        Assert.Contains(cup, ItemPatches.Thrown);
        // Landing takes the item out of the set, so only the next landing after a throw counts.
        cup.OnHitGround();
        Assert.DoesNotContain(cup, ItemPatches.Thrown);
    }

    [Fact]
    public void G8_UseKeyThrowsMugOntoTheFloor_LandingHurtsTheEnemyBesideIt()
    {
        using var w = World.Start();
        Own("b_throw");
        w.Me.quickMenuManager = w.Add<QuickMenuManager>();
        w.Me.gameplayCamera = w.Add<Camera>("eyes");
        w.Me.gameplayCamera.transform.position = new Vector3(0, 1.7f, 0);
        var floor = w.Add<BoxCollider>("floor"); floor.size = new Vector3(40, 1, 40);
        floor.transform.position = new Vector3(0, -0.5f, 0); floor.gameObject.layer = LayerMask.NameToLayer("Room");
        w.Round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Room");
        var settings = w.Add<IngamePlayerSettings>(); settings.playerInput = w.Add<PlayerInput>();
        // Binds ActivateItem to the left mouse button in the player's input actions, so the press
        // below reaches the plugin's throw handling through the input system.
        settings.playerInput.actions.AddAction(new InputAction("ActivateItem", binding: "<Mouse>/leftButton")).Enable();
        var mug = w.Add<PhysicsProp>("mug"); mug.itemProperties = NewItem("mug", scrap: true);
        w.Me.currentlyHeldObjectServer = mug;
        var foe = w.Add<EnemyAI>("foe"); foe.transform.position = new Vector3(1, 0, 12);
        foe.gameObject.AddComponent<BoxCollider>(); foe.gameObject.layer = LayerMask.NameToLayer("Enemies");
        foe.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = foe;
        using (new Probe(M<PlayerControllerB>("DiscardHeldObject")))
        {
            Mouse.current.Control("leftButton").Set(true);
            Engine.Step();
            Mouse.current.Control("leftButton").Set(false);
            // The third argument is the throw target: the point on the Room-layer floor 12 units
            // ahead of the eyes, at floor height.
            Assert.Equal(new Vector3(0, 0, 12), (Vector3)Probe.Args[2]);
        }
        mug.transform.position = new Vector3(0, 0, 12);   // where the throw lands
        // Snap keeps the instance itself, so the test can check which enemy was hit.
        using (new Probe(M<EnemyAI>("HitEnemyOnLocalClient"), e => e))
        {
            mug.OnHitGround();
            Assert.Equal(1, Probe.Calls);
            Assert.Same(foe, Probe.Snap);
            // The foe stands 1 unit from the landing point and is hit once, with a force of 1.
            Assert.Equal(1, Probe.Args[0]);
        }
    }

    // ---------------- G9 round effects ----------------

    [Fact]
    public void G9_SpawnedEnemyGetsOwnedCurseHealth()
    {
        using var w = World.Start();
        Own("c_hp", "c_hp");
        var foe = w.Add<EnemyAI>("foe");
        foe.enemyHP = 3;
        Engine.Step();
        // Each owned c_hp entry adds 1 HP: 3 + 2 = 5.
        Assert.Equal(5, foe.enemyHP);
    }

    [Fact]
    public void G9_EnemySpeedDoesNotCompound_SightScalesRange()
    {
        using var w = World.Start();
        var foe = w.Add<EnemyAI>("foe");
        foe.agent = foe.gameObject.AddComponent<NavMeshAgent>();
        foe.agent.speed = 5f;
        Engine.Step();
        Assert.Equal(5f, foe.agent.speed);
        var fast = new Card { Id = "t_fast", EnemySpeed = 0.4f, EnemySight = -0.25f };
        Own(fast);
        Engine.Run(3);
        // 5 × 1.4 = 7 after three frames, not 5 × 1.4³, so speed is scaled from a kept base.
        Assert.Equal(7f, foe.agent.speed, 4);
        Plugin.Owned.Remove(fast);
        Engine.Step();
        // Without the card the agent speed goes back to the base of 5.
        Assert.Equal(5f, foe.agent.speed, 4);
        Own(fast);
        using (new Probe(M<EnemyAI>(nameof(EnemyAI.CheckLineOfSightForPlayer)), see: "SeeRange"))
        {
            foe.CheckLineOfSightForPlayer(45f, 40);
            // The range is scaled by 1 - 0.25 before the game's method runs: 40 becomes 30.
            Assert.Equal(30, Probe.Args[0]);
        }
        using (new Probe(M<EnemyAI>(nameof(EnemyAI.CheckLineOfSightForClosestPlayer)), see: "SeeRange"))
        {
            foe.CheckLineOfSightForClosestPlayer(45f, 10);
            // 10 × 0.75 = 7.5, which reaches the game as 8.
            Assert.Equal(8, Probe.Args[0]);
        }
    }

    [Fact]
    public void G9_LizardCardMakesPufferKillable()
    {
        using var w = World.Start();
        var puff = w.Add<PufferAI>("puffer");
        puff.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        puff.enemyHP = 8;
        puff.HitEnemy(1);
        // Without b_lizard the hit leaves the puffer's HP as it was.
        Assert.Equal(8, puff.enemyHP);
        Own("b_lizard");
        puff.HitEnemy(1);
        Assert.True(puff.enemyType.canDie);
        // With b_lizard the enemy type is made killable, and a hit of 1 leaves 2 HP of the 8.
        Assert.Equal(2, puff.enemyHP);
        puff.HitEnemy(2);
        Assert.Equal(0, puff.enemyHP);
    }

    [Fact]
    public void G9_PowerCapsFloorAtOne_SpawnWeightsFollowCardsAndLocks()
    {
        using var w = World.Start();
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        EnemyType T(string n) { var t = ScriptableObject.CreateInstance<EnemyType>(); t.enemyName = n; return t; }
        var jester = new SpawnableEnemyWithRarity { enemyType = T("Jester"), rarity = 50 };
        var mod = new SpawnableEnemyWithRarity { enemyType = T("Shadow Thing"), rarity = 40 };
        level.Enemies.Add(jester); level.OutsideEnemies.Add(mod);
        w.Manager.currentLevel = level;
        w.Manager.currentMaxInsidePower = 4; w.Manager.currentMaxOutsidePower = 10;
        Own(new Card { Id = "t_caps", InsidePower = -6, OutsidePower = 3 });
        Own(new Card { Id = "t_less", EnemyName = "Jester", EnemyWeight = -0.4f });
        w.Manager.RefreshEnemiesList();
        // Refreshed twice on purpose: jester's weight stays 50 × 0.6 = 30, not 18, so weights are
        // applied from kept values. Outside power is expected at 16.
        w.Manager.RefreshEnemiesList();
        // 4 - 6 would be -2; inside power is floored at 1.
        Assert.Equal(1f, w.Manager.currentMaxInsidePower);
        Assert.Equal(16f, w.Manager.currentMaxOutsidePower);
        Assert.Equal(30, jester.rarity);
        // An enemy that is not in the game by default gets weight 0 until a card unlocks it.
        Assert.Equal(0, mod.rarity);
        Own(new Card { Id = "t_unlock", EnemyName = "Shadow Thing", UnlockEnemy = true });
        w.Manager.RefreshEnemiesList();
        Assert.Equal(40, mod.rarity);
        var vanilla = Plugin.CfgVanillaMonsters.Value;
        try
        {
            Plugin.CfgVanillaMonsters.Value = true;
            w.Manager.RefreshEnemiesList();
            // With the vanilla-only setting on, the unlocked enemy is kept at 0 while card factors
            // on game enemies still apply.
            Assert.Equal(0, mod.rarity);
            Assert.Equal(30, jester.rarity);
        }
        finally { Plugin.CfgVanillaMonsters.Value = vanilla; }
    }

    [Fact]
    public void G9_LightsOutCutsPowerThreeSecondsAfterLevelReady()
    {
        using var w = World.Start();
        var breaker = w.Add<BreakerBox>("breaker");
        breaker.isPowerOn = true;
        Own(new Card { Id = "t_dark", LightsOut = true });
        w.Manager.FinishGeneratingNewLevelClientRpc();
        // At the default step length, 170 steps stay inside the three seconds in the test name and
        // 190 pass it.
        Engine.Run(170);
        Assert.True(breaker.isPowerOn);
        Engine.Run(20);
        // Power is cut through the manager's private powerOffPermanently flag, so the breaker
        // stays off for the day.
        Assert.True(Traverse.Create(w.Manager).Field("powerOffPermanently").GetValue<bool>());
        Assert.False(breaker.isPowerOn);
    }

    [Fact]
    public void G9_WeatherCardsRollButNeverOnTheCompany()
    {
        using var w = World.Start();
        SelectableLevel L(string scene) { var l = ScriptableObject.CreateInstance<SelectableLevel>(); l.sceneName = scene; l.currentWeather = LevelWeatherType.Rainy; return l; }
        var moon = L("Level1"); var company = L("CompanyBuilding");
        w.Round.levels = new[] { moon, company };
        Own(new Card { Id = "t_fog", Weather = "Blizzard", WeatherChance = 1f });
        w.Round.SetPlanetsWeather();
        // Blizzard is not a LevelWeatherType, so that card leaves the moon's weather alone.
        Assert.Equal(LevelWeatherType.Rainy, moon.currentWeather);
        Own(new Card { Id = "t_ecl", Weather = "Eclipsed", WeatherChance = 1f });
        w.Round.SetPlanetsWeather();
        Assert.Equal(LevelWeatherType.Eclipsed, moon.currentWeather);
        Own(new Card { Id = "t_clear", ClearChance = 1f });
        w.Round.SetPlanetsWeather();
        // A clear chance of 1 sets None, overriding the eclipse card.
        Assert.Equal(LevelWeatherType.None, moon.currentWeather);
        // The level whose scene is CompanyBuilding keeps its weather through every roll.
        Assert.Equal(LevelWeatherType.Rainy, company.currentWeather);
    }

    [Fact]
    public void G9_ScrapAndClockFactorsFloored_ScrapOnlyDuringSpawn()
    {
        using var w = World.Start();
        Own(new Card { Id = "t_scrap", ScrapValue = -0.95f, ScrapAmount = 0.5f, TimeSpeed = -0.9f });
        using (new Probe(M<RoundManager>(nameof(RoundManager.SpawnScrapInLevel)), o => (((RoundManager)o).scrapValueMultiplier, ((RoundManager)o).scrapAmountMultiplier)))
            w.Manager.SpawnScrapInLevel();
        var (value, amount) = ((float, float))Probe.Snap;
        // -0.95 would leave 0.05 of the value; it is floored at 0.1 while scrap spawns.
        Assert.Equal(0.1f, value, 4);
        Assert.Equal(1.5f, amount, 4);
        // After spawning, both multipliers are back at 1, so the factors only hold during
        // SpawnScrapInLevel.
        Assert.Equal(1f, w.Manager.scrapValueMultiplier);
        Assert.Equal(1f, w.Manager.scrapAmountMultiplier);
        Engine.Step();
        // 1 - 0.9 = 0.1 is raised to a floor of 0.2.
        Assert.Equal(0.2f, w.Time.globalTimeSpeedMultiplier, 4);
        Plugin.Owned.Clear(); Own(new Card { Id = "t_day", TimeSpeed = 0.5f });
        Engine.Step();
        Assert.Equal(1.5f, w.Time.globalTimeSpeedMultiplier, 4);
    }

    [Fact]
    public void G9_WeaponForceFromFirstSeenAtLeastOne_NoStartCredits()
    {
        using var w = World.Start();
        var shovel = w.Add<Shovel>("shovel"); shovel.shovelHitForce = 1;
        var knife = w.Add<KnifeItem>("knife"); knife.knifeHitForce = 1;
        Own("f_shv1", "f_shv2", "b_knife2");
        shovel.HitShovel(); shovel.HitShovel();
        knife.HitKnife(); knife.HitKnife();
        // The three cards add 2 to the force first seen (1), giving 3 after two hits, so the bonus
        // does not stack across hits.
        Assert.Equal(3, shovel.shovelHitForce);
        Assert.Equal(3, knife.knifeHitForce);
        Plugin.Owned.Clear(); Own(new Card { Id = "t_dull", ShovelForce = -3, KnifeForce = -3 });
        shovel.HitShovel(); knife.HitKnife();
        // 1 - 3 would be -2; the force is kept at 1 or more.
        Assert.Equal(1, shovel.shovelHitForce);
        Assert.Equal(1, knife.knifeHitForce);

        w.Terminal.startingCreditsAmount = 60;
        var copy = Object.Instantiate(w.Terminal);
        // A terminal made by Instantiate starts with 0 credits, although the source has 60.
        try { Assert.Equal(0, copy.startingCreditsAmount); }
        finally { Object.Destroy(copy.gameObject); }
    }

    [Fact]
    public void G9_LongKnife_TranspilerOnlyWarnsOnStandIn()
    {
        var hit = Harmony.GetPatchInfo(M<KnifeItem>(nameof(KnifeItem.HitKnife)));
        Assert.Contains("renlelio.gift", hit.Owners);
        Assert.Contains(hit.Transpilers, p => p.PatchMethod.DeclaringType == typeof(LongKnife));
        // The plugin's transpiler logs when it cannot find the distance constant in HitKnife.
        // Every logged long-knife line must be exactly that warning.
        var lines = started.Log.Where(l => l.Contains("long knife")).ToList();
        Assert.NotEmpty(lines);
        Assert.All(lines, l => Assert.Equal("[Warning:RENLELIO_Gift] long knife: distance constant not found", l));
    }
}
