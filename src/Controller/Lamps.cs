/*
 * Keeps a cache of point and spot lamp shadows that normally redraw every frame, switching some to
 * on-demand redraws and requesting those redraws on a schedule. Register collects lamps, and Tick
 * runs once per frame with the camera. Tick drops destroyed lamps, turns cached lamps back to
 * per-frame shadows when they move, stay off screen, get disabled, come too close or fail to fit
 * the cached atlas, and requests redraws for the rest. Forced redraws go out at once, and
 * scheduled ones are capped by a per-frame budget. Every tenth frame, Promote moves the farthest
 * eligible lamps into the cache, limited by cachedCount and the learned atlas capacity, and
 * RestoreAll reverts every cached lamp.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RENLELIO.Controller
{
    /// <summary>
    /// 전구 · 가로등 캐시: OnDemand 로 전환 + 지터 갱신.
    /// </summary>
    internal static class Lamps
    {
        /// <summary>
        /// Cached is true only between Promote and Demote, and Placed means the cached atlas has
        /// confirmed a slot for the lamp. The Orig fields are captured in Promote so that Demote
        /// can put the light's own resolution settings back.
        /// </summary>
        private class Lamp
        {
            public HDAdditionalLightData Hd;
            public Light L;
            public Transform T;
            public bool Cached;
            public bool Placed;
            public bool Visible;
            public bool WasVisible;
            public bool Moving;
            /// <summary>
            /// The -99 start makes the 1 s movement window and the 2 s visibility grace in Tick see
            /// a fresh lamp as having moved and been seen long ago.
            /// </summary>
            public float LastMoved = -99f;
            public float LastVisible = -99f;
            public float BlockedUntil;
            public float LastReqTime;
            public float Dist;
            public float Score;
            public int LastReqFrame;
            public int Unplaced;
            public int OrigRes;
            public int CurRes;
            public int OrigOverride;
            public bool OrigUseOverride;
        }

        private static readonly List<Lamp> all = new List<Lamp>();
        /// <summary>
        /// known blocks registering the same light twice, and due and promote are reused every Tick
        /// instead of being allocated per frame.
        /// </summary>
        private static readonly HashSet<HDAdditionalLightData> known = new HashSet<HDAdditionalLightData>();
        private static readonly List<Lamp> due = new List<Lamp>();
        private static readonly List<Lamp> promote = new List<Lamp>();
        private static readonly Plane[] planes = new Plane[6];

        /// <summary>
        /// int.MaxValue means no atlas limit is known yet; the atlas-full branch lowers capacity,
        /// and Tick lifts it again once capacityRetry has passed.
        /// </summary>
        private static int cachedCount, capacity = int.MaxValue;
        private static float capacityRetry;

        /// <summary>
        /// Sorts in descending order, so the lamps whose redraws are most overdue take the budget
        /// first.
        /// </summary>
        private static readonly Comparison<Lamp> byScore = (a, b) => b.Score.CompareTo(a.Score);   // 밀린 큰 것부터
        private static readonly Comparison<Lamp> farFirst = (a, b) => b.Dist.CompareTo(a.Dist);    // 그림자는 먼 것부터

        public static void Register(HDAdditionalLightData hd, Light l)
        {
            // Lights that are not redrawn every frame are skipped. Clearing hasChanged means only
            // movement after registration marks the lamp as moving.
            if (known.Contains(hd) || hd.shadowUpdateMode != ShadowUpdateMode.EveryFrame) return;
            known.Add(hd);
            hd.transform.hasChanged = false;
            all.Add(new Lamp { Hd = hd, L = l, T = hd.transform });
        }

        /// <summary>
        /// Sets the redraw spacing in frames by distance band, with Mathf.Max guarding against a
        /// config value of 0 or less. Example: NearDist 10 and MidDist 30 put d = 20 in the mid
        /// band, so MidInterval is used.
        /// </summary>
        private static int Interval(float d) =>
            d < ShadowCfg.NearDist.Value ? Mathf.Max(1, ShadowCfg.NearInterval.Value)
            : d < ShadowCfg.MidDist.Value ? Mathf.Max(1, ShadowCfg.MidInterval.Value)
            : Mathf.Max(1, ShadowCfg.FarInterval.Value);

        /// <summary>거리에 맞는 그림자 해상도 (멀수록 낮춘다).</summary>
        private static int WantedRes(Lamp l, float d)
        {
            // A band value of 0 keeps the original, and Min never raises above it. Example:
            // OrigRes 512 with MidRes 256 gives 256, but MidRes 1024 gives 512.
            int d2 = d < ShadowCfg.NearDist.Value ? 0
                   : d < ShadowCfg.MidDist.Value ? ShadowCfg.MidRes.Value : ShadowCfg.FarRes.Value;
            return d2 > 0 ? Mathf.Min(l.OrigRes, d2) : l.OrigRes;   // 0 = 원본
        }

        private static void SetRes(Lamp l, int res)
        {
            l.CurRes = res;
            // Going back to the original puts back the light's own override flag and value,
            // instead of forcing an override to the original size.
            if (res == l.OrigRes) { l.Hd.SetShadowResolutionOverride(l.OrigUseOverride); l.Hd.SetShadowResolution(l.OrigOverride); }
            else { l.Hd.SetShadowResolutionOverride(true); l.Hd.SetShadowResolution(res); }
        }

        private static void Request(Lamp l)
        {
            l.Hd.RequestShadowMapRendering();
            l.LastReqFrame = ShadowRunner.Frame;
            l.LastReqTime = Time.unscaledTime;
        }

        /// <summary>
        /// Saves the original resolution before anything changes it, switches the lamp to on-demand
        /// and requests a first draw so the cache is filled. Range(0, interval) with ints returns 0
        /// to interval-1. Moving LastReqFrame back by that amount spreads lamps promoted in the
        /// same batch over different frames.
        /// </summary>
        private static void Promote(Lamp l)
        {
            var r = l.Hd.shadowResolution;
            l.OrigUseOverride = r.useOverride;
            l.OrigOverride = r.@override;
            l.OrigRes = Atlas.Punctual(l.Hd);
            l.CurRes = l.OrigRes;
            int w = WantedRes(l, l.Dist);
            if (w != l.OrigRes) SetRes(l, w);
            l.Hd.shadowUpdateMode = ShadowUpdateMode.OnDemand;
            l.Cached = true;
            l.Placed = false;
            l.Unplaced = 0;
            l.WasVisible = false;
            cachedCount++;
            Request(l);
            l.LastReqFrame -= UnityEngine.Random.Range(0, Interval(l.Dist));   // 지터 (스턴터 방지)
            if (ShadowCfg.DebugLog.Value)
                Gift.Plugin.Log.LogInfo($"shadow cache + {l.L.name} ({l.Dist:F0} m, res {l.CurRes}/{l.OrigRes}) = {cachedCount}");
        }

        private static void Demote(Lamp l, string why)
        {
            // Hd is checked because a destroyed light still passes through here. cachedCount drops
            // only when Cached was true, so repeat calls leave the count unchanged.
            if (l.Hd != null)
            {
                l.Hd.shadowUpdateMode = ShadowUpdateMode.EveryFrame;
                if (l.CurRes != l.OrigRes) SetRes(l, l.OrigRes);   // 원본으로
            }
            if (l.Cached) cachedCount--;
            l.Cached = false;
            l.Placed = false;
            if (ShadowCfg.DebugLog.Value && l.L != null)
                Gift.Plugin.Log.LogInfo($"shadow cache - {l.L.name} ({why}) = {cachedCount}");
        }

        public static void RestoreAll()
        {
            foreach (var l in all)
                if (l.Cached) Demote(l, "off");
        }

        private static bool MoverInside(Vector3 p, float r)
        {
            // The light range is padded by 1.5 and compared squared. Example: r = 5 gives 6.5² =
            // 42.25.
            float rr = (r + 1.5f) * (r + 1.5f);
            var ms = ShadowRunner.Movers;
            for (int i = 0; i < ms.Count; i++)
                if ((ms[i] - p).sqrMagnitude < rr) return true;
            return false;
        }

        public static void Tick(Camera cam)
        {
            float now = Time.unscaledTime;
            int frame = ShadowRunner.Frame;
            if (capacity != int.MaxValue && now >= capacityRetry) capacity = int.MaxValue;   // 주기적으로 다시 시도

            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            Vector3 cp = cam.transform.position;
            float near = ShadowCfg.NearDist.Value, mid = ShadowCfg.MidDist.Value;
            float far = ShadowCfg.VeryFarDist.Value, far2 = ShadowCfg.VeryFarSec.Value;
            bool nv = ShadowCfg.NearVanilla.Value;
            bool movV = ShadowCfg.MovingVanilla.Value;
            bool movRef = ShadowCfg.MoverRefresh.Value;

            due.Clear();

            // The loop runs backwards because removal swaps the last lamp into slot i. That lamp
            // has already been visited, so no lamp is skipped or handled twice.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var l = all[i];
                if (l.Hd == null || l.L == null)
                {
                    if (l.Cached) cachedCount--;
                    known.Remove(l.Hd);
                    all[i] = all[all.Count - 1]; all.RemoveAt(all.Count - 1);
                    continue;
                }
                if (!l.L.isActiveAndEnabled || l.L.shadows == LightShadows.None)
                { if (l.Cached) Demote(l, "disabled"); l.WasVisible = false; continue; }

                if (l.T.hasChanged)
                {
                    l.T.hasChanged = false;
                    l.LastMoved = now;
                }
                l.Moving = movV && now - l.LastMoved < 1f;
                Vector3 p = l.T.position;
                float rng = l.L.range;
                // A cube with sides of twice the range, centred on the lamp, is tested against the
                // camera frustum.
                l.Visible = GeometryUtility.TestPlanesAABB(planes, new Bounds(p, new Vector3(rng, rng, rng) * 2f));
                if (l.Visible) l.LastVisible = now;   // 화면에 보인 시각 — 잠깐 가려진 건 지키려고
                // Distance to the nearer half of the range, not to the centre. Example: 20 m away
                // with range 10 gives 15, and it never goes below 0.
                l.Dist = Mathf.Max(0f, Vector3.Distance(cp, p) - rng * 0.5f);

                // Lamps that are not cached only update their visibility here. The promotion pass
                // reads that later.
                if (!l.Cached)
                {
                    l.WasVisible = l.Visible;
                    continue;
                }

                if (l.Moving) { Demote(l, "moving"); continue; }
                if (now - l.LastVisible > 2f) { Demote(l, "out of view"); continue; }   // 화면에서 벗어나면 원본 그림자로
                // Promotion needs near + 3, so a lamp near the boundary is not promoted and
                // demoted in turn.
                if (nv && l.Dist < near) { Demote(l, "near"); continue; }

                if (!l.Placed)
                {
                    // After more than 20 Ticks without a slot, the atlas counts as full. Capacity
                    // becomes the number of placed cached lamps (at least 1) for 30 s, and this
                    // lamp is kept out of promotion for 10 s.
                    if (HDCachedShadowManager.instance.LightHasBeenPlacedInAtlas(l.Hd)) { l.Placed = true; }
                    else if (++l.Unplaced > 20)
                    {
                        int m = 0;
                        foreach (var x in all) if (x.Cached && x.Placed) m++;
                        capacity = Mathf.Max(1, m);
                        capacityRetry = now + 30f;
                        l.BlockedUntil = now + 10f;
                        Demote(l, "atlas full");
                        Gift.Plugin.Log.LogInfo($"controller ShadowThrottle: cached atlas full, capacity {capacity} lights");
                        continue;
                    }
                }

                // A cached lamp that is off screen, inside the 2 s grace, is not redrawn.
                if (!l.Visible) { l.WasVisible = false; continue; }

                // A redraw is forced when the lamp has just come into view or still has no
                // confirmed atlas slot.
                bool forced = !l.WasVisible || !l.Placed;
                l.WasVisible = true;

                // 거리가 가까워졌으면 (다가가는 동안은 좀 떨어진 곳에서 미리 알맞게) 해상도를 올린다
                int w = WantedRes(l, Mathf.Max(0f, l.Dist - 4f));
                // Resolution only goes up here, and subtracting 4 m does it a little before the
                // band edge. The larger map needs a new atlas slot, so placement tracking
                // restarts.
                if (w > l.CurRes) { SetRes(l, w); l.Placed = false; l.Unplaced = 0; forced = true; }

                // 뭔가 지나가고 가까우면 바로 갱신
                bool nearMover = movRef && MoverInside(p, rng);
                // Beyond MidDist a nearby mover does not force a redraw. It only raises the lamp's
                // priority below.
                if (nearMover && l.Dist < mid) forced = true;

                if (forced)
                {
                    Request(l);
                    continue;
                }

                int interval = Interval(l.Dist);
                int elapsed = frame - l.LastReqFrame;
                // At or beyond VeryFarDist the schedule counts seconds (VeryFarSec) instead of
                // frames.
                bool wish = l.Dist >= far ? now - l.LastReqTime >= far2 : elapsed >= interval;
                // A lamp with a mover nearby is due at least every 2 frames, whatever its
                // distance.
                if (nearMover && elapsed >= 2) wish = true;
                if (wish)
                {
                    // The score is how many intervals are overdue, plus 10 with a mover nearby.
                    // Example: elapsed 12 with interval 4 gives 3, or 13 with a mover.
                    l.Score = (float)elapsed / interval + (nearMover ? 10f : 0f);
                    due.Add(l);
                }
            }

            // 예산 — 밀린 것부터
            int budget = Mathf.Max(1, ShadowCfg.Budget.Value);
            // Sorting happens only when the budget cannot cover every due lamp.
            if (due.Count > budget) due.Sort(byScore);
            for (int i = 0; i < due.Count && i < budget; i++)
                Request(due[i]);

            // 승급 — 10프레임에 한 번. 멀리 있는 것부터.
            if (frame % 10 != 0) return;
            // The configured maximum and the learned atlas capacity both limit how many lamps are
            // cached.
            int cap = Mathf.Min(ShadowCfg.MaxCached.Value, capacity);
            int room = cap - cachedCount;
            if (room <= 0) return;

            promote.Clear();
            float minD = nv ? near + 3f : 0f;   // 바로 옆 것은 원본을 유지
            foreach (var l in all)
            {
                if (l.Cached || l.Hd == null || l.L == null) continue;
                if (!l.Visible || l.Moving || l.Dist < minD || now < l.BlockedUntil) continue;
                if (!l.L.isActiveAndEnabled || l.L.shadows == LightShadows.None) continue;
                // Skips lights whose update mode was changed away from per-frame elsewhere.
                if (l.Hd.shadowUpdateMode != ShadowUpdateMode.EveryFrame) continue;
                promote.Add(l);
            }
            // Farthest first, so the remaining room goes to the lamps that matter least on screen.
            promote.Sort(farFirst);
            for (int i = 0; i < promote.Count && i < room; i++)
                Promote(promote[i]);
        }
    }
}
