// Job K7: the controller's bundle of folded-in fixes, group by group, each on by its toggle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests
{
    /// <summary>
    /// Checks, group by group, that the controller's ButteryFixes patches change the game as each
    /// test expects, and that setting the named toggle to false brings back the unpatched result.
    /// Each test builds a scene with World.Start. Off flips one toggle only for the length of a
    /// block. Watch hangs a temporary first-priority Harmony postfix on a game method to record
    /// whether its original body ran and a value read during the call. The spy state is static and
    /// shared, so each Watch resets it before its call and each assertion reads it straight after.
    /// </summary>
    [Collection("plugins")]
    public class ButteryFixesTests
    {
        /// <summary>
        /// Shared collection fixture whose Log holds the plugin's log lines, which tests search for
        /// expected or absent warnings.
        /// </summary>
        readonly Started started;
        public ButteryFixesTests(Started started) { this.started = started; }

        /// <summary>
        /// BepInEx returns the existing entry when the key is already bound, so this gives the same
        /// toggle the controller reads, and the true default only matters for a new key.
        /// </summary>
        static ConfigEntry<bool> Toggle(string name) => Plugin.I.Config.Bind(Ctl.Section, "ButteryFixes " + name, true, "");

        /// <summary>
        /// The finally restores the old value even when an assertion in the body throws, so a
        /// failed test still leaves the toggle as other tests expect.
        /// </summary>
        static void Off(string name, Action body)
        {
            var t = Toggle(name); bool was = t.Value; t.Value = false;
            try { body(); } finally { t.Value = was; }
        }

        // A spy postfix that runs before the plugin's own postfixes: whether the original ran and what `read` saw.
        static Func<object> probe;
        /// <summary>
        /// Value returned by probe inside the spied call; it stays null when no probe is given or
        /// the method is never reached.
        /// </summary>
        static object seen;
        /// <summary>
        /// Filled from Harmony's __runOriginal, which is false when a prefix skipped the original
        /// body. It also stays false when the method is never called, so false alone does not tell
        /// the two cases apart.
        /// </summary>
        static bool ran;
        /// <summary>
        /// Never reset by Watch; a test clears it itself and can then see, across several calls,
        /// whether a new hit was added.
        /// </summary>
        static readonly List<int> damage = new List<int>();
        /// <summary>
        /// With Priority.First this postfix runs ahead of other postfixes, so a value set for the
        /// call and put back by a later postfix is read in its set form.
        /// </summary>
        static void Spy(bool __runOriginal) { ran = __runOriginal; seen = probe?.Invoke(); }
        /// <summary>
        /// Harmony fills damageNumber by matching the parameter name of the patched method.
        /// </summary>
        static void Dmg(int damageNumber) => damage.Add(damageNumber);
        /// <summary>
        /// The spy argument names the static method that becomes the postfix, Spy or Dmg.
        /// </summary>
        static void Watch(MethodBase m, Action call, Func<object> read = null, string spy = nameof(Spy))
        {
            var h = new Harmony("t10.spy");
            // Reset before patching, so a value left over from an earlier Watch cannot pass an
            // assertion.
            probe = read; seen = null; ran = false;
            h.Patch(m, postfix: new HarmonyMethod(typeof(ButteryFixesTests).GetMethod(spy, BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First });
            // UnpatchAll with this id removes every patch under it, so when Watch calls are nested
            // the inner one also removes the outer patch; by then the call has already finished.
            try { call(); } finally { h.UnpatchAll("t10.spy"); }
        }


        [Fact]
        public void K7_RoundReviveClearsBleedingByItsToggle()
        {
            using var w = World.Start();
            var other = w.Round.allPlayerScripts[1];
            // Sets my criticallyInjured and the second player's bleedingHeavily; with the toggle
            // on, one revive must clear both.
            w.Me.criticallyInjured = other.bleedingHeavily = true;
            w.Round.ReviveDeadPlayers();
            Assert.False(w.Me.criticallyInjured || other.bleedingHeavily);
            // With the toggle off, only my criticallyInjured is rechecked, and it must survive the
            // revive.
            Off("ReviveBleeding", () =>
            {
                w.Me.criticallyInjured = true;
                w.Round.ReviveDeadPlayers();
                Assert.True(w.Me.criticallyInjured);
            });
        }

        [Fact]
        public void K7_RoundMoldLuckAndMagnetHoldOnlyForTheCall()
        {
            using var w = World.Start();
            w.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            // Two unlockables carry luck 0.4 and 0.8. Of the indexes added below, 0 and 1 name
            // them, while 7 and -1 fall outside the two-entry list. With these, the luck seen
            // inside SetPlanetsMold must be 1, and afterwards the original 0.3 must be back.
            w.Round.unlockablesList.unlockables.AddRange(new[] { new UnlockableItem { luckValue = 0.4f }, new UnlockableItem { luckValue = 0.8f } });
            w.Time.luckValue = 0.3f;
            w.Time.furniturePlacedAtQuotaStart.AddRange(new[] { 0, 1, 7, -1 });
            var mold = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsMold));
            Watch(mold, () => w.Round.SetPlanetsMold(), () => w.Time.luckValue);
            Assert.Equal(1f, (float)seen);
            Assert.Equal(0.3f, w.Time.luckValue);
            // With no furniture recorded, the luck inside the call must be 0, not the stored 0.3.
            w.Time.furniturePlacedAtQuotaStart.Clear();
            Watch(mold, () => w.Round.SetPlanetsMold(), () => w.Time.luckValue);
            Assert.Equal(0f, (float)seen);
            // With the toggle off, the call sees the untouched 0.3.
            Off("MoldLuck", () => { Watch(mold, () => w.Round.SetPlanetsMold(), () => w.Time.luckValue); Assert.Equal(0.3f, (float)seen); });

            var magnet = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetMagnetOn));
            // The player must count as in the elevator only during SetMagnetOn(false) while the
            // magnet was on, and not afterwards.
            w.Round.magnetOn = true;
            Watch(magnet, () => w.Round.SetMagnetOn(false), () => w.Me.isInElevator);
            Assert.True((bool)seen);
            Assert.False(w.Me.isInElevator);
            // When the magnet is already off, the same call must leave the player outside the
            // elevator.
            w.Round.magnetOn = false;
            Watch(magnet, () => w.Round.SetMagnetOn(false), () => w.Me.isInElevator);
            Assert.False((bool)seen);
        }

        [Fact]
        public void K7_BodyRagdollLosesValueOutsideChallengeFiles()
        {
            using var w = World.Start();
            var body = w.Add<RagdollGrabbableObject>();
            body.scrapValue = 30;
            // After one Engine.Step, a ragdoll's value of 30 must drop to 0 in a normal file,
            // while a challenge file keeps it.
            Engine.Step();
            Assert.Equal(0, body.scrapValue);
            w.Round.isChallengeFile = true;
            var kept = w.Add<RagdollGrabbableObject>();
            kept.scrapValue = 30;
            Engine.Step();
            Assert.Equal(30, kept.scrapValue);
            // Set back to false first, so the block below tests the toggle and not the challenge
            // exemption.
            w.Round.isChallengeFile = false;
            Off("RagdollNoValue", () =>
            {
                var off = w.Add<RagdollGrabbableObject>();
                off.scrapValue = 30;
                Engine.Step();
                Assert.Equal(30, off.scrapValue);
            });
        }

        [Fact]
        public void K7_PrivateFieldsFound_BodyCollectsByDeathPositionAndRadarSeesCaves()
        {
            using var w = World.Start();
            // P.DeathPos must be found, and no warning with the prefix checked next may have been
            // logged.
            Assert.NotNull(P.DeathPos);
            Assert.DoesNotContain(started.Log, l => l.Contains("[ButteryFixes] 필드"));
            // A 10-unit box collider serves as the ship's inner room bounds.
            var room = w.Add<BoxCollider>(); room.size = new Vector3(10, 10, 10);
            w.Round.shipInnerRoomBounds = room;
            var dead = w.Round.allPlayerScripts[1];
            // Sets the dead player's recorded death position through the ref returned by
            // P.DeathPos, adds a body with a grabbable ragdoll and runs two frames. The two calls
            // below differ only in that position.
            void Body(Vector3 at) { P.DeathPos(dead) = at; var b = w.Add<DeadBodyInfo>(); b.playerScript = dead; b.grabBodyObject = w.Add<RagdollGrabbableObject>(); Engine.Run(2); }
            var collect = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.CollectNewScrapForThisRound));
            // A death at x 50 must not lead to scrap collection, while one at (1,0,1) must run
            // CollectNewScrapForThisRound.
            Watch(collect, () => Body(new Vector3(50, 0, 0)));
            Assert.False(ran);
            Watch(collect, () => Body(new Vector3(1, 0, 1)));
            Assert.True(ran);

            // Radar camera aimed at me inside the factory, outside ship phase, with the dungeon
            // type set to 4 and the camera on. The only cave tile is a 4-unit box at x 50.
            var cam = w.Add<ManualCameraRenderer>();
            cam.LostSignalUI = new GameObject("lost"); cam.LostSignalUI.transform.SetParent(cam.transform);
            cam.targetedPlayer = w.Me; w.Me.isInsideFactory = true;
            w.Manager.currentDungeonType = 4; w.Round.inShipPhase = false;
            P.CamOn(cam) = true;
            // CaveTiles is static, so the finally empties it for other tests.
            BF.CaveTiles.Add(new Bounds(new Vector3(50, 0, 0), Vector3.one * 4));
            try
            {
                // At my starting position no cave tile holds me, so the lost-signal overlay must
                // stay off; at x 50 it must turn on.
                cam.CheckIfPlayerIsInCavesInstantly(w.Me);
                Engine.Step();
                Assert.False(cam.LostSignalUI.activeSelf);
                w.Me.transform.position = new Vector3(50, 0, 0);
                cam.CheckIfPlayerIsInCavesInstantly(w.Me);
                Engine.Step();
                Assert.True(cam.LostSignalUI.activeSelf);
            }
            finally { BF.CaveTiles.Clear(); }
        }

        [Fact]
        public void K7_PlayerDamageTriggerHurtsInsteadOfKilling()
        {
            using var w = World.Start();
            var trigger = w.Add<KillLocalPlayer>();
            // A damage-only trigger with crushing as its cause.
            trigger.justDamage = true;
            trigger.causeOfDeath = CauseOfDeath.Crushing;
            var kill = AccessTools.Method(typeof(KillLocalPlayer), nameof(KillLocalPlayer.KillPlayer));
            var dmg = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer));
            damage.Clear();
            // Dmg records every DamagePlayer call while Spy watches KillPlayer; the result must be
            // one hit of 25 and a skipped kill.
            Watch(dmg, () => Watch(kill, () => trigger.KillPlayer(w.Me)), spy: nameof(Dmg));
            Assert.Equal(new[] { 25 }, damage);
            Assert.False(ran);
            trigger.disallowKillingInShip = w.Me.isInHangarShipRoom = true;
            Watch(dmg, () => Watch(kill, () => trigger.KillPlayer(w.Me)), spy: nameof(Dmg));
            Assert.Equal(new[] { 25 }, damage);
            Assert.False(ran);
            // Inside the factory the hit goes through again, giving a second 25.
            w.Me.isInHangarShipRoom = false; w.Me.isInsideFactory = true;
            Watch(dmg, () => Watch(kill, () => trigger.KillPlayer(w.Me)), spy: nameof(Dmg));
            Assert.Equal(new[] { 25, 25 }, damage);
            // Without justDamage, the original KillPlayer runs.
            trigger.justDamage = false;
            Watch(kill, () => trigger.KillPlayer(w.Me));
            Assert.True(ran);
        }

        [Fact]
        public void K7_HudPenaltyTextFallsBackToTheFormula()
        {
            using var w = World.Start();
            var text = w.Add<TextMeshProUGUI>();
            w.Hud.statsUIElements.penaltyAddition = text;
            // Zero group credits. The expected texts fit 20 points per unrecovered casualty and 8
            // per recovered body, capped at 100: 2×20 + 1×8 = 48, while 6 casualties with -2
            // recovered show 0 recovered and 6×20 = 120, shown as 100.
            w.Terminal.groupCredits = 0;
            w.Hud.ApplyPenalty(3, 1);
            Assert.Equal("3 casualties: -48%\n(1 bodies recovered)", text.text);
            w.Hud.ApplyPenalty(6, -2);
            Assert.Equal("6 casualties: -100%\n(0 bodies recovered)", text.text);
            // With credits the text starts with -0%, so the counted figure is only a fallback for
            // zero credits.
            w.Terminal.groupCredits = 500;
            w.Hud.ApplyPenalty(3, 1);
            Assert.StartsWith("3 casualties: -0%", text.text);
            // With the toggle off, the text is left empty.
            Off("PenaltyText", () => { text.text = ""; w.Hud.ApplyPenalty(3, 1); Assert.Equal("", text.text); });
        }

        [Fact]
        public void K7_SellDropshipOrdersAndGiftQueuesSurviveTheSave()
        {
            using var w = World.Start();
            var t = w.Terminal;
            var bell = ScriptableObject.CreateInstance<Item>();
            bell.itemName = "Bell"; bell.spawnPrefab = new GameObject("bell");
            w.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            w.Round.allItemsList.itemsList.Add(bell);
            // Five buyable items and one vehicle exist when saving.
            t.buyableItemsList = new Item[5];
            t.buyableVehicles = new BuyableVehicle[1];
            try
            {
                t.orderedItemsFromTerminal.AddRange(new[] { 1, 4 });
                t.vehicleInDropship = true; t.orderedVehicleFromTerminal = 0;
                // Shop's static queues hold pending orders, and each is expected to round-trip
                // through the save.
                Shop.Pending.Enqueue(2); Shop.PendingScrap.Enqueue((bell, true)); Shop.PendingVehicles.Enqueue(0);
                w.Game.SaveGame();
                // After saving, the list shrinks to three, live orders are cleared and an extra
                // pending 1 is queued, so the load must replace live state rather than merge with
                // it.
                t.buyableItemsList = new Item[3];
                t.orderedItemsFromTerminal.Clear(); t.vehicleInDropship = false; t.orderedVehicleFromTerminal = -1;
                Shop.Pending.Enqueue(1);
                w.Round.LoadShipGrabbableItems();
                // Of the saved orders 1 and 4, only 1 fits the three-item list and is restored;
                // the queue holds the saved 2 instead of the later 1.
                Assert.Equal(new[] { 1 }, t.orderedItemsFromTerminal);
                Assert.Equal(1, t.numberOfItemsInDropship);
                Assert.True(t.vehicleInDropship);
                Assert.Equal(new[] { 2 }, Shop.Pending);
                Assert.Equal((bell, true), Shop.PendingScrap.Single());
                Assert.Equal(new[] { 0 }, Shop.PendingVehicles);

                // Resetting the ship furniture must drop the orders, the vehicle, the warranty
                // ticket and the pending orders.
                t.hasWarrantyTicket = true;
                w.Round.ResetShipFurniture();
                Assert.Empty(t.orderedItemsFromTerminal);
                Assert.False(t.vehicleInDropship || t.hasWarrantyTicket);
                Assert.Empty(Shop.Pending);

                // Outside ship phase the order 2 must not be saved, so the load gives [1] again.
                w.Round.inShipPhase = false;
                t.orderedItemsFromTerminal.Add(2);
                w.Game.SaveGame();
                w.Round.LoadShipGrabbableItems();
                Assert.Equal(new[] { 1 }, t.orderedItemsFromTerminal);
            }
            finally
            {
                // Deletes the save keys and empties the static queues, so later tests start
                // without these orders.
                foreach (var k in new[] { "LHKC_BF_DropshipItems", "LHKC_BF_DropshipVehicle", "LHKC_BF_RenlelioPending", "LHKC_BF_RenlelioPendingScrap", "LHKC_BF_RenlelioPendingVehicles" })
                    ES3.DeleteKey(k, w.Game.currentSaveFileName);
                Shop.Pending.Clear(); Shop.PendingScrap.Clear(); Shop.PendingVehicles.Clear();
            }
        }

        [Fact]
        public void K7_WorldMeteorResetHeldForTenSecondsAfterTheShower()
        {
            using var w = World.Start();
            var meteors = w.Add<MeteorShowers>();
            // BF.MeteorRpcTime is static; the finally sets it to -100 so later tests start outside
            // the hold.
            var reset = AccessTools.Method(typeof(MeteorShowers), nameof(MeteorShowers.ResetMeteorWeather));
            try
            {
                // Before the day has started, a shower start does not hold the reset back.
                w.Time.SetBeginMeteorShowerClientRpc();
                Watch(reset, meteors.ResetMeteorWeather);
                Assert.True(ran);
                // Once the day has started, the reset right after a shower is skipped.
                w.Time.currentDayTimeStarted = true;
                w.Time.SetBeginMeteorShowerClientRpc();
                Watch(reset, meteors.ResetMeteorWeather);
                Assert.False(ran);
                Off("MeteorReset", () => { Watch(reset, meteors.ResetMeteorWeather); Assert.True(ran); });
                // After Engine.Run(11 * 60) the hold has lapsed and the reset runs again.
                Engine.Run(11 * 60);
                Watch(reset, meteors.ResetMeteorWeather);
                Assert.True(ran);
            }
            finally { BF.MeteorRpcTime = -100f; }
        }

        [Fact]
        public void K7_MenuHighResolutionEntryShiftsTheDropdownAndResizes()
        {
            using var w = World.Start();
            var prefs = w.Add<IngamePlayerSettings>();
            prefs.SettingsAudio = prefs.gameObject.AddComponent<AudioSource>();
            prefs.playerGameplayScreenTex = new RenderTexture(860, 520, 24);
            prefs.settings.pixelRes = 2;
            var g = new GameObject("resolution"); g.SetActive(false);
            var option = g.AddComponent<SettingsOption>();
            var dd = new GameObject("dd").AddComponent<TMP_Dropdown>();
            dd.transform.SetParent(g.transform, false);
            // Three game entries; the settings GameObject starts inactive, so activating it below
            // is what brings the change.
            dd.options.AddRange(new[] { new TMP_Dropdown.OptionData("a"), new TMP_Dropdown.OptionData("b"), new TMP_Dropdown.OptionData("c") });
            try
            {
                g.SetActive(true);
                // A second activation must not insert the extra entry twice. The list must read
                // High, a, b, c, and pixelRes 2 is shown shifted by one, as 3.
                g.SetActive(false); g.SetActive(true);
                Assert.Equal(new[] { "High", "a", "b", "c" }, dd.options.Select(o => o.text));
                Assert.Equal(3, dd.value);
                prefs.unsavedSettings.pixelRes = 2;
                // Picking the new entry 0 must not call SetPixelResolution and must set the
                // unsaved pixelRes to 0.
                Watch(AccessTools.Method(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.SetPixelResolution)), () => prefs.SetOption(SettingsOptionType.GameResolutionDropdown, 0));
                Assert.False(ran);
                Assert.Equal(0, prefs.unsavedSettings.pixelRes);
                // Saving must store the high-quality choice as a true LHKC_BF_ForceMaxQuality in
                // LCGeneralSaveData.
                prefs.SaveSettingsToPrefs();
                Assert.True(ES3.Load("LHKC_BF_ForceMaxQuality", "LCGeneralSaveData", false));
                option.SetValueToMatchSettings();
                Assert.Equal(0, dd.value);
                // Resetting to defaults shows entry 3 again, while discarding changes returns to
                // the saved entry 0.
                prefs.ResetSettingsToDefault();
                option.SetValueToMatchSettings();
                Assert.Equal(3, dd.value);
                prefs.DiscardChangedSettings();
                option.SetValueToMatchSettings();
                Assert.Equal(0, dd.value);
            }
            finally
            {
                // Removes the saved key and resets settings, so the choice does not carry into
                // later tests.
                ES3.DeleteKey("LHKC_BF_ForceMaxQuality", "LCGeneralSaveData");
                prefs.ResetSettingsToDefault();
                Object.Destroy(g);
            }
        }

        [Fact]
        public void K7_EnemyListCollectedFixedAndResetOnDisconnect()
        {
            using var w = World.Start();
            var blob = ScriptableObject.CreateInstance<EnemyType>();
            blob.name = "Blob"; blob.canDie = true; blob.numberSpawned = 2; blob.hasSpawnedAtLeastOne = true;
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = blob });
            // A null entry among the outside enemies must be tolerated.
            level.OutsideEnemies.Add(null);
            var menu = w.Add<QuickMenuManager>();
            menu.testAllEnemiesLevel = level;
            // After one step, the menu's test level has filled BF.Enemies by name, and Blob's
            // canDie has been turned off.
            Engine.Step();
            Assert.Same(blob, BF.Enemies["Blob"]);
            Assert.False(blob.canDie);
            blob.numberSpawned = 2; blob.hasSpawnedAtLeastOne = true;
            // Predicting outside enemies must zero Blob's spawn count and its spawned flag.
            w.Manager.PredictAllOutsideEnemies();
            Assert.Equal(0, blob.numberSpawned);
            Assert.False(blob.hasSpawnedAtLeastOne);
            // Disconnecting must empty the enemy map, the hive count and Shop's pending queue.
            BF.Hives = 3;
            Shop.Pending.Enqueue(1);
            w.Game.Disconnect();
            Assert.Empty(BF.Enemies);
            Assert.Equal(0, BF.Hives);
            Assert.Empty(Shop.Pending);
        }

        [Fact]
        public void K7_EnemyDogSuspicionCappedAndWormSparesTheShip()
        {
            using var w = World.Start();
            var dog = w.Add<MouthDogAI>();
            dog.suspicionLevel = 20;
            // A noise at suspicion 20 must leave the dog at 11.
            dog.DetectNoise(1f);
            Assert.Equal(11, dog.suspicionLevel);
            Off("DogFixes", () => { dog.suspicionLevel = 20; dog.DetectNoise(1f); Assert.Equal(20, dog.suspicionLevel); });
            var worm = w.Add<SandWormAI>();
            // EatPlayer is private, so it is found and invoked by reflection; inside the hangar
            // room its original body must be skipped.
            var eat = AccessTools.Method(typeof(SandWormAI), "EatPlayer");
            w.Me.isInHangarShipRoom = true;
            Watch(eat, () => eat.Invoke(worm, new object[] { w.Me }));
            Assert.False(ran);
            w.Me.isInHangarShipRoom = false;
            Watch(eat, () => eat.Invoke(worm, new object[] { w.Me }));
            Assert.True(ran);
        }

        [Fact]
        public void K7_ItemDefinitionsFixedWhenTheRoundWakes()
        {
            using var w = World.Start();
            // Each item starts with a vertical offset of 0.5, so a fix to 0 is visible.
            Item Make(string name) { var i = ScriptableObject.CreateInstance<Item>(); i.name = name; i.spawnPrefab = new GameObject(name); i.verticalOffset = 0.5f; return i; }
            StartOfRound Wake(params Item[] items)
            {
                // The round is built inactive and switched on only after its elevator and item
                // list are set, so whatever runs on activation sees them.
                var g = new GameObject("round"); g.SetActive(false);
                var r = g.AddComponent<StartOfRound>();
                r.elevatorTransform = new GameObject("elevator").transform;
                r.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
                r.allItemsList.itemsList.AddRange(items);
                g.SetActive(true);
                return r;
            }
            try
            {
                var lamp = Make("FancyLamp"); var tongue = Make("SeveredTongue");
                // The null entry in the middle must not stop the fixes: FancyLamp loses its offset
                // and SeveredTongue gets syncDiscardFunction.
                Wake(lamp, null, tongue);
                Assert.Equal(0f, lamp.verticalOffset);
                Assert.True(tongue.syncDiscardFunction);
                Off("ItemDataFixes", () => { var kept = Make("FancyLamp"); Wake(kept); Assert.Equal(0.5f, kept.verticalOffset); });
            }
            finally
            {
                // Destroys each extra round made by Wake and puts w.Round back as
                // StartOfRound.Instance for later tests.
                foreach (var r in Object.FindObjectsByType<StartOfRound>(FindObjectsSortMode.None)) if (r != w.Round) Object.Destroy(r.gameObject);
                StartOfRound.Instance = w.Round;
            }
        }

        [Fact]
        public void K7_CruiserKeptWreckDetachedAndMagnetRefused()
        {
            using var w = World.Start();
            var start = AccessTools.Method(typeof(VehicleController), "StartMagneting");
            try
            {
                // BF.Cruiser starts empty, so the first vehicle added becomes the kept one and the
                // second does not.
                BF.Cruiser = null;
                var car = w.Add<VehicleController>();
                var second = w.Add<VehicleController>();
                Assert.Same(car, BF.Cruiser);
                w.Round.attachedVehicle = car;
                // Destroying the kept car must detach it from the round.
                car.carDestroyed = true;
                car.DestroyCar();
                Assert.Null(w.Round.attachedVehicle);
                // StartMagneting is private and invoked by reflection. It is refused for the
                // destroyed kept car, allowed for the second vehicle, and allowed for the kept car
                // too when the BF.CruiserDestroyed toggle is off.
                Watch(start, () => start.Invoke(car, null));
                Assert.False(ran);
                Watch(start, () => start.Invoke(second, null));
                Assert.True(ran);
                Off(BF.CruiserDestroyed, () => { Watch(start, () => start.Invoke(car, null)); Assert.True(ran); });
            }
            finally { BF.Cruiser = null; }
        }

        [Fact]
        public void K7_CachedLookups_TranspilerOnlyPatchedSilentlyOnStandIn()
        {
            // All three methods must be patched, and no log line may mention Cache.
            Assert.True(World.ControllerPatched(AccessTools.Method(typeof(ShowerTrigger), "AddPlayerToShower")));
            Assert.True(World.ControllerPatched(AccessTools.Method(typeof(StartOfRound), "ResetMoldStates")));
            Assert.True(World.ControllerPatched(AccessTools.Method(typeof(StartOfRound), "SyncShipUnlockablesClientRpc")));
            Assert.DoesNotContain(started.Log, l => l.Contains("Cache"));
        }

        [Fact]
        public void K7_EnemyTranspilers_TranspilerOnlyWarnOnStandIn()
        {
            // Both methods are patched, yet each logs its own warning line, unlike the lookup
            // patches above.
            Assert.True(World.ControllerPatched(AccessTools.Method(typeof(BaboonBirdAI), "OnCollideWithPlayer")));
            Assert.True(World.ControllerPatched(AccessTools.Method(typeof(RedLocustBees), "SpawnHiveNearEnemy")));
            Assert.Contains(started.Log, l => l.Contains("[ButteryFixes] baboon cause:"));
            Assert.Contains(started.Log, l => l.Contains("[ButteryFixes] hive price:"));
        }

        [Fact]
        public void K7_UnknownToggleWarnsOnceAndMasterSwitchOrCacheToggleRemovesPatches()
        {
            // Counts the log lines first, so only warnings from this test are checked.
            int before = started.Log.Count;
            // An unknown toggle name reads true on both calls but is warned about only once;
            // ShowApparatusValue, a known name, reads false.
            Assert.True(BF.F("NoSuchFixT10"));
            Assert.True(BF.F("NoSuchFixT10"));
            Assert.Single(started.Log.Skip(before), l => l.Contains("NoSuchFixT10"));
            Assert.False(BF.F("ShowApparatusValue"));

            // DeadBodyInfo's Start represents an ordinary fix, and AddPlayerToShower a
            // cached-lookup one.
            var body = AccessTools.Method(typeof(DeadBodyInfo), "Start");
            var cache = AccessTools.Method(typeof(ShowerTrigger), "AddPlayerToShower");
            var master = Plugin.I.Config.Bind(Ctl.Section, "ButteryFixes", true, "");
            var lookups = Toggle("CacheLookups");
            try
            {
                // With CacheLookups off after a restart, only the lookup patch is gone. With the
                // master switch off too, the DeadBodyInfo patch goes, while PlaceItemOnCounter
                // stays patched.
                lookups.Value = false;
                World.RestartController();
                Assert.True(World.ControllerPatched(body));
                Assert.False(World.ControllerPatched(cache));
                master.Value = false;
                World.RestartController();
                Assert.False(World.ControllerPatched(body));
                Assert.True(World.ControllerPatched(AccessTools.Method(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter))));
            }
            finally
            {
                // Both switches are restored and the controller restarted, after which both
                // patches must be back.
                master.Value = true; lookups.Value = true;
                World.RestartController();
            }
            Assert.True(World.ControllerPatched(body) && World.ControllerPatched(cache));
        }
    }
}
