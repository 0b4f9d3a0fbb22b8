// Jobs K11-K14: enemy sound fixes, vehicle controls, melee and jetpack fixes, shadow throttling.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Controller;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests
{
    /// <summary>
    /// Runs in the shared "plugins" collection, so every test gets the one started plugin set and
    /// its captured log. Each test opens its own World with using, which disposes it when the test
    /// ends.
    /// </summary>
    [Collection("plugins")]
    public class ControllerFixesTests
    {
        /// <summary>
        /// Fixture object that xUnit injects through the constructor. Its Log holds the lines the
        /// plugins wrote while starting, and the patch-warning checks read those lines.
        /// </summary>
        readonly Started started;
        public ControllerFixesTests(Started started) { this.started = started; }

        /// <summary>
        /// Reads a non-public field by name through Harmony's Traverse, so tests can check private
        /// state on game types without changing them.
        /// </summary>
        static T F<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        static void Set(object o, string name, object v) => Traverse.Create(o).Field(name).SetValue(v);
        /// <summary>
        /// Invokes a non-public instance method by name through AccessTools reflection and passes
        /// the given arguments in order.
        /// </summary>
        static object Call(object o, string name, params object[] args) => AccessTools.Method(o.GetType(), name).Invoke(o, args);
        /// <summary>
        /// Asks World whether the controller plugin has patched the method that AccessTools finds
        /// on the given type.
        /// </summary>
        static bool Patched(Type t, string method) => World.ControllerPatched(AccessTools.Method(t, method));
        /// <summary>
        /// Holds the key down for exactly one Engine.Step and then releases it. Code that looks for
        /// a key pressed this frame therefore sees one press, not a held key.
        /// </summary>
        static void Press(Key k) { Keyboard.current[k].Set(true); Engine.Step(); Keyboard.current[k].Set(false); }
        /// <summary>
        /// Adds a new AudioSource to the component's GameObject and returns it, so each audio field
        /// gets its own source.
        /// </summary>
        static AudioSource Src(Component c) => c.gameObject.AddComponent<AudioSource>();

        // ------------------------------------------------------------------ K11 enemy sounds
        [Fact]
        public void K11_NutcrackerKillEndsMarchLoopAndResetsVoice()
        {
            using var w = World.Start();
            var nut = w.Add<NutcrackerEnemyAI>();
            nut.creatureVoice = Src(nut);
            nut.creatureVoice.loop = true; nut.creatureVoice.pitch = 1.4f; nut.creatureVoice.clip = AudioClip.Create("march", 8, 1, 44100, false);
            nut.isEnemyDead = true;
            // KillEnemy(true) must leave the looping march voice as it is. Only the plain
            // KillEnemy call afterwards turns the loop off, clears the clip and sets pitch back to
            // 1.
            nut.KillEnemy(true);
            Assert.True(nut.creatureVoice.loop);
            nut.KillEnemy();
            Assert.False(nut.creatureVoice.loop);
            Assert.Null(nut.creatureVoice.clip);
            Assert.Equal(1f, nut.creatureVoice.pitch);
        }

        [Fact]
        public void K11_DogVoiceRestartsPitchComesBackAfterKillAndDeathMutes()
        {
            using var w = World.Start();
            var dog = w.Add<MouthDogAI>();
            dog.creatureVoice = Src(dog);
            Engine.Step();
            Assert.True(dog.creatureVoice.isPlaying);
            // The first step starts the voice and picks a pitch. That pitch is kept so later steps
            // can check it comes back exactly, and it must lie between 0.6 and 1.3.
            float seeded = dog.creatureVoice.pitch;
            Assert.InRange(seeded, 0.6f, 1.3f);
            dog.KillPlayerClientRpc();
            dog.creatureVoice.pitch = 2f;
            // After a kill the pitch is forced to 2. It must still be 2 after 290 steps and back
            // at the seeded value by step 305, so the restore fires somewhere in that window.
            Engine.Run(290);
            Assert.Equal(2f, dog.creatureVoice.pitch);
            Engine.Run(15);
            Assert.Equal(seeded, dog.creatureVoice.pitch);
            dog.KillPlayerClientRpc();
            dog.creatureVoice.pitch = 2f;
            // SubtractFromPowerLevel after a kill cancels the pending restore, so the pitch is
            // still 2 even after 310 steps, later than the normal window.
            dog.SubtractFromPowerLevel();
            Engine.Run(310);
            Assert.Equal(2f, dog.creatureVoice.pitch);
            dog.isEnemyDead = true;
            dog.KillEnemy();
            // Death mutes the voice. Stopping it and stepping once shows nothing starts it playing
            // again after death.
            Assert.True(dog.creatureVoice.mute);
            dog.creatureVoice.Stop();
            Engine.Step();
            Assert.False(dog.creatureVoice.isPlaying);
        }

        /// <summary>
        /// Builds a readable 52920-sample mono clip at 44100 Hz holding a 110 Hz sine, about 400.9
        /// samples per cycle, so the loop builder has real sample data to cut. The load type can be
        /// set to Streaming to make an unreadable clip.
        /// </summary>
        static AudioClip EngineClip(string name, AudioClipLoadType type = AudioClipLoadType.DecompressOnLoad)
        {
            int n = 52920;
            var c = AudioClip.Create(name, n, 1, 44100, false);
            var d = new float[n];
            for (int i = 0; i < n; i++) d[i] = (float)Math.Sin(i * 2 * Math.PI * 110 / 44100);
            c.SetData(d, 0);
            c.loadType = type;
            return c;
        }

        [Fact]
        public void K11_SpawnedCruiserGetsOneSeamlessEngineLoopAndUnreadableClipsStay()
        {
            using var w = World.Start();
            var prefab = w.Add<VehicleController>("CruiserPrefab");
            var run = EngineClip("Cruiser_EngineRun");
            var streamed = EngineClip("Cruiser_EngineRun2", AudioClipLoadType.Streaming);
            prefab.engineRun = run; prefab.engineRun2 = streamed;
            var a = Object.Instantiate(prefab); var b = Object.Instantiate(prefab);
            // Instantiating the prefab swaps in a generated loop clip, and its name gets the
            // RENLELIO_ prefix and _Loop suffix.
            Assert.Equal("RENLELIO_Cruiser_EngineRun_Loop", a.engineRun.name);
            // The loop must be between 11907 (5292*2+1323) and 47628 (52920-5292) samples. So it
            // is trimmed by at least 5292 samples from the 52920-sample source.
            Assert.InRange(a.engineRun.samples, 5292 * 2 + 1323, 52920 - 5292);
            // Both spawned cruisers share one generated clip instead of building one each, and the
            // prefab keeps the original clip.
            Assert.Same(a.engineRun, b.engineRun);
            Assert.Same(run, prefab.engineRun);
            // The Streaming clip can't be read, so it is left in place and a log line names it.
            Assert.Same(streamed, a.engineRun2);
            Assert.Contains(started.Log, l => l.Contains("Cruiser_EngineRun2 is Streaming"));
            // The controller plugin must declare a dependency on the scandal.v55cruiser GUID in
            // its plugin info.
            Assert.Contains(BepInEx.Bootstrap.Chainloader.PluginInfos["renlelio.controller"].Dependencies, d => d.DependencyGUID == "scandal.v55cruiser");
            Object.Destroy(a.gameObject); Object.Destroy(b.gameObject);
        }

        [Fact]
        public void K11_DoorsUnlockOnceAndPowerBoxSoundsSwap()
        {
            using var w = World.Start();
            var door = w.Add<DoorLock>();
            var obstacle = door.gameObject.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            obstacle.carving = true;
            Set(door, "navMeshObstacle", obstacle);
            door.isLocked = true;
            // While isLocked is still true, UnlockDoor leaves the obstacle carving as it is. The
            // next call, made with the door already unlocked, turns carving off.
            door.UnlockDoor();
            Assert.True(obstacle.carving);
            door.isLocked = false;
            door.UnlockDoor();
            Assert.False(obstacle.carving);
            var open = new[] { AudioClip.Create("open", 1, 1, 44100, false) };
            var shut = new[] { AudioClip.Create("shut", 1, 1, 44100, false) };
            var box = w.Add<AnimatedObjectTrigger>("PowerBoxDoor");
            box.thisAudioSource = Src(box); box.boolTrueAudios = open; box.boolFalseAudios = shut;
            var other = w.Add<AnimatedObjectTrigger>("Cupboard");
            other.thisAudioSource = Src(other); other.boolTrueAudios = open; other.boolFalseAudios = shut;
            // After one step only the object named "PowerBoxDoor" has its open and close clip
            // arrays swapped. "Cupboard" shares the same arrays but keeps the order it was given.
            Engine.Step();
            Assert.Same(shut, box.boolTrueAudios);
            Assert.Same(open, box.boolFalseAudios);
            Assert.Same(open, other.boolTrueAudios);
        }

        [Fact]
        public void K11_DropSoundSkippedForDeactivatedItemsAndPickersOnDoors()
        {
            using var w = World.Start();
            var plain = w.Add<PhysicsProp>();
            // A normal prop still plays its drop sound and so stays not grounded. A deactivated
            // prop skips the sound and is marked as having hit the ground.
            plain.PlayDropSFX();
            Assert.False(plain.hasHitGround);
            var dead = w.Add<PhysicsProp>();
            dead.deactivated = true;
            dead.PlayDropSFX();
            Assert.True(dead.hasHitGround);
            var picker = w.Add<LockPicker>();
            picker.isOnDoor = true;
            // A lock picker sitting on a door is not marked as grounded here, unlike the
            // deactivated prop.
            picker.PlayDropSFX();
            Assert.False(picker.hasHitGround);
            var gift = w.Add<GiftBoxItem>();
            // A gift box opened with no present skips the drop sound and counts as having hit the
            // ground.
            gift.OpenGiftBoxNoPresentClientRpc();
            gift.PlayDropSFX();
            Assert.True(gift.hasHitGround);
        }

        [Fact]
        public void K11_FleaWalkLoopStopsUnlessAliveInStateTwo()
        {
            using var w = World.Start();
            var flea = w.Add<CentipedeAI>();
            var walk = AudioClip.Create("walk", 1, 1, 44100, false);
            flea.enemyBehaviourStates = new[] { new EnemyBehaviourState(), new EnemyBehaviourState(), new EnemyBehaviourState { SFXClip = walk } };
            flea.creatureSFX = Src(flea);
            flea.creatureSFX.clip = walk; flea.creatureSFX.Play();
            // In behaviour state 2, the state whose SFXClip is the walk loop, the walk loop keeps
            // playing on a live flea.
            flea.currentBehaviourStateIndex = 2;
            Engine.Step();
            Assert.True(flea.creatureSFX.isPlaying);
            // Leaving state 2 must stop the source and clear its clip, so the walk loop can't
            // linger into other states.
            flea.currentBehaviourStateIndex = 1;
            Engine.Step();
            Assert.False(flea.creatureSFX.isPlaying);
            Assert.Null(flea.creatureSFX.clip);
        }

        [Fact]
        public void K11_WalkieChattersWhileAnotherPlayerTalksIntoOne()
        {
            using var w = World.Start();
            var walkie = w.Add<WalkieTalkie>();
            Src(walkie);
            walkie.talkingOnWalkieTalkieNotHeldSFX = AudioClip.Create("chatter", 44100, 1, 44100, false);
            walkie.isBeingUsed = true;
            // Another player, index 2, holds a walkie and speaks into it while the local player
            // holds none. Fifteen steps give the chatter check time to run.
            var other = w.Round.allPlayerScripts[2];
            other.holdingWalkieTalkie = true; other.speakingToWalkieTalkie = true;
            Engine.Run(15);
            // The chatter plays on its own child AudioSource named RENLELIO_WalkieChatter and
            // reuses the item's not-held talking clip.
            var loop = walkie.transform.Find("RENLELIO_WalkieChatter").GetComponent<AudioSource>();
            Assert.True(loop.isPlaying);
            Assert.Same(walkie.talkingOnWalkieTalkieNotHeldSFX, loop.clip);
            // Once the local player holds a walkie the chatter stops. It starts again when they
            // put it down, and stops for good when nobody is speaking.
            w.Me.holdingWalkieTalkie = true;
            Engine.Run(15);
            Assert.False(loop.isPlaying);
            w.Me.holdingWalkieTalkie = false;
            Engine.Run(15);
            Assert.True(loop.isPlaying);
            other.speakingToWalkieTalkie = false;
            Engine.Run(15);
            Assert.False(loop.isPlaying);
        }

        [Fact]
        public void K11_SoundTranspilers_TranspilerOnlyWarnsOnStandIn()
        {
            // The thunder, flashlight and melee-damage methods must carry controller patches.
            Assert.True(Patched(typeof(StormyWeather), "PlayThunderEffects"));
            Assert.True(Patched(typeof(FlashlightItem), "ItemActivate"));
            Assert.True(Patched(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc"));
            // Each sound patch whose code pattern isn't found logs this exact warning line and
            // keeps the game's behaviour. Five tags are expected.
            foreach (var tag in new[] { "ship thunder creak", "flashlight click", "melee damage sound", "tulip snake chuckle", "kidnapper fox hit" })
                Assert.Contains(started.Log, l => l == "[Warning:RENLELIO_Gift] controller EnemySoundFixes: " + tag + " - pattern not found, vanilla kept");
        }

        // ------------------------------------------------------------------ K12 vehicle controls
        static VehicleController Car(World w)
        {
            // Shared vehicle setup: the local player is in control and the gear is Drive, so pedal
            // and steering input is read.
            var v = w.Add<VehicleController>();
            v.localPlayerInControl = true; v.gear = CarGearShift.Drive;
            return v;
        }

        [Fact]
        public void K12_DriverKeysWorkThePedalsUnlessTyping()
        {
            using var w = World.Start();
            var v = Car(w);
            // W and Space held together set the drive and brake pedals on the next input read.
            Keyboard.current[Key.W].Set(true); Keyboard.current[Key.Space].Set(true);
            Engine.Step();
            Call(v, "GetVehicleInput");
            Assert.True(v.drivePedalPressed);
            Assert.True(v.brakePedalPressed);
            // While the local player is typing in chat, the same held keys must clear both pedals.
            w.Me.isTypingChat = true;
            Call(v, "GetVehicleInput");
            Assert.False(v.drivePedalPressed);
            Assert.False(v.brakePedalPressed);
            w.Me.isTypingChat = false;
            Keyboard.current[Key.W].Set(false); Keyboard.current[Key.Space].Set(false);
            Engine.Step();
            Call(v, "GetVehicleInput");
            Assert.False(v.drivePedalPressed);
        }

        [Fact]
        public void K12_WheelRecentersBySpeedSettingAndWheelShowsSteering()
        {
            using var w = World.Start();
            var v = Car(w);
            // Steering starts at 3 with turn speed 6. With no steering input, one input read eases
            // it to 2.9.
            v.steeringInput = 3f; v.steeringWheelTurnSpeed = 6f;
            Call(v, "GetVehicleInput");
            Assert.Equal(2.9f, v.steeringInput, 3);
            // A horizontal move input of 1 means the player is steering, so no recentering happens
            // and the value stays at 2.9.
            v.moveInputVector = new Vector2(1, 0);
            Call(v, "GetVehicleInput");
            Assert.Equal(2.9f, v.steeringInput, 3);
            v.moveInputVector = Vector2.zero;
            // Setting RecenterSpeed to 0 snaps steering straight to 0. The setting goes back to -1
            // in finally, so later tests see -1.
            BVC.RecenterSpeed.Value = 0;
            try { Call(v, "GetVehicleInput"); } finally { BVC.RecenterSpeed.Value = -1; }
            Assert.Equal(0f, v.steeringInput);
            v.steeringInput = 3f;
            // With steering at 3, SetCarEffects must set the wheel animation float to 0.5.
            Call(v, "SetCarEffects", 1f);
            Assert.Equal(0.5f, F<float>(v, "steeringWheelAnimFloat"), 3);
        }

        [Fact]
        public void K12_JumpKeySavesBoostsOnlyWhenItCanJumpAndIgnitionChanceIsCapped()
        {
            using var w = World.Start();
            var v = Car(w);
            w.Me.playerBodyAnimator = w.Me.gameObject.AddComponent<Animator>();
            // Binds J to the VehJump action. The step afterwards lets the binding take effect
            // before the key is pressed.
            VehicleKeys.I["VehJump"].AddBinding("<Keyboard>/j", "KeyboardAndMouse");
            Engine.Step();
            // With no turbo boosts stored, J must not start a jump.
            Press(Key.J);
            Assert.False(F<bool>(v, "jumpingInCar"));
            // With 2 boosts and ignition started, J starts the car jump and sets the player
            // animator's SA_JumpInCar flag. No "controller vehicle buttons" warning may appear in
            // the log.
            Set(v, "turboBoosts", 2); v.ignitionStarted = true;
            Press(Key.J);
            Assert.True(F<bool>(v, "jumpingInCar"));
            Assert.True(w.Me.playerBodyAnimator.GetBool("SA_JumpInCar"));
            Assert.DoesNotContain(started.Log, l => l.Contains("controller vehicle buttons"));
            // With IgnitionChance at 0, TryIgnition leaves a 20 chance at 20.
            Set(v, "chanceToStartIgnition", 20f);
            Call(v, "TryIgnition");
            Assert.Equal(20f, F<float>(v, "chanceToStartIgnition"));
            // Setting IgnitionChance to 250 must end with a stored chance of 101, a cap, not 250.
            // The setting goes back to 0 in finally.
            BVC.IgnitionChance.Value = 250;
            try { Call(v, "TryIgnition"); } finally { BVC.IgnitionChance.Value = 0; }
            Assert.Equal(101f, F<float>(v, "chanceToStartIgnition"));
        }

        [Fact]
        public void K12_TakingTheWheelShowsTheBoundKeys()
        {
            using var w = World.Start();
            var v = Car(w);
            // Keeps the global action asset and puts in one holding a Jump action already
            // subscribed to DoTurboBoost. The finally block puts the original asset back even if
            // ActivateControl throws.
            var actions = InputSystem.actions;
            var jump = new InputAction("Jump");
            InputSystem.actions = new InputActionAsset();
            InputSystem.actions.AddAction(jump);
            jump.performed += (Action<InputAction.CallbackContext>)Delegate.CreateDelegate(typeof(Action<InputAction.CallbackContext>), v, AccessTools.Method(typeof(VehicleController), "DoTurboBoost"));
            try { v.ActivateControl(); } finally { InputSystem.actions = actions; }
            // Taking control must unhook DoTurboBoost from Jump, leaving no performed handlers,
            // and must log no "controller vehicle activate" warning.
            Assert.Null(F<Delegate>(jump, "performed"));
            Assert.DoesNotContain(started.Log, l => l.Contains("controller vehicle activate"));
            // The three car tooltips end with the bound keys: [W]/[S] for the pedals, [Space] and
            // [B].
            var tips = F<string[]>(v, "carTooltips");
            Assert.Equal(3, tips.Length);
            Assert.EndsWith("[W]/[S]", tips[0]);
            Assert.EndsWith("[Space]", tips[1]);
            Assert.EndsWith("[B]", tips[2]);
        }

        [Fact]
        public void K12_TurboCap_TranspilerOnlyWarnsOnStandIn()
        {
            // AddTurboBoost and ReactToDamage must both be patched. Each turbo cap whose pattern
            // isn't found logs its exact warning line.
            Assert.True(Patched(typeof(VehicleController), "AddTurboBoost"));
            Assert.True(Patched(typeof(VehicleController), "ReactToDamage"));
            Assert.Contains(started.Log, l => l == "[Warning:RENLELIO_Gift] controller: AddTurboBoost cap not found");
            Assert.Contains(started.Log, l => l == "[Warning:RENLELIO_Gift] controller: turbo meter cap not found");
        }

        // ------------------------------------------------------------------ K13 melee and jetpack
        [Fact]
        public void K13_ShovelSwingHitsTerrainAndFreesASwingLeftByAnotherHolder()
        {
            using var w = World.Start();
            var shovel = w.Add<Shovel>();
            // A swing sets shovelMask so it includes the MeleeFix.Terrain layer bit.
            shovel.ItemActivate(true, true);
            Assert.NotEqual(0, F<int>(shovel, "shovelMask") & (1 << MeleeFix.Terrain));
            // The shovel is stuck reeling up and its previous holder differs from the current one.
            // The next activation clears reelingUp and logs the Korean recovery line.
            shovel.playerHeldBy = w.Me; shovel.reelingUp = true;
            Set(shovel, "previousPlayerHeldBy", w.Round.allPlayerScripts[1]);
            shovel.ItemActivate(true, true);
            Assert.False(shovel.reelingUp);
            Assert.Contains(started.Log, l => l.Contains("멈춘 삽 복구 (휘두르던 사람이 바뀜)"));
        }

        [Fact]
        public void K13_ShovelStuckOnlyWhenPressedOverOneAndAHalfSecondsAfterRelease()
        {
            using var w = World.Start();
            var shovel = w.Add<Shovel>();
            shovel.playerHeldBy = w.Me; shovel.reelingUp = true;
            Set(shovel, "previousPlayerHeldBy", w.Me);
            // Releasing the button starts the timer. After 72 steps a press is still too soon, so
            // reelingUp stays set.
            shovel.ItemActivate(true, false);
            Engine.Run(72);
            shovel.ItemActivate(true, true);
            Assert.True(shovel.reelingUp);
            // After 24 more steps, 96 in total, the window has passed. But a press while the
            // button counts as held still doesn't free the shovel.
            Engine.Run(24);
            shovel.isHoldingButton = true;
            shovel.ItemActivate(true, true);
            Assert.True(shovel.reelingUp);
            // A press with the button not held, past the window, clears reelingUp.
            shovel.isHoldingButton = false;
            shovel.ItemActivate(true, true);
            Assert.False(shovel.reelingUp);
        }

        /// <summary>
        /// Builds a raycast hit on an enemy's collider with the given distance and a point that far
        /// along z. It adds an EnemyAICollisionDetect that points back at the enemy, so hit
        /// filtering can find the enemy script.
        /// </summary>
        static RaycastHit Hit(EnemyAI e, float dist)
        {
            var col = e.gameObject.GetComponent<EnemyAICollisionDetect>() ?? e.gameObject.AddComponent<EnemyAICollisionDetect>();
            col.mainScript = e;
            return new RaycastHit { collider = e.gameObject.GetComponent<Collider>() ?? e.gameObject.AddComponent<BoxCollider>(), distance = dist, point = new Vector3(0, 0, dist) };
        }

        [Fact]
        public void K13_ShotgunKeepsNearestHitPerEnemyKillableFirstDeadDropped()
        {
            using var w = World.Start();
            var gun = w.Add<ShotgunItem>();
            // Local helper that gives each enemy its own EnemyType and sets whether it can die.
            EnemyAI Enemy<T>(bool canDie = true) where T : EnemyAI { var e = w.Add<T>(); e.enemyType = ScriptableObject.CreateInstance<EnemyType>(); e.enemyType.canDie = canDie; return e; }
            var blob = Enemy<BlobAI>(false); var a = Enemy<CrawlerAI>(); var b = Enemy<FlowermanAI>(); var dead = Enemy<HoarderBugAI>();
            dead.isEnemyDead = true;
            // Hits before filtering: blob (can't die) at 2, crawler a at 9, dead bug at 1,
            // flowerman b at 5, a again at 3, and one empty hit.
            var raw = new[] { Hit(blob, 2), Hit(a, 9), Hit(dead, 1), Hit(b, 5), Hit(a, 3), default(RaycastHit) };
            Set(gun, "enemyColliders", raw);
            int count = 6;
            // Expected result: 3 hits, ordered 3, 5, 2. Each enemy keeps only its nearest hit (a
            // at 3, not 9). Killable enemies come before the blob, and the dead bug and the empty
            // hit are dropped.
            MeleeFix.PrepShotgun(gun, Vector3.zero, ref count);
            Assert.Equal(3, count);
            Assert.Equal(new float[] { 3, 5, 2 }, raw.Take(3).Select(h => h.distance));
            // With the shotgun fix off, the count is set to MeleeFix.VanillaTargets whatever value
            // it held before (60 here). The setting goes back on in finally.
            MeleeFix.Shotgun.Value = false;
            try { count = 60; MeleeFix.PrepShotgun(gun, Vector3.zero, ref count); } finally { MeleeFix.Shotgun.Value = true; }
            Assert.Equal(MeleeFix.VanillaTargets, count);
        }

        [Fact]
        public void K13_HitListDropsRepeatsAndDeadOrGroundOnlyColliders()
        {
            using var w = World.Start();
            var a = w.Add<CrawlerAI>(); var dead = w.Add<CrawlerAI>(); var ground = w.Add<CrawlerAI>();
            dead.isEnemyDead = true;
            var wall = new RaycastHit { collider = w.Add<BoxCollider>(), distance = 4 };
            var gh = Hit(ground, 6);
            ground.GetComponent<EnemyAICollisionDetect>().onlyCollideWhenGrounded = true;
            // Inputs: a at 1, a wall at 4, a again at 2, a dead crawler at 3, and a crawler whose
            // detector only collides when grounded at 6.
            var hits = new List<RaycastHit> { Hit(a, 1), wall, Hit(a, 2), Hit(dead, 3), gh };
            // Only a at 1 and the wall at 4 must remain. The repeat of a, the dead enemy and the
            // grounded-only collider are removed in place, and the order is kept.
            MeleeFix.FilterHits(hits);
            Assert.Equal(new float[] { 1, 4 }, hits.Select(h => h.distance));
        }

        /// <summary>
        /// Jetpack held by the local player, with separate sources for thrust and beeps so each
        /// doppler level can be checked on its own.
        /// </summary>
        JetpackItem Jetpack(World w)
        {
            var jet = w.Add<JetpackItem>();
            jet.jetpackAudio = Src(jet); jet.jetpackBeepsAudio = jet.gameObject.AddComponent<AudioSource>();
            jet.playerHeldBy = w.Me;
            return jet;
        }

        [Fact]
        public void K13_JetpackInUseFollowsThrustAndHolderHearsNoDoppler()
        {
            using var w = World.Start();
            var jet = Jetpack(w);
            // While thrust is on and the local player holds it, the jetpack counts as in use. The
            // thrust source has doppler 0 and useCooldown is 0.3.
            Set(jet, "jetpackActivated", true);
            Engine.Step();
            Assert.True(jet.isBeingUsed);
            Assert.Equal(0f, jet.jetpackAudio.dopplerLevel);
            Assert.Equal(0.3f, jet.useCooldown);
            // Held by another player with thrust off, it is not in use and the beeps keep doppler
            // 1.
            jet.playerHeldBy = w.Round.allPlayerScripts[2];
            Set(jet, "jetpackActivated", false);
            Engine.Step();
            Assert.False(jet.isBeingUsed);
            Assert.Equal(1f, jet.jetpackBeepsAudio.dopplerLevel);
            // Discarding must zero the stored forces, here (3,4,0), so no thrust carries over
            // after the drop.
            Set(jet, "forces", new Vector3(3, 4, 0));
            jet.DiscardItem();
            Assert.Equal(Vector3.zero, F<Vector3>(jet, "forces"));
        }

        [Fact]
        public void K13_JetpackBeepsStopWhenOffAndWarnOnLowBattery()
        {
            using var w = World.Start();
            var jet = Jetpack(w);
            jet.jetpackLowBatteriesSFX = AudioClip.Create("low", 1, 1, 44100, false);
            jet.jetpackBeepsAudio.Play();
            // With thrust off, SetJetpackAudios stops beeps that were already playing.
            Call(jet, "SetJetpackAudios");
            Assert.False(jet.jetpackBeepsAudio.isPlaying);
            Set(jet, "jetpackActivated", true);
            // Thrust on with a 0.1 battery charge plays the low-battery clip on the beeps source.
            jet.insertedBattery = new Battery { charge = 0.1f };
            Call(jet, "SetJetpackAudios");
            Assert.True(jet.jetpackBeepsAudio.isPlaying);
            Assert.Same(jet.jetpackLowBatteriesSFX, jet.jetpackBeepsAudio.clip);
            // A full 1.0 charge stops the low-battery beeps again.
            jet.insertedBattery.charge = 1f;
            Call(jet, "SetJetpackAudios");
            Assert.False(jet.jetpackBeepsAudio.isPlaying);
        }

        [Fact]
        public void K13_MeleeAndJetpackRewrites_TranspilerOnlyWarnOnStandIn()
        {
            // The shovel, shotgun and jetpack methods must be patched. The shotgun and jetpack
            // patches that couldn't find their code pattern log the matching Korean warnings.
            Assert.True(Patched(typeof(Shovel), "HitShovel"));
            Assert.True(Patched(typeof(ShotgunItem), "ShootGun"));
            Assert.True(Patched(typeof(JetpackItem), "JetpackEffect"));
            Assert.Contains(started.Log, l => l.Contains("근접 무기 수정: 산탄총 일부 패치 위치 못 찾음"));
            Assert.Contains(started.Log, l => l.Contains("controller JetpackFixes: 화면 흔들림 위치 못 찾음"));
        }

        // ------------------------------------------------------------------ K14 shadow throttling
        static Camera Cam(World w)
        {
            // Adds a camera and makes it the round's active camera, so distance checks measure
            // from it.
            var cam = w.Add<Camera>();
            w.Round.activeCamera = cam;
            return cam;
        }

        /// <summary>
        /// The lamp's GameObject is made outside the World, so each test destroys it itself in
        /// finally. Hard shadows make the light a shadow caster for the runner to manage.
        /// </summary>
        static HDAdditionalLightData Lamp(World w, LightType type, Vector3 at)
        {
            var g = new GameObject("lamp");
            g.transform.position = at;
            var l = g.AddComponent<Light>();
            l.type = type; l.shadows = LightShadows.Hard;
            return g.AddComponent<HDAdditionalLightData>();
        }

        [Fact]
        public void K14_FarLampIsCachedAndToggleKeyGivesItBack()
        {
            using var w = World.Start();
            Cam(w);
            // A still spot lamp 40 units ahead is switched to OnDemand shadows after 11 steps.
            var hd = Lamp(w, LightType.Spot, new Vector3(0, 0, 40));
            try
            {
                Engine.Run(11);
                Assert.Equal(ShadowUpdateMode.OnDemand, hd.shadowUpdateMode);
                // F4 turns throttling off at runtime. It sets the lamp back to EveryFrame at once
                // and logs "controller ShadowThrottle OFF".
                Press(Key.F4);
                Assert.False(ShadowRunner.RuntimeOn);
                Assert.Equal(ShadowUpdateMode.EveryFrame, hd.shadowUpdateMode);
                Assert.Contains(started.Log, l => l.EndsWith("controller ShadowThrottle OFF"));
                // While throttling is off, more steps must not switch the lamp to OnDemand again.
                Engine.Run(11);
                Assert.Equal(ShadowUpdateMode.EveryFrame, hd.shadowUpdateMode);
            }
            finally { if (!ShadowRunner.RuntimeOn) Press(Key.F4); Object.Destroy(hd.gameObject); }
            // The finally block presses F4 again if throttling was left off, so later tests start
            // with it on.
            Assert.True(ShadowRunner.RuntimeOn);
        }

        [Fact]
        public void K14_LampsNearOrMovingStayVanilla()
        {
            using var w = World.Start();
            Cam(w);
            // The lamp 10 units ahead is too near. The one at 50 moves 0.1 along x every step, and
            // the one at -50 is behind the camera. All three must keep EveryFrame after 11 steps.
            var near = Lamp(w, LightType.Point, new Vector3(0, 0, 10));
            var moving = Lamp(w, LightType.Point, new Vector3(0, 0, 50));
            var behind = Lamp(w, LightType.Point, new Vector3(0, 0, -50));
            try
            {
                for (int i = 0; i < 11; i++) { moving.transform.position += new Vector3(0.1f, 0, 0); Engine.Step(); }
                Assert.Equal(ShadowUpdateMode.EveryFrame, near.shadowUpdateMode);
                Assert.Equal(ShadowUpdateMode.EveryFrame, moving.shadowUpdateMode);
                Assert.Equal(ShadowUpdateMode.EveryFrame, behind.shadowUpdateMode);
            }
            finally { Object.Destroy(near.gameObject); Object.Destroy(moving.gameObject); Object.Destroy(behind.gameObject); }
        }

        [Fact]
        public void K14_SunIsCachedAndRedrawnByCascade()
        {
            using var w = World.Start();
            Cam(w);
            // A directional light is switched to OnDemand within 2 steps. Its private requests
            // counter must then grow over 30 steps, showing redraws are still asked for.
            var sun = Lamp(w, LightType.Directional, Vector3.zero);
            try
            {
                Engine.Run(2);
                Assert.Equal(ShadowUpdateMode.OnDemand, sun.shadowUpdateMode);
                int before = F<int>(sun, "requests");
                Engine.Run(30);
                Assert.True(F<int>(sun, "requests") > before);
            }
            finally { Object.Destroy(sun.gameObject); Engine.Step(); }
        }

        [Fact]
        public void K14_ShipScrapLightsOffWhileRestingInShip()
        {
            using var w = World.Start();
            Cam(w);
            var item = w.Add<PhysicsProp>();
            // A light on a child of a ship-room scrap item is turned off while the item rests in
            // the ship, and back on once it is held.
            var bulb = new GameObject("bulb"); bulb.transform.SetParent(item.transform, false);
            var light = bulb.AddComponent<Light>();
            item.isInShipRoom = true;
            Engine.Run(2);
            Assert.False(light.enabled);
            item.isHeld = true;
            Engine.Step();
            Assert.True(light.enabled);
        }

        [Fact]
        public void K14_SmallFarCastersStopCastingUntilCameraComesBack()
        {
            using var w = World.Start();
            var cam = Cam(w);
            // A 1-unit renderer 30 units away counts as small under SmallSize 2.5, so it stops
            // casting shadows. A 20-unit renderer at 300 is too big and keeps casting.
            var small = w.Add<MeshRenderer>();
            small.bounds = new Bounds(new Vector3(0, 0, 30), Vector3.one);
            var big = w.Add<MeshRenderer>();
            big.bounds = new Bounds(new Vector3(0, 0, 300), Vector3.one * 20);
            ShadowCfg.SmallSize.Value = 2.5f;
            try
            {
                Engine.Run(40);
                Assert.Equal(ShadowCastingMode.Off, small.shadowCastingMode);
                Assert.Equal(ShadowCastingMode.On, big.shadowCastingMode);
                // Moving the camera to z 20 brings it 10 units from the small caster, and one step
                // turns its shadows back on.
                cam.transform.position = new Vector3(0, 0, 20);
                Engine.Step();
                Assert.Equal(ShadowCastingMode.On, small.shadowCastingMode);
            }
            finally { ShadowCfg.SmallSize.Value = 2f; }
        }

        [Fact]
        public void K14_PresetRewritesDetailsExceptCustom()
        {
            try
            {
                // Choosing Potato rewrites the details to a budget of 6 and sun intervals
                // "1,2,8,45".
                ShadowCfg.Preset.Value = ShadowPreset.Potato;
                Assert.Equal(6, ShadowCfg.Budget.Value);
                Assert.Equal("1,2,8,45", ShadowCfg.SunIntervals.Value);
                // Setting Custom again after the budget was changed by hand to 3 must keep the 3
                // and rewrite nothing.
                ShadowCfg.Preset.Value = ShadowPreset.Custom;
                ShadowCfg.Budget.Value = 3;
                ShadowCfg.Preset.Value = ShadowPreset.Custom;
                Assert.Equal(3, ShadowCfg.Budget.Value);
            }
            finally { ShadowCfg.Preset.Value = ShadowPreset.Balanced; }
            // The finally block chooses Balanced, and its budget of 12 shows the preset rewrote
            // the details again.
            Assert.Equal(12, ShadowCfg.Budget.Value);
        }
    }
}
