/*
 * Adjusts rendering through Harmony postfixes: the first-person and terminal render textures are
 * resized to W×H, HUD aspect fitters follow the screen ratio, HDRP camera frame settings and
 * volume fog are overridden, and helmet visor renderers are hidden. Each patch's Prepare checks
 * On, calls Init so the entries exist, then returns its setting, so settings are read once when
 * patching and a patch whose feature is off is never applied. FixCameraScreenWatch polls the
 * screen size from HUDManager.Update and calls OnScreenChanged, which reuses Resize, ResetAspect
 * and ApplyHud. Errors in every patch are caught and sent to Ctl.Warn.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENLELIO.Controller
{
    /// <summary>
    /// 1인칭 화면·터미널 렌더 해상도 보정, 창 크기 변경 감지, HUD 비율, 안개·AA·블룸·그림자·후처리·비네트 토글, 헬멧 바이저 숨김.
    /// </summary>
    internal static class FixCameraMod
    {
        public const string Name = "FixCameraResolution";

        public static ConfigEntry<bool> ResEnable, AutoSize, WatchScreen, UnlockHud, HideVisor;
        public static ConfigEntry<int> Width, Height;
        public static ConfigEntry<AA> Antialias;
        public static ConfigEntry<Toggle> Bloom, Shadow, PostFx, Vignette;
        public static ConfigEntry<FogMode> Fog;

        /// <summary>
        /// Lets Init bind the entries only once, since every Prepare calls it.
        /// </summary>
        private static bool inited;

        /// <summary>이 plugin 이 켜져 있고 원본 모드가 없을 때만 소유.</summary>
        public static bool On { get { return Ctl.Use(Name, "켜면 1인칭 화면·터미널을 실제 해상도로 렌더 (Fix Camera Resolution 대체, 원본이 있으면 자동으로 꺼짐). 각자 설정", Ctl.GuidFixCamera, "Fix Camera Resolution"); } }

        public static void Init()
        {
            if (inited)
                return;
            inited = true;
            ResEnable = Ctl.Bind("FixCameraResolution 해상도 보정", true, "1인칭 화면·터미널 렌더 해상도를 올림 (끄면 바닐라 860x520)");
            AutoSize = Ctl.Bind("FixCameraResolution 화면 크기 따라가기", true, "켜면 게임 창 크기, 끄면 아래 너비·높이 사용");
            Width = Ctl.Bind("FixCameraResolution 너비", 1920, "화면 크기 따라가기를 끈 경우의 렌더 너비");
            Height = Ctl.Bind("FixCameraResolution 높이", 1080, "화면 크기 따라가기를 끈 경우의 렌더 높이");
            WatchScreen = Ctl.Bind("FixCameraResolution 창 크기 변경 감지", true, "켜면 게임 중 창 크기를 바꿀 때 렌더 크기·HUD 비율을 다시 맞춤");
            UnlockHud = Ctl.Bind("FixCameraResolution HUD 비율 고정 해제", false, "켜면 HUD를 화면 비율에 맞춰 늘림 (끄면 바닐라 1.76 고정)");
            Antialias = Ctl.Bind("FixCameraResolution 안티에일리어싱", AA.None, "None / FXAA / TAA / SMAA");
            Bloom = Ctl.Bind("FixCameraResolution 블룸", Toggle.Vanilla, "Vanilla = 그대로, Disable = 끔");
            Fog = Ctl.Bind("FixCameraResolution 안개", FogMode.Disable, "Vanilla = 그대로, Hide = 볼류메트릭만 끔, Disable = 안개 끔, ForceDisable = 다시 켜져도 끔");
            Shadow = Ctl.Bind("FixCameraResolution 그림자", Toggle.Vanilla, "Vanilla = 그대로, Disable = 끔");
            PostFx = Ctl.Bind("FixCameraResolution 후처리", Toggle.Vanilla, "Vanilla = 그대로, Disable = 커스텀 패스(후처리) 끔");
            Vignette = Ctl.Bind("FixCameraResolution 비네트", Toggle.Vanilla, "Vanilla = 그대로, Disable = 끔");
            HideVisor = Ctl.Bind("FixCameraResolution 헬멧 바이저 숨김", true, "켜면 1인칭 헬멧 테두리를 숨김 (얼룩 효과는 남음)");
        }

        /// <summary>
        /// Size used by Resize: 860×520 when correction is off, the configured size clamped to
        /// 64..8192 when auto size is off (10000 becomes 8192, 0 becomes 64), otherwise the current
        /// screen size.
        /// </summary>
        public static int W { get { return !ResEnable.Value ? 860 : !AutoSize.Value ? Mathf.Clamp(Width.Value, 64, 8192) : Screen.width; } }
        public static int H { get { return !ResEnable.Value ? 520 : !AutoSize.Value ? Mathf.Clamp(Height.Value, 64, 8192) : Screen.height; } }

        /// <summary>렌더 텍스처를 교체하지 않고 크기만 다시 맞춤.</summary>
        public static void Resize(RenderTexture rt)
        {
            if (rt == null)
                return;
            int w = W, h = H;
            // An unchanged size returns early, so the texture is not released for nothing.
            if (rt.width == w && rt.height == h)
                return;
            // Unity only lets width and height change on a released texture; it is created again
            // at the new size when next used, and keeping the same object keeps existing
            // references to it valid.
            rt.Release();
            rt.width = w;
            rt.height = h;
        }

        /// <summary>
        /// True only when every graphics setting is at its neutral value, which skips the HDRP
        /// camera patch; Fog defaults to Disable, so the default config makes this false.
        /// </summary>
        public static bool HdrpVanilla { get { return Antialias.Value == AA.None && Bloom.Value == Toggle.Vanilla && Fog.Value == FogMode.Vanilla && Shadow.Value == Toggle.Vanilla && PostFx.Value == Toggle.Vanilla && Vignette.Value == Toggle.Vanilla; } }
        /// <summary>
        /// Hide is left out: it only turns off volumetrics through camera frame settings and keeps
        /// the volume's fog on.
        /// </summary>
        public static bool FogOff { get { return Fog.Value == FogMode.Disable || Fog.Value == FogMode.ForceDisable; } }

        /// <summary>HUD 비율을 화면 비율에 맞춤. 창 크기가 바뀌면 다시 불림.</summary>
        public static void ApplyHud(HUDManager hud)
        {
            // Does nothing unless UnlockHud is on, so even calls from OnScreenChanged leave the
            // fitters' ratio alone when it is off.
            if (hud == null || hud.HUDContainer == null || !UnlockHud.Value)
                return;
            // E.g. 2560×1080 gives about 2.37; a zero height falls back to 1.76 instead of
            // dividing by zero.
            float ratio = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.76f;
            AspectRatioFitter f = hud.HUDContainer.GetComponent<AspectRatioFitter>();
            if (f != null)
                f.aspectRatio = ratio;
            // A sibling named Panel, if present, gets the same ratio so it stays matched to the
            // HUD container.
            Transform panel = hud.HUDContainer.transform.parent?.Find("Panel");
            AspectRatioFitter f2 = panel != null ? panel.GetComponent<AspectRatioFitter>() : null;
            if (f2 != null)
                f2.aspectRatio = ratio;
        }

        /// <summary>볼륨 프로필의 안개를 끔.</summary>
        public static void ApplyFog(Volume v)
        {
            if (v == null || v.sharedProfile == null)
                return;
            // sharedProfile is the profile asset itself, so turning fog off here affects every
            // volume using that profile; fog that is already inactive is left as it is.
            Fog fog;
            if (v.sharedProfile.TryGet(out fog) && fog.active)
                fog.active = false;
        }

        public static void ApplyCamera(HDAdditionalCameraData cd)
        {
            if (cd == null)
                return;
            string n = cd.gameObject.name;
            // SpectateCamera is switched to custom rendering settings so the overrides below take
            // effect on it.
            if (n == "SpectateCamera")
                cd.customRenderingSettings = true;
            if (n != "UICamera")     // UI 카메라는 AA 를 건드리지 않음
            {
                // None clears the AA override, and any other mode overrides AA as enabled
                // alongside the chosen mode.
                bool aa = Antialias.Value != AA.None;
                cd.antialiasing = Antialias.Value == AA.FXAA ? HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing
                    : Antialias.Value == AA.TAA ? HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing
                    : Antialias.Value == AA.SMAA ? HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing
                    : HDAdditionalCameraData.AntialiasingMode.None;
                Set(cd, FrameSettingsField.Antialiasing, aa, aa);
            }
            // For each effect Vanilla leaves the field without an override, and Disable overrides
            // it as off. Fog controls Volumetrics, so Hide, Disable and ForceDisable all turn
            // volumetrics off here.
            Set(cd, FrameSettingsField.Bloom, Bloom.Value != Toggle.Vanilla, Bloom.Value == Toggle.Vanilla);
            Set(cd, FrameSettingsField.Volumetrics, Fog.Value != FogMode.Vanilla, Fog.Value == FogMode.Vanilla);
            Set(cd, FrameSettingsField.ShadowMaps, Shadow.Value != Toggle.Vanilla, Shadow.Value == Toggle.Vanilla);
            Set(cd, FrameSettingsField.CustomPass, PostFx.Value != Toggle.Vanilla, PostFx.Value == Toggle.Vanilla);
            Set(cd, FrameSettingsField.Vignette, Vignette.Value != Toggle.Vanilla, Vignette.Value == Toggle.Vanilla);
        }

        private static void Set(HDAdditionalCameraData cd, FrameSettingsField f, bool overridden, bool enabled)
        {
            // The mask bit decides whether this camera's value for the field is used; the value
            // set on the next line matters only when the bit is on.
            cd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = overridden;
            cd.renderingPathCustomFrameSettings.SetEnabled(f, enabled);
        }

        /// <summary>바이저(테두리)만 숨김 — HUDManager.helmetGoop 하위의 얼룩 효과는 그대로 둠.</summary>
        public static void ApplyVisor(PlayerControllerB p)
        {
            if (p == null || p.localVisor == null)
                return;
            // Only the ScavengerHelmet child of localVisor is handled; without it nothing changes.
            Transform helmet = p.localVisor.Find("ScavengerHelmet");
            if (helmet == null)
                return;
            Transform goop = HUDManager.Instance != null && HUDManager.Instance.helmetGoop != null ? HUDManager.Instance.helmetGoop.transform : null;
            foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under the helmet goop keep their state, so only the visor frame is
                // hidden.
                if (goop != null && r.transform.IsChildOf(goop))
                    continue;
                int id = r.GetInstanceID();
                // The first enabled state seen for each renderer is kept, so a later call with
                // HideVisor off restores that state instead of forcing the renderer on.
                if (!visorOrig.ContainsKey(id))
                    visorOrig[id] = r.enabled;
                r.enabled = !HideVisor.Value && visorOrig[id];
            }
        }

        /// <summary>
        /// Keyed by renderer instance ID; holds each visor renderer's enabled state from before
        /// this code first changed it.
        /// </summary>
        private static readonly Dictionary<int, bool> visorOrig = new Dictionary<int, bool>();

        public static void OnScreenChanged()
        {
            // Resize runs even when correction is off, in which case W and H give 860×520.
            Resize(IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.playerGameplayScreenTex : null);
            StartOfRound sor = StartOfRound.Instance;
            foreach (Terminal t in Object.FindObjectsByType<Terminal>(FindObjectsSortMode.None))
            {
                Resize(t.playerScreenTex);
                Resize(t.playerScreenTexHighRes);
            }
            if (sor != null && sor.allPlayerScripts != null)
            {
                // ResetAspect ends any aspect set on each gameplay camera, so the ratio is
                // recalculated after the size change.
                foreach (PlayerControllerB pl in sor.allPlayerScripts)
                    if (pl != null && pl.gameplayCamera != null)
                        pl.gameplayCamera.ResetAspect();
            }
            // The HUD is handled last and is left unchanged unless UnlockHud is on.
            ApplyHud(HUDManager.Instance);
        }

        public enum AA
        {
            None,
            FXAA,
            TAA,
            SMAA
        }

        /// <summary>
        /// Vanilla leaves fog alone, Hide only disables volumetrics per camera, Disable also turns
        /// volume fog off when a volume is enabled, and ForceDisable also goes over all volumes on
        /// every scene load.
        /// </summary>
        public enum FogMode
        {
            Vanilla,
            Hide,
            Disable,
            ForceDisable
        }

        public enum Toggle
        {
            Vanilla,
            Disable
        }
    }

    /// <summary>Terminal.Start 뒤 터미널 텍스처 크기를 맞춤.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class FixCameraTerminal
    {
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return FixCameraMod.ResEnable.Value; }

        private static void Postfix(Terminal __instance)
        {
            try
            {
                FixCameraMod.Resize(__instance.playerScreenTex);
                // The normal and high-res terminal textures both get the same W×H.
                FixCameraMod.Resize(__instance.playerScreenTexHighRes);
            }
            catch (System.Exception e)
            {
                Ctl.Warn("FixCameraResolution", e);
            }
        }
    }

    /// <summary>픽셀 해상도 설정 뒤 1인칭 화면 텍스처 크기를 맞춤.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(IngamePlayerSettings), "SetPixelResolution")]
    internal static class FixCameraPixelRes
    {
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return FixCameraMod.ResEnable.Value; }

        private static void Postfix(IngamePlayerSettings __instance)
        {
            // Runs after the game sets its pixel resolution, so this size replaces the one the
            // game chose.
            try { FixCameraMod.Resize(__instance.playerGameplayScreenTex); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }

    /// <summary>
    /// Sets the HUD aspect once when the HUD starts; later screen changes are handled by
    /// FixCameraScreenWatch.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class FixCameraHudStart
    {
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return FixCameraMod.UnlockHud.Value; }

        private static void Postfix(HUDManager __instance)
        {
            try { FixCameraMod.ApplyHud(__instance); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }

    /// <summary>창 크기 변경 감지 — 바뀌면 렌더 크기·HUD 비율을 다시 맞춤.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HUDManager), "Update")]
    internal static class FixCameraScreenWatch
    {
        /// <summary>
        /// Both start at 0, so the first HUD Update always counts as a change and runs
        /// OnScreenChanged once.
        /// </summary>
        private static int lastW, lastH;

        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return FixCameraMod.WatchScreen.Value; }

        private static void Postfix()
        {
            // This comparison runs every frame, and the work below happens only when the size
            // really changes.
            if (Screen.width == lastW && Screen.height == lastH)
                return;
            lastW = Screen.width;
            lastH = Screen.height;
            try { FixCameraMod.OnScreenChanged(); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }

    /// <summary>HDRP 카메라의 AA·효과 설정.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(HDAdditionalCameraData), "Awake")]
    internal static class FixCameraHdrp
    {
        /// <summary>
        /// Skipped when every graphics setting is Vanilla, so cameras keep their own settings.
        /// </summary>
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return !FixCameraMod.HdrpVanilla; }

        private static void Postfix(HDAdditionalCameraData __instance)
        {
            // Runs on every camera's Awake, so cameras created later in play get the same
            // settings.
            try { FixCameraMod.ApplyCamera(__instance); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }

    /// <summary>볼륨이 켜질 때 안개를 끔. ForceDisable 이면 씬을 불러올 때도 모든 볼륨에 적용.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(Volume), "OnEnable")]
    internal static class FixCameraFog
    {
        /// <summary>
        /// Removing before adding keeps a single sceneLoaded subscription even if Prepare runs more
        /// than once.
        /// </summary>
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); if (!FixCameraMod.FogOff) return false; if (FixCameraMod.Fog.Value == FixCameraMod.FogMode.ForceDisable) { SceneManager.sceneLoaded -= OnScene; SceneManager.sceneLoaded += OnScene; } return true; }

        private static void OnScene(Scene s, LoadSceneMode m)
        {
            try
            {
                // Inactive volumes are included, so their fog is already off when they are enabled
                // later.
                foreach (Volume v in Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    FixCameraMod.ApplyFog(v);
            }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }

        private static void Postfix(Volume __instance)
        {
            // Covers volumes enabled after a load in both fog-off modes, not only ForceDisable.
            try { FixCameraMod.ApplyFog(__instance); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }

    /// <summary>플레이어 시작 때 헬멧 바이저 표시를 맞춤.</summary>
    [Absorbed]
    [HarmonyPatch(typeof(PlayerControllerB), "Start")]
    internal static class FixCameraVisor
    {
        private static bool Prepare() { if (!FixCameraMod.On) return false; FixCameraMod.Init(); return FixCameraMod.HideVisor.Value; }

        private static void Postfix(PlayerControllerB __instance)
        {
            // The visor state is applied once per player at Start.
            try { FixCameraMod.ApplyVisor(__instance); }
            catch (System.Exception e) { Ctl.Warn("FixCameraResolution", e); }
        }
    }
}
