/*
 * Registers the curse side of the card pool when BepInEx loads the plugin. Awake appends penalty
 * cards to the gift plugin's shared Plugin.All list in a fixed order: hand-written cards, tiered
 * families built through Plugin.Family, sets from other classes, weather forecast and unlock
 * cards, then plague cards. Each card is a plain Card whose set fields carry its effect. Available
 * lambdas gate a card on runtime conditions each time they are called. Nothing here applies an
 * effect; it only fills the list and logs its size.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RENLELIO.Gift;

namespace RENLELIO.Curse;

/// <summary>
/// The hard dependency makes BepInEx load the gift plugin first, so Plugin.All and the other gift
/// types exist when Awake runs, and this plugin is skipped if that one is missing.
/// </summary>
[BepInPlugin("renlelio.curse", "RENLELIO_Curse", "1.2.1")]
[BepInDependency("renlelio.gift")]
public class CursePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Every line below only appends to Plugin.All, so the order here is the order cards sit in the
    /// list.
    /// </summary>
    void Awake()
    {
        // The CursePack flag is raised and MonsterCards.Register runs before any curse card below
        // is appended.
        Plugin.CursePack = true;
        MonsterCards.Register();
        // Flat curses that each set a fixed amount, such as EnemyDamage 0.10 or Quota 0.03; c_dull
        // alone caps stacks at 3 and lowers two weapon forces at once.
        Plugin.All.AddRange(new[]
        {
            new Card { Id = "c_hp", Curse = true, Stack = true, Category = "적", Name = "질긴 가죽", Desc = "적 체력 +1", EnemyHp = 1 },
            new Card { Id = "c_dmg", Curse = true, Stack = true, Category = "적", Name = "군비 경쟁", Desc = "적 피해량 +10%", EnemyDamage = 0.10f },
            new Card { Id = "c_spd", Curse = true, Stack = true, Category = "적", Name = "성급한 사냥", Desc = "적 이동 속도 +5%", EnemySpeed = 0.05f },
            new Card { Id = "c_quo", Curse = true, Stack = true, Category = "할당량", Name = "탐욕의 대가", Desc = "할당량 +3%", Quota = 0.03f },
            new Card { Id = "c_sight", Curse = true, Stack = true, Category = "시야", Name = "날 선 감각", Desc = "적 감지 범위 +10%", EnemySight = 0.10f },
            new Card { Id = "c_dull", Curse = true, Stack = true, MaxStack = 3, Category = "무기", Name = "무딘 날", Desc = "삽·표지판·식칼 피해 -1", ShovelForce = -1, KnifeForce = -1 },
        });
        // Each family passes five tier values and a setter that writes one into a card. Percent
        // figures are divided by 100, so tier 6 becomes BatteryDrain 0.06 and tier 18 becomes
        // 0.18. The two trailing flags are true, false for every family here.
        Plugin.Family("cf_bat", "장비", "깨진 전지", "배터리 소모 +{0}%", new[] { 6f, 9f, 12f, 15f, 18f },
            (c, v) => c.BatteryDrain = v / 100f, true, false);
        // The setter negates the value, so tier 9 gives StaminaRegen -0.09; penalties on player
        // stats are stored as negative fractions.
        Plugin.Family("cf_stm", "생존", "무거운 공기", "스태미나 회복 -{0}%", new[] { 6f, 9f, 12f, 15f, 18f },
            (c, v) => c.StaminaRegen = -v / 100f, true, false);
        Plugin.Family("cf_sel", "경제", "헐값", "회사 매입가 -{0}%", new[] { 3f, 4f, 5f, 7f, 8f },
            (c, v) => c.Sell = -v / 100f, true, false);
        // The cast truncates to int; the tiers are whole numbers, so the first four add 1 to
        // InsidePower and the last adds 2.
        Plugin.Family("cf_icp", "몬스터", "불길한 정적", "실내 몬스터 한도 +{0}", new[] { 1f, 1f, 1f, 1f, 2f },
            (c, v) => c.InsidePower = (int)v, true, false);
        Plugin.Family("cf_ocp", "몬스터", "밤의 손님", "실외 몬스터 한도 +{0}", new[] { 1f, 1f, 1f, 1f, 2f },
            (c, v) => c.OutsidePower = (int)v, true, false);
        Plugin.Family("cf_tim", "시간", "짧은 하루", "행성의 하루가 {0}% 빠르게 흐름", new[] { 4f, 6f, 8f, 11f, 13f },
            (c, v) => c.TimeSpeed = v / 100f, true, false);
        Plugin.Family("cf_val", "고철", "녹슨 수확", "고철 가치 -{0}%", new[] { 4f, 5f, 7f, 9f, 11f },
            (c, v) => c.ScrapValue = -v / 100f, true, false);
        Plugin.Family("cf_amt", "고철", "털린 시설", "시설 안 고철 수 -{0}%", new[] { 5f, 7f, 9f, 11f, 13f },
            (c, v) => c.ScrapAmount = -v / 100f, true, false);
        // Credits is a flat amount with no division: tier 45 becomes Credits -45.
        Plugin.Family("cf_fin", "경제", "벌금 고지서", "크레딧 -{0}", new[] { 45f, 70f, 90f, 110f, 135f },
            (c, v) => c.Credits = -(int)v, true, false);
        Plugin.Family("cf_jmp", "이동", "무거운 다리", "점프력 -{0}%", new[] { 4f, 6f, 8f, 11f, 13f },
            (c, v) => c.Jump = -v / 100f, true, false);
        Plugin.Family("cf_spd", "이동", "굳은 관절", "이동 속도 -{0}%", new[] { 2f, 4f, 5f, 6f, 7f },
            (c, v) => c.Speed = -v / 100f, true, false);
        Plugin.Family("cf_fal", "생존", "약한 발목", "낙하 피해 +{0}%", new[] { 15f, 23f, 30f, 37f, 45f },
            (c, v) => c.FallDamage = v / 100f, true, false);
        Plugin.Family("cf_clb", "이동", "미끄러운 손", "사다리 오르는 속도 -{0}%", new[] { 8f, 11f, 15f, 19f, 22f },
            (c, v) => c.Climb = -v / 100f, true, false);
        Plugin.Family("cf_arm", "생존", "유리 몸", "받는 피해 +{0}%", new[] { 5f, 7f, 9f, 11f, 13f },
            (c, v) => c.DamageTaken = v / 100f, true, false);
        // Apart from the two talent-loss cards these set no Stack flag, and their effect is named
        // only by the Fx string. The talent-loss cards are offered only while Plugin.Losable finds
        // at least one talent at or below their LoseUpTo rarity, checked whenever the lambda runs.
        Plugin.All.AddRange(new[]   // one-off curses with unique effects
        {
            new Card { Id = "c_weakdoor", Curse = true, Category = "함선", Name = "고장 난 유압문", Desc = "함선 문이 절반만 버팀", Fx = "weakdoor" },
            new Card { Id = "c_leak", Curse = true, Category = "장비", Name = "배터리 누전", Desc = "꺼둔 장비도 배터리가 닳음", Fx = "leak" },
            new Card { Id = "c_compass", Curse = true, Category = "이동", Name = "고장 난 나침반", Desc = "출입구를 지나면 바라보는 방향이 무작위로 바뀜", Fx = "compass" },
            new Card { Id = "c_liquidate", Curse = true, Special = true, Stack = true, Category = "손실",
                Name = "포지션 청산", Desc = "희귀 이하 무작위 재능 2개를 잃습니다",
                LoseTalents = 2, LoseUpTo = Rarity.희귀, Available = () => Plugin.Losable(Rarity.희귀).Count > 0 },
            new Card { Id = "p_delist", Curse = true, Plague = true, Special = true, Stack = true, Category = "손실",
                Name = "상장 폐지", Desc = "전설 이하 무작위 재능 3개를 잃습니다\n다음 저주 선택 면제",
                LoseTalents = 3, LoseUpTo = Rarity.전설, Available = () => Plugin.Losable(Rarity.전설).Count > 0 },
        });
        // Curse sets held by NewCards2, NewCards3 and Plagues follow the hand-written ones.
        Plugin.All.AddRange(NewCards2.CurseCards);
        Plugin.All.AddRange(NewCards3.CurseCards);
        Plugin.All.AddRange(Plagues.Cards);
        // Available scans every loaded assembly on each call and is true only if one's simple name
        // equals the given string, so the card stays hidden without that assembly.
        Plugin.All.Add(new Card { Id = "c_mimic", Curse = true, Category = "몬스터", Name = "장산범",
            Desc = "가면 쓴 적이 동료의 목소리와 말투를 흉내 냄", Mimic = true,
            Available = () => System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Mirage") });

        // Worsened weather forecast
        foreach (var (wn, wname) in new[] { ("Rainy", "비"), ("Foggy", "안개"), ("DustClouds", "먼지구름"), ("Stormy", "폭풍"), ("Flooded", "홍수") })
        {
            // Ids become w_Rainy, w_Foggy and so on. The English key goes into Weather, while the
            // second item only builds Name and Desc. Each card caps at three stacks with
            // WeatherChance 0.2.
            Plugin.All.Add(new Card { Id = "w_" + wn, Curse = true, Stack = true, MaxStack = 3, Category = "날씨",
                Name = wname + " 예보", Desc = "모든 행성에 " + wname + "이(가) 올 확률 +20%",
                Weather = wn, WeatherChance = 0.2f });
        }
        // Modded weather, one-shot unlock cards
        foreach (var (wn, wname) in new[] { ("Earthquakes", "지진"), ("Forsaken", "버림받은 땅"),
            ("Hallowed", "망령의 밤"), ("Hurricane", "허리케인"), ("Minefield", "지뢰밭") })
        {
            // The deconstructed loop variables are fresh each iteration, so every lambda captures
            // its own wn, and ModWeather.Has(wn) is asked each time the card is considered.
            Plugin.All.Add(new Card { Id = "wu_" + wn, Curse = true, Category = "날씨",
                Name = "이상 기후: " + wname, Desc = "새 날씨 '" + wname + "'이(가) 행성에 나타나기 시작",
                UnlockWeather = wn, Available = () => ModWeather.Has(wn) });
            // Requires names the matching unlock card, so w_Hurricane needs wu_Hurricane; this
            // card is also hidden while ModWeather.Has is false.
            Plugin.All.Add(new Card { Id = "w_" + wn, Curse = true, Stack = true, MaxStack = 3, Category = "날씨",
                Requires = "wu_" + wn, Name = wname + " 예보", Desc = "모든 행성에 " + wname + "이(가) 올 확률 +20%",
                Weather = wn, WeatherChance = 0.2f, Available = () => ModWeather.Has(wn) });
        }
        Plugin.All.Add(new Card { Id = "w_Eclipsed", Curse = true, Plague = true, Stack = true, MaxStack = 2, Category = "날씨",
            Name = "일식의 시대", Desc = "모든 행성에 일식이 올 확률 +35%\n다음 저주 선택 면제", Weather = "Eclipsed", WeatherChance = 0.35f });
        // Targets Stormy like w_Stormy but under its own id, so both cards exist side by side.
        Plugin.All.Add(new Card { Id = "w_storm_p", Curse = true, Plague = true, Category = "날씨",
            Name = "끝없는 뇌우", Desc = "모든 행성에 폭풍이 올 확률 +60%\n다음 저주 선택 면제", Weather = "Stormy", WeatherChance = 0.6f });

        // Plagues
        Plugin.All.AddRange(new[]
        {
            new Card { Id = "p_blackout", Curse = true, Plague = true, Category = "시야", Name = "불 좀 꺼줄래",
                Desc = "시설 전원이 꺼진 채 시작하고 다시 켤 수 없음\n다음 저주 선택 면제", LightsOut = true },
            new Card { Id = "p_nomap", Curse = true, Plague = true, Category = "시야", Name = "지워진 발자취",
                Desc = "함선 레이더 지도가 꺼져 지나온 길도 보이지 않음\n다음 저주 선택 면제", MapOff = true },
            new Card { Id = "p_dusk", Curse = true, Plague = true, Stack = true, MaxStack = 2, Category = "시간",
                Name = "저무는 태양", Desc = "행성의 하루가 25% 빠르게 흐름\n다음 저주 선택 면제", TimeSpeed = 0.25f },
            new Card { Id = "p_barren", Curse = true, Plague = true, Stack = true, MaxStack = 2, Category = "고철",
                Name = "황폐한 시설", Desc = "시설 안 고철 수 -25%\n다음 저주 선택 면제", ScrapAmount = -0.25f },
            new Card { Id = "p_hunt", Curse = true, Plague = true, Stack = true, MaxStack = 3, Category = "몬스터",
                Name = "사냥꾼의 밤", Desc = "실외 몬스터 한도 +6\n다음 저주 선택 면제", OutsidePower = 6 },
            new Card { Id = "p_fury", Curse = true, Plague = true, Stack = true, Category = "적",
                Name = "광기의 군세", Desc = "적 피해량 +30%\n적 감지 범위 +20%\n다음 저주 선택 면제", EnemyDamage = 0.3f, EnemySight = 0.2f },
            new Card { Id = "p_assault", Curse = true, Plague = true, Stack = true, MaxStack = 3, Category = "몬스터",
                Name = "쉴 틈 없는 공세", Desc = "실내 몬스터 한도 +6\n다음 저주 선택 면제", InsidePower = 6 },
            new Card { Id = "p_dilate", Curse = true, Plague = true, Stack = true, Category = "적",
                Name = "시간 팽창", Desc = "적 이동 속도 +15%\n다음 저주 선택 면제", EnemySpeed = 0.15f },
            new Card { Id = "p_unyield", Curse = true, Plague = true, Stack = true, Category = "적",
                Name = "악마의 불굴", Desc = "적 체력 +3\n다음 저주 선택 면제", EnemyHp = 3 },
            new Card { Id = "p_broke", Curse = true, Plague = true, Stack = true, MaxStack = 3, Category = "경제",
                Name = "맨땅 러너", Desc = "착륙할 때마다 크레딧 -40\n다음 저주 선택 면제", CreditLoss = 40 },
            new Card { Id = "p_rot", Curse = true, Plague = true, Category = "할당량", Name = "부패한 장부",
                Desc = "할당량 +25%\n다음 저주 선택 면제", Quota = 0.25f },
            new Card { Id = "p_frail", Curse = true, Plague = true, Stack = true, MaxStack = 2, Category = "생존",
                Name = "썩은 뼈", Desc = "받는 피해 +30%\n다음 저주 선택 면제", DamageTaken = 0.3f },
            new Card { Id = "p_drain", Curse = true, Plague = true, Stack = true, MaxStack = 2, Category = "장비",
                Name = "검은 누수", Desc = "배터리 소모 +50%\n스태미나 회복 -25%\n다음 저주 선택 면제", BatteryDrain = 0.5f, StaminaRegen = -0.25f },
        });
        // Counts everything in Plugin.All so far, not only the cards added here.
        Logger.LogInfo($"RENLELIO_Curse loaded ({Plugin.All.Count} cards before game data)");
    }
}
