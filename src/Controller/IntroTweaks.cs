/*
 * Patches the game's startup and menu code through Harmony: a component that stops the splash, a
 * boot-screen skip, first-launch completion, an automatic online/LAN choice and a delayed main
 * menu tidy. Every patch's Prepare first checks IntroTweaksMod.On, then calls Init so the config
 * entries exist before any Value is read, and returns the matching setting, so a patch whose
 * setting is off is never applied. IntroTweaksVersion records the game version before other Awake
 * prefixes run, and the menu tidy later writes that stored number into the version label. Each
 * failure is caught and passed to Ctl.Warn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RENLELIO.Controller
{
    /// <summary>
    /// 시작 단계 손대기 통합: 시작 로고·부팅 화면 건너뛰기, 첫 실행 설정, 메인 메뉴 정리, 버전 문구 [MODDED].
    /// </summary>
    internal static class IntroTweaksMod
    {
        public const string Name = "IntroTweaks";

        /// <summary>
        /// These stay null until Init has run, which is why every Prepare calls Init before reading
        /// any of them.
        /// </summary>
        public static ConfigEntry<bool> SkipSplash, SkipBoot, LaunchDone, AlignButtons, RemoveCredits, RemoveLanWarning, VersionText;
        public static ConfigEntry<string> AutoMode;

        /// <summary>
        /// Guards Init so entries are bound and the splash component is added only once, however
        /// many patches call it.
        /// </summary>
        private static bool started;
        /// <summary>이 plugin 이 켜져 있고 원본 모드가 없을 때만 소유.</summary>
        public static bool On { get { return Ctl.Use(Name, "켜면 시작 로고·부팅 화면을 건너뛰고 메인 메뉴를 정리 (IntroTweaks 대체, 원본이 있으면 자동으로 꺼짐)", Name, Name); } }

        /// <summary>
        /// True when at least one menu option is on; when false the menu patch is not applied at
        /// all. Init must already have run.
        /// </summary>
        public static bool MenuAny { get { return AlignButtons.Value || RemoveCredits.Value || RemoveLanWarning.Value || VersionText.Value; } }

        public static void Init()
        {
            if (started)
                return;
            started = true;
            SkipSplash = Ctl.Bind("IntroTweaks 유니티 로고 건너뛰기", true, "시작할 때 Unity 로고를 메인 스레드에서 멈춤");
            SkipBoot = Ctl.Bind("IntroTweaks 부팅 애니메이션 건너뛰기", true, "Zeekers 로고·콜드 오픈 영상 건너뛰기");
            LaunchDone = Ctl.Bind("IntroTweaks 첫 실행 설정 건너뛰기", true, "첫 실행 설정 패널을 끝난 것으로 표시해 온라인/LAN 선택 화면으로 바로 감");
            AutoMode = Ctl.Bind("IntroTweaks 자동 모드 선택", "끔", "시작 화면에서 자동으로 고를 모드: 끔 / 온라인 / LAN");
            AlignButtons = Ctl.Bind("IntroTweaks 메뉴 버튼 정렬", true, "메인 메뉴 버튼 크기·위치를 호스트 버튼에 맞춤");
            RemoveCredits = Ctl.Bind("IntroTweaks 제작진 버튼 제거", true, "메인 메뉴의 제작진(Credits) 버튼을 숨김");
            RemoveLanWarning = Ctl.Bind("IntroTweaks LAN 경고 숨김", true, "LAN 모드 경고 창과 'LAN 모드로 실행' 문구 숨김");
            VersionText = Ctl.Bind("IntroTweaks 버전 문구", true, "메인 메뉴 버전 표시를 'v(버전) [MODDED]'로 바꿈");
            // Attached to Plugin.I's game object so it updates every frame from then on; a failure
            // to add it is logged and the other settings still apply.
            if (SkipSplash.Value)
            {
                try { Plugin.I.gameObject.AddComponent<SplashSkipper>(); }
                catch (Exception e) { Ctl.Warn(Name, e); }
            }
        }

        /// <summary>다른 모드가 버전을 덮어쓰기 전의 진짜 버전(양수). 아직 모르면 -1.</summary>
        public static int RealVersion = -1;

        /// <summary>Unity 스플래시(로고)를 시작 후 최대 10초 동안 메인 스레드에서 멈춘다.</summary>
        public class SplashSkipper : MonoBehaviour
        {
            /// <summary>
            /// Measured in real time, so a changed time scale does not stretch the 10-second
            /// window.
            /// </summary>
            private float until;
            private void Start() { until = Time.realtimeSinceStartup + 10f; }
            private void Update()
            {
                try
                {
                    // Ends when the splash reports finished or the deadline passes, and removes
                    // only this component, not the game object it sits on.
                    if (SplashScreen.isFinished || Time.realtimeSinceStartup > until)
                    {
                        Destroy(this);
                        return;
                    }
                    // Repeated every frame while the window is open, so a splash still playing on
                    // a later frame is stopped then too.
                    SplashScreen.Stop(SplashScreen.StopBehavior.StopImmediate);
                }
                catch (Exception e)
                {
                    // Any exception removes the component, so a failing call is not retried and
                    // logged on every frame.
                    Ctl.Warn(IntroTweaksMod.Name, e);
                    Destroy(this);
                }
            }
        }
    }

    /// <summary>메인 메뉴 버전 문구에 쓸 진짜 버전을 다른 패치보다 먼저 저장.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(GameNetworkManager), "Awake")]
    internal static class IntroTweaksVersion
    {
        /// <summary>
        /// Applied only when the version label option is on, because RealVersion is read only for
        /// that label.
        /// </summary>
        private static bool Prepare() { if (!IntroTweaksMod.On) return false; IntroTweaksMod.Init(); return IntroTweaksMod.VersionText.Value; }

        /// <summary>
        /// First priority runs this prefix before other prefixes on Awake, so gameVersionNum is
        /// read before they can change it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(GameNetworkManager __instance)
        {
            // Only the first Awake is recorded; Math.Abs keeps the value non-negative, e.g. -50
            // becomes 50, so it never equals the -1 marker. Errors are ignored and the label then
            // falls back to the live value.
            try { if (IntroTweaksMod.RealVersion < 0) IntroTweaksMod.RealVersion = Math.Abs(__instance.gameVersionNum); }
            catch { }
        }
    }

    /// <summary>runBootUpScreen = false → Zeekers 터미널·콜드 오픈 영상 건너뜀.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(InitializeGame), "Start")]
    internal static class IntroTweaksBoot
    {
        private static bool Prepare() { if (!IntroTweaksMod.On) return false; IntroTweaksMod.Init(); return IntroTweaksMod.SkipBoot.Value; }

        private static void Prefix(InitializeGame __instance)
        {
            try
            {
                // Clearing the flag in a prefix means Start already sees it false when it decides
                // whether to run the boot screen.
                if (IntroTweaksMod.SkipBoot.Value)
                    __instance.runBootUpScreen = false;
            }
            catch (Exception e)
            {
                Ctl.Warn("IntroTweaks", e);
            }
        }
    }

    /// <summary>첫 실행 설정을 마친 것으로 표시해 온라인/LAN 선택 화면으로 바로 감.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(PreInitSceneScript), "Start")]
    internal static class IntroTweaksLaunch
    {
        private static bool Prepare() { if (!IntroTweaksMod.On) return false; IntroTweaksMod.Init(); return IntroTweaksMod.LaunchDone.Value; }

        private static void Postfix()
        {
            try
            {
                // If the settings instance does not exist yet, nothing is marked.
                if (IngamePlayerSettings.Instance != null)
                    IngamePlayerSettings.Instance.SetPlayerFinishedLaunchOptions();
            }
            catch (Exception e)
            {
                Ctl.Warn("IntroTweaks", e);
            }
        }
    }

    /// <summary>설정에 따라 온라인 또는 LAN 을 자동으로 고름.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(PreInitSceneScript), "SkipToFinalSetting")]
    internal static class IntroTweaksAutoMode
    {
        /// <summary>
        /// Always applied once On is true; the off value is handled in Postfix by doing nothing.
        /// </summary>
        private static bool Prepare() { if (!IntroTweaksMod.On) return false; IntroTweaksMod.Init(); return true; }

        private static void Postfix(PreInitSceneScript __instance)
        {
            try
            {
                // Null becomes empty, and case and surrounding spaces are dropped, so " Online "
                // still matches.
                string m = (IntroTweaksMod.AutoMode.Value ?? "").Trim().ToLowerInvariant();
                // The online value or "online" calls ChooseLaunchOption(true), "lan" calls it with
                // false, and anything else, including the off value, leaves the choice to the
                // player.
                bool lan = m == "온라인" || m == "online", local = m == "lan";
                if (lan || local)
                    __instance.ChooseLaunchOption(lan);
            }
            catch (Exception e)
            {
                Ctl.Warn("IntroTweaks", e);
            }
        }
    }

    /// <summary>메인 메뉴의 버튼 정렬·Credits 숨김·LAN 경고 숨김·버전 문구.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(MenuManager), "Start")]
    internal static class IntroTweaksMenu
    {
        private static bool Prepare() { if (!IntroTweaksMod.On) return false; IntroTweaksMod.Init(); return IntroTweaksMod.MenuAny; }

        private static void Postfix(MenuManager __instance)
        {
            try
            {
                // The init scene's MenuManager is left alone; a later menu is tidied on a
                // coroutine so the menu can finish building first.
                if (!__instance.isInitScene)
                    __instance.StartCoroutine(Tidy(__instance));
            }
            catch (Exception e)
            {
                Ctl.Warn("IntroTweaks", e);
            }
        }

        /// <summary>첫 메뉴 진입이 끝날 때까지 최대 5초 기다린 뒤 적용.</summary>
        private static IEnumerator Tidy(MenuManager mm)
        {
            // Waits while the manager reports the first menu entry, for at most 5 real seconds,
            // then one more frame before changing anything.
            float until = Time.realtimeSinceStartup + 5f;
            while (GameNetworkManager.Instance != null && GameNetworkManager.Instance.firstTimeInMenu && Time.realtimeSinceStartup < until)
                yield return null;
            yield return null;
            // Unity's null check catches a menu destroyed during the wait, e.g. by a scene change.
            if (mm == null)
                yield break;
            try { Apply(mm); }
            catch (Exception e) { Ctl.Warn("IntroTweaks", e); }
        }

        private static void Apply(MenuManager mm)
        {
            // Prefers the MainButtons child of MenuContainer and falls back to menuButtons when
            // that path is missing.
            Transform buttons = GameObject.Find("MenuContainer")?.transform.Find("MainButtons");
            if (buttons == null && mm.menuButtons != null)
                buttons = mm.menuButtons.transform;
            if (buttons != null)
            {
                // 순서: 레이아웃 → Credits. 컴포넌트를 한 번만 읽어 옮겨진 뒤 목록이 바뀌어도 영향 없게.
                List<GameObject> menu = buttons.GetComponentsInChildren<Button>(true).Select(b => b.gameObject).ToList();

                if (IntroTweaksMod.AlignButtons.Value)
                {
                    // Alignment needs a child named HostButton; without one no button is moved or
                    // resized.
                    RectTransform host = menu.FirstOrDefault(b => b.name == "HostButton")?.GetComponent<RectTransform>();
                    if (host != null)
                    {
                        Vector3 hp = host.localPosition;
                        // The host moves right by 15 first, so the loop copies the shifted x: a
                        // host at x 100 puts every button, host included, at x 115 while each
                        // keeps its own y.
                        hp.x += 15f;
                        host.localPosition = hp;
                        foreach (GameObject b in menu)
                        {
                            RectTransform rect = b.GetComponent<RectTransform>();
                            if (rect == null)
                                continue;
                            rect.sizeDelta = host.sizeDelta;
                            rect.localPosition = new Vector3(host.localPosition.x, rect.localPosition.y, host.localPosition.z);
                            TextMeshProUGUI label = b.GetComponentInChildren<TextMeshProUGUI>(true);
                            if (label == null)
                                continue;
                            // Labels stay on one line and may spill past the button instead of
                            // wrapping, with a fixed size of 15 and a rect filling the button plus
                            // 5 units on the right.
                            label.enableWordWrapping = false;
                            label.overflowMode = TextOverflowModes.Overflow;
                            label.fontSize = 15f;
                            RectTransform lr = label.rectTransform;
                            lr.anchoredPosition = Vector2.zero;
                            lr.offsetMin = Vector2.zero;
                            lr.offsetMax = new Vector2(5f, 0f);
                        }
                    }
                }

                if (IntroTweaksMod.RemoveCredits.Value)
                {
                    GameObject credits = menu.FirstOrDefault(b => b.name == "Credits");
                    // An already hidden Credits button causes no shift, so the buttons are not
                    // moved twice.
                    if (credits != null && credits.activeSelf)
                    {
                        RectTransform cr = credits.GetComponent<RectTransform>();
                        float shift = cr.rect.height * 1.3f;   // 제작진 버튼 위의 버튼들을 그만큼 내림
                        // Height and y are read before deactivation; e.g. a height of 30 gives a
                        // shift of 39, so every sibling above cy drops by 39.
                        float cy = cr.localPosition.y;
                        credits.SetActive(false);
                        foreach (GameObject b in menu)
                        {
                            // Only siblings of the same parent are moved, because localPosition
                            // values are comparable only within one parent.
                            if (b == null || b == credits || b.transform.parent != credits.transform.parent)
                                continue;
                            Vector3 p = b.transform.localPosition;
                            if (p.y > cy)
                                b.transform.localPosition = new Vector3(p.x, p.y - shift, p.z);
                        }
                    }
                }
            }

            if (IntroTweaksMod.RemoveLanWarning.Value)
            {
                // Each object is checked separately, so a menu missing one of them still hides the
                // other.
                if (mm.lanWarningContainer != null)
                    mm.lanWarningContainer.SetActive(false);
                if (mm.launchedInLanModeText != null)
                    mm.launchedInLanModeText.gameObject.SetActive(false);
            }

            if (IntroTweaksMod.VersionText.Value && mm.versionNumberText != null)
            {
                // Prefix 에서 저장한 진짜 버전이 있으면 그것, 없으면 현재 버전의 절댓값.
                int real = IntroTweaksMod.RealVersion >= 0 ? IntroTweaksMod.RealVersion : Math.Abs(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.gameVersionNum : 0);
                mm.versionNumberText.enableWordWrapping = false;
                mm.versionNumberText.overflowMode = TextOverflowModes.Overflow;
                // A stored version of 50 shows "v50" with "[MODDED]" on a second line; with
                // neither a stored version nor a manager it shows "v0".
                mm.versionNumberText.text = $"v{real}\n[MODDED]";
            }
        }
    }
}
