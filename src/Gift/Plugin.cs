/*
 * Builds the run's card catalog and holds the shared static state every other part reads: config
 * flags, run counters and the list of owned cards. The static constructor fills All in a fixed
 * order: hand-written cards, then cards from NewCards.Register, then five-tier families made by
 * Family. Owned is the run's picked cards, with stackable cards appearing once per copy. Sum and
 * Has aggregate card fields over Owned, and Sum caches each total until the owned list looks
 * different.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TMPro;
using DunGen;
using DunGen.Adapters;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RENLELIO.Gift
{
    [BepInPlugin("renlelio.gift", "RENLELIO_Gift", "1.2.1")]
    [BepInDependency("com.rune580.LethalCompanyInputUtils")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Version = "V1.0";
        /// <summary>
        /// Set in Awake, so it is null until the plugin component has started.
        /// </summary>
        public static Plugin I;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Easy Save 3 keys that Save writes and Load reads back from the current save file.
        /// </summary>
        private const string SaveKey = "RENLELIO_Gift_Ids";
        private const string SkipKey = "RENLELIO_Gift_SkipCurse";
        private const string MoonKey = "RENLELIO_Gift_Moons";
        private const string RerollKey = "RENLELIO_Gift_Rerolls";
        private const string BailKey = "RENLELIO_Gift_Bailout";
        /// <summary>
        /// PickCurse compares Random.value against this, so about one curse draw in four looks in
        /// the plague pool first.
        /// </summary>
        public static float PlagueChance = 0.25f;

        // -------- card catalog --------
        public static readonly float[] RarityWeight = { 50, 25, 14, 8, 3 }; // 일반,고급,희귀,전설,서사
        /// <summary>
        /// ById returns the first card whose Id matches, so an id added twice resolves to the
        /// earlier entry.
        /// </summary>
        public static readonly List<Card> All = new List<Card>();
        /// <summary>
        /// Indexed by tier 0 to 4 for family names; Core strips these suffixes again when comparing
        /// card lines.
        /// </summary>
        private static readonly string[] Roman = { "Ⅰ", "Ⅱ", "Ⅲ", "Ⅳ", "Ⅴ" };
        /// <summary>
        /// Stackable cards can appear here several times, and Offerable counts those copies against
        /// MaxStack.
        /// </summary>
        public static readonly List<Card> Owned = new List<Card>();
        public static readonly List<string> UnlockedMoons = new List<string>();

        /// <summary>
        /// Adds five cards with ids id1 to id5, tier i getting Rarity i and vals[i], so vals needs
        /// at least five entries. For example, f_spd3 gets 5% speed, rarity index 2 and requires
        /// f_spd2. A plague family is always marked as a curse too.
        /// </summary>
        public static void Family(string id, string cat, string name, string fmt,
            float[] vals, System.Action<Card, float> set, bool curse = false, bool plague = false)
        {
            for (int i = 0; i < 5; i++)
            {
                var c = new Card
                {
                    Id = id + (i + 1), Category = cat, Name = name + " " + Roman[i],
                    Desc = string.Format(fmt, vals[i]), Rarity = (Rarity)i, Curse = curse || plague,
                    Plague = plague, Stack = true, MaxStack = 1
                }; c.MaxStack = 1;
                // Chains the tiers, so each tier is offered only once the tier below it is owned.
                if (i > 0) c.Requires = id + i;
                set(c, vals[i]);
                All.Add(c);
            }
        }

        /// <summary>
        /// The order of additions matters, because the f_sup fix-up below only works after its
        /// Family call.
        /// </summary>
        static Plugin()
        {
            // Special cards are always rejected by Offerable, so these never appear in random
            // offers.
            All.Add(new Card { Id = "x_noshop", Special = true, Category = "상점", Name = "구매 안 함", Desc = "이번에는 아무것도 사지 않음" });
            All.Add(new Card { Id = "x_sold", Special = true, Category = "상점", Name = "구매 완료", Desc = "다음 갱신 때 새 상품이 들어옴" });
            // With Stack and MaxStack 5, Offerable keeps offering this card until five copies are
            // owned.
            All.Add(new Card { Id = "b_shopslot", Category = "상점", Rarity = Rarity.고급, Stack = true, MaxStack = 5, Name = "비밀 거래처", Desc = "재능 상점 칸 +1", ShopSlots = 1 });
            All.Add(new Card { Id = "b_shopdisc", Category = "상점", Rarity = Rarity.희귀, Stack = true, MaxStack = 3, Name = "단골 손님", Desc = "재능 상점 가격 -10%", ShopDiscount = 1 });
            All.Add(new Card { Id = "b_firefly", Category = "생존", Rarity = Rarity.전설, Name = "어둠 속 반딧불", Desc = "스캔하면 반딧불 무리가 출구로 가는 길과 근처 위험을 비춤", Fireflies = true });
            All.Add(new Card { Id = "b_minimap", Category = "정보", Rarity = Rarity.전설, Name = "미니맵 와치", Desc = "오른쪽 아래 미니맵, M키로 밝힌 지도 전체 보기", Minimap = true });
            All.Add(new Card { Id = "b_lizard", Category = "전투", Rarity = Rarity.고급, Name = "도마뱀 사냥꾼", Desc = "포자 도마뱀의 무적 해제", LizardKillable = true });
            All.Add(new Card { Id = "b_calm", Category = "생존", Rarity = Rarity.희귀, Name = "고요한 호흡", Desc = "몬스터가 안 보일 때 체력 회복", CalmRegen = true });
            All.Add(new Card { Id = "b_throw", Category = "전투", Rarity = Rarity.희귀, Name = "투척 훈련", Desc = "던진 아이템이 맞은 적에게 피해", ThrowHit = true });
            // The two bailout cards are Special as well, so they reach players only through code
            // that adds them explicitly.
            All.Add(new Card { Id = "x_bail", Category = "구제", Rarity = Rarity.전설, Special = true, Name = "구제 요청", Desc = "역병을 받고 같은 할당량으로 기한을 한 번 더 받음" });
            All.Add(new Card { Id = "x_fire", Category = "구제", Rarity = Rarity.일반, Special = true, Name = "해고 수락", Desc = "런 종료" });
            // Listed in Hot, so it is weighted three times in boon offers and its items are given
            // one to three times.
            All.Add(new Card { Id = "b_gshovel", Category = "무기 지급", Rarity = Rarity.일반, Stack = true, Consumable = true, Name = "공구함", Desc = "함선에 삽 1~3개 지급", GiveItems = new[] { "Shovel" }});
            All.Add(new Card { Id = "b_gsign", Category = "무기 지급", Rarity = Rarity.일반, Stack = true, Consumable = true, Name = "철거된 표지판", Desc = "함선에 정지 표지판 1~3개 지급", GiveItems = new[] { "Stop sign" }});
            All.Add(new Card { Id = "b_gknife", Category = "무기 지급", Rarity = Rarity.희귀, Stack = true, Consumable = false, Name = "주방 습격", Desc = "함선에 삽만큼 길게 닿는 특수 식칼 1개 지급", GiveItems = new[] { "Kitchen knife*" }});
            All.Add(new Card { Id = "b_ggun", Category = "무기 지급", Rarity = Rarity.서사, Name = "무기고 열쇠", Desc = "함선에 산탄총 1정과 탄약 2발 지급", GiveItems = new[] { "Shotgun", "Ammo", "Ammo" }});
            // Offered only while b_ggun is in Owned; being consumable, this card leaves Owned
            // right after it is applied.
            All.Add(new Card { Id = "b_ammo", Category = "무기 강화", Rarity = Rarity.고급, Stack = true, Consumable = true, Name = "탄약 상자", Desc = "함선에 탄약 4발 지급", GiveItems = new[] { "Ammo", "Ammo", "Ammo", "Ammo" }, Requires = "b_ggun" });
            All.Add(new Card { Id = "b_knife2", Category = "무기 강화", Rarity = Rarity.서사, Stack = true, Name = "숫돌", Desc = "식칼 피해 +2", KnifeForce = 2, Requires = "b_gknife" });
            All.Add(new Card { Id = "b_breath", Category = "생존", Rarity = Rarity.전설, Name = "두 번째 숨", Desc = "출격마다 치명상 1회 버팀", SecondWind = true });

            // Cards registered here land between the hand-written cards and the families in All.
            NewCards.Register();
            // Each copy raises ChoiceCount by one, so two copies give five choices per offer.
            All.Add(new Card { Id = "b_wide", Category = "운", Rarity = Rarity.희귀, Stack = true, MaxStack = 2, ExtraChoice = 1, Name = "넓은 시야", Desc = "재능·저주 선택지 +1" });

            // Values are percentages converted to fractions: tier 1 stores 3/100 = 0.03 in Speed.
            Family("f_spd", "이동", "가벼운 발", "이동 속도 +{0}%", new[] { 3f, 4f, 5f, 7f, 8f }, (c, v) => c.Speed = v / 100f);
            Family("f_stm", "생존", "강철 폐", "스태미나 회복 +{0}%", new[] { 8f, 11f, 15f, 19f, 22f }, (c, v) => c.StaminaRegen = v / 100f);
            // Reductions are stored as negative fractions, so tier 5 gives BatteryDrain = -0.16.
            Family("f_bat", "장비", "절전 회로", "배터리 소모 -{0}%", new[] { 5f, 8f, 10f, 13f, 16f }, (c, v) => c.BatteryDrain = -v / 100f);
            Family("f_arm", "생존", "두꺼운 피부", "받는 피해 -{0}%", new[] { 3f, 5f, 6f, 7f, 9f }, (c, v) => c.DamageTaken = -v / 100f);
            Family("f_fal", "생존", "낙법", "낙하 피해 -{0}%", new[] { 9f, 14f, 18f, 22f, 27f }, (c, v) => c.FallDamage = -v / 100f);
            Family("f_jmp", "이동", "도약", "점프력 +{0}%", new[] { 3f, 4f, 5f, 7f, 8f }, (c, v) => c.Jump = v / 100f);
            Family("f_clb", "이동", "사다리 달인", "사다리 오르는 속도 +{0}%", new[] { 8f, 11f, 15f, 19f, 22f }, (c, v) => c.Climb = v / 100f);
            Family("f_sel", "경제", "흥정꾼", "회사 매입가 +{0}%", new[] { 2f, 3f, 4f, 4f, 5f }, (c, v) => c.Sell = v / 100f);
            Family("f_val", "고철", "감정사", "고철 가치 +{0}%", new[] { 3f, 4f, 5f, 7f, 8f }, (c, v) => c.ScrapValue = v / 100f);
            Family("f_amt", "고철", "풍작", "시설 안 고철 수 +{0}%", new[] { 3f, 5f, 7f, 8f, 10f }, (c, v) => c.ScrapAmount = v / 100f);
            Family("f_tim", "시간", "느긋한 태양", "행성의 하루가 {0}% 느리게 흐름", new[] { 3f, 4f, 5f, 7f, 8f }, (c, v) => c.TimeSpeed = -v / 100f);
            // Credits are whole numbers; ApplyCard on the host adds them through Shop.AddCredits.
            Family("f_csh", "경제", "성과급", "크레딧 +{0}", new[] { 60f, 90f, 120f, 150f, 180f }, (c, v) => c.Credits = (int)v);
            Family("f_quo", "할당량", "회계 조작", "할당량 -{0}%", new[] { 2f, 3f, 4f, 5f, 6f }, (c, v) => c.Quota = -v / 100f);
            Family("f_shv", "무기", "삽 숙련", "삽·표지판 피해 +{0}", new[] { 1f, 1f, 1f, 1f, 1f }, (c, v) => c.ShovelForce = (int)v);
            Family("f_knf", "무기", "칼잡이", "식칼 피해 +{0}", new[] { 1f, 1f, 1f, 1f, 1f }, (c, v) => c.KnifeForce = (int)v);
            Family("f_rrl", "운", "두 번째 기회", "리롤 +{0}", new[] { 1f, 1f, 1f, 1f, 2f }, (c, v) => c.Rerolls = (int)v);
            Family("f_sup", "보급", "보급품", "상점 아이템 {0}개 무료 배송", new[] { 1f, 2f, 3f, 4f, 6f }, (c, v) => c.ShopItems = (int)v);
            // Clears Requires so any supply tier can be offered without the one below it. MaxStack
            // 0 means Offerable sets no copy limit, and Consumable drops the card from Owned right
            // after it is applied.
            foreach (var c in All.Where(c => c.Id.StartsWith("f_sup")))
            { c.Requires = null; c.MaxStack = 0; c.Consumable = true; }
            // Stored as a negative integer, so tier 5 gives InsidePower = -2.
            Family("f_icp", "몬스터", "봉쇄 작전", "실내 몬스터 한도 -{0}", new[] { 1f, 1f, 1f, 1f, 2f }, (c, v) => c.InsidePower = -(int)v);
            Family("f_clr", "날씨", "기상 위성", "행성이 {0}% 확률로 맑은 날씨", new[] { 6f, 9f, 12f, 15f, 18f }, (c, v) => c.ClearChance = v / 100f);
            Family("f_deal", "상점", "특가 상품", "재능 상점 맨 왼쪽 재능 {0}% 할인", new[] { 5f, 8f, 10f, 12f, 15f }, (c, v) => c.ShopDeal = v / 100f);
            Family("f_wgt", "이동", "짐꾼", "들고 있는 물건의 무게 부담 -{0}%", new[] { 3f, 4f, 5f, 6f, 7f }, (c, v) => c.WeightCut = v / 100f);
            Family("f_ocp", "몬스터", "외곽 경비", "실외 몬스터 한도 -{0}", new[] { 1f, 1f, 1f, 1f, 2f }, (c, v) => c.OutsidePower = -(int)v);
        }

        /// <summary>
        /// Host only, and only when the config string is not blank. Each comma-separated, trimmed
        /// id is applied as the host and broadcast. Ids that are unknown or already owned are
        /// skipped, so "b_firefly, b_minimap" grants both cards once.
        /// </summary>
        public static void GrantTestCards()
        {
            if (!IsHost || string.IsNullOrWhiteSpace(CfgTestCards)) return;
            foreach (var tok in CfgTestCards.Split(',').Select(s => s.Trim()))
            {
                var c = ById(tok);
                if (c != null && !Owned.Contains(c)) { ApplyCard(c, true); Net.SendResult(c, false); }
            }
        }

        // -------- compat --------
        public static bool CfgMoonLock = true, CfgShopLock = true, CfgModEnemyLock = true, CfgModWeatherLock = true;
        public static bool CfgKoreanTerminal = true;
        public static string CfgTestCards = "";
        /// <summary>
        /// These keep the ConfigEntry rather than a copied value, so readers always see the current
        /// setting.
        /// </summary>
        public static ConfigEntry<bool> CfgHard, CfgVanillaMonsters, CfgVanillaInterior;
        // 인테리어 고유 배경음 볼륨 배율 (0=끔, 1=원래) — 클라이언트별 설정
        public static ConfigEntry<float> CfgInteriorMusic;
        public static bool ReturnCurse; public static float ReturnCurseAt;
        // HostXxx 는 비호스트 화면에서 호스트가 실제로 켜 둔 값만 담는다.
        // 아직 호스트에게서 받지 못했으면(= null) 자신의 CfgXxx 를 그대로 쓴다.
        public static bool? HostVanillaMonsters, HostVanillaInterior;
        /// <summary>
        /// The host uses its own setting. A client uses the host's value once it has arrived, and
        /// otherwise its own. It reads false while the config entry is still unbound.
        /// </summary>
        public static bool VanillaMonsters => !IsHost && HostVanillaMonsters.HasValue ? HostVanillaMonsters.Value : CfgVanillaMonsters != null && CfgVanillaMonsters.Value;
        public static bool VanillaInterior => !IsHost && HostVanillaInterior.HasValue ? HostVanillaInterior.Value : CfgVanillaInterior != null && CfgVanillaInterior.Value;

        // -------- run state --------
        public static bool CursePack, SecondWindUsed, SkipNextCurse, BailoutUsed;
        /// <summary>
        /// Both ResetRun and the Load default start the run from StartRerolls.
        /// </summary>
        public static int Rerolls = StartRerolls;
        public const int StartRerolls = 1;
        public static int ReplaceCurses;

        // cache for hot getters, reset when the owned cards change
        private static readonly Dictionary<System.Func<Card, float>, float> sumCache = new Dictionary<System.Func<Card, float>, float>();
        private static int sumVersion = -1;
        /// <summary>
        /// The version stamp mixes the owned count with the last owned card's hash, and any change
        /// clears every cached total. Entries are keyed by the delegate object, so only callers
        /// that pass the same delegate instance reuse a total. For example, with f_spd1 and f_spd2
        /// owned, Sum(c =&gt; c.Speed) is 0.03 + 0.04 = 0.07.
        /// </summary>
        public static float Sum(System.Func<Card, float> f) {
            int v = Owned.Count * 397 + (Owned.Count > 0 ? Owned[Owned.Count - 1].GetHashCode() : 0);
            if (v != sumVersion) { sumCache.Clear(); sumVersion = v; }
            if (sumCache.TryGetValue(f, out var cached)) return cached;
            float total = 0f; foreach (var c in Owned) total += f(c); sumCache[f] = total; return total;
        }
        public static bool Has(System.Func<Card, bool> f) => Owned.Any(f);
        /// <summary>
        /// Returns null for an unknown id, which callers such as SetFromIds and GrantTestCards
        /// check before use.
        /// </summary>
        public static Card ById(string id) => All.FirstOrDefault(c => c.Id == id);

        // drop weights — high tier, the early rarities stop popping up so late-run picks get powerful
        private static readonly float[] LowWeight = { 60, 30, 10, 0, 0 };
        /// <summary>
        /// Used by MakeBoonOffer instead of RarityWeight: LowWeight normally, HighWeight when
        /// HighTier is true. With HighWeight only the top three tiers can be rolled.
        /// </summary>
        private static readonly float[] HighWeight = { 0, 0, 60, 32, 8 };
    }
}
