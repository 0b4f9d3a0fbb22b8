/*
 * Defines a batch of perk cards and the code that makes them work. Register adds the cards to the
 * shared card list, chains the other batches, applies localisation and then makes the ban cards
 * depend on Ban.CanGrow. Harmony patches apply the effects: some after level generation, some
 * every frame for the local player, and some on the host or when the game calls a specific method.
 * Each check reads NewCards.On, which scans the owned cards for an effect key. Ban holds the ban
 * state and turns it into a string and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using HarmonyLib;
using GameNetcodeStuff;

namespace RENLELIO.Gift
{
    public static class NewCards
    {
        /// <summary>
        /// This is a linear scan of the owned cards on every call. Per-frame callers pay that cost
        /// each frame.
        /// </summary>
        public static bool On(string fx) => Plugin.Owned.Any(c => c.Fx == fx);

        static Card T(string id, string cat, Rarity r, string name, string desc, string fx)
            => new Card { Id = id, Category = cat, Rarity = r, Name = name, Desc = desc, Fx = fx };

        public static void Register()
        {
            // The Requires chain makes n_ban2 depend on n_ban1 and n_ban3 depend on n_ban2.
            // Timestop is offered only while TimeStop.ActiveCount is below 3.
            Plugin.All.AddRange(new[]
            {
                T("n_lung", "생존", Rarity.일반, "잠수부 폐활량", "물속에서 숨이 2배 오래 감", "lung"),
                T("n_valve", "생존", Rarity.일반, "증기 밸브 숙련", "터진 증기 밸브를 3배 빨리 잠금", "valve"),
                T("n_rocket", "보급", Rarity.일반, "신속 배송", "드랍쉽 도착 대기 -70%", "rocket"),
                T("n_scan", "정보", Rarity.일반, "광각 스캐너", "스캔 사거리 +35%", "scan"),
                T("n_body", "경제", Rarity.일반, "유해 회수 보상", "회수하지 못한 시체가 있어도 벌금 없음", "body"),
                T("n_ration", "생존", Rarity.일반, "비상 식량", "함선에 들어오면 체력 15 회복", "ration"),
                T("n_tele", "함선", Rarity.고급, "텔레포터 정비", "텔레포터 재사용 대기 3초", "tele"),
                T("n_door", "함선", Rarity.고급, "함선 유압문 강화", "함선 문이 2배 오래 버팀", "door"),
                T("n_power", "생존", Rarity.희귀, "비상 전원", "동력 장치를 뽑아도 10초간 정전되지 않음", "power"),
                T("n_stasis", "함선", Rarity.서사, "정지 비콘", "터미널에 stasis: 하루 1회 몬스터·함정 20초 정지", "stasis"),
                new Card { Id="n_timestop", Category="액티브", Rarity=Rarity.전설, Name="시간 정지",
                    Desc="액티브: 3초간 플레이어 외 모든 것이 멈춤", Fx="timestop",
                    Available = () => TimeStop.ActiveCount < 3 },
                new Card { Id="n_ban1", Category="운", Rarity=Rarity.일반, Stack=true, MaxStack=1, Name="블랙리스트 Ⅰ", Desc="금지 +1", Fx="ban1" },
                new Card { Id="n_ban2", Category="운", Rarity=Rarity.희귀, Stack=true, MaxStack=1, Name="블랙리스트 Ⅱ", Desc="금지 +2", Fx="ban2", Requires="n_ban1" },
                new Card { Id="n_ban3", Category="운", Rarity=Rarity.서사, Stack=true, MaxStack=1, Name="블랙리스트 Ⅲ", Desc="금지 +3", Fx="ban3", Requires="n_ban2" },
                new Card { Id="n_qban", Category="운", Rarity=Rarity.서사, Name="분기별 숙청", Desc="할당량 갱신마다 금지 +1", Fx="qban" },
                new Card { Id="n_qrrl", Category="운", Rarity=Rarity.서사, Name="분기별 재검토", Desc="할당량 갱신마다 리롤 +1", Fx="qrrl" }
            });
            NewCards2.Register();
            NewCards3.Register();
            LocNew.Apply();
            // This must come after the cards are added above, because it overwrites their
            // Available with a check that the ban total is still under the cap.
            foreach (var id in new[] { "n_ban1", "n_ban2", "n_ban3", "n_qban" })
            {
                Plugin.ById(id).Available = () => Ban.CanGrow;
            }
        }

        static readonly HashSet<ScanNodeProperties> widened = new HashSet<ScanNodeProperties>();

        /// <summary>
        /// This runs on every client after each level finishes generating. It changes only the
        /// objects that exist at that moment.
        /// </summary>
        public static void OnLevelReady()
        {
            if (On("valve"))
            {
                foreach (var v in UnityEngine.Object.FindObjectsOfType<SteamValveHazard>())
                {
                    InteractTrigger t = v.fixInteract != null ? v.fixInteract.GetComponent<InteractTrigger>() : null;
                    // Dividing by 3 turns a 3-second hold into 1 second.
                    if (t != null) t.timeToHold /= 3f;
                }
            }
            if (On("scan"))
            {
                // Scrap and ship objects keep their nodes between levels; each node is widened once.
                foreach (var s in UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>())
                    if (widened.Add(s)) s.maxRange = (int)(s.maxRange * 1.35f);
            }
            ApplyShip();
        }

        /// <summary>
        /// A value of -1 means nothing has been captured yet. The first value seen becomes the
        /// base, so calling this again recomputes from that base instead of compounding. Each
        /// teleporter keeps its own captured base.
        /// </summary>
        static readonly Dictionary<ShipTeleporter, float> baseTele = new Dictionary<ShipTeleporter, float>();
        static float baseDoor = -1f;
        public static void ApplyShip()
        {
            foreach (var t in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
            {
                if (!baseTele.TryGetValue(t, out var bt)) baseTele[t] = bt = t.cooldownAmount;
                // With the card on, the cooldown drops to 3 seconds, or stays at the base if the
                // base is already shorter. Without the card, the cooldown is set back to the base.
                t.cooldownAmount = On("tele") ? Mathf.Min(3f, bt) : bt;
            }
            var d = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
            if (d != null)
            {
                if (baseDoor < 0) baseDoor = d.doorPowerDuration;
                // The two cards multiply, so owning both door and weakdoor gives 2 × 0.5, which
                // leaves the base unchanged.
                float m = (On("door") ? 2f : 1f) * (On("weakdoor") ? 0.5f : 1f);
                d.doorPowerDuration = baseDoor * m;
            }
        }

        static bool wasInShip;
        static float rationCd;
        public static void LocalUpdate(PlayerControllerB p)
        {
            if (p == null || p.isPlayerDead) return;
            if (On("lung") && p.isUnderwater && StartOfRound.Instance != null)
                StartOfRound.Instance.drowningTimer += Time.deltaTime / 20f;
            rationCd -= Time.deltaTime;
            // wasInShip makes the heal fire only on the frame the player enters the ship, and then
            // at most once every 60 seconds. A player at 90 health is capped at 100.
            if (p.isInHangarShipRoom && !wasInShip && On("ration") && rationCd <= 0f && p.health < 100)
            {
                p.health = Mathf.Min(100, p.health + 15);
                HUDManager.Instance?.UpdateHealthUI(p.health, false);
                rationCd = 60f;
            }
            wasInShip = p.isInHangarShipRoom;
            if (On("leak"))
            {
                foreach (var it in p.ItemSlots)
                    if (it != null && it.itemProperties != null && it.itemProperties.requiresBattery
                        && it.insertedBattery != null && !it.isBeingUsed && it.insertedBattery.charge > 0)
                        it.insertedBattery.charge = Mathf.Max(0f, it.insertedBattery.charge
                            - Time.deltaTime / Mathf.Max(1f, it.itemProperties.batteryUsage) * 0.3f);
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    static class NC_LevelReady
    {
        static void Postfix()
        {
            try { NewCards.OnLevelReady(); } catch (Exception e) { Plugin.Log.LogWarning("level ready: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class NC_PlayerUpdate
    {
        static void Postfix(PlayerControllerB __instance)
        {
            if (__instance == GameNetworkManager.Instance?.localPlayerController)
            { try { NewCards.LocalUpdate(__instance); } catch { } }
        }
    }
    [HarmonyPatch(typeof(ItemDropship), "Update")]
    static class NC_Rocket
    {
        static void Postfix(ItemDropship __instance)
        {
            // This runs on the host only, and only while the dropship is not yet delivering.
            if (!Plugin.IsHost || !NewCards.On("rocket") || __instance.deliveringOrder) return;
            var term = Traverse.Create(__instance).Field("terminalScript").GetValue<Terminal>();
            if (term != null && term.orderedItemsFromTerminal.Count > 0)
                __instance.shipTimer += Time.deltaTime * 2.33f;
        }
    }
    [HarmonyPatch(typeof(HUDManager), "ApplyPenalty")]
    static class NC_Body
    {
        static void Prefix(int playersDead, ref int bodiesInsured)
        {
            // Every dead player counts as an insured body before the penalty is worked out.
            if (NewCards.On("body")) bodiesInsured = playersDead;
        }
    }
    [HarmonyPatch(typeof(RoundManager), "SwitchPower")]
    static class NC_Power
    {
        /// <summary>
        /// pass lets the delayed call through the prefix instead of being postponed again.
        /// </summary>
        static bool pass;
        static bool Prefix(RoundManager __instance, bool on)
        {
            // Only switching power off is delayed. Each call made during the wait starts another
            // coroutine.
            if (on || pass || !NewCards.On("power")) return true;
            __instance.StartCoroutine(Later(__instance));
            return false;
        }
        static IEnumerator Later(RoundManager rm)
        {
            HUDManager.Instance?.DisplayTip(Loc.T("비상 전원"), Loc.T("10초 뒤 정전됩니다"));
            yield return new WaitForSeconds(10f);
            pass = true;
            // finally clears pass even if SwitchPower throws, so later calls are intercepted
            // again.
            try { rm.SwitchPower(false); } finally { pass = false; }
        }
    }
    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    static class NC_Compass
    {
        static void Postfix()
        {
            if (!NewCards.On("compass")) return;
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null) return;
            // After an entrance teleport, the local player is turned to a random heading.
            p.transform.Rotate(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        }
    }

    public static class Ban
    {
        public static readonly HashSet<string> Banned = new HashSet<string>();
        public static int Used;
        public static int Bonus;
        public const int Cap = 20;
        /// <summary>
        /// Each ban card adds its tier's value on top of the base 1 and Bonus. Owning ban1 and ban2
        /// with a Bonus of 1 gives 1+1+1+2 = 5.
        /// </summary>
        public static int Granted => 1 + Bonus + Plugin.Owned.Count(c => c.Fx == "ban1") + 2 * Plugin.Owned.Count(c => c.Fx == "ban2") + 3 * Plugin.Owned.Count(c => c.Fx == "ban3");
        /// <summary>
        /// The grant is capped at 20, and the result never drops below zero when Used exceeds it.
        /// </summary>
        public static int Left => Mathf.Max(0, Mathf.Min(Granted, Cap) - Used);
        public static bool CanGrow => Mathf.Min(Granted, Cap) < Cap;
        /// <summary>
        /// The format is "Used;id,id;Bonus". The order of the ids follows the HashSet's
        /// enumeration.
        /// </summary>
        public static string Encode() => Used + ";" + string.Join(",", Banned) + ";" + Bonus;
        public static void Decode(string s)
        {
            // State is reset before parsing. A failed TryParse leaves 0, and a string without a
            // third part keeps Bonus at 0.
            Banned.Clear(); Used = 0; Bonus = 0;
            if (string.IsNullOrEmpty(s)) return;
            string[] p = s.Split(';');
            int.TryParse(p[0], out Used);
            if (p.Length > 1) foreach (string v in p[1].Split(',')) if (v.Length > 0) Banned.Add(v);
            if (p.Length > 2) int.TryParse(p[2], out Bonus);
        }
    }

}
