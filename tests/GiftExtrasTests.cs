// Jobs G14 to G21: extra cards, monster cards, plagues, time stop, fireflies, minimap, interiors
// and the other-mod guards, each run from the game method, frame, key or message that starts it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests
{
    [Collection("plugins")]
    public partial class GiftExtrasTests
    {
        /// <summary>
        /// The shared Started fixture for the "plugins" collection; tests search its Log lines for
        /// the messages the plugin wrote while starting scenes.
        /// </summary>
        readonly Started started;
        public GiftExtrasTests(Started started) { this.started = started; }

        /// <summary>
        /// Every test builds its world here, as host unless told otherwise, and disposes it through
        /// using. The local player also gets a QuickMenuManager before the test touches anything.
        /// </summary>
        static World Scene(bool host = true)
        {
            var w = World.Start(host);
            w.Me.quickMenuManager = w.Add<QuickMenuManager>();
            return w;
        }
        /// <summary>
        /// Looks up each card by id and adds it to Plugin.Owned. Several tests clear Owned in
        /// finally so that cards from one test are not still owned in the next.
        /// </summary>
        static void Own(params string[] ids) { foreach (var id in ids) Plugin.Owned.Add(Plugin.ById(id)); }
        static CustomMessagingManager Cm => NetworkManager.Singleton.CustomMessagingManager;
        /// <summary>
        /// Builds a message payload. The writer starts with 64 bytes and may grow up to 1024, and
        /// ToArray returns only what the write callback put in.
        /// </summary>
        static byte[] Bytes(Action<FastBufferWriter> write)
        {
            var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 1024);
            write(w);
            return w.ToArray();
        }
        /// <summary>
        /// Reads a static field by name through AccessTools, whatever its visibility, and casts it
        /// to T. A wrong T throws an InvalidCastException.
        /// </summary>
        static T Static<T>(Type t, string name) => (T)AccessTools.Field(t, name).GetValue(null);

        // ---- G14 extra perk and curse cards ----
        [Fact]
        public void G14_LevelReadyAppliesTeleporterDoorAndScanCards()
        {
            using var w = Scene();
            // Reset empties NewCards' cached baseTele dictionary and puts baseDoor back to -1. It
            // runs at the start and the end, so base values remembered from another test or scene
            // are not restored here.
            void Reset() { Static<System.Collections.IDictionary>(typeof(NewCards), "baseTele").Clear(); AccessTools.Field(typeof(NewCards), "baseDoor").SetValue(null, -1f); }
            Reset();
            var tele = w.Add<ShipTeleporter>();
            tele.cooldownAmount = 10f;
            // A second teleporter starting at 210 is checked only after the cards are removed,
            // where it must be back at 210.
            var inverse = w.Add<ShipTeleporter>();
            inverse.cooldownAmount = 210f;
            var door = w.Add<HangarShipDoor>();
            door.doorPowerDuration = 30f;
            var node = w.Add<ScanNodeProperties>();
            node.maxRange = 20;
            Own("n_tele", "n_door", "n_scan");
            // The level-ready RPC applies the owned ship cards: teleporter cooldown 10 becomes 3
            // and door power 30 becomes 60.
            w.Manager.FinishGeneratingNewLevelClientRpc();
            Assert.Equal(3f, tele.cooldownAmount);
            Assert.Equal(60f, door.doorPowerDuration);
            // A node that stays for the next level is widened only once.
            w.Manager.FinishGeneratingNewLevelClientRpc();
            // Two level-ready calls leave maxRange at 27, one step up from 20, not two.
            Assert.Equal(27, node.maxRange);
            Plugin.Owned.Clear();
            // With no cards owned, ApplyShip puts every value back to its remembered base: 10, 210
            // and 30.
            NewCards.ApplyShip();
            Assert.Equal(10f, tele.cooldownAmount);
            Assert.Equal(210f, inverse.cooldownAmount);
            Assert.Equal(30f, door.doorPowerDuration);
            Reset();
        }

        [Fact]
        public void G14_RocketHurriesTheDropshipWhileAnOrderWaits()
        {
            using var w = Scene();
            var ship = w.Add<ItemDropship>("dropship");
            Own("n_rocket");
            // With no order waiting, ten frames leave the dropship timer at 0.
            Engine.Run(10);
            Assert.Equal(0f, ship.shipTimer);
            w.Terminal.orderedItemsFromTerminal.Add(0);
            Engine.Run(10);
            // The expected value assumes ten frames of 1/60 s, sped up 2.33 times: 10 / 60 × 2.33
            // ≈ 0.3883, compared to four decimal places.
            Assert.Equal(10 / 60f * 2.33f, ship.shipTimer, 4);
        }

        // ---- G15 monster cards ----
        [Fact]
        public void G15_SpiderPlagueSpawnsRealSpiders_OursSpawnNoMore_CapSixADay()
        {
            using var w = Scene();
            var prefab = w.Add<SandSpiderAI>("spider prefab");
            prefab.gameObject.AddComponent<NetworkObject>();
            // The level's only enemy is named "Bunker Spider", and its prefab is then replaced by
            // the spider prefab, so spawned copies are real SandSpiderAI objects with a
            // NetworkObject.
            Level(w, "Bunker Spider");
            w.Manager.currentLevel.Enemies[0].enemyType.enemyPrefab = prefab.gameObject;
            Own("mp_spider");
            // Seventy frames is more than a second at 60 frames each, which gives the monster card
            // time to take hold before any spider dies.
            Engine.Run(70);
            // Instantiated copies get the "(Clone)" suffix, so the spiders added by hand as
            // spider0 to spider3 are never counted.
            List<SandSpiderAI> Made() => Object.FindObjectsOfType<SandSpiderAI>().Where(s => s.name.EndsWith("(Clone)")).ToList();
            try
            {
                w.Add<SandSpiderAI>("spider0").KillEnemy();
                // A single death of a placed spider spawns two networked copies within 2.2 units
                // of the origin.
                Assert.Equal(2, Made().Count);
                Assert.All(Made(), s => Assert.True(s.IsSpawned && Vector3.Distance(s.transform.position, Vector3.zero) < 2.2f));
                // When one of the plague's own spiders dies, nothing more spawns and the count
                // stays at 2.
                Made()[0].KillEnemy();
                Assert.Equal(2, Made().Count);
                // Three more placed spiders die, which would make 8 copies at two each, but the
                // count stops at the daily cap of 6.
                for (int i = 1; i < 4; i++) w.Add<SandSpiderAI>("spider" + i).KillEnemy();
                Assert.Equal(6, Made().Count);
            }
            finally { MonsterCards.NewDay(); foreach (var s in Made()) Object.Destroy(s.gameObject); }
        }

        [Fact]
        public void G15_ClientFrenzyRequestIsRelayedAndAppliedOnHost()
        {
            using var w = Scene();
            // Adds client 2, the peer that sends the frenzy request.
            w.Net.ConnectClient(2);
            var nut = w.Add<NutcrackerEnemyAI>();
            var no = nut.gameObject.AddComponent<NetworkObject>();
            // Spawning gives the nutcracker the NetworkObjectId that the request carries. It is
            // also listed in SpawnedEnemies.
            no.Spawn();
            w.Manager.SpawnedEnemies.Add(nut);
            Cm.Sent.Clear();
            try
            {
                // Simulates a Frenzy message from client 2 whose payload is the nutcracker's
                // network id.
                Assert.True(Cm.Deliver("RENLELIO_Frenzy", 2, Bytes(x => x.WriteValueSafe(no.NetworkObjectId))));
                // The host relays exactly one Frenzy message, addressed only to client 2 here,
                // with the same id. It also marks that id as frenzied locally.
                var relay = Cm.Sent.Single(m => m.Name == "RENLELIO_Frenzy");
                Assert.Equal(new ulong[] { 2 }, relay.Targets);
                relay.Reader().ReadValueSafe(out ulong id);
                Assert.Equal(no.NetworkObjectId, id);
                Assert.Contains(no.NetworkObjectId, MonsterCards.Frenzied);
            }
            finally { MonsterCards.NewDay(); }
        }

        // ---- G16 plagues ----
        static readonly List<string> spawned = new List<string>();
        /// <summary>
        /// A Harmony prefix records the enemy name of each SpawnEnemyGameObject call. Its parameter
        /// name must match the patched method's enemyType parameter for Harmony to bind it, and a
        /// null type is recorded as null.
        /// </summary>
        static void SpawnProbe(EnemyType enemyType) => spawned.Add(enemyType?.enemyName);
        /// <summary>
        /// Clears earlier records and patches under its own Harmony id, so the test can UnpatchAll
        /// that id alone without touching the plugin's patches.
        /// </summary>
        static Harmony Probe()
        {
            spawned.Clear();
            var h = new Harmony("renlelio.tests.g16");
            h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnEnemyGameObject)),
                prefix: new HarmonyMethod(typeof(GiftExtrasTests), nameof(SpawnProbe)));
            return h;
        }
        /// <summary>
        /// Builds a level with each named enemy at rarity 10. It becomes the only entry in
        /// Round.levels and the current level of both Round and Manager.
        /// </summary>
        static void Level(World w, params string[] enemies)
        {
            var lv = ScriptableObject.CreateInstance<SelectableLevel>();
            foreach (var n in enemies) lv.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = new EnemyType { enemyName = n }, rarity = 10 });
            w.Round.levels = new[] { lv };
            w.Round.currentLevel = lv;
            w.Manager.currentLevel = lv;
        }

        [Fact]
        public void G16_JesterPlagueSpawnsAJesterDeepInsideOnTheHost()
        {
            using var w = Scene();
            Level(w, "Jester");
            // Five inside AI nodes at x = 0, 10, 20, 30 and 40 give the plague several places to
            // choose from. Only the spawned enemy's name is checked.
            w.Manager.insideAINodes = Enumerable.Range(0, 5).Select(i => { var g = w.Add<Transform>("node" + i).gameObject; g.transform.position = new Vector3(i * 10, 0, 0); return g; }).ToArray();
            Own("p_jester");
            var h = Probe();
            try
            {
                // On the host, the level-ready RPC spawns exactly one enemy, a Jester.
                w.Manager.FinishGeneratingNewLevelClientRpc();
                Assert.Equal(new[] { "Jester" }, spawned);
            }
            finally { h.UnpatchAll("renlelio.tests.g16"); }
        }

        // ---- G17 time stop ----
        [Fact]
        public void G17_ActiveKeyFreezesEnemiesOnHostWithSnapSound()
        {
            using var w = Scene();
            // Time stop needs the ship to have landed. In the client-and-host test, a press before
            // landing sends nothing.
            w.Round.shipHasLanded = true;
            var e = w.Add<EnemyAI>();
            // The freeze sets this agent's speed to 0 and later restores it to 3.5.
            e.agent = e.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            Own("n_timestop");
            Cm.Sent.Clear();
            try
            {
                // X is held for a single frame and then released, which is one press of the active
                // key.
                Keyboard.current[Key.X].Set(true);
                Engine.Step();
                Keyboard.current[Key.X].Set(false);
                Assert.True(TimeStop.Frozen);
                Assert.False(e.enabled);
                Assert.Equal(0f, e.agent.speed);
                // Freezing on the host sends exactly one Freeze message.
                Assert.Single(Cm.Sent, m => m.Name == "RENLELIO_Freeze");
                // Fx builds its snap clip at 44100 samples per second for 2.2 s, which gives 97020
                // samples. Every sample must be finite and at least one must be non-zero.
                var snap = Static<AudioClip>(typeof(Fx), "snap");
                Assert.Equal("RENLELIO_Snap", snap.name);
                Assert.Equal((int)(44100 * 2.2f), snap.samples);
                var pcm = new float[snap.samples];
                snap.GetData(pcm, 0);
                Assert.True(pcm.All(float.IsFinite), "snap samples are NaN");
                Assert.Contains(pcm, v => v != 0f);
                // After 200 frames, about 3.3 s, the freeze has ended, the enemy is enabled again
                // and its speed is back to 3.5.
                Engine.Run(200);
                Assert.False(TimeStop.Frozen);
                Assert.True(e.enabled);
                Assert.Equal(3.5f, e.agent.speed);
            }
            finally { Keyboard.current[Key.X].Set(false); TimeStop.NewDay(); }
        }

        // ---- G18 fireflies ----
        [Fact]
        public void G18_PingScanCastsSwarmTowardTheExit()
        {
            using var w = Scene();
            // The round is on and the player is inside the building, so the swarm heads for an
            // exit. Outside, it heads for the ship.
            w.Round.inShipPhase = false;
            w.Me.isInsideFactory = true;
            var exit = w.Add<EntranceTeleport>();
            // The exit is 30 units along x, which sets the range that the swarm's children must
            // stay within.
            exit.transform.position = new Vector3(30, 0, 0);
            var mine = w.Add<Landmine>();
            mine.transform.position = new Vector3(5, 0, 0);
            Own("b_firefly");
            try
            {
                // Calls the scan input handler with a default context, and one Step lets the cast
                // happen.
                w.Hud.PingScan_performed(default);
                Engine.Step();
                var ff = Object.FindObjectOfType<Fireflies>();
                Assert.NotNull(ff);
                // The swarm has 10 children plus one more, and only the first 10 have their
                // positions checked. Outside, the same cast makes 20 children.
                Assert.Equal(10 + 1, ff.transform.childCount);
                // The cooldown is set 30 s ahead of now, within three decimal places.
                Assert.Equal(Time.time + 30f, Fireflies.NextUse, 3);
                Engine.Run(5);
                // After five frames, each of the first ten children lies between x = -1 and x =
                // 31, along the path toward the exit at 30.
                Assert.All(Enumerable.Range(0, 10).Select(i => ff.transform.GetChild(i).position), p => Assert.InRange(p.x, -1f, 31f));
            }
            finally { ClearFireflies(); }
        }

        /// <summary>
        /// Destroys every swarm and sets the private nextUse back to 0, so a cooldown left by one
        /// test cannot block a cast in the next.
        /// </summary>
        static void ClearFireflies()
        {
            foreach (var f in Object.FindObjectsOfType<Fireflies>()) Object.Destroy(f.gameObject);
            AccessTools.Field(typeof(Fireflies), "nextUse").SetValue(null, 0f);
        }

        // ---- G19 minimap ----
        [Fact]
        public void G19_MinimapDrawsInCornerAndMKeyOpensFullMap()
        {
            using var w = Scene();
            w.Round.inShipPhase = false;
            w.Round.shipHasLanded = true;
            Own("b_minimap");
            // A fixed seed ties the walked cells to this map. A new seed clears them, as the other
            // minimap test shows.
            w.Round.randomMapSeed = 777;
            try
            {
                Engine.Run(20);
                var map = Static<Minimap>(typeof(Minimap), "inst");
                var seen = (Dictionary<bool, HashSet<long>>)AccessTools.Field(typeof(Minimap), "seen").GetValue(map);
                // The key false holds cells walked outside. After 20 frames it holds 81 cells.
                Assert.Equal(81, seen[false].Count);
                // In the corner view, the map draws a label that ends in "[M]".
                Assert.Contains(GUI.LastFrame, d => d.text != null && d.text.EndsWith("[M]"));
                // Pressing M opens the full map. It draws the label Loc.T("외부"), and the corner
                // label is no longer drawn.
                Keyboard.current[Key.M].Set(true);
                Engine.Step();
                Keyboard.current[Key.M].Set(false);
                Assert.Contains(GUI.LastFrame, d => d.text == Loc.T("외부"));
                Assert.DoesNotContain(GUI.LastFrame, d => d.text != null && d.text.EndsWith("[M]"));
            }
            finally { Keyboard.current[Key.M].Set(false); Plugin.Owned.Clear(); Engine.Step(); }
        }

        // ---- G20 interior music and vanilla interiors ----
        [Fact]
        public void G20_ModdedInteriorMusicIsTurnedDown()
        {
            using var w = Scene();
            var gen = w.Add<DunGen.RuntimeDungeon>();
            // The flow is named ModFlow, so the music under this root counts as modded interior
            // music.
            gen.Generator.Root = new GameObject("dungeon");
            gen.Generator.DungeonFlow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            gen.Generator.DungeonFlow.name = "ModFlow";
            w.Manager.dungeonGenerator = gen;
            var music = new GameObject("bgm").AddComponent<AudioSource>();
            music.transform.SetParent(gen.Generator.Root.transform);
            music.clip = AudioClip.Create("theme", 44100, 1, 44100, false);
            music.volume = 0.8f;
            var old = Plugin.CfgInteriorMusic.Value;
            try
            {
                // A setting of 0.5 scales the source's 0.8 down to 0.4, three frames after the
                // level-ready RPC.
                Plugin.CfgInteriorMusic.Value = 0.5f;
                w.Manager.FinishGeneratingNewLevelClientRpc();
                Engine.Run(3);
                Assert.Equal(0.4f, music.volume, 4);
            }
            finally { Plugin.CfgInteriorMusic.Value = old; Object.Destroy(gen.Generator.Root); }
        }

        // ---- G21 other mods and borrowed clips ----
        static readonly List<bool> ghostCam = new List<bool>();
        /// <summary>
        /// As a postfix, __runOriginal is false when a prefix skipped the original method, so each
        /// call records whether it really ran.
        /// </summary>
        static void GhostCamProbe(bool __runOriginal) => ghostCam.Add(__runOriginal);
        /// <summary>
        /// True when any patched method lists the owner "renlelio.gift.compat".
        /// </summary>
        static bool Compat() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("renlelio.gift.compat"));

        [Fact]
        public void G21_PossessionGuardPatchesOnlyWhenThatModIsLoadedAndSkipsWhileAlive()
        {
            // done stops ModCompat from applying its patches twice. Setting it false makes the
            // next scene run the check again.
            var done = AccessTools.Field(typeof(ModCompat), "done");
            var probe = new Harmony("renlelio.tests.g21");
            try
            {
                // The other mod's type cannot be found yet, so the first scene adds no compat
                // patch but still sets done.
                Assert.Null(AccessTools.TypeByName("PoltergeistPossession.PossessionController"));
                done.SetValue(null, false);
                using (Scene()) Assert.False(Compat());
                Assert.True((bool)done.GetValue(null));
                // Once the assembly is loaded, the type exists, and the next scene patches
                // AfterGhostCamUpdate and logs the guard.
                var t = Assembly.Load("PoltergeistPossession").GetType("PoltergeistPossession.PossessionController");
                done.SetValue(null, false);
                using var w = Scene();
                var cam = AccessTools.Method(t, "AfterGhostCamUpdate");
                Assert.Contains("renlelio.gift.compat", Harmony.GetPatchInfo(cam).Owners);
                Assert.Contains(started.Log, l => l.Contains("compat: Poltergeist Possession prompt hidden while the local player is alive"));
                // The probe postfix is added on top of the compat patch, so it sees whether the
                // original ran.
                probe.Patch(cam, postfix: new HarmonyMethod(typeof(GiftExtrasTests), nameof(GhostCamProbe)));
                ghostCam.Clear();
                var ctl = Activator.CreateInstance(t);
                // While the player is alive the original is skipped, which records false. After
                // death it runs, which records true.
                cam.Invoke(ctl, null);
                w.Me.isPlayerDead = true;
                cam.Invoke(ctl, null);
                Assert.Equal(new[] { false, true }, ghostCam);
            }
            finally { probe.UnpatchAll("renlelio.tests.g21"); new Harmony("renlelio.gift.compat").UnpatchAll("renlelio.gift.compat"); done.SetValue(null, true); }
        }

        [Fact]
        public void G21_MoonCardsComeFromTheLevelLoaderWhenItIsPresent()
        {
            using var w = Scene();
            // HasLLL stays false until an entry keyed "LethalLevelLoader" appears in
            // Chainloader.PluginInfos.
            Assert.False(Moons.HasLLL);
            var inst = w.Add<LethalLevelLoader.Plugin>();
            BepInEx.Bootstrap.Chainloader.PluginInfos["LethalLevelLoader"] = new BepInEx.PluginInfo { Instance = inst };
            try
            {
                // Three levels: Experimentation and Modland cost 0, and Rend costs 550.
                LethalLevelLoader.PatchedContent.ExtendedLevels.AddRange(new[] {
                    new LethalLevelLoader.ExtendedLevel { NumberlessPlanetName = "Experimentation", RoutePrice = 0 },
                    new LethalLevelLoader.ExtendedLevel { NumberlessPlanetName = "Rend", RoutePrice = 550 },
                    new LethalLevelLoader.ExtendedLevel { NumberlessPlanetName = "Modland", RoutePrice = 0 } });
                Assert.True(Moons.HasLLL);
                Moons.BuildCards();
                // Experimentation gets no card, Modland becomes 일반 and Rend becomes 희귀. The pairs
                // are sorted by moon name before they are compared.
                Assert.Equal(new[] { ("Modland", Rarity.일반), ("Rend", Rarity.희귀) }, Plugin.All.Where(c => c.Moon != null).Select(c => (c.Moon, c.Rarity)).OrderBy(x => x.Moon));
                Assert.Contains(started.Log, l => l.Contains("(LethalLevelLoader)"));
            }
            finally
            {
                // The loader's entries are removed first and then the cards are rebuilt, so later
                // tests get moon cards built without the loader.
                LethalLevelLoader.PatchedContent.ExtendedLevels.Clear();
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("LethalLevelLoader");
                Moons.BuildCards();
            }
        }

        static readonly List<LevelWeatherType> changed = new List<LevelWeatherType>();
        /// <summary>
        /// A prefix records the weather passed to each ChangeWeather call. The parameter name
        /// weatherType has to match the patched method's parameter.
        /// </summary>
        static void ChangeProbe(LevelWeatherType weatherType) => changed.Add(weatherType);

        [Fact]
        public void G21_ModdedWeatherGoesThroughTheWeatherRegistryWhenItIsLoaded()
        {
            // init caches the registry lookup. Setting it false makes Present look again now that
            // the assembly is loaded.
            var init = AccessTools.Field(typeof(ModWeather), "init");
            var probe = new Harmony("renlelio.tests.g21w");
            try
            {
                Assembly.Load("WeatherRegistry");
                init.SetValue(null, false);
                Assert.True(ModWeather.Present);
                // Registers Blizzard with vanilla type 7, the value that the lookups must return.
                WeatherRegistry.WeatherManager.Weathers.Add(new WeatherRegistry.Weather { Name = "Blizzard", VanillaWeatherType = (LevelWeatherType)7 });
                probe.Patch(AccessTools.Method(typeof(WeatherRegistry.WeatherController), "ChangeWeather"), prefix: new HarmonyMethod(typeof(GiftExtrasTests), nameof(ChangeProbe)));
                changed.Clear();
                // The lookup ignores case: "blizzard" finds Blizzard and gives type 7.
                Assert.True(ModWeather.TypeOf("blizzard", out var t));
                Assert.Equal(7, (int)t);
                Assert.Equal(new[] { "Blizzard" }, ModWeather.ModdedNames());
                var lv = ScriptableObject.CreateInstance<SelectableLevel>();
                lv.currentWeather = t;
                Assert.Equal("Blizzard", ModWeather.CurrentName(lv));
                // No owned card unlocks Blizzard, so Enforce returns true and asks the registry to
                // change the weather to None. The level's own currentWeather field still reads 7.
                Assert.True(ModWeather.Enforce(new[] { lv }));
                Assert.Equal(new[] { LevelWeatherType.None }, changed);
                Assert.Equal(t, lv.currentWeather);
                Plugin.Owned.Add(new Card { Id = "wu_test", UnlockWeather = "Blizzard" });
                // Once an owned card names Blizzard in UnlockWeather, Enforce returns false.
                Assert.False(ModWeather.Enforce(new[] { lv }));
            }
            finally
            {
                Plugin.Owned.Clear();
                probe.UnpatchAll("renlelio.tests.g21w");
                WeatherRegistry.WeatherManager.Weathers.Clear();
                init.SetValue(null, true);
                // Clears the cached wm and wc as well, so the next init finds them again.
                foreach (var f in new[] { "wm", "wc" }) AccessTools.Field(typeof(ModWeather), f).SetValue(null, null);
            }
        }

        [Fact]
        public void G21_SfxBorrowsHudAndTerminalClipsWithFallbacks()
        {
            var loaded = AccessTools.Field(typeof(Sfx), "loaded");
            try
            {
                loaded.SetValue(null, false);
                // With no scene yet, Play neither loads clips nor sets loaded.
                Sfx.Play(() => Sfx.Open);
                Assert.False((bool)loaded.GetValue(null));
                using var w = Scene();
                AudioClip Clip(string n) => AudioClip.Create(n, 10, 1, 44100, false);
                w.Hud.displayCollectedScrapSFX = Clip("collected");
                w.Hud.displayCollectedScrapSFXSmall = Clip("small");
                // Close takes the small scrap sound, and Click and Confirm both take the first
                // keyboard clip.
                w.Terminal.keyboardClips = new[] { Clip("key0"), Clip("key1") };
                Sfx.Play(() => Sfx.Click);
                Assert.Equal(("collected", "small", "key0", "key0"), (Sfx.Open.name, Sfx.Close.name, Sfx.Click.name, Sfx.Confirm.name));
                Assert.Contains(started.Log, l => l.Contains("Sfx open=collected close=small click=key0 confirm=key0"));
            }
            finally { loaded.SetValue(null, false); }
        }
    }
}
