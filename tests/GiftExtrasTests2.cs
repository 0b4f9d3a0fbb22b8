// Jobs G14 to G20: the rules and error paths under the extra cards, monster cards, plagues, time
// stop, fireflies, minimap and interiors (helpers in GiftExtrasTests.cs).
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests
{
    public partial class GiftExtrasTests
    {
        [Fact]
        public void G14_BanGrantIsCappedAndRoundTripsThroughItsSaveString()
        {
            // Keeps the current save string so finally can restore the ban state this test
            // changes.
            var saved = Ban.Encode();
            try
            {
                // Decoding an empty string starts the test from zero uses, zero bonus and no bans.
                Ban.Decode("");
                Own("n_ban1", "n_ban2");
                // Owning the two ban cards gives 4 granted bans.
                Assert.Equal(4, Ban.Granted);
                Assert.True(Plugin.ById("n_ban1").Available());
                // 4 granted plus 30 bonus is 34, yet with 5 used only 15 are left. That fits a cap
                // of 20, so CanGrow is false and n_qban is no longer available.
                Ban.Bonus = 30; Ban.Used = 5;
                Assert.Equal(15, Ban.Left);
                Assert.False(Ban.CanGrow);
                Assert.False(Plugin.ById("n_qban").Available());
                // When 25 are used, more than the cap, Left stops at 0 and does not go negative.
                Ban.Used = 25;
                Assert.Equal(0, Ban.Left);
                Ban.Banned.Add("x_fam");
                // Encoding and then decoding keeps Used, Bonus and the banned ids.
                Ban.Decode(Ban.Encode());
                Assert.Equal((25, 30), (Ban.Used, Ban.Bonus));
                Assert.Equal(new[] { "x_fam" }, Ban.Banned);
                // A number part that does not parse reads as 0 and 0. The empty name between the
                // two commas is dropped, leaving a and b.
                Ban.Decode("bad;a,,b");
                Assert.Equal((0, 0), (Ban.Used, Ban.Bonus));
                Assert.Equal(new[] { "a", "b" }, Ban.Banned.OrderBy(x => x));
            }
            finally { Ban.Decode(saved); Plugin.Owned.Clear(); }
        }

        static readonly List<(float range, float loud, bool ran)> noises = new List<(float, float, bool)>();
        /// <summary>
        /// A postfix records the range, the loudness and whether the original PlayAudibleNoise ran.
        /// </summary>
        static void NoiseProbe(float noiseRange, float noiseLoudness, bool __runOriginal) => noises.Add((noiseRange, noiseLoudness, __runOriginal));

        [Fact]
        public void G14_DoorAndStepNoiseFollowOilRustySoleAndHeavy()
        {
            using var w = Scene();
            var h = new Harmony("renlelio.tests.g14");
            h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise)), postfix: new HarmonyMethod(typeof(GiftExtrasTests), nameof(NoiseProbe)));
            noises.Clear();
            // Each case sets its own cards and the door or step flag, then plays a noise of range
            // 10 at loudness 0.8. The flags go back to 0 in finally so one case cannot leak into
            // the next.
            void Noise(int door, int step, params string[] cards)
            {
                Plugin.Owned.Clear(); Own(cards);
                NewCards2.door = door; NewCards2.step = step;
                try { w.Manager.PlayAudibleNoise(Vector3.zero, 10f, 0.8f); } finally { NewCards2.door = NewCards2.step = 0; }
            }
            try
            {
                // Results: oil with rusty silences a door noise; rusty alone turns 10 and 0.8 into
                // 20 and 1; a step with sole and heavy gets range 8; a noise that is neither a
                // door nor a step keeps 10 and 0.8.
                Noise(1, 0, "n_oil", "c_rusty");
                Noise(1, 0, "c_rusty");
                Noise(0, 1, "n_sole", "c_heavy");
                Noise(0, 0, "n_oil", "c_heavy");
                Assert.False(noises[0].ran);
                Assert.Equal((20f, 1f, true), noises[1]);
                Assert.Equal(8f, noises[2].range, 4);
                Assert.Equal((10f, 0.8f, true), noises[3]);
            }
            finally { h.UnpatchAll("renlelio.tests.g14"); }
        }

        [Fact]
        public void G14_ClientsOwnPlayerWakesAsCloneInsteadOfDying()
        {
            // A client scene, because this card acts on the client's own player.
            using var c = Scene(host: false);
            Own("n_clone");
            c.Round.shipHasLanded = true;
            c.Round.playerSpawnPositions = new[] { c.Add<AudioSource>("spawn").transform };
            c.Me.health = 15;
            // Thirty damage against 15 health would kill the player.
            c.Me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Gunshots);
            // Clears the flag set by the clone, so a later test can use the clone again.
            NewCards3.CloneUsed = false;
            // Instead of dying, the player wakes in the ship room with 20 health and sends an Hp
            // message to host id 0.
            Assert.Equal(20, c.Me.health);
            Assert.True(c.Me.isInHangarShipRoom);
            Assert.Contains(Cm.Sent, m => m.Name == "RENLELIO_Hp" && m.Targets.SequenceEqual(new ulong[] { 0 }));
        }

        [Fact]
        public void G14_StealthHidesAfterEveryStillSpell_BadTeleporterDropsBeamedPlayerOutside_LockedDoorGivesNoSafeWindow()
        {
            using var w = Scene();
            Own("n_stealth", "c_tele", "c_exit", "n_exit");
            var node = w.Add<Transform>("node");
            node.position = new Vector3(100, 0, 100);
            // The single outside AI node at (100, 0, 100) is where the bad teleporter drops the
            // player.
            w.Manager.outsideAINodes = new[] { node.gameObject };
            var door = w.Add<EntranceTeleport>();
            door.entranceId = 1; door.isEntranceToBuilding = true;
            try
            {
                // The host looks at who stands still every 5 seconds.
                w.Round.shipHasLanded = w.Me.isCrouching = true;
                // Two 5.1 s steps of crouching without moving cover two checks by the host, after
                // which the player is hidden.
                Engine.Step(5.1f); Engine.Step(5.1f);
                Assert.True(NewCards3.Hidden(w.Me));
                // Moving one unit ends the hiding. It returns after two more still checks.
                w.Me.transform.position += Vector3.forward; Engine.Step(5.1f);
                Assert.False(NewCards3.Hidden(w.Me));
                Engine.Step(5.1f); Engine.Step(5.1f);
                Assert.True(NewCards3.Hidden(w.Me));
                w.Me.isCrouching = w.Me.isInHangarShipRoom = false;
                w.Me.transform.position = new Vector3(0, -200, 0); Engine.Step();
                // The ship teleporter beams the player up: it moves them and marks them in the ship at once.
                w.Me.TeleportPlayer(new Vector3(0, 0, -10)); w.Me.isInHangarShipRoom = true;
                Engine.Step();
                // The beamed player is moved to the outside node instead of staying in the ship.
                Assert.Equal(node.position, w.Me.transform.position);
                // Using the door with entranceId 1 gives no safe window. With entranceId 0 the
                // player becomes invulnerable.
                door.TeleportPlayer();
                Assert.False(NewCards3.Invulnerable);
                door.entranceId = 0; door.TeleportPlayer();
                Assert.True(NewCards3.Invulnerable);
            }
            finally { Plugin.Owned.Clear(); NewCards3.ExitSafeUntil = 0f; }
        }

        [Fact]
        public void G14_ClientQuantumRequestMovesScrapIntoShipUntilUsesRunOut()
        {
            using var w = Scene();
            w.Round.playerSpawnPositions = new[] { w.Add<Transform>("spawn") };
            // The moved scrap must end up parented to this elevator transform.
            w.Round.elevatorTransform = w.Add<Transform>("elevator");
            var prefab = new GameObject("scrapPrefab");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<GrabbableObject>();
            var item = ScriptableObject.CreateInstance<Item>();
            // The scrap Item points at a prefab with a NetworkObject, from which a new copy can be
            // spawned.
            item.isScrap = true; item.spawnPrefab = prefab;
            // Makes a spawned, networked scrap object worth 77.
            NetworkObject Scrap()
            {
                var g = w.Add<GrabbableObject>();
                g.gameObject.AddComponent<NetworkObject>().Spawn();
                g.itemProperties = item; g.scrapValue = 77;
                return g.NetworkObject;
            }
            try
            {
                w.Manager.FinishGeneratingNewLevelClientRpc();
                // The level-ready RPC gives 8 quantum uses.
                Assert.Equal(8, NewCards3.QuantumUses);
                var a = Scrap();
                Cm.Sent.Clear();
                // A request from client 2 despawns the original and leaves one networked object in
                // the ship room and in the elevator, parented to it. The host then reports 7 uses
                // left.
                Cm.Deliver("RENLELIO_QReq", 2, Bytes(x => x.WriteValueSafe(a.NetworkObjectId)));
                Assert.False(a.IsSpawned);
                var moved = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.isInShipRoom);
                Assert.True(moved.NetworkObject.IsSpawned && moved.isInElevator);
                Assert.Same(w.Round.elevatorTransform, moved.transform.parent);
                Cm.Sent.Single(m => m.Name == "RENLELIO_QLeft").Reader().ReadValueSafe(out int left);
                Assert.Equal(7, left);
                // With 0 uses left, the request does nothing and the scrap stays spawned.
                NewCards3.QuantumUses = 0;
                var b = Scrap();
                Cm.Deliver("RENLELIO_QReq", 2, Bytes(x => x.WriteValueSafe(b.NetworkObjectId)));
                Assert.True(b.IsSpawned);
            }
            finally { Object.Destroy(prefab); foreach (var g in Object.FindObjectsOfType<GrabbableObject>()) Object.Destroy(g.gameObject); }
        }

        [Fact]
        public void G15_QuotaIsBroadcastOnlyByHostAndMonsterCardsTakeHoldWithinASecond()
        {
            using (var w = Scene())
            {
                w.Net.ConnectClient(1);
                Cm.Sent.Clear();
                // On the host, the quota is set to 480 and broadcast as a single QuotaOnly
                // message.
                MonsterCards.SetQuotaKeepDeadline(480);
                Assert.Equal(480, w.Time.profitQuota);
                Cm.Sent.Single(m => m.Name == "RENLELIO_QuotaOnly").Reader().ReadValueSafe(out int q);
                Assert.Equal(480, q);
                Engine.Run(70);
                Assert.False(MonsterCards.On("mc_nut"));
                Own("mc_nut");
                // Right after the card is owned, On is still false. It turns true within the next
                // 70 frames.
                Assert.False(MonsterCards.On("mc_nut"));
                Engine.Run(70);
                Assert.True(MonsterCards.On("mc_nut"));
            }
            // After that world is disposed, 70 frames switch the card off again.
            Engine.Run(70);
            Assert.False(MonsterCards.On("mc_nut"));
            using (var c = Scene(host: false))
            {
                Cm.Sent.Clear();
                // A client sets its quota locally but sends nothing.
                MonsterCards.SetQuotaKeepDeadline(300);
                Assert.Equal(300, c.Time.profitQuota);
                Assert.Empty(Cm.Sent);
                // The client takes the quota 650 from the host's message.
                Cm.Deliver("RENLELIO_QuotaOnly", 0, Bytes(x => x.WriteValueSafe(650)));
                Assert.Equal(650, c.Time.profitQuota);
                // A Frenzy message from the host marks id 42 on the client and is not relayed.
                Cm.Deliver("RENLELIO_Frenzy", 0, Bytes(x => x.WriteValueSafe(42UL)));
                Assert.Contains(42UL, MonsterCards.Frenzied);
                Assert.Empty(Cm.Sent);
                MonsterCards.NewDay();
            }
        }

        [Fact]
        public void G16_TurretPlagueGuardsTheShipDoorOnHostOnly()
        {
            // The client case runs first and must produce no turret. The host case then checks the
            // spawned turret.
            foreach (bool host in new[] { false, true })
            {
                using var w = Scene(host);
                var prefab = new GameObject("turretPrefab");
                prefab.AddComponent<NetworkObject>();
                // The Turret sits on a child, so the test finds a spawned copy by its root.
                new GameObject("gun").AddComponent<Turret>().transform.SetParent(prefab.transform);
                Level(w, "Jester");
                w.Round.levels[0].spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = prefab } };
                w.Round.elevatorTransform = w.Add<Transform>("elevator");
                var door = w.Add<HangarShipDoor>();
                // The door is at z = 10, and the turret's root lands at (0, 5, 17): 7 further
                // along z and 5 higher.
                door.transform.position = new Vector3(0, 0, 10);
                Own("p_turret");
                try
                {
                    w.Manager.FinishGeneratingNewLevelClientRpc();
                    Engine.Run(200);
                    var made = Object.FindObjectsOfType<Turret>().Where(t => t.transform.root.gameObject != prefab).ToList();
                    if (!host) { Assert.Empty(made); continue; }
                    var t = Assert.Single(made);
                    // The spawned turret's rotation range is set to 40.
                    Assert.Equal(40f, t.rotationRange);
                    Assert.Equal(new Vector3(0, 5, 17), t.transform.root.position);
                    Assert.True(t.transform.root.GetComponent<NetworkObject>().IsSpawned);
                    Object.Destroy(t.transform.root.gameObject);
                }
                finally { Object.Destroy(prefab); }
            }
        }

        [Fact]
        public void G16_IdolBlocksLeverUntilALungIsAboard()
        {
            using var w = Scene();
            w.Round.shipHasLanded = true;
            Own("p_idol");
            // With no lung in the level, the lever is not blocked.
            w.Manager.FinishGeneratingNewLevelClientRpc();
            Assert.False(Plagues.LeverBlocked());
            var lung = w.Add<LungProp>();
            // After a lung exists and the level-ready RPC runs again, the lever is blocked.
            w.Manager.FinishGeneratingNewLevelClientRpc();
            Assert.True(Plagues.LeverBlocked());
            // A lung in the ship room frees the lever, and losing the card frees it as well.
            lung.isInShipRoom = true;
            Assert.False(Plagues.LeverBlocked());
            lung.isInShipRoom = false;
            Plugin.Owned.Clear();
            Assert.False(Plagues.LeverBlocked());
        }

        [Fact]
        public void G16_OxygenOverlayCountsDownInsideAndRefillsOutside()
        {
            using var w = Scene();
            w.Round.shipHasLanded = true;
            w.Me.isInsideFactory = true;
            Own("p_oxygen");
            w.Manager.FinishGeneratingNewLevelClientRpc();
            // 690 frames is 11.5 s. The countdown shows 289 s, which fits 300 - 11.5 = 288.5
            // rounded up.
            Engine.Run(60 * 11 + 30);
            Assert.Contains(GUI.LastFrame, d => d.text == Loc.T("산소") + " 289s");
            // Going outside removes the overlay, and coming back inside shows the full 300 s
            // again.
            w.Me.isInsideFactory = false;
            Engine.Run(2);
            Assert.DoesNotContain(GUI.LastFrame, d => d.text != null && d.text.StartsWith(Loc.T("산소")));
            w.Me.isInsideFactory = true;
            Engine.Step();
            Assert.Contains(GUI.LastFrame, d => d.text == Loc.T("산소") + " 300s");
        }

        [Fact]
        public void G17_ClientAsksHostAndTimeStopWorksOncePerLandedDay()
        {
            using (var w = Scene())
            {
                w.Net.ConnectClient(2);
                Cm.Sent.Clear();
                // Client 2 asks for a 5 s freeze. The host answers with a Freeze message carrying
                // 5 and snap true, and freezes itself.
                Cm.Deliver("RENLELIO_FreezeReq", 2, Bytes(x => x.WriteValueSafe(5f)));
                var go = Cm.Sent.Single(m => m.Name == "RENLELIO_Freeze").Reader();
                go.ReadValueSafe(out float sec); go.ReadValueSafe(out bool snap);
                Assert.Equal((5f, true), (sec, snap));
                Assert.Equal(5f, TimeStop.Length);
                Assert.True(TimeStop.Frozen);
                // 320 frames, about 5.3 s, run past the 5 s freeze.
                Engine.Run(320);
                Assert.False(TimeStop.Frozen);
                Own("n_timestop");
                Cm.Sent.Clear();
                // Each press releases X and steps again, so the next press counts as a new one.
                void Press() { Keyboard.current[Key.X].Set(true); Engine.Step(); Keyboard.current[Key.X].Set(false); Engine.Step(); }
                Press();
                Assert.Empty(Cm.Sent);
                // After landing, the first press freezes. After 200 frames a second press sends
                // nothing, which leaves a single Freeze message for the day.
                w.Round.shipHasLanded = true;
                Press();
                Engine.Run(200);
                Press();
                Assert.Single(Cm.Sent, m => m.Name == "RENLELIO_Freeze");
                TimeStop.NewDay();
            }
            using (var c = Scene(host: false))
            {
                Own("n_timestop");
                c.Round.shipHasLanded = true;
                Cm.Sent.Clear();
                Keyboard.current[Key.X].Set(true); Engine.Step(); Keyboard.current[Key.X].Set(false);
                // A client's press sends a FreezeReq to host 0 only and does not freeze locally
                // until the host answers.
                Assert.Equal(new ulong[] { 0 }, Cm.Sent.Single(m => m.Name == "RENLELIO_FreezeReq").Targets);
                Assert.False(TimeStop.Frozen);
                // The host's answer of 2 s with snap false freezes the client, and 150 frames run
                // it out.
                Cm.Deliver("RENLELIO_Freeze", 0, Bytes(x => { x.WriteValueSafe(2f); x.WriteValueSafe(false); }));
                Assert.True(TimeStop.Frozen);
                Engine.Run(150);
                TimeStop.NewDay();
            }
        }

        [Fact]
        public void G18_ScanOutsideLeadsToShipAndCooldownOrNoExitCastsNothing()
        {
            using var w = Scene();
            w.Round.inShipPhase = false;
            w.Round.elevatorTransform = w.Add<Transform>("ship");
            // The ship is 60 units along z; outside, the swarm heads there.
            w.Round.elevatorTransform.position = new Vector3(0, 0, 60);
            Own("b_firefly");
            Fireflies Cast() { w.Hud.PingScan_performed(default); Engine.Step(); return Object.FindObjectOfType<Fireflies>(); }
            try
            {
                // Inside with no exit, nothing is cast and NextUse stays 0, so no cooldown is
                // spent.
                w.Me.isInsideFactory = true;
                Assert.Null(Cast());
                Assert.Equal(0f, Fireflies.NextUse);
                w.Me.isInsideFactory = false;
                var ff = Cast();
                // Outside, the swarm has 20 children.
                Assert.Equal(20, ff.transform.childCount);
                Object.Destroy(ff.gameObject);
                Engine.Step();
                // After the swarm is destroyed, the cooldown still blocks a new cast, and Scanned
                // stays false.
                Assert.Null(Cast());
                Assert.False(FirefliesInput.Scanned);
                // Thirty-one seconds pass the 30 s cooldown, so a new cast works.
                Engine.Run(60 * 31);
                ff = Cast();
                Assert.NotNull(ff);
                // Nineteen seconds later the swarm is gone without the test destroying it.
                Engine.Run(60 * 19);
                Assert.Null(Object.FindObjectOfType<Fireflies>());
            }
            finally { ClearFireflies(); }
        }

        [Fact]
        public void G19_WalkedCellsAreKeptApartInsideAndClearedOnNewSeed()
        {
            using var w = Scene();
            w.Round.inShipPhase = false;
            w.Round.shipHasLanded = true;
            Own("b_minimap");
            var map = Static<Minimap>(typeof(Minimap), "inst");
            // The key true holds cells walked inside and the key false holds cells walked outside.
            var seen = (Dictionary<bool, HashSet<long>>)AccessTools.Field(typeof(Minimap), "seen").GetValue(map);
            try
            {
                w.Round.randomMapSeed = 1234;
                Engine.Run(30);
                w.Me.isInsideFactory = true;
                w.Me.transform.position = new Vector3(300, 0, 0);
                Engine.Run(30);
                // After walking outside and then inside at x = 300, each set holds 81 cells.
                Assert.Equal(81, seen[true].Count);
                Assert.Equal(81, seen[false].Count);
                // Moving 30 units adds at least one new cell and at most 81.
                w.Me.transform.position = new Vector3(330, 0, 0);
                Engine.Run(30);
                Assert.InRange(seen[true].Count, 82, 162);
                // A new seed leaves only the 81 cells just walked inside and empties the outside
                // set.
                w.Round.randomMapSeed = 99;
                Engine.Run(30);
                Assert.Equal(81, seen[true].Count);
                Assert.Empty(seen[false]);
                // A dead player is not shown the inside label.
                w.Me.isPlayerDead = true;
                Engine.Step();
                Assert.DoesNotContain(GUI.LastFrame, d => d.text != null && d.text.StartsWith(Loc.T("시설 내부")));
            }
            finally { Plugin.Owned.Clear(); Engine.Step(); }
        }

        [Fact]
        public void G20_VanillaInteriorTrimsChoicesSwapsModFlowAndHostResendsSettings()
        {
            using var w = Scene();
            w.Net.ConnectClient(1);
            DunGen.Graph.DungeonFlow Flow(string n) { var f = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>(); f.name = n; return f; }
            // Three flow types. Index 1 is the mod flow named ModFlow.
            w.Manager.dungeonFlowTypes = new[] { "Level1Flow", "ModFlow", "Level2Flow" }.Select(n => new IndoorMapType { dungeonFlow = Flow(n) }).ToArray();
            var lv = ScriptableObject.CreateInstance<SelectableLevel>();
            // The choices are ids 0, 1, 2 and 7 with rarities 100, 300, 50 and 10. No flow type
            // has id 7.
            lv.dungeonFlowTypes = new[] { new IntWithRarity(0, 100, null), new IntWithRarity(1, 300, null), new IntWithRarity(2, 50, null), new IntWithRarity(7, 10, null) };
            w.Manager.currentLevel = lv;
            var gen = w.Add<DunGen.RuntimeDungeon>();
            gen.Generator.DungeonFlow = w.Manager.dungeonFlowTypes[1].dungeonFlow;
            var old = Plugin.CfgVanillaInterior.Value;
            try
            {
                // With the setting off, GenerateNewFloor leaves all 4 choices.
                w.Manager.GenerateNewFloor();
                Assert.Equal(4, lv.dungeonFlowTypes.Length);
                Cm.Sent.Clear();
                Plugin.CfgVanillaInterior.Value = true;
                // On the host, StartGame sends a Cfg message. Its second bool is the vanilla
                // interior setting.
                w.Round.StartGame();
                var cfg = Cm.Sent.Single(m => m.Name == "RENLELIO_Cfg").Reader();
                cfg.ReadValueSafe(out bool _); cfg.ReadValueSafe(out bool vi);
                Assert.True(vi);
                w.Manager.GenerateNewFloor();
                // With the setting on, the mod flow id 1 and the unknown id 7 are removed, leaving
                // 0 and 2.
                Assert.Equal(new[] { 0, 2 }, lv.dungeonFlowTypes.Select(x => x.id));
                // Generate swaps ModFlow for the vanilla flow at currentDungeonType.
                gen.Generate();
                Assert.True(VanillaInterior.IsVanilla(gen.Generator.DungeonFlow));
                Assert.Same(w.Manager.dungeonFlowTypes[w.Manager.currentDungeonType].dungeonFlow, gen.Generator.DungeonFlow);
                // When the only choice is the mod flow, VanillaChoices falls back to id 0 at
                // rarity 100, and GenerateNewFloor keeps that.
                lv.dungeonFlowTypes = new[] { new IntWithRarity(1, 300, null) };
                Assert.Equal((0, 100), VanillaInterior.VanillaChoices(w.Manager, lv).Select(x => (x.id, x.rarity)).Single());
                w.Manager.GenerateNewFloor();
                Assert.Equal(0, lv.dungeonFlowTypes.Single().id);
            }
            finally { Plugin.CfgVanillaInterior.Value = old; }
        }

        [Fact]
        public void G20_ClientFollowsHostInteriorSetting()
        {
            using var c = Scene(host: false);
            try
            {
                // The host's Cfg message, with true as its second bool, turns vanilla interiors on
                // for the client.
                Cm.Deliver("RENLELIO_Cfg", 0, Bytes(x => { x.WriteValueSafe(false); x.WriteValueSafe(true); }));
                Assert.True(Plugin.VanillaInterior);
                Cm.Sent.Clear();
                c.Round.StartGame();
                // A client's StartGame sends no Cfg message of its own.
                Assert.DoesNotContain(Cm.Sent, m => m.Name == "RENLELIO_Cfg");
            }
            finally { Plugin.HostVanillaInterior = Plugin.HostVanillaMonsters = null; }
        }

        [Fact]
        public void G20_VanillaOrShortOrEnemyAudioKeepsItsVolume()
        {
            using var w = Scene();
            var gen = w.Add<DunGen.RuntimeDungeon>();
            gen.Generator.Root = new GameObject("dungeon");
            gen.Generator.DungeonFlow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            gen.Generator.DungeonFlow.name = "ModFlow";
            w.Manager.dungeonGenerator = gen;
            // Makes a source with a clip of the given length in seconds at 44100 Hz, with volume
            // 1, under the given parent.
            AudioSource Src(string n, float sec, bool loop, Transform parent)
            {
                var a = new GameObject(n).AddComponent<AudioSource>();
                a.transform.SetParent(parent);
                a.clip = AudioClip.Create(n, (int)(44100 * sec), 1, 44100, false);
                a.loop = loop; a.volume = 1f;
                return a;
            }
            // A 30 s looped hum and a 1 s beep sit under the dungeon root. A looped song sits on
            // an enemy whose object is then moved under that root.
            var hum = Src("hum", 30, true, gen.Generator.Root.transform);
            var beep = Src("beep", 1, false, gen.Generator.Root.transform);
            var roar = Src("song", 30, true, w.Add<EnemyAI>().transform);
            roar.transform.parent.SetParent(gen.Generator.Root.transform);
            try
            {
                w.Manager.FinishGeneratingNewLevelClientRpc();
                Engine.Run(3);
                // The long looped hum drops to 0.3, while the short beep and the enemy's audio
                // keep volume 1.
                Assert.Equal((0.3f, 1f, 1f), (hum.volume, beep.volume, roar.volume));
                hum.volume = 1f;
                // Under the name Level2Flow, the same hum keeps volume 1.
                gen.Generator.DungeonFlow.name = "Level2Flow";
                w.Manager.FinishGeneratingNewLevelClientRpc();
                Engine.Run(3);
                Assert.Equal(1f, hum.volume);
            }
            finally { Object.Destroy(gen.Generator.Root); }
        }
    }
}
