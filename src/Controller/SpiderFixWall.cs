/*
 * A Harmony postfix on SandSpiderAI.GetWallPositionForSpiderMesh re-checks the floor spot that the
 * original method picked. It only acts when that method ran and succeeded, and only on the owning
 * client whose agent is enabled and on the navmesh. A spot that SpiderFixMod.FloorOk rejects is
 * replaced by the first accepted hit from downward rays sampled toward the wall. If nothing
 * qualifies, the result is turned false, and a per-spider streak in SpiderFixMod.Data counts these
 * failures. Failures one through ten are suppressed, while the eleventh resets the count and is
 * let through.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;

namespace RENLELIO.Controller
{
    /// <summary>
    /// Fixes infinite spider-wall teleport loops by validating floor positions and tracking
    /// consecutive failures.
    /// </summary>
    [Absorbed]
    [HarmonyPatch(typeof(SandSpiderAI), "GetWallPositionForSpiderMesh")]
    internal static class SpiderFixWall
    {
        /// <summary>
        /// Harmony skips the patch when this returns false, so it applies only when the mod is on
        /// and the FloorCheck setting is true, and Init runs first.
        /// </summary>
        private static bool Prepare()
        {
            if (!SpiderFixMod.On) return false;
            SpiderFixMod.Init();
            return SpiderFixMod.FloorCheck.Value;
        }

        private static void Postfix(SandSpiderAI __instance, ref bool __result, bool __runOriginal,
                                    RaycastHit ___rayHit)
        {
            try
            {
                SandSpiderAI spider = __instance;

                // Bail conditions — don't interfere with normal behavior.
                if (!__runOriginal || !__result || !spider.IsOwner
                    || spider.agent == null || !spider.agent.enabled || !spider.agent.isOnNavMesh)
                    return;

                SpiderFixMod.Data data = SpiderFixMod.Of(spider);

                // An accepted spot replaces floorPosition with the out value and clears the
                // failure streak.
                if (SpiderFixMod.FloorOk(spider, spider.floorPosition, out Vector3 valid))
                {
                    spider.floorPosition = valid;
                    data.wallFails = 0;
                    return;
                }

                Vector3 from = ___rayHit.point;
                // The endpoint sits one wallNormal step out from the wall, at the wall's height.
                Vector3 to = spider.wallPosition + spider.wallNormal;
                to.y = spider.wallPosition.y;

                // A zero hit point is treated as no ray hit, so sampling is skipped.
                if (from != Vector3.zero)
                {
                    int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                    for (int i = 1; i <= 4; i++)
                    {
                        // Samples fall at 25, 50, 75 and 100 percent of the way; each casts 20
                        // units down and ignores triggers.
                        if (Physics.Raycast(Vector3.Lerp(from, to, i / 4f), Vector3.down,
                                            out RaycastHit hit, 20f, mask, QueryTriggerInteraction.Ignore)
                            && SpiderFixMod.FloorOk(spider, hit.point, out valid))
                        {
                            spider.floorPosition = valid;
                            data.wallFails = 0;
                            return;
                        }
                    }
                }

                // No valid position found — suppress the wall result to avoid an infinite teleport loop.
                // After too many consecutive failures, clear and let it through once to guarantee progress.
                if (++data.wallFails > 10)
                    data.wallFails = 0;
                else
                    __result = false;
            }
            catch (Exception e)
            {
                // An exception only logs a warning and leaves __result as it stood when the
                // exception was thrown.
                Ctl.Warn("SpiderPositionFix", e);
            }
        }
    }
}
