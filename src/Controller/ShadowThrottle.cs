/*
 * Runs a shadow-throttling controller inside the game. ShadowCfg binds its settings the first time
 * On reports the controller enabled, then overwrites the detailed values from the chosen preset.
 * Harmony postfixes on light OnEnable and item Start queue new lights in ShadowRunner.Pending and
 * hand items to ShipItemLights. ShadowRunner is one hidden MonoBehaviour that survives scene
 * loads. Each LateUpdate it reads the toggle key, restores vanilla state for any part just
 * switched off, registers pending or scene-wide lights, and collects moving players and enemies.
 * It then ticks the sun, caster, ship-light and lamp parts in that order. Atlas reads the HDRP
 * shadow init parameters once and can enlarge the cached punctual atlas, but only before the
 * pipeline exists.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace RENLELIO.Controller
{
    internal static class ShadowCfg
    {
        /// <summary>
        /// Guards BindAll so it runs once. Every ConfigEntry below stays null until On first
        /// returns true, so reading one earlier throws a NullReferenceException.
        /// </summary>
        static bool bound;

        public static ConfigEntry<ShadowPreset> Preset;
        public static ConfigEntry<Key> ToggleKey;
        public static ConfigEntry<bool> Lamps, Sun, Casters, ShipLights, MoverRefresh,
            NearVanilla, MovingVanilla, ShipRefresh, DebugLog;
        public static ConfigEntry<int> Budget, MaxCached, NearInterval, MidInterval, FarInterval,
            AtlasSize, MidRes, FarRes,
            SunBoost, SunCascades, SunRes, CastersPerFrame;
        public static ConfigEntry<float> NearDist, MidDist, VeryFarDist, VeryFarSec,
            SunAngle, SunMaxDist,
            SmallSize, SmallDist, MediumSize, MediumDist;
        public static ConfigEntry<string> SunIntervals, SunMoveLimits, SunSplits;

        const string P = "ShadowThrottle ";

        /// <summary>
        /// Every read calls Ctl.Use, and binding waits until that first returns true.
        /// ShadowLightHook.Prepare reads On before ShadowRunner.Ensure, so ToggleKey and AtlasSize
        /// are bound by the time Ensure uses them.
        /// </summary>
        public static bool On
        {
            get
            {
                bool v = Ctl.Use("그림자 최적화",
                    "그림자를 매 프레임 다시 그리지 않고 필요할 때만 갱신 (ShadowThrottle 대체, 저사양 PC 프레임 개선)",
                    "shadowthrottle", "ShadowThrottle");
                if (v && !bound) { bound = true; BindAll(); }
                return v;
            }
        }

        /// <summary>
        /// Prefixes every key with P, so all entries share the "ShadowThrottle " prefix while the
        /// generic type follows the default value.
        /// </summary>
        static ConfigEntry<T> B<T>(string key, T def, string desc)
        {
            return Ctl.Bind(P + key, def, desc);
        }

        // Every ShadowThrottle setting is a normal controller setting.
        // Preset changes refresh the automatic values immediately; Custom does not overwrite
        // anything.
        static void BindAll()
        {
            Preset = B("프리셋", ShadowPreset.Balanced,
                "Quality=약하게, Balanced=기본, Potato=저사양 최대 절약, Custom=아래 세부값 직접 사용 (Custom이 아니면 세부값을 시작할 때마다 덮어씀)");
            ToggleKey = B("전환 키", Key.F4, "게임 중 그림자 최적화 켜기/끄기 (비교용). None = 키 없음");
            Lamps = B("램프 캐시", true, "스폿·점광원 그림자를 캐시하고 거리별로 가끔 갱신");
            Sun = B("태양 캐시", true, "태양 그림자 단계별로 캐시, 먼 단계는 드물게 갱신");
            Casters = B("먼 물체 그림자 끄기", true, "작거나 중간 크기 물체는 멀면 그림자를 그리지 않음 (가까워지면 다시 켬)");
            ShipLights = B("함선 고철 조명 끄기", true, "함선 안에 놓인 고철의 조명을 끔 (손전등 제외, 들면 다시 켜짐)");
            MoverRefresh = B("움직임 감지 갱신", true,
                "플레이어·몬스터가 램프 범위 안이나 태양 단계 안에서 움직이면 그 그림자를 바로 갱신");
            NearVanilla = B("가까운 램프 원래대로", true,
                "가까운 거리 안의 램프는 캐시하지 않고 바닐라처럼 매 프레임 (가까운 그림자 끊김·깜빡임 0)");
            Budget = B("프레임당 램프 갱신 한도", 12, "정기 갱신이 한 프레임에 몰리지 않게 나눔 (움직임·첫 표시 갱신은 한도 밖)");
            MaxCached = B("캐시 램프 최대 수", 128, "동시에 캐시할 램프 수 상한 (아틀라스가 차면 자동으로 더 낮춤)");
            NearDist = B("가까운 거리", 12.0f, "이보다 가까운 램프(m)는 '가까움'");
            NearInterval = B("가까운 간격", 2, "가까운 램프 갱신 간격(프레임, '가까운 램프 원래대로'가 꺼졌을 때만)");
            MidDist = B("중간 거리", 30.0f, "이보다 가까우면 '중간', 멀면 '멂' (m)");
            MidInterval = B("중간 간격", 4, "중간 램프 갱신 간격(프레임)");
            FarInterval = B("먼 간격", 8, "먼 램프 갱신 간격(프레임)");
            VeryFarDist = B("아주 먼 거리", 60.0f, "이보다 먼 램프(m)는 프레임 대신 시간 간격으로 갱신");
            VeryFarSec = B("아주 먼 간격(초)", 1f, "아주 먼 램프 갱신 간격(초)");
            MovingVanilla = B("움직이는 조명 제외", true, "움직이는 조명(손전등·차 전조등 등)은 바닐라 그대로");
            AtlasSize = B("캐시 아틀라스 크기", 4096, "캐시 그림자 아틀라스 최소 크기 (더 작을 때만, 시작 전에만 올림. 0 = 안 건드림)");
            MidRes = B("중간 해상도", 256, "캐시된 중간 램프 그림자 해상도 상한 (0 = 원래대로)");
            FarRes = B("먼 해상도", 128, "캐시된 먼 램프 그림자 해상도 상한 (0 = 원래대로)");
            SunIntervals = B("태양 단계별 간격", "1,2,8,30", "가까운 단계부터 갱신 간격(프레임), 쉼표 구분");
            SunMoveLimits = B("태양 이동 한도", "0.5,1.5,6,15", "카메라가 이만큼(m) 움직이면 그 단계를 바로 갱신");
            SunBoost = B("태양 이동 중 즉시 단계", 2, "카메라가 움직이는 동안 매 프레임 갱신할 가까운 단계 수");
            ShipRefresh = B("함선 이동 중 전체 갱신", true, "함선 착륙·이륙 중에는 태양 그림자 전체를 매 프레임 갱신");
            SunAngle = B("태양 각도 갱신", 0.5f, "태양이 이 각도(도) 넘게 돌면 전체 갱신");
            SunCascades = B("태양 단계 수", 0, "태양 그림자 단계 수 덮어쓰기 (1~4, 0 = 게임 값)");
            SunMaxDist = B("태양 그림자 거리", 0f, "태양 그림자가 닿는 거리 덮어쓰기 (m, 0 = 게임 값)");
            SunSplits = B("태양 단계 경계", "", "단계 경계를 거리 비율로 덮어쓰기, 예: 0.05,0.15,0.4 (빈칸 = 게임 값)");
            SunRes = B("태양 해상도", 0, "태양 그림자 해상도 상한 (예: 1024, 512. 낮추기만 함, 0 = 게임 값)");
            SmallSize = B("작은 물체 크기", 2.0f, "경계 상자 대각선이 이보다 작으면 '작은 물체' (m)");
            SmallDist = B("작은 물체 거리", 25.0f, "작은 물체는 이보다 멀면 그림자 끔 (m)");
            MediumSize = B("중간 물체 크기", 8.0f, "이보다 작으면 '중간 물체', 더 크면 항상 그림자 (m)");
            MediumDist = B("중간 물체 거리", 50.0f, "중간 물체는 이보다 멀면 그림자 끔 (m)");
            CastersPerFrame = B("프레임당 검사 물체 수", 300, "한 프레임에 다시 검사할 물체 수 (부하 분산)");
            DebugLog = B("디버그 로그", false, "램프 캐시/해제를 로그에 기록");

            // The handler is attached before the first direct call, so later preset edits re-run
            // ApplyPreset at once. The direct call rewrites the detailed values at every start
            // unless the preset is Custom.
            Preset.SettingChanged += (s, e) => ApplyPreset();
            ApplyPreset();
            // A size threshold decides which objects count as small or medium, so changing one
            // queues a CasterCuller scan.
            SmallSize.SettingChanged += (s, a) => CasterCuller.QueueScan(0.5f);
            MediumSize.SettingChanged += (s, a) => CasterCuller.QueueScan(0.5f);
        }

        private static void ApplyPreset()
        {
            ShadowPreset p = Preset.Value;
            // Custom returns before any write, so hand-set detailed values survive both start-up
            // and preset changes.
            if (p == ShadowPreset.Custom) { return; }

            // Pick takes the Quality, Balanced and Potato values in that order. With Potato,
            // Budget becomes 6, while Balanced gives 12.
            Budget.Value = Pick(24, 12, 6, p);
            // Values not passed through Pick are the same for every preset and are reset to that
            // value each time.
            MaxCached.Value = 128;
            AtlasSize.Value = 4096;
            NearDist.Value = Pick(12f, 12f, 8f, p);
            NearInterval.Value = Pick(1, 2, 1, p);
            MidDist.Value = Pick(30f, 30f, 15f, p);
            MidInterval.Value = Pick(2, 4, 6, p);
            FarInterval.Value = Pick(4, 8, 20, p);
            MidRes.Value = Pick(256, 256, 128, p);
            FarRes.Value = Pick(256, 128, 64, p);
            VeryFarDist.Value = Pick(80f, 60f, 40f, p);
            VeryFarSec.Value = Pick(0.5f, 1f, 1f, p);
            SunIntervals.Value = Pick("1,1,4,15", "1,2,8,30", "1,2,8,45", p);
            SunMoveLimits.Value = Pick("0.3,1,4,10", "0.5,1.5,6,15", "0.5,1.5,6,15", p);
            SunBoost.Value = 2;
            SunCascades.Value = 0;
            SunMaxDist.Value = 0f;
            SunSplits.Value = "";
            SunRes.Value = Pick(0, 0, 512, p);
            SmallSize.Value = 2.0f;
            SmallDist.Value = Pick(40f, 25f, 15f, p);
            MediumSize.Value = 8.0f;
            MediumDist.Value = Pick(80f, 50f, 30f, p);
            Plugin.Log.LogInfo($"controller ShadowThrottle: preset {p}");
        }

        /// <summary>
        /// Puts the shared prefix on the location name so warnings from every part can be told
        /// apart in the log.
        /// </summary>
        public static void Warn(string where, Exception e)
        {
            Ctl.Warn(P + where, e);
        }

        /// <summary>
        /// Only Quality and Potato have their own case. Balanced, and any other value, falls to the
        /// default and returns b. Custom never reaches here because ApplyPreset returns first.
        /// </summary>
        private static T Pick<T>(T q, T b, T po, ShadowPreset l)
        {
            switch (l)
            {
                case ShadowPreset.Quality: return q;
                case ShadowPreset.Potato: return po;
                default: return b;
            }
        }
    }

    [HarmonyPatch(typeof(HDAdditionalLightData), "OnEnable")]
    [Absorbed]
    internal static class ShadowLightHook
    {
        /// <summary>
        /// When this returns false, Harmony skips the patch. Creating the runner here means
        /// ShadowRunner exists only if the controller was enabled when patching ran.
        /// </summary>
        static bool Prepare()
        {
            if (!ShadowCfg.On) { return false; }
            ShadowRunner.Ensure();
            return true;
        }

        static void Postfix(HDAdditionalLightData __instance)
        {
            // The light is only queued here. Registration waits for the next LateUpdate, which
            // drains Pending and clears it.
            if (__instance != null) { ShadowRunner.Pending.Add(__instance); }
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Start))]
    [Absorbed]
    internal static class ShadowItemHook
    {
        static bool Prepare()
        {
            return ShadowCfg.On;
        }

        static void Postfix(GrabbableObject __instance)
        {
            // FlashlightItem instances are never tracked, so their lights stay under vanilla
            // control.
            if (__instance != null && !(__instance is FlashlightItem))
            {
                ShipItemLights.Track(__instance);
            }
        }
    }

    class ShadowRunner : MonoBehaviour
    {
        /// <summary>
        /// Holds the single runner that Ensure creates. A second Ensure returns early while it
        /// exists.
        /// </summary>
        static ShadowRunner inst;
        /// <summary>
        /// Filled by ShadowLightHook and emptied every LateUpdate, whether the lights were
        /// registered or the controller is off.
        /// </summary>
        public static readonly List<HDAdditionalLightData> Pending = new List<HDAdditionalLightData>();
        /// <summary>
        /// Advances once per LateUpdate before any part ticks, even while the controller is off.
        /// </summary>
        public static int Frame;
        /// <summary>
        /// Flipped only by the toggle key and never written to config, so every launch of the
        /// process starts with it true.
        /// </summary>
        public static bool RuntimeOn = true;

        /// <summary>
        /// Hold the previous frame's effective on/off state for each part. A true-to-false change
        /// triggers that part's RestoreAll exactly once.
        /// </summary>
        bool lastLampsOn;
        bool lastSunOn;
        bool lastCastersOn;
        bool lastShipOn;

        public static void Ensure()
        {
            if (inst != null) { return; }
            GameObject go = new GameObject("RENLELIO_ShadowRunner");
            // HideAndDontSave keeps the object out of the hierarchy and unsaved, and
            // DontDestroyOnLoad keeps the runner alive across scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<ShadowRunner>();

            // The HDRP cached atlas has to be big before the pipeline is created.
            try { Atlas.Raise(ShadowCfg.AtlasSize.Value); }
            catch (Exception e) { ShadowCfg.Warn("atlas", e); }
            Plugin.Log.LogInfo($"controller ShadowThrottle: on (toggle {ShadowCfg.ToggleKey.Value})");
        }

        void Awake()
        {
            // Subscribing in Awake and unsubscribing in OnDestroy keeps the static sceneLoaded
            // event from calling into a destroyed runner.
            SceneManager.sceneLoaded += OnScene;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnScene;
        }

        // A new scene starts loose. Stale camera-movement memory is cleared too: the
        // tracked transforms belong to the old scene and would be stale anyway.
        void OnScene(Scene s, LoadSceneMode m)
        {
            // This makes the next LateUpdate register every light found in the new scene,
            // including lights that never passed through Pending.
            sceneScanQueued = true;
            lastPos.Clear();
            CasterCuller.QueueScan(3f);
            CasterCuller.QueueScan(15f);
            CasterCuller.QueueScan(40f);
            ShipItemLights.Prune();
        }

        static Camera GetCamera()
        {
            // The round's active camera is preferred only when it is active and enabled. Otherwise
            // Camera.main is used, which may be null.
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null && sor.activeCamera != null && sor.activeCamera.isActiveAndEnabled)
            {
                return sor.activeCamera;
            }
            return Camera.main;
        }

        void HandleToggleKey()
        {
            Keyboard kb = Keyboard.current;
            Key key = ShadowCfg.ToggleKey.Value;
            // Returns when there is no keyboard, the key is set to None, or the key was not
            // pressed this frame.
            if (kb == null || key == Key.None || !kb[key].wasPressedThisFrame) { return; }
            // not while typing in chat or the ship terminal
            PlayerControllerB plr = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (plr != null && (plr.isTypingChat || plr.inTerminalMenu)) { return; }
            // Only the runtime flag changes. LateUpdate reads it right after this call, so
            // restoring a switched-off part happens in the same frame as the key press.
            RuntimeOn = !RuntimeOn;
            Plugin.Log.LogInfo("controller ShadowThrottle " + (RuntimeOn ? "ON" : "OFF"));
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip(Ctl.L("그림자 최적화", "Shadow throttle"),
                    RuntimeOn ? Ctl.L("켜짐", "ON") : Ctl.L("꺼짐 (바닐라)", "OFF (vanilla)"),
                    false, false, "LC_Tip1");
            }
        }

        void LateUpdate()
        {
            try { HandleToggleKey(); }
            catch (Exception e) { ShadowCfg.Warn("key", e); }
            // Each part's effective state below is RuntimeOn AND its own setting. For example,
            // with Sun off in config, sunOn stays false even while the controller is on.
            Frame++;

            bool on = RuntimeOn;
            // switching a part off brings its vanilla shadows back.
            bool lampsOn = on && ShadowCfg.Lamps.Value;
            bool sunOn = on && ShadowCfg.Sun.Value;
            bool castersOn = on && ShadowCfg.Casters.Value;
            bool shipOn = on && ShadowCfg.ShipLights.Value;
            // Example: pressing the toggle while lamps are cached gives lastLampsOn true and
            // lampsOn false, so Lamps.RestoreAll runs once. On the next frame both are false and
            // nothing runs. Turning a part back on needs no call, because its Tick simply resumes.
            if (!lampsOn && lastLampsOn) { Lamps.RestoreAll(); }
            if (!sunOn && lastSunOn) { SunCache.RestoreAll(); }
            if (!castersOn && lastCastersOn) { CasterCuller.RestoreAll(); }
            if (!shipOn && lastShipOn) { ShipItemLights.RestoreAll(); }
            lastLampsOn = lampsOn;
            lastSunOn = sunOn;
            lastCastersOn = castersOn;
            lastShipOn = shipOn;

            if (!on)
            {
                // an OFF controller must not keep an ever-growing pending list
                Pending.Clear();
                return;
            }

            try
            {
                // Registration runs inside its own try, so a failure here still lets the
                // camera-dependent ticks below run.
                if (Pending.Count > 0)
                {
                    foreach (HDAdditionalLightData hd in Pending)
                    {
                        if (hd != null) { Register(hd); }
                    }
                    Pending.Clear();
                }
                if (sceneScanQueued)
                {
                    // The flag is cleared before scanning, so a scan that throws is not retried
                    // every frame.
                    sceneScanQueued = false;
                    // FindObjectsOfType returns only active objects, so lights on inactive objects
                    // are not registered by this scan.
                    foreach (HDAdditionalLightData hd in UnityEngine.Object.FindObjectsOfType<HDAdditionalLightData>())
                    {
                        Register(hd);
                    }
                }
            }
            catch (Exception e) { ShadowCfg.Warn("register", e); }

            Camera cam = GetCamera();
            // Without a camera, registration above still happens but no part ticks this frame.
            if (cam == null) { return; }

            // Movers are gathered before the sun and lamps tick, so both see this frame's list.
            // When refresh is off, the list is emptied rather than left holding old positions.
            if ((lampsOn || sunOn) && ShadowCfg.MoverRefresh.Value)
            {
                try { GatherMovers(); }
                catch (Exception e) { ShadowCfg.Warn("movers", e); Movers.Clear(); }
            }
            else
            {
                Movers.Clear();
            }

            // Each part has its own try, so one part throwing does not stop the parts after it.
            if (sunOn)
            {
                try { SunCache.Tick(cam); }
                catch (Exception e) { ShadowCfg.Warn("sun", e); }
            }
            if (castersOn)
            {
                try { CasterCuller.Tick(cam); }
                catch (Exception e) { ShadowCfg.Warn("casters", e); }
            }
            if (shipOn)
            {
                try { ShipItemLights.Tick(); }
                catch (Exception e) { ShadowCfg.Warn("ship lights", e); }
            }
            if (lampsOn)
            {
                try { Lamps.Tick(cam); }
                catch (Exception e) { ShadowCfg.Warn("lamps", e); }
            }
        }

        /// <summary>
        /// Directional lights go to SunCache, and spot and point lights go to Lamps. Any other
        /// light type, or a light data object without a Light component, is ignored.
        /// </summary>
        static void Register(HDAdditionalLightData hd)
        {
            Light L = hd.GetComponent<Light>();
            if (L == null) { return; }
            if (L.type == LightType.Directional) { SunCache.Register(hd, L); return; }
            if (L.type == LightType.Spot || L.type == LightType.Point) { Lamps.Register(hd, L); }
        }

        /// <summary>
        /// Starts true, so the very first LateUpdate registers the lights already in the scene even
        /// before any sceneLoaded event.
        /// </summary>
        private bool sceneScanQueued = true;

        /// <summary>
        /// Holds each tracked transform's last seen position. It is cleared on scene load, so
        /// movement is always measured within one scene.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> lastPos = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// World positions of this frame's movers. It is rebuilt or cleared every LateUpdate while
        /// the controller is on.
        /// </summary>
        public static readonly List<Vector3> Movers = new List<Vector3>();

        // Players and enemies that moved since the previous frame.
        static void GatherMovers()
        {
            // Only players that are controlled and alive, and enemies that are alive, are checked.
            Movers.Clear();
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null && sor.allPlayerScripts != null)
            {
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                    {
                        AddIfMoved(p.transform);
                    }
                }
            }
            RoundManager rm = RoundManager.Instance;
            if (rm != null && rm.SpawnedEnemies != null)
            {
                foreach (EnemyAI e in rm.SpawnedEnemies)
                {
                    if (e != null && !e.isEnemyDead) { AddIfMoved(e.transform); }
                }
            }
        }

        static void AddIfMoved(Transform t)
        {
            Vector3 p = t.position;
            Vector3 prev;
            // The first sighting of a transform only records its position. Nothing counts as
            // moving until its second frame.
            if (lastPos.TryGetValue(t, out prev))
            {
                // 0.0004 is 0.02 squared, so comparing squared lengths avoids a square root. A 3
                // cm step gives 0.0009, which is above the limit and counts as movement.
                if ((p - prev).sqrMagnitude > 0.0004f) { Movers.Add(p); }  // > 2 cm
            }
            lastPos[t] = p;
        }
    }

    static class Atlas
    {
        /// <summary>
        /// Read copies the values once. Later calls reuse the cached maxima and tier tables.
        /// </summary>
        static bool read;
        static int maxPunctual;
        static int maxDirectional;
        /// <summary>
        /// One entry per shadow resolution level, indexed by the light's scalable level.
        /// </summary>
        static readonly int[] punctual = new int[4];
        static readonly int[] directional = new int[4];

        static HDRenderPipelineAsset Asset
        {
            // A quality-level pipeline asset takes precedence over the default one. The cast
            // yields null when the active pipeline is not HDRP.
            get { return (QualitySettings.renderPipeline ?? GraphicsSettings.defaultRenderPipeline) as HDRenderPipelineAsset; }
        }

        static void Read()
        {
            if (read) { return; }
            read = true;
            HDRenderPipelineAsset asset = Asset;
            if (asset == null) { return; }
#pragma warning disable CS0618
            HDShadowInitParameters p = asset.currentPlatformRenderPipelineSettings.hdShadowInitParams;
#pragma warning restore CS0618
            maxPunctual = p.maxPunctualShadowMapResolution;
            maxDirectional = p.maxDirectionalShadowMapResolution;
            for (int i = 0; i < 4; i++)
            {
                // An index the tier list cannot supply becomes 0, and Effective then replaces it
                // with its fallback.
                try { punctual[i] = p.shadowResolutionPunctual[i]; }
                catch { punctual[i] = 0; }
                try { directional[i] = p.shadowResolutionDirectional[i]; }
                catch { directional[i] = 0; }
            }
        }

        public static void Raise(int wanted)
        {
            HDRenderPipelineAsset asset = Asset;
            if (asset == null)
            {
                Plugin.Log.LogWarning("controller ShadowThrottle: HDRP asset not found");
                return;
            }
            Read();
            HDShadowInitParameters p = asset.currentPlatformRenderPipelineSettings.hdShadowInitParams;
            Plugin.Log.LogInfo($"controller ShadowThrottle: cached atlas {p.cachedPunctualLightShadowAtlas}, max punctual {maxPunctual}, max directional {maxDirectional}");
            // Raise can only enlarge the atlas. For example, a 2048 atlas with wanted 4096 is
            // raised, while an 8192 atlas, or any wanted value of 0 or less, leaves the asset
            // alone.
            if (wanted <= 0 || p.cachedPunctualLightShadowAtlas >= wanted) { return; }
            if (RenderPipelineManager.currentPipeline != null)
            {
                // HDRenderPipeline copies the init parameters at construction; past that
                // point the atlas cannot grow.
                Plugin.Log.LogInfo("controller ShadowThrottle: pipeline already created, cached atlas left as is");
                return;
            }
            FieldInfo f = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");
            if (f == null) { return; }
            // RenderPipelineSettings and HDShadowInitParameters are structs, so GetValue returns a
            // boxed copy. The edited copy must be written back with SetValue to change the asset.
            RenderPipelineSettings s = (RenderPipelineSettings)f.GetValue(asset);
            HDShadowInitParameters sp = s.hdShadowInitParams;
            sp.cachedPunctualLightShadowAtlas = wanted;
#pragma warning disable CS0618
            s.hdShadowInitParams = sp;
#pragma warning restore CS0618
            f.SetValue(asset, s);
            Plugin.Log.LogInfo($"controller ShadowThrottle: cached atlas -> {wanted}");
        }

        static int Effective(HDAdditionalLightData hd, int[] levels, int max, int fallback)
        {
            Read();
            IntScalableSettingValue v = hd.shadowResolution;
            // An override wins. Otherwise the level indexes the tier table, and an out-of-range
            // level gives 0.
            int r = v.useOverride ? v.@override : (v.level >= 0 && v.level < levels.Length ? levels[v.level] : 0);
            // Example: a tier of 0 becomes the fallback, 512 for punctual lights. A 4096 override
            // with a max of 2048 returns 2048, and a max of 0 leaves the value unclamped.
            if (r <= 0) { r = fallback; }
            if (max <= 0) { return r; }
            return Mathf.Min(r, max);
        }

        public static int Punctual(HDAdditionalLightData hd)
        {
            // Punctual lights fall back to 512 when no usable resolution is found.
            return Effective(hd, punctual, maxPunctual, 512);
        }

        public static int Directional(HDAdditionalLightData hd)
        {
            // Directional lights fall back to 2048 and are clamped by the directional maximum
            // instead of the punctual one.
            return Effective(hd, directional, maxDirectional, 2048);
        }
    }

    /// <summary>
    /// 함선 고철 조명: items resting in the ship have their lights switched off, and get them back
    /// when picked up, when the part is switched off, or when they leave the ship.
    /// </summary>
    internal static class ShipItemLights
    {
        private static readonly List<GrabbableObject> items = new List<GrabbableObject>();
        private static readonly Dictionary<Light, bool> dimmed = new Dictionary<Light, bool>();

        public static void Track(GrabbableObject g)
        {
            if (g != null && !items.Contains(g) && g.GetComponentsInChildren<Light>(true).Length > 0) items.Add(g);
        }

        public static void Prune()
        {
            items.RemoveAll(g => g == null);
            foreach (Light l in new List<Light>(dimmed.Keys)) if (l == null) dimmed.Remove(l);
        }

        public static void Tick()
        {
            foreach (GrabbableObject g in items)
            {
                if (g == null) continue;
                bool rest = g.isInShipRoom && !g.isHeld;
                foreach (Light l in g.GetComponentsInChildren<Light>(true))
                {
                    if (rest && !dimmed.ContainsKey(l)) { dimmed[l] = l.enabled; l.enabled = false; }
                    else if (!rest && dimmed.TryGetValue(l, out bool was)) { l.enabled = was; dimmed.Remove(l); }
                }
            }
        }

        public static void RestoreAll()
        {
            foreach (KeyValuePair<Light, bool> d in dimmed) if (d.Key != null) d.Key.enabled = d.Value;
            dimmed.Clear();
        }
    }

    /// <summary>
    /// 먼 물체 그림자 끄기: renderers are sorted by the diagonal of their bounds into small and medium;
    /// past SmallDist or MediumDist from the camera they stop casting shadows, and cast again when
    /// the camera comes back. Larger ones are never touched. Scans are queued with a delay so objects
    /// spawned after a scene load are seen; each Tick re-checks CastersPerFrame renderers.
    /// </summary>
    internal static class CasterCuller
    {
        private static readonly List<float> scans = new List<float>();
        private static readonly List<Renderer> casters = new List<Renderer>();
        private static readonly Dictionary<Renderer, ShadowCastingMode> culled = new Dictionary<Renderer, ShadowCastingMode>();
        private static int next;

        public static void QueueScan(float delay) => scans.Add(Time.unscaledTime + delay);

        private static void Scan()
        {
            casters.Clear();
            float small = ShadowCfg.SmallSize.Value, medium = ShadowCfg.MediumSize.Value;
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r.shadowCastingMode == ShadowCastingMode.Off || culled.ContainsKey(r)) continue;
                if (r.bounds.size.magnitude < medium) casters.Add(r);
            }
            foreach (Renderer r in culled.Keys) if (r != null) casters.Add(r);
            next = 0;
        }

        public static void Tick(Camera cam)
        {
            if (scans.RemoveAll(t => t <= Time.unscaledTime) > 0) Scan();
            if (casters.Count == 0) return;
            Vector3 cp = cam.transform.position;
            float small = ShadowCfg.SmallSize.Value, smallDist = ShadowCfg.SmallDist.Value, midDist = ShadowCfg.MediumDist.Value;
            int n = Mathf.Min(Mathf.Max(1, ShadowCfg.CastersPerFrame.Value), casters.Count);
            for (int i = 0; i < n; i++, next++)
            {
                Renderer r = casters[next % casters.Count];
                if (r == null) continue;
                Bounds b = r.bounds;
                float limit = b.size.magnitude < small ? smallDist : midDist;
                bool far = (b.center - cp).magnitude > limit;
                if (far && !culled.ContainsKey(r)) { culled[r] = r.shadowCastingMode; r.shadowCastingMode = ShadowCastingMode.Off; }
                else if (!far && culled.TryGetValue(r, out ShadowCastingMode m)) { r.shadowCastingMode = m; culled.Remove(r); }
            }
            next %= casters.Count;
        }

        public static void RestoreAll()
        {
            foreach (KeyValuePair<Renderer, ShadowCastingMode> c in culled) if (c.Key != null) c.Key.shadowCastingMode = c.Value;
            culled.Clear();
        }
    }
}
