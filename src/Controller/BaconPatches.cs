/*
 * Keeps sound-pack replacer files loading when they reference missing mods, and improves what a
 * dead player sees through Harmony patches on HUDManager. Before the sound plugin loads a pack's
 * replacers, every "#event" named in the pack's replacer JSON files that has no mapping gets an
 * empty one. The spectate patches share static state in Spectate. HUDManager.Start resets that
 * state and hooks input, and Update runs a 0.1-second state machine that enters or exits
 * spectating. SetClock, UpdateBoxesSpectateUI and the chat hooks then read that state. Entering
 * shows a separate clock canvas, unhides the HUD with non-chat elements made transparent, and
 * labels dead crew boxes with their cause of death.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace RENLELIO.Controller
{
    // SoundAPI 리플레이서 파일이 설치되지 않은 모드의 "#이벤트"를 참조하면 그 이벤트에 빈 매핑을 넣어
    //  파일 전체가 버려지지 않게 한다.
    [Absorbed]
    [HarmonyPatch]
    internal static class BaconSoundPackMappings
    {
        /// <summary>
        /// Key of the sound plugin in the chainloader's plugin table; the patch only applies when a
        /// plugin under this key is loaded.
        /// </summary>
        private const string SoundApi = "me.loaforc.soundapi";
        /// <summary>
        /// Null until Prepare first gets past its feature checks, then caches whether the
        /// reflection lookups succeeded, so later Prepare calls return that result without
        /// repeating the lookups.
        /// </summary>
        static bool? ready;
        static MethodInfo target;
        static FieldInfo fMappings;
        static PropertyInfo pFolder, pName;

        /// <summary>
        /// Returns false when the sub-feature is disabled or the plugin is absent. Otherwise it
        /// resolves the target method, the static mappings field, and the PackFolder and Name
        /// properties on the type of the method's first parameter.
        /// </summary>
        static bool Prepare()
        {
            if (!Bacon.Sub("BaconFixer 사운드팩 매핑", "없는 모드 매핑 때문에 SoundAPI 리플레이서 파일 전체가 버려지는 문제 수정") || !Bacon.Has(SoundApi)) return false;
            if (ready.HasValue) return ready.Value;
            // Set to false before resolving, so if a lookup throws, later calls still report the
            // patch as not ready.
            ready = false;
            // A null plugin instance yields a null type, which leaves target null and ends in the
            // Skip branch below.
            var t = BepInEx.Bootstrap.Chainloader.PluginInfos[SoundApi].Instance?.GetType().Assembly
                .GetType("loaforcsSoundAPI.SoundPacks.SoundPackLoadPipeline", false);
            target = t != null ? AccessTools.Method(t, "LoadSoundReplacementCollections") : null;
            // The first parameter's type is taken as the pack-info type; Prefix reads its
            // PackFolder and Name through the properties found here.
            var info = target?.GetParameters().FirstOrDefault()?.ParameterType;
            fMappings = t != null ? AccessTools.Field(t, "mappings") : null;
            pFolder = info != null ? AccessTools.Property(info, "PackFolder") : null;
            pName = info != null ? AccessTools.Property(info, "Name") : null;
            // The field type must be exactly Dictionary<string, List<string>> because Prefix casts
            // to it. pName is not required, since it is only read with ?. for the log line.
            if (target == null || fMappings == null || pFolder == null
                || fMappings.FieldType != typeof(Dictionary<string, List<string>>))
                return Bacon.Skip("sound pack mappings", "SoundAPI layout changed");
            ready = true;
            return true;
        }

        /// <summary>
        /// Hands Harmony the method cached by Prepare, so it is only meaningful after Prepare
        /// returned true.
        /// </summary>
        static MethodBase TargetMethod() => target;

        // 리플레이서 JSON 안의 "#이벤트" 문자열
        static readonly Regex mapping = new Regex(@"""#([^""\\]+)""");

        /// <summary>
        /// __0 is the pack-info argument. This runs before the load, so the events added here are
        /// already in the static mappings dictionary when the pipeline resolves the pack's
        /// references.
        /// </summary>
        static void Prefix(object __0)
        {
            try
            {
                if (__0 == null) return;
                var mappings = fMappings.GetValue(null) as Dictionary<string, List<string>>;
                if (mappings == null) return;
                string folder = pFolder.GetValue(__0) as string;
                if (string.IsNullOrEmpty(folder)) return;
                // Only JSON files under <PackFolder>/replacers are scanned, including subfolders;
                // a pack without that folder is left untouched.
                string dir = Path.Combine(folder, "replacers");
                if (!Directory.Exists(dir)) return;
                // 새로 채운 이벤트 이름(정렬·중복 제거)
                var removed = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
                {
                    // Each match captures the text between "# and the next quote or backslash. For
                    // example, "#weather" gives ev = "weather".
                    foreach (Match m in mapping.Matches(File.ReadAllText(f)))
                    {
                        string ev = m.Groups[1].Value;
                        // Existing keys are never overwritten, so only unmapped events get an
                        // empty list. An event named in several files is added once, and the
                        // SortedSet keeps the logged names ordered and unique.
                        if (!mappings.ContainsKey(ev)) { mappings[ev] = new List<string>(); removed.Add(ev); }
                    }
                }
                // Logs only when something was added. Any exception is caught and logged as a
                // warning, so the pack load itself still proceeds.
                if (removed.Count > 0)
                    Plugin.Log.LogInfo($"controller/bacon: sound pack '{pName?.GetValue(__0)}' maps sounds of mods that aren't installed; those stay vanilla: {string.Join(", ", removed)}");
            }
            catch (Exception e) { Bacon.Warn("sound pack mappings", e); }
        }
    }

    /// <summary>사망자 관전 개선: 관전 중 시계, 사망 원인, 휠·화살표로 대상 전환, 사망자 채팅.</summary>
    internal static class Spectate
    {
        /// <summary>
        /// Feature name passed to Ctl.Use, which decides whether any spectate patch is applied.
        /// </summary>
        private const string Key = "관전 개선";
        public static BepInEx.Configuration.ConfigEntry<bool> CfgClock, CfgCause, CfgScroll, CfgChat;

        /// <summary>
        /// ghostChecked makes the reflection lookup run once per session. ghostFlag holds a bool
        /// flag field, and ghostInst holds a static instance field used when no static flag is
        /// found.
        /// </summary>
        static bool ghostChecked; static FieldInfo ghostFlag, ghostInst;

        // 폴터가이스트의 자유 카메라가 켜져 있으면 true
        public static bool GhostCam()
        {
            // The first call tries a static flag on one type, then falls back to a flag plus an
            // instance field on a second type.
            if (!ghostChecked)
            {
                ghostChecked = true;
                var t = AccessTools.TypeByName("Poltergeist.Patches");
                if (t != null) ghostFlag = AccessTools.Field(t, "camControllerActive");
                if (ghostFlag == null)
                {
                    var t2 = AccessTools.TypeByName("Poltergeist.SpectatorCamController");
                    if (t2 != null) { ghostFlag = AccessTools.Field(t2, "camControllerActive"); ghostInst = AccessTools.Field(t2, "instance"); }
                }
                if (ghostFlag != null || ghostInst != null)
                    Plugin.Log.LogInfo("controller spectate: Poltergeist found, pausing while its free camera is on");
            }
            try
            {
                // A flag that is not static is skipped, and the instance's isActiveAndEnabled is
                // used instead. Reflection errors are swallowed and count as the camera being off.
                if (ghostFlag != null && ghostFlag.IsStatic) return ghostFlag.GetValue(null) is bool b && b;
                if (ghostInst != null) { var inst = ghostInst.GetValue(null) as Behaviour; return inst != null && inst.isActiveAndEnabled; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Null when there is no network manager or no local player yet, which makes Dead false.
        /// </summary>
        public static PlayerControllerB Me => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        public static bool Dead => Me != null && Me.isPlayerDead;
        /// <summary>
        /// On is only refreshed every 0.1 s by Tick, so Active can lag the real state by up to one
        /// tick.
        /// </summary>
        public static bool Active => On && !GhostCam();

        // --- HUD 상태 머신 ---
        private static readonly AccessTools.FieldRef<HUDManager, bool> spectateUI =
            AccessTools.FieldRefAccess<HUDManager, bool>("hasLoadedSpectateUI");
        /// <summary>
        /// The HUD's private map from each spectate box animator to the player it shows; read by
        /// LabelBoxes.
        /// </summary>
        private static readonly AccessTools.FieldRef<HUDManager, Dictionary<Animator, PlayerControllerB>> boxes =
            AccessTools.FieldRefAccess<HUDManager, Dictionary<Animator, PlayerControllerB>>("spectatingPlayerBoxes");

        public static bool On;                 // 사망 중이고 본체 관전 UI가 켜졌는가(0.1초 주기 갱신)
        /// <summary>
        /// Unscaled-time deadline for the next Tick evaluation.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// True after Enter ran and before Exit; Tick only acts when the wanted state differs from
        /// it.
        /// </summary>
        private static bool inState;

        // 관전 중 시계 전용 캔버스
        private static GameObject clockGo;
        /// <summary>
        /// Text of the separate clock, copied from the HUD clock by UpdateClock.
        /// </summary>
        private static TextMeshProUGUI clockText;

        // HUD가 새로 만들어질 때(Start) 상태 초기화 — 상태 머신의 잔재가 새 HUD에 되살아나지 않게
        public static void ResetForNewHud()
        {
            // Saved alphas are dropped without being written back, and chatOpen is reset so the
            // next Enter opens the chat HUD again on the new HUD.
            inState = false; On = false;
            saved.Clear(); chatOpen = false; clockElement = null;
            // The old clock canvas is destroyed and its references nulled, so ShowClock builds a
            // fresh one.
            if (clockGo != null) UnityEngine.Object.Destroy(clockGo);
            clockGo = null; clockText = null;
        }

        /// <summary>
        /// Shared by every spectate patch's Prepare method. It returns false when the feature is
        /// off; otherwise it binds the four toggles that the patches read.
        /// </summary>
        public static bool Prep()
        {
            if (!Ctl.Use(Key, "관전 중 시계·사망 원인·휠로 대상 전환·사망자 채팅 (원본 BetterSpectator 대체, 재시작 후 적용)", "BetterSpectator", "BetterSpectator"))
                return false;
            CfgClock = Ctl.Bind("관전 시계", true, "관전 중 왼쪽 위에 시계");
            CfgCause = Ctl.Bind("관전 사망 원인", true, "관전 화면 크루 칸에 사망 원인");
            CfgScroll = Ctl.Bind("관전 휠 전환", true, "관전 중 마우스 휠·좌우 화살표로 관전 대상 전환");
            CfgChat = Ctl.Bind("사망자 채팅", true, "죽은 크루끼리 채팅, 관전 대상 주변 채팅 보기");
            return true;
        }

        // HUDManager.Update 끝에 호출. 관전에 들어가면 시계·사망자 채팅 HUD·사망 원인을 켜고,
        //  나오면 되돌린다
        public static void Tick(HUDManager hud)
        {
            // Unscaled time keeps the 0.1 s throttle independent of Time.timeScale.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.1f;
            // On ignores the free camera, but want includes it. Turning that camera on runs Exit,
            // and turning it off runs Enter again.
            On = Dead && spectateUI(hud);

            bool want = On && !GhostCam();
            if (want == inState) return;
            inState = want;
            if (want) Enter(hud); else Exit(hud);
        }

        private static void Enter(HUDManager hud)
        {
            // Each part respects its toggle. Cause labels are not removed by Exit; later
            // UpdateBoxesSpectateUI calls refresh the boxes.
            if (CfgClock.Value) ShowClock(true);
            if (CfgChat.Value) ChatHud(hud, true);
            if (CfgCause.Value) LabelBoxes(hud);
        }

        private static void Exit(HUDManager hud)
        {
            // Exit undoes both parts unconditionally; ShowClock(false) tolerates a missing canvas,
            // and ChatHud ignores a repeated close.
            ShowClock(false);
            ChatHud(hud, false);
        }

        // --- 시계(전용 캔버스) ---
        private static void ShowClock(bool show)
        {
            if (!show) { if (clockGo != null) clockGo.SetActive(false); return; }
            var hudv = HUDManager.Instance;
            var lvl = StartOfRound.Instance?.currentLevel;
            // On a level without time, this returns before the canvas is created, so clockGo can
            // stay null and UpdateClock does nothing.
            if (hudv == null || hudv.clockNumber == null || lvl == null || !lvl.planetHasTime) return;
            if (clockGo == null)
            {
                // Built once and reused: a screen-space overlay at sorting order 5, scaled against
                // 1920×1080 with Expand matching.
                clockGo = new GameObject("RENLELIO_SpectatorClock");
                var canvas = clockGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 5;
                var scaler = clockGo.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                var go = new GameObject("Time");
                go.transform.SetParent(clockGo.transform, false);
                clockText = go.AddComponent<TextMeshProUGUI>();
                clockText.font = hudv.clockNumber.font;
                clockText.fontSize = 34;
                clockText.color = hudv.clockNumber.color;
                clockText.enableWordWrapping = false;
                clockText.alignment = TextAlignmentOptions.TopLeft;
                var rt = clockText.rectTransform;
                // Pivot and anchors sit at the top-left corner, so the 400×60 box sits 24 units
                // right of and 20 units below that corner.
                rt.pivot = new Vector2(0, 1);
                rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(24, -20);
                rt.sizeDelta = new Vector2(400, 60);
            }
            // The text is filled before activation, so stale text is never shown.
            UpdateClock();
            clockGo.SetActive(true);
        }
        public static void UpdateClock()
        {
            if (clockText == null || HUDManager.Instance?.clockNumber == null) return;
            // Carriage returns are removed and line feeds become spaces, so a two-line HUD clock
            // renders on one line.
            clockText.text = (HUDManager.Instance.clockNumber.text ?? "").Replace("\r", "").Replace('\n', ' ');
        }

        // --- 사망 원인 ---
        public static void LabelBoxes(HUDManager hud)
        {
            // Called on Enter and after every UpdateBoxesSpectateUI. Only active boxes of dead
            // players are labelled.
            var dict = boxes(hud);
            if (dict == null) return;
            foreach (var kv in dict)
            {
                var box = kv.Key; var p = kv.Value;
                if (box == null || p == null || !p.isPlayerDead) continue;
                if (!box.gameObject.activeSelf) continue;
                var texts = box.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (texts.Length < 2) continue;
                // Inactive children are included. The second TextMeshPro text becomes the label,
                // and boxes with fewer than two texts are skipped.
                var tag = texts[1];
                // The fitter is added only once, which keeps repeated calls from stacking
                // components.
                if (tag.GetComponent<ContentSizeFitter>() == null)
                {
                    var f = tag.gameObject.AddComponent<ContentSizeFitter>();
                    f.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                    f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }
                tag.alignment = TextAlignmentOptions.BaselineLeft;
                // The whole text is replaced on each call, so labels never accumulate. The leading
                // newline puts the cause on the line below.
                tag.text = "\n" + Ctl.L("사망: ", "Dead: ") + Cause(p.causeOfDeath);
            }
        }

        // CauseOfDeath의 한국어 이름. 미등록은 영문 그대로
        static string Cause(CauseOfDeath c)
        {
            // In English mode the enum name is returned; in Korean, names without a case also fall
            // through to the enum name.
            if (Loc.En) return c.ToString();
            switch (c.ToString())
            {
                case "Unknown": return "알 수 없음";
                case "Bludgeoning": return "구타";
                case "Gravity": return "추락";
                case "Blast": return "폭발";
                case "Strangulation": return "교살";
                case "Suffocation": return "질식";
                case "Mauling": return "물어뜯김";
                case "Gunshots": return "총격";
                case "Crushing": return "압사";
                case "Drowning": return "익사";
                case "Abandoned": return "버려짐";
                case "Electrocution": return "감전";
                case "Kicking": return "걷어차임";
                case "Burning": return "화상";
                case "Stabbing": return "찔림";
                case "Fan": return "환풍기";
                case "Inertia": return "충돌";
                case "Snipping": return "절단";
                case "Scratching": return "할퀴임";
                default: return c.ToString();
            }
        }

        // --- 휠 전환 ---
        public static void HookInput()
        {
            // Runs at every HUD Start. OnScroll moves only when the action object changes, and it
            // is unsubscribed from the old action first, so it never fires twice.
            var act = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("SwitchItem", false);
            if (act != scrollAction)
            {
                if (scrollAction != null) scrollAction.performed -= OnScroll;
                scrollAction = act;
                if (scrollAction != null) scrollAction.performed += OnScroll;
            }
            // The arrow-key actions are created once per process and stay enabled; Cycle does the
            // state checks.
            if (left == null)
            {
                left = new InputAction("RENLELIO_SpectatePrev", InputActionType.Button, "<Keyboard>/leftArrow");
                right = new InputAction("RENLELIO_SpectateNext", InputActionType.Button, "<Keyboard>/rightArrow");
                left.performed += _ => Cycle(-1);
                right.performed += _ => Cycle(1);
                left.Enable(); right.Enable();
            }
        }
        static InputAction scrollAction, left, right;
        static float lastCycle;

        private static void OnScroll(InputAction.CallbackContext c)
        {
            // A positive scroll moves to the next player, a negative one to the previous; zero is
            // ignored.
            try { float dy = c.ReadValue<float>(); if (dy != 0) Cycle(dy > 0 ? 1 : -1); }
            catch (Exception e) { Ctl.Warn("spectate scroll", e); }
        }

        private static void Cycle(int dir)
        {
            try
            {
                // inState and Active keep the wheel and arrows inert outside spectating or while
                // the free camera is on.
                if (!CfgScroll.Value || !inState || !Active) return;
                var me = Me;
                if (me == null || me.isTypingChat || me.inTerminalMenu) return;
                if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return;   // ESC 메뉴 중 무시
                // A 0.15 s debounce shared by wheel and arrows, so one gesture moves at most one
                // player.
                if (Time.unscaledTime - lastCycle < 0.15f) return;
                lastCycle = Time.unscaledTime;
                var all = StartOfRound.Instance?.allPlayerScripts;
                if (all == null || all.Length == 0) return;
                int n = all.Length;
                // playerClientId is used as the index into allPlayerScripts; with nobody watched,
                // the search starts from index 0.
                int from = me.spectatedPlayerScript != null ? (int)me.spectatedPlayerScript.playerClientId : 0;
                for (int step = 1; step <= n; step++)
                {
                    // Wraps in both directions. For n = 4, from = 0, dir = -1, step 1: ((-1 % 4) +
                    // 4) % 4 = 3. If no candidate is alive, controlled and not self, nothing
                    // changes.
                    var cand = all[((from + dir * step) % n + n) % n];
                    if (cand == null || cand == me || cand.isPlayerDead || !cand.isPlayerControlled) continue;
                    me.spectatedPlayerScript = cand;
                    // After switching, the game's own ship-safety and spectated-effects updates
                    // run for the new target.
                    StartOfRound.Instance.SetPlayerSafeInShip();
                    me.SetSpectatedPlayerEffects(false);
                    return;
                }
            }
            catch (Exception e) { Ctl.Warn("spectate cycle", e); }
        }

        // --- 사망자 채팅 HUD ---
        private static bool chatOpen;
        private static GameObject clockElement;          // 관전 중 꺼 둔 본체 시계 캔버스

        // 관전 중 투명하게 만든 본체 HUD 요소와 원래 알파
        private static readonly Dictionary<HUDElement, float> saved = new Dictionary<HUDElement, float>();

        /// <summary>관전 중 채팅을 쓸 수 있게 본체 HUD를 켜되 채팅 외 요소는 투명하게 하고 본체 시계를 끈다.
        ///  닫을 때 원래 알파와 시계를 되돌린다.</summary>
        private static void ChatHud(HUDManager hud, bool open)
        {
            // A repeated open or close does nothing, so Enter and Exit can call this freely.
            if (open == chatOpen) return;
            chatOpen = open;
            // Every HUD element except chat, which must stay visible.
            HUDElement[] mine = { hud.Inventory, hud.PlayerInfo, hud.Tooltips, hud.InstabilityCounter, hud.Clock, hud.Compass };
            if (open)
            {
                // Unhides the HUD so the chat field can be used while dead.
                hud.HideHUD(false);
                saved.Clear();
                foreach (var e in mine)
                {
                    if (e == null || saved.ContainsKey(e)) continue;   // null 및 중복 Key 방지
                    // The original alpha is stored before zeroing, for restoring on close.
                    saved[e] = e.targetAlpha;
                    e.targetAlpha = 0;
                }
                // The HUD clock canvas is deactivated while the separate clock stands in for it.
                clockElement = (hud.Clock?.canvasGroup != null) ? hud.Clock.canvasGroup.gameObject : null;
                if (clockElement != null) clockElement.SetActive(false);
            }
            else
            {
                // Null keys are skipped, so elements destroyed meanwhile don't throw.
                foreach (var kv in saved) { if (kv.Key != null) kv.Key.targetAlpha = kv.Value; }
                saved.Clear();
                if (clockElement != null) clockElement.SetActive(true);
                clockElement = null;
                if (Dead) hud.HideHUD(true);             // 여전히 사망 중일 때만
            }
        }
        /// <summary>
        /// Read by the chat-open patch, so dead players can only open chat while the chat HUD is
        /// shown.
        /// </summary>
        public static bool ChatOpen => chatOpen;
    }

    /// <summary>HUD 생성 시 관전 상태 초기화와 입력 연결.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class SpectateStart
    {
        /// <summary>
        /// Applied only when the spectate feature is enabled.
        /// </summary>
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>
        /// Reset runs before HookInput, so the new HUD starts from a clean state with input
        /// connected.
        /// </summary>
        static void Postfix() { try { Spectate.ResetForNewHud(); Spectate.HookInput(); } catch (Exception e) { Ctl.Warn("spectate start", e); } }
    }

    /// <summary>HUD 프레임마다 관전 상태를 갱신한다(0.1초 주기).</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "Update")]
    internal static class SpectateTick
    {
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>
        /// Any failure in the state machine is logged and never breaks the HUD's Update.
        /// </summary>
        static void Postfix(HUDManager __instance) { try { Spectate.Tick(__instance); } catch (Exception e) { Ctl.Warn("spectate tick", e); } }
    }

    /// <summary>관전 중 시계 텍스트 갱신(본체 시계 문자열).</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "SetClock")]
    internal static class SpectateClock
    {
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>
        /// Keeps the separate clock in step with each SetClock; a no-op until that clock exists.
        /// </summary>
        static void Postfix() { try { Spectate.UpdateClock(); } catch (Exception e) { Ctl.Warn("spectate clock", e); } }
    }

    /// <summary>사망 원인 표시: 본체가 UpdateBoxesSpectateUI로 칸을 갱신한 뒤 바로 붙인다.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "UpdateBoxesSpectateUI")]
    internal static class SpectateCause
    {
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>
        /// This checks Dead and the free camera but not the spectate UI flag that On requires.
        /// </summary>
        static void Postfix(HUDManager __instance) { try { if (Spectate.CfgCause.Value && Spectate.Dead && !Spectate.GhostCam()) Spectate.LabelBoxes(__instance); } catch (Exception e) { Ctl.Warn("spectate cause", e); } }
    }

    /// <summary>사망자 채팅 열기: 관전 중 죽은 플레이어도 채팅 입력을 열 수 있게 한다.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "EnableChat_performed")]
    internal static class SpectateChatOpen
    {
        static bool Prepare() { return Spectate.Prep(); }
        static void Postfix(HUDManager __instance, InputAction.CallbackContext context)
        {
            try
            {
                // Runs after the game's handler and only while the chat HUD is open and spectating
                // is active.
                if (!context.performed || !Spectate.CfgChat.Value || !Spectate.ChatOpen || !Spectate.Active) return;
                var me = Spectate.Me;
                if (me == null || !me.isPlayerDead || me.isTypingChat || me.inTerminalMenu) return;
                // Cancels build mode, marks the player as typing and focuses the field, then shows
                // the chat and typing indicator.
                ShipBuildModeManager.Instance?.CancelBuildMode(true);
                me.isTypingChat = true;
                __instance.chatTextField.Select();
                __instance.PingHUDElement(__instance.Chat, 0.1f, 1f, 1f);
                __instance.typingIndicator.enabled = true;
            }
            catch (Exception e) { Ctl.Warn("spectate chat open", e); }
        }
    }

    /// <summary>
    /// Sends a dead player's typed message and closes the input, after the game's own submit
    /// handler.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
    internal static class SpectateChatSend
    {
        static bool Prepare() { return Spectate.Prep(); }
        static void Postfix(HUDManager __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (!context.performed || !Spectate.CfgChat.Value) return;
                var me = Spectate.Me;
                // Requires a dead player who is typing, so living players' submits are left to the
                // game.
                if (me == null || !me.isPlayerDead || !me.isTypingChat) return;
                string text = __instance.chatTextField.text;
                // Empty messages and those of 50 or more characters are not sent, but the field is
                // still cleared and closed below.
                if (!string.IsNullOrEmpty(text) && text.Length < 50)
                    __instance.AddTextToChatOnServer(text, (int)me.playerClientId);      // 보낸 사람: 본인 인덱스
                me.isTypingChat = false;
                __instance.chatTextField.text = "";
                EventSystem.current?.SetSelectedGameObject(null);
                __instance.PingHUDElement(__instance.Chat, 2f, 1f, 0.2f);
                __instance.typingIndicator.enabled = false;
            }
            catch (Exception e) { Ctl.Warn("spectate chat send", e); }
        }
    }

    /// <summary>
    /// Shows dead spectators messages the game would not show them.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageClientRpc")]
    internal static class SpectateChatRecv
    {
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>RPC 실행 단계에서 들어온 메시지만 다룬다. 본체가 이미 보여 주지 않은 메시지 중
        ///  죽은 보낸 사람의 것, 또는 관전 대상 본인·대상 25m 이내·무전기끼리인 것을 채팅에 추가한다.</summary>
        private static readonly System.Reflection.FieldInfo stage = HarmonyLib.AccessTools.Field(typeof(Unity.Netcode.NetworkBehaviour), "__rpc_exec_stage");
        /// <summary>
        /// Delegate to the private AddChatMessage. The last argument is always false here.
        /// </summary>
        private static readonly Action<HUDManager, string, string, int, bool> add =
            HarmonyLib.AccessTools.MethodDelegate<Action<HUDManager, string, string, int, bool>>(HarmonyLib.AccessTools.Method(typeof(HUDManager), "AddChatMessage"));

        static void Prefix(HUDManager __instance, out bool __state)
        {
            __state = false;
            // Only the execute pass of the RPC sets __state, so the message is added once on the
            // receiving side; errors leave it false.
            try { __state = stage != null && stage.GetValue(__instance)?.ToString() == "Execute"; } catch { }
        }

        static void Postfix(HUDManager __instance, string chatMessage, int playerId, bool __state)
        {
            try
            {
                if (!__state || !Spectate.CfgChat.Value || !Spectate.Active) return;
                var me = Spectate.Me;
                var all = StartOfRound.Instance?.allPlayerScripts;
                // playerId must index allPlayerScripts; out-of-range ids and own messages are
                // ignored.
                if (me == null || !me.isPlayerDead || all == null || playerId < 0 || playerId >= all.Length) return;
                var from = all[playerId];
                if (from == null || from == me) return;
                // Within 25 m of the local player, or both holding walkie-talkies.
                bool near = Vector3.Distance(me.transform.position, from.transform.position) <= 25f
                            || (me.holdingWalkieTalkie && from.holdingWalkieTalkie);
                if (from.isPlayerDead == me.isPlayerDead && near) return;                          // 본체가 이미 보여 준 메시지
                var spec = me.spectatedPlayerScript;
                // Also counts messages from the watched player, from within 25 m of them, or from
                // a walkie-talkie when both hold one.
                bool watched = spec != null && (spec == from || Vector3.Distance(spec.transform.position, from.transform.position) <= 25f
                            || (spec.holdingWalkieTalkie && from.holdingWalkieTalkie));            // 관전 대상 주변
                // Example: a living sender 40 m from the local player but 10 m from the watched
                // player gives watched = true, so the message is added. A dead sender is always
                // added unless the skip above applied.
                if (from.isPlayerDead || watched)
                    add(__instance, chatMessage, from.playerUsername, playerId, false);
            }
            catch (Exception e) { Ctl.Warn("spectate chat recv", e); }
        }
    }

    /// <summary>
    /// Appends a dead marker to the sender name of every chat line, including those added by
    /// SpectateChatRecv.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "AddChatMessage")]
    internal static class SpectateChatTag
    {
        static bool Prepare() { return Spectate.Prep(); }
        /// <summary>
        /// The name is changed through ref before AddChatMessage runs.
        /// </summary>
        static void Prefix(ref string nameOfUserWhoTyped, int playerWhoSent)
        {
            try
            {
                if (!Spectate.CfgChat.Value || string.IsNullOrEmpty(nameOfUserWhoTyped)) return;
                var all = StartOfRound.Instance?.allPlayerScripts;
                if (all == null) return;
                PlayerControllerB found = null;
                // An out-of-range id falls back to the first player whose username matches.
                if (playerWhoSent >= 0 && playerWhoSent < all.Length) found = all[playerWhoSent];
                else
                {
                    foreach (var p in all)
                    {
                        if (p != null && p.playerUsername == nameOfUserWhoTyped) { found = p; break; }
                    }
                }
                // Only dead senders get the suffix; unknown senders keep their name.
                if (found != null && found.isPlayerDead) nameOfUserWhoTyped += Ctl.L(" (사망)", " (dead)");
            }
            catch (Exception e) { Ctl.Warn("spectate chat tag", e); }
        }
    }
}
