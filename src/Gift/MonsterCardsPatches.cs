/*
 * Adds Harmony hooks that let monster cards change enemy and player behaviour. Per-frame postfixes
 * on enemy, local-player and round-manager Update hand control to MonsterCards, and kill, hit,
 * damage and new-level hooks report events to it. The remaining patches read card flags through
 * MonsterCards.On to scale stats once at Start or adjust values as the game computes them. Most
 * calls are wrapped in try/catch, so a failing card effect never throws back into the game's own
 * method.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using HarmonyLib;

namespace RENLELIO.Gift
{
    [HarmonyPatch(typeof(EnemyAI), "Update")]
    static class MC_EnemyUpdate
    {
        /// <summary>
        /// Priority 0 is Harmony's lowest, so this postfix runs after other postfixes on the same
        /// Update.
        /// </summary>
        [HarmonyPriority(0)]
        static void Postfix(EnemyAI __instance)
        {
            try { MonsterCards.EnemyUpdate(__instance); } catch { }
        }
    }
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class MC_Local
    {
        static void Postfix(PlayerControllerB __instance)
        {
            // Only the local player's own controller is handled, so these effects run once per
            // client. The two calls sit in separate try blocks so that a failure in one does not
            // skip the other.
            if (__instance == GameNetworkManager.Instance?.localPlayerController)
            {
                try { MonsterCards.LocalUpdate(__instance); } catch { }
                try { NewCards3.RemoteWatch(__instance); } catch { }
            }
        }
    }
    [HarmonyPatch(typeof(RoundManager), "Update")]
    static class MC_Host
    {
        static void Postfix() { try { MonsterCards.HostUpdate(); } catch { } }
    }
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    static class MC_Day
    {
        /// <summary>
        /// Unlike the other hooks, this call is not wrapped, so an exception here does reach the
        /// game's method.
        /// </summary>
        static void Postfix() { MonsterCards.NewDay(); }
    }
    [HarmonyPatch(typeof(EnemyAI), "KillEnemyOnOwnerClient")]
    static class MC_BeforeKill
    {
        static bool Prefix(EnemyAI __instance)
        {
            // Returning false skips the game's kill. If BeforeKill throws, the kill still goes
            // ahead.
            try { return MonsterCards.BeforeKill(__instance); } catch { return true; }
        }
    }
    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    static class MC_AfterKill
    {
        static void Postfix(EnemyAI __instance) { try { MonsterCards.AfterKill(__instance); } catch { } }
    }
    [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
    static class MC_AfterHit
    {
        static void Postfix(EnemyAI __instance) { try { MonsterCards.AfterHit(__instance); } catch { } }
    }
    [HarmonyPatch(typeof(BlobAI), "HitEnemy")]
    static class MC_AfterHitBlob
    {
        /// <summary>
        /// This patch targets BlobAI's own HitEnemy rather than the EnemyAI one.
        /// </summary>
        static void Postfix(EnemyAI __instance) { try { MonsterCards.AfterHit(__instance); } catch { } }
    }
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    static class MC_Damage
    {
        static void Prefix(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath)
        {
            // Damage is handled only on the client that owns this player. Because damageNumber is
            // passed by ref, OnDamage can change it before the game applies it.
            if (!__instance.IsOwner) return;
            try { MonsterCards.OnDamage(__instance, ref damageNumber, causeOfDeath); } catch { }
        }
    }
    [HarmonyPatch(typeof(FlowermanAI), "AvoidClosestPlayer")]
    static class MC_Bracken
    {
        /// <summary>
        /// With the card on, the prefix returns false and the game's AvoidClosestPlayer is skipped.
        /// </summary>
        static bool Prefix() { return !MonsterCards.On("mc_bracken"); }
    }
    [HarmonyPatch(typeof(CrawlerAI), "CalculateAgentSpeed")]
    static class MC_Thump
    {
        static void Postfix(CrawlerAI __instance)
        {
            var f = AccessTools.Field(typeof(CrawlerAI), "agentSpeedWithNegative");
            float v = (float)f.GetValue(__instance);
            // Only a negative speed is changed. mp_thump is checked first and wins over mc_thump:
            // it clamps the speed to 0, while mc_thump scales it, so -10 becomes -3.
            if (v >= 0) return;
            if (MonsterCards.On("mp_thump")) { f.SetValue(__instance, 0f); return; }
            if (MonsterCards.On("mc_thump")) f.SetValue(__instance, v * 0.3f);
        }
    }
    [HarmonyPatch(typeof(MouthDogAI), "DetectNoise")]
    static class MC_DogEar
    {
        /// <summary>
        /// The noise is made 1.5 times louder before the dog's own check sees it, so a loudness of
        /// 0.4 arrives as 0.6.
        /// </summary>
        static void Prefix(ref float noiseLoudness)
        {
            if (MonsterCards.On("mc_dog"))
                noiseLoudness = noiseLoudness * 1.5f;
        }
    }
    [HarmonyPatch(typeof(RadMechAI), "Start")]
    static class MC_MechStart
    {
        static void Postfix(RadMechAI __instance)
        {
            if (MonsterCards.On("mc_mech"))
            {
                __instance.fov *= 1.5f;
                __instance.fireRate *= 0.7f;
            }
        }
    }
    [HarmonyPatch(typeof(RadMechAI), "SetExplosion")]
    static class MC_MechBlast
    {
        static void Postfix(Vector3 __0, Vector3 __1)
        {
            if (!MonsterCards.On("mp_mech")) return;
            Vector3 center = __0;
            // The offset is perpendicular to __1 in the horizontal plane. For __1 = (0,0,1), the
            // cross product with up is (-1,0,0), so the side offset is (-4,0,0). A vertical __1
            // gives a zero offset, which puts both explosions on the centre.
            Vector3 side = Vector3.Cross(__1.normalized, Vector3.up) * 4f;
            Landmine.SpawnExplosion(center + side, true, 1.5f, 4.5f);
            Landmine.SpawnExplosion(center - side, true, 1.5f, 4.5f);
        }
    }
    [HarmonyPatch(typeof(SandWormAI), "EmergeFromGround")]
    static class MC_Worm
    {
        static void Postfix(SandWormAI __instance)
        {
            // Only the server spawns the extra worm, so clients don't each create one.
            if (!MonsterCards.On("mp_worm") || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            var nodes = RoundManager.Instance.outsideAINodes;
            if (nodes == null || nodes.Length == 0) return;
            // The int overload of Random.Range excludes its upper bound, so any index from 0 to
            // Length-1 can be picked.
            MonsterCards.WormSpawn(nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position, __instance);
        }
    }
    [HarmonyPatch(typeof(BushWolfEnemy), "Start")]
    static class MC_FoxStart
    {
        static void Postfix(BushWolfEnemy __instance)
        {
            if (MonsterCards.On("mc_fox")) __instance.dragForce *= 1.5f;
        }
    }
    [HarmonyPatch(typeof(BushWolfEnemy), "HitTongue")]
    static class MC_FoxTongue
    {
        static bool Prefix() { return MonsterCards.OnTongueHit(); }
    }
    [HarmonyPatch(typeof(FlowerSnakeEnemy), "Start")]
    static class MC_SnakeStart
    {
        static void Postfix(FlowerSnakeEnemy __instance)
        {
            if (MonsterCards.On("mc_snake"))
            {
                __instance.leapSpeedMultiplier *= 1.5f;
                __instance.leapVerticalMultiplier *= 1.3f;
            }
        }
    }
    [HarmonyPatch(typeof(RedLocustBees), "ResetBeeZapTimer")]
    static class MC_Bees
    {
        static void Postfix(RedLocustBees __instance)
        {
            if (MonsterCards.On("mc_bees"))
            {
                var f = AccessTools.Field(typeof(RedLocustBees), "beesZapTimer");
                // The timer the game has just reset is halved.
                f.SetValue(__instance, (float)f.GetValue(__instance) * 0.5f);
            }
        }
    }

    public class MonsterCardsGui : MonoBehaviour
    {
        /// <summary>
        /// Unity can call OnGUI several times a frame, so Gui must cope with repeated calls.
        /// </summary>
        void OnGUI()
        {
            try { MonsterCards.Gui(); } catch { }
        }
    }
}
