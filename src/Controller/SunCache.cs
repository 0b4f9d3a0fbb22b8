/*
 * Caches the sun's directional shadow and redraws each cascade on its own schedule, with cascade 0
 * nearest the camera. Tick runs once per frame: it drops destroyed suns, re-parses the interval
 * and distance-limit strings only when they change, and keeps one top-priority global volume for
 * the configured cascade count, distance and splits. It then reads the active cascade borders from
 * the volume stack and marks cascades that contain movers. For each sun it does a full redraw on
 * the first cached frame or on a larger rotation. Otherwise it redraws single cascades by
 * interval, by mover, during camera boost, while the ship moves, or after camera travel.
 * RestoreAll puts back modes and resolution and destroys the volume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RENLELIO.Controller
{
    /// <summary>
    /// 태양(방향광) 그림자 캐시: 캐스케이드별로 따로 갱신.
    /// 인덱스 0 이 가까운 캐스케이드.
    /// </summary>
    internal static class SunCache
    {
        /// <summary>
        /// Orig is the update mode at registration, and only suns registered as per-frame are ever
        /// cached. LastFrame and LastPos hold the frame and camera position of each cascade's last
        /// redraw, for up to four cascades.
        /// </summary>
        private class SunLight
        {
            public HDAdditionalLightData Hd;
            public Light L;
            public ShadowUpdateMode Orig;
            public bool Cached;
            public bool ResChanged;
            public bool OrigUseOverride;
            public int OrigOverride;
            public readonly int[] LastFrame = new int[4];
            public readonly Vector3[] LastPos = new Vector3[4];
            public Quaternion LastRot;
        }

        private static readonly List<SunLight> suns = new List<SunLight>();
        private static Vector3 lastCam; private static Vector3 lastShipPos; private static Quaternion lastShipRot;
        private static float shipBoostUntil;
        private static string parsed;
        /// <summary>
        /// These defaults are replaced by Parse. Cascades past the end of an array use its last
        /// entry.
        /// </summary>
        private static int[] intervals = { 1, 2, 8, 30 };   // 캐스케이드별 간격
        private static float[] moveLimits = { .5f, 1.5f, 6f, 15f };
        private static readonly bool[] dirty = new bool[4];
        private static readonly float[] borders = new float[4];
        private static GameObject volumeGo;
        private static string volumeKey;

        public static void Register(HDAdditionalLightData hd, Light l)
        {
            // A linear scan is enough here, because the number of suns is very small.
            foreach (var s in suns) if (s.Hd == hd) return;
            suns.Add(new SunLight { Hd = hd, L = l, Orig = hd.shadowUpdateMode });
        }

        private static void Parse()
        {
            // The two strings are joined into one key so that parsing runs only when either
            // changes.
            string key = ShadowCfg.SunIntervals.Value + "|" + ShadowCfg.SunMoveLimits.Value;
            if (key == parsed) return;
            parsed = key;
            try
            {
                var a = ShadowCfg.SunIntervals.Value.Split(',');
                var v = new int[a.Length];
                for (int i = 0; i < a.Length; i++) v[i] = Mathf.Max(1, int.Parse(a[i].Trim(), CultureInfo.InvariantCulture));
                // The array is replaced only after every entry parses, so a bad entry keeps the
                // previous values. Intervals are kept at 1 or more. Example: "1,2,8" with four
                // cascades gives cascade 3 the value 8.
                if (v.Length > 0) intervals = v;
            }
            catch { }
            try
            {
                var a = ShadowCfg.SunMoveLimits.Value.Split(',');
                var v = new float[a.Length];
                for (int i = 0; i < a.Length; i++) v[i] = float.Parse(a[i].Trim(), CultureInfo.InvariantCulture);
                if (v.Length > 0) moveLimits = v;
            }
            catch { }
        }

        private static void Restore(SunLight s)
        {
            // Resolution and update mode are restored separately, each only if this code changed
            // it.
            if (s.Hd == null) return;
            if (s.ResChanged)
            {
                s.Hd.SetShadowResolutionOverride(s.OrigUseOverride);
                s.Hd.SetShadowResolution(s.OrigOverride);
                s.ResChanged = false;
            }
            if (s.Cached)
            {
                s.Hd.shadowUpdateMode = s.Orig;
                s.Cached = false;
            }
        }

        public static void RestoreAll()
        {
            foreach (var s in suns) Restore(s);
            RemoveVolume();
        }

        private static void ApplyRes(SunLight s)
        {
            int r = ShadowCfg.SunRes.Value;
            // Resolution is only lowered. Example: an atlas size of 2048 with SunRes 1024
            // overrides to 1024, while SunRes 4096 leaves the light as it is. The original is
            // saved once, and the override is applied again if something else changes it.
            if (r <= 0)   // 0 = 원본
            {
                if (!s.ResChanged) return;
                s.Hd.SetShadowResolutionOverride(s.OrigUseOverride);
                s.Hd.SetShadowResolution(s.OrigOverride);
                s.ResChanged = false;
                return;
            }
            if (!s.ResChanged)
            {
                var cur = s.Hd.shadowResolution;
                if (r >= Atlas.Directional(s.Hd)) return;   // 원본이 더 낮다 — 올리지 않는다
                s.OrigUseOverride = cur.useOverride;
                s.OrigOverride = cur.@override;
                s.ResChanged = true;
            }
            // 값이 바뀌어 있으면 다시 맞춘다
            var d = s.Hd.shadowResolution;
            if (!d.useOverride || d.@override != r) { s.Hd.SetShadowResolutionOverride(true); s.Hd.SetShadowResolution(r); }
        }

        // 캐스케이드 개수 · 거리 · 구간 크기는 볼륨으로 바꾼다.
        // 우선순위가 높은 전역 볼륨을 하나 만든다.
        private static void RemoveVolume()
        {
            if (volumeGo != null)
            {
                var v = volumeGo.GetComponent<Volume>();
                if (v != null && v.sharedProfile != null) UnityEngine.Object.Destroy(v.sharedProfile);
                UnityEngine.Object.Destroy(volumeGo);
            }
            volumeGo = null;
            volumeKey = null;
        }

        private static void ApplyVolume(Camera cam)
        {
            int n = ShadowCfg.SunCascades.Value;
            float dist = ShadowCfg.SunMaxDist.Value;
            string splits = (ShadowCfg.SunSplits.Value ?? "").Trim();
            // When nothing is configured, any existing volume is removed and nothing is built.
            if (n <= 0 && dist <= 0f && splits.Length == 0)
            {
                if (volumeGo != null) RemoveVolume();
                return;
            }
            string key = n + "|" + dist + "|" + splits;
            // The volume is rebuilt only when the settings key changes.
            if (volumeGo != null && key == volumeKey) return;
            RemoveVolume();
            volumeKey = key;

            volumeGo = new GameObject("RENLELIO_ShadowSettings");
            UnityEngine.Object.DontDestroyOnLoad(volumeGo);
            // 레이어: 카메라가 볼륨을 받는 레이어에 맞춘다
            var hdcd = cam.GetComponent<HDAdditionalCameraData>();
            // The first layer the camera reads volumes from is used. Without HD camera data the
            // mask 1 selects layer 0.
            int mask = hdcd != null ? (int)hdcd.volumeLayerMask : 1;
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) { volumeGo.layer = i; break; }

            var go = volumeGo;
            var vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            vol.priority = 10000f;   // 다른 볼륨들보다 위

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var hdss = profile.Add<HDShadowSettings>(true);
            // Cascade count is clamped to 1–4, and each setting is overridden only when it is
            // configured.
            if (n > 0) hdss.cascadeShadowSplitCount.Override(Mathf.Clamp(n, 1, 4));
            if (dist > 0f) hdss.maxShadowDistance.Override(dist);
            if (splits.Length > 0)
            {
                var s = splits.Split(',');
                try
                {
                    // If a split fails to parse, a warning is logged and the splits parsed before
                    // it still apply.
                    if (s.Length > 0) hdss.cascadeShadowSplit0.Override(float.Parse(s[0].Trim(), CultureInfo.InvariantCulture));
                    if (s.Length > 1) hdss.cascadeShadowSplit1.Override(float.Parse(s[1].Trim(), CultureInfo.InvariantCulture));
                    if (s.Length > 2) hdss.cascadeShadowSplit2.Override(float.Parse(s[2].Trim(), CultureInfo.InvariantCulture));
                }
                catch { Gift.Plugin.Log.LogWarning("controller ShadowThrottle: 태양 단계 경계 값을 읽지 못함 (예: 0.05,0.15,0.4)"); }
            }
            vol.sharedProfile = profile;

            // 구간 정보가 바뀌었으니 맵을 다시 그린다
            foreach (var s in suns)
                if (s.Cached && s.Hd != null) s.Hd.RequestShadowMapRendering();
        }

        /// <summary>
        /// Per-frame entry point. It must run before the cascade decisions because it sets up
        /// parsing, the volume and the shared borders.
        /// </summary>
        public static void Tick(Camera cam)
        {
            int frame = ShadowRunner.Frame;
            float now = Time.unscaledTime;
            for (int i = suns.Count - 1; i >= 0; i--)
                if (suns[i].Hd == null || suns[i].L == null) suns.RemoveAt(i);
            if (suns.Count == 0) return;
            Parse();
            ApplyVolume(cam);

            Vector3 cp = cam.transform.position;
            // 0.0004 is 0.02 m squared, so smaller jitter is not counted as camera movement.
            bool camMoved = (cp - lastCam).sqrMagnitude > 0.0004f;
            lastCam = cp;

            // 우주선이 움직였다/돌았다 → 잠시 전부 다시
            var som = StartOfRound.Instance;
            if (som != null && som.elevatorTransform != null && ShadowCfg.ShipRefresh.Value)
            {
                var et = som.elevatorTransform;
                // Ship movement over 1 mm (1e-6 squared) or rotation over 0.01° opens a 0.5 s
                // window in which all cascades redraw.
                if ((et.position - lastShipPos).sqrMagnitude > 1e-6f || Quaternion.Angle(et.rotation, lastShipRot) > .01f)
                    shipBoostUntil = now + .5f;
                lastShipPos = et.position; lastShipRot = et.rotation;
            }
            bool shipMoving = now < shipBoostUntil;

            // 카메라가 움직였을 때만 앞쪽 캐스케이드를 매번 갱신
            int boost = camMoved ? ShadowCfg.SunBoost.Value : 0;

            // 실제 캐스케이드 개수와 경계는 볼륨에서 온다
            int nCasc = 4;
            // These defaults apply when the volume stack gives no shadow settings.
            float maxD = 150f, s0 = .05f, s1 = .15f, s2 = .3f;
            var csh = VolumeManager.instance.stack.GetComponent<HDShadowSettings>();
            if (csh != null)
            {
                nCasc = Mathf.Clamp(csh.cascadeShadowSplitCount.value, 1, 4);
                maxD = csh.maxShadowDistance.value;
                s0 = csh.cascadeShadowSplit0.value; s1 = csh.cascadeShadowSplit1.value; s2 = csh.cascadeShadowSplit2.value;
            }
            // Borders are fractions of the maximum distance, and the last active cascade ends at
            // maxD. Example: 150 with .05, .15, .3 gives 7.5, 22.5, 45, 150, and with two cascades
            // borders[1] is 150.
            borders[0] = s0 * maxD; borders[1] = s1 * maxD; borders[2] = s2 * maxD;
            borders[nCasc - 1] = maxD;

            // 움직이는 것이 들어 있는 구간은 더 자주 갱신한다
            for (int i = 0; i < 4; i++) dirty[i] = false;
            // Each mover marks only the first cascade whose border lies beyond it. Movers past
            // maxD mark none.
            foreach (var m in ShadowRunner.Movers)
            {
                float d = Vector3.Distance(m, cp);
                for (int i = 0; i < nCasc; i++)
                    if (d < borders[i]) { dirty[i] = true; break; }
            }

            foreach (var s in suns)
            {
                // Disabled or shadowless suns, and suns not per-frame at registration, are
                // restored and skipped.
                if (!s.L.isActiveAndEnabled || s.L.shadows == LightShadows.None || s.Orig != ShadowUpdateMode.EveryFrame)
                { Restore(s); continue; }

                ApplyRes(s);

                Quaternion rot = s.L.transform.rotation;
                if (!s.Cached || Quaternion.Angle(s.LastRot, rot) > ShadowCfg.SunAngle.Value)
                {
                    if (!s.Cached)
                    {
                        s.Hd.shadowUpdateMode = ShadowUpdateMode.OnDemand;
                        s.Cached = true;
                    }
                    s.Hd.RequestShadowMapRendering();   // 전체
                    s.LastRot = rot;
                    // After a full redraw, cascade i is marked as drawn i frames earlier, so the
                    // cascades come due on different frames.
                    for (int i = 0; i < 4; i++) { s.LastFrame[i] = frame - i; s.LastPos[i] = cp; }
                    continue;
                }

                for (int i = 0; i < nCasc; i++)
                {
                    int iv = intervals[Mathf.Min(i, intervals.Length - 1)];
                    // A cascade with a mover redraws four times as often, never more than once per
                    // frame. Example: 8 becomes 2, and 30 becomes 7.
                    if (dirty[i]) iv = Mathf.Max(1, iv / 4);
                    float lim = moveLimits[Mathf.Min(i, moveLimits.Length - 1)];
                    // Squared comparison against the cascade's own limit. Example: a limit of 6
                    // means more than 6 m of camera travel since that cascade was last redrawn.
                    bool move = (cp - s.LastPos[i]).sqrMagnitude > lim * lim;
                    if (shipMoving || i < boost || frame - s.LastFrame[i] >= iv || move)
                    {
                        s.Hd.RequestSubShadowMapRendering(i);   // 캐스케이드 하나만
                        s.LastFrame[i] = frame;
                        s.LastPos[i] = cp;
                    }
                }
            }
        }
    }
}
