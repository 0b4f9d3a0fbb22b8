/*
 * Applies card values to enemies and to each round: enemy health, speed and sight, puffer
 * mortality, spawn power caps, lights-out, planet weather, scrap value and amount, clock speed and
 * shovel force. Most patches read Plugin.Sum or Plugin.Has when the game calls the patched method,
 * so gaining or losing a card takes effect the next time that method runs. Weather changes go
 * through ModWeather. It finds the WeatherRegistry assembly once by reflection and sets
 * currentWeather directly when that assembly is absent or its call throws.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift;

// 도마뱀(Puffer) 처치 가능 카드
[HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
internal static class LizardPatch {
    /// <summary>
    /// force is the damage of the hit. HP is capped at 3 before each subtraction, so a puffer with
    /// any starting HP dies after at most three force-1 hits.
    /// </summary>
    private static void Postfix(EnemyAI __instance, int force) {
        if (__instance is not PufferAI || !Plugin.Has(c => c.LizardKillable)) return;
        if (!__instance.IsOwner || __instance.isEnemyDead) return;  // 몬스터 소유자가 판정
        __instance.enemyType.canDie = true;
        if (__instance.enemyHP > 3) __instance.enemyHP = 3;
        __instance.enemyHP -= force;
        if (__instance.enemyHP <= 0)
            __instance.KillEnemyOnOwnerClient(true);
    }
}

[HarmonyPatch(typeof(EnemyAI))]
internal static class EnemyPatches {
    // 적 체력 보정
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void Start(EnemyAI __instance) {
        // Applied once at spawn, with the sum truncated toward zero: 1.7 adds 1 and -2.5 subtracts
        // 2.
        __instance.enemyHP += (int)Plugin.Sum(c => c.EnemyHp);
        // Mimic 카드가 없으면 Mirage 모드의 컴포넌트를 모두 끔
        if (!Plugin.Has(c => c.Mimic)) {
            // Includes inactive children. Every component whose type namespace starts with Mirage
            // is disabled.
            foreach (var mb in __instance.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.GetType().Namespace?.StartsWith("Mirage") == true)
                    mb.enabled = false;
        }
    }

    // 적 이동 속도 — Update 동안은 원래 속도로 되돌리고 실제 이동에만 보정 적용
    private static readonly System.Collections.Generic.Dictionary<EnemyAI, float> applied = new();

    /// <summary>
    /// The prefix divides out last frame's multiplier, so the game's Update reads and writes the
    /// unscaled speed; the postfix then scales whatever Update set. Example: base 5 with m 1.4 is 7
    /// between frames and back to 5 during Update. The m != 0 test guards the division.
    /// </summary>
    [HarmonyPatch("Update"), HarmonyPrefix]
    private static void Pre(EnemyAI __instance) {
        if (__instance.agent != null && applied.TryGetValue(__instance, out var m) && m != 0f)
            __instance.agent.speed /= m;            // 로직이 보는 속도는 원본 기준
    }

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void Post(EnemyAI __instance) {
        if (__instance.agent == null) return;
        float m = 1f + Plugin.Sum(c => c.EnemySpeed);
        // Once an enemy is in the dictionary it always goes through the divide and multiply, so
        // when m returns to 1 its base speed is restored.
        if (m == 1f && !applied.ContainsKey(__instance)) return;   // 보정 없는 적은 건드리지 않음
        __instance.agent.speed *= m;                // 실제 이동에만 보정
        applied[__instance] = m;
    }

    /// <summary>
    /// Removes destroyed enemies, so the dictionary never keeps them as keys.
    /// </summary>
    [HarmonyPatch("OnDestroy"), HarmonyPostfix]
    private static void Gone(EnemyAI __instance) => applied.Remove(__instance);

    // 시야 범위 보정 (두 판정 메서드 모두)
    [HarmonyPatch("CheckLineOfSightForPlayer"), HarmonyPrefix]
    private static void Sight1(ref int range)
        => range = Mathf.RoundToInt(range * (1f + Plugin.Sum(c => c.EnemySight)));

    /// <summary>
    /// Both sight checks scale the requested range before the game uses it: range 40 with
    /// EnemySight -0.25 becomes 30.
    /// </summary>
    [HarmonyPatch("CheckLineOfSightForClosestPlayer"), HarmonyPrefix]
    private static void Sight2(ref int range)
        => range = Mathf.RoundToInt(range * (1f + Plugin.Sum(c => c.EnemySight)));
}

[HarmonyPatch(typeof(RoundManager), "RefreshEnemiesList")]
internal static class SpawnPatch {
    private static void Postfix(RoundManager __instance) {
        // Card sums are truncated to whole power, and each cap is floored at 1: a cap of 4 with -6
        // becomes 1. The caps change on every client, but weights are applied only on the host.
        int ip = (int)Plugin.Sum(c => c.InsidePower);
        if (ip != 0)
            __instance.currentMaxInsidePower = Mathf.Max(1f, __instance.currentMaxInsidePower + ip);
        int op = (int)Plugin.Sum(c => c.OutsidePower);
        if (op != 0)
            __instance.currentMaxOutsidePower = Mathf.Max(1f, __instance.currentMaxOutsidePower + op);
        if (Plugin.IsHost) Enemies.ApplyWeights(__instance.currentLevel);
    }
}

// 소등: 레벨 생성 3초 뒤 조명을 영구히 끔
[HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
internal static class LightsOutPatch {
    private static void Postfix(RoundManager __instance) {
        if (Plugin.Has(c => c.LightsOut))
            __instance.StartCoroutine(Off(__instance));
    }
    /// <summary>
    /// After the 3 s wait, sets the private powerOffPermanently field and calls
    /// TurnOnAllLights(false) by reflection if that method is found, then clears the breaker's
    /// isPowerOn.
    /// </summary>
    private static System.Collections.IEnumerator Off(RoundManager rm) {
        yield return new WaitForSeconds(3f);
        HarmonyLib.Traverse.Create(rm).Field("powerOffPermanently").SetValue(true);
        HarmonyLib.AccessTools.Method(typeof(RoundManager), "TurnOnAllLights")?.Invoke(rm, new object[] { false });
        var bb = Object.FindObjectOfType<BreakerBox>();   // 브레이커 켜져도 영구 소등 유지
        if (bb != null)
            HarmonyLib.Traverse.Create(bb).Field("isPowerOn").SetValue(false);
    }
}

// 날씨 카드: 보유 카드의 확률로 행성 날씨를 덮어씀
[HarmonyPatch(typeof(StartOfRound), "SetPlanetsWeather")]
internal static class WeatherPatch {
    private static void Postfix(StartOfRound __instance) {
        // Without WeatherRegistry every client runs this roll itself; with it, non-host clients
        // skip it.
        if (ModWeather.Present && !Plugin.IsHost) return;        // WR가 호스트에서 복제
        float cc = Plugin.Sum(c => c.ClearChance);
        // Owned cards are grouped by weather name and their WeatherChance values summed, so two
        // 0.2 cards for the same weather give 0.4. Sorting by name fixes the order of the rolls.
        var weights = Plugin.Owned
            .Where(c => c.Weather != null)
            .GroupBy(c => c.Weather)
            .Select(g => (type: g.Key, w: g.Sum(c => c.WeatherChance)))
            .OrderBy(x => x.type)
            .ToList();
        // Runs before the early return, so locked modded weathers are reset even when no weather
        // card is owned.
        ModWeather.Enforce(__instance.levels);   // 잠긴 모드 날씨 → 맑음
        if (cc <= 0f && weights.Count == 0) return;
        var tod = TimeOfDay.Instance;
        // The seed comes from quota, times fulfilled, days until deadline and owned card count, so
        // the same inputs give the same rolls; without TimeOfDay the base is 0.
        var rng = new System.Random((tod != null ? tod.profitQuota * 7 + tod.timesFulfilledQuota * 131 + tod.daysUntilDeadline * 17 : 0) + Plugin.Owned.Count);
        for (int i = 0; i < __instance.levels.Length; i++) {
            var lv = __instance.levels[i];
            if (lv == null || lv.sceneName == "CompanyBuilding") continue;
            // Each level first gets a clear roll with chance cc. Otherwise each weather in sorted
            // order gets its own roll, and the first success is applied.
            if (rng.NextDouble() < cc) ModWeather.Set(lv, (LevelWeatherType)(-1));
            else foreach (var (name, w) in weights)
                if (rng.NextDouble() < w && ModWeather.TypeOf(name, out var t)) { ModWeather.Set(lv, t); break; }
        }
    }
}

// WeatherRegistry 모드 날씨 연동 (리플렉션)
public static class ModWeather {
    /// <summary>
    /// WeatherRegistry's manager and controller types, left null when that assembly is not loaded.
    /// </summary>
    private static System.Type wm, wc;
    private static bool init;
    private static void Init() {
        if (init) return;
        // The flag is set before the search, so a missing assembly is looked up only once.
        init = true;
        var a = System.AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "WeatherRegistry");
        if (a == null) return;
        wm = a.GetType("WeatherRegistry.WeatherManager");
        wc = a.GetType("WeatherRegistry.WeatherController");
    }
    public static bool Present { get { Init(); return wm != null; } }

    private static System.Collections.Generic.IEnumerable<object> All() {
        Init();
        if (wm == null) yield break;
        object o = null;
        // Weathers is read as a static property, then as a static field; a failure yields an empty
        // sequence.
        try { o = HarmonyLib.Traverse.Create(wm).Property("Weathers", null).GetValue()
                 ?? HarmonyLib.Traverse.Create(wm).Field("Weathers").GetValue(); } catch { }
        if (o is System.Collections.IEnumerable en)
            foreach (var w in en) if (w != null) yield return w;
    }
    private static string Name(object w) {
        try { return HarmonyLib.Traverse.Create(w).Property("Name", null).GetValue<string>()
                 ?? HarmonyLib.Traverse.Create(w).Field("Name").GetValue<string>(); } catch { return null; }
    }
    private static int Type(object w) {
        try { var v = HarmonyLib.Traverse.Create(w).Property("VanillaWeatherType", null).GetValue()
                   ?? HarmonyLib.Traverse.Create(w).Field("VanillaWeatherType").GetValue();
              // int.MinValue stands for an unreadable type, so NameOf does not match it to a real
              // enum value.
              return System.Convert.ToInt32(v); } catch { return int.MinValue; }
    }
    public static bool Has(string name) => All().Any(w => string.Equals(Name(w), name, System.StringComparison.OrdinalIgnoreCase));

    // 바닐라 날씨 이름 — 모드 날씨 판별용
    public static readonly System.Collections.Generic.HashSet<string> Vanilla =
        new(System.StringComparer.OrdinalIgnoreCase) { "None", "Clear", "DustClouds", "Rainy", "Stormy", "Foggy", "Flooded", "Eclipsed" };
    /// <summary>
    /// Any name not in Vanilla (case-insensitive) counts as modded; empty names and duplicates are
    /// dropped.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> ModdedNames()
        => All().Select(Name).Where(n => !string.IsNullOrEmpty(n) && !Vanilla.Contains(n)).Distinct();

    // —— 모드 날씨를 "보유" 전용으로: 잠긴(미보유) 모드 날씨는 전부 맑음으로 되돌림 ——
    public static string CurrentName(SelectableLevel lv) {
        var name = NameOf(lv.currentWeather);
        return string.IsNullOrEmpty(name) ? lv.currentWeather.ToString() : name;
    }
    /// <summary>
    /// Returns true if any level was reset. It keeps levels already at -1, vanilla weathers, and
    /// weathers named by an owned card's UnlockWeather, and does nothing while the lock option is
    /// off.
    /// </summary>
    public static bool Enforce(SelectableLevel[] levels) {
        if (!Plugin.CfgModWeatherLock || levels == null) return false;
        var unlocked = new System.Collections.Generic.HashSet<string>(
            Plugin.Owned.Where(c => c.UnlockWeather != null).Select(c => c.UnlockWeather),
            System.StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        foreach (var lv in levels) {
            if (lv == null || lv.currentWeather == (LevelWeatherType)(-1)) continue;
            var name = CurrentName(lv);
            if (Vanilla.Contains(name) || unlocked.Contains(name)) continue;
            Plugin.Log.LogInfo("[RENLELIO] 잠긴 모드 날씨 " + name + " → 맑음 (" + lv.PlanetName + ")");
            Set(lv, (LevelWeatherType)(-1));
            changed = true;
        }
        return changed;
    }
    public static void BuildCards() {
        if (!Plugin.CfgModWeatherLock) { Plugin.All.RemoveAll(c => c.UnlockWeather != null); return; }  // 옵션 OFF → 잠금 카드만 제거
        if (!Plugin.CursePack) return;   // 저주 팩이 꺼져 있으면 해제 카드 없음
        // Adds one curse card per modded weather that has no card yet. Owning it puts the name
        // into Enforce's unlocked set.
        foreach (var n in ModdedNames().ToList()) {
            if (Plugin.All.Any(c => c.UnlockWeather == n)) continue;
            Plugin.All.Add(new Card {
                Id = "wu_" + n, Curse = true, Category = "날씨",
                Name = "이상 기후: " + n, Desc = "새 날씨 '" + n + "'이(가) 행성에 나타나기 시작",
                UnlockWeather = n
            });
        }
        Plugin.Log.LogInfo("[RENLELIO] 모드 날씨 스캔: " + string.Join(", ", ModdedNames()));
    }

    public static string NameOf(LevelWeatherType t) {
        // The first registry weather whose VanillaWeatherType equals t gives the name.
        foreach (var w in All()) if (Type(w) == (int)t) return Name(w);
        return null;
    }
    public static bool TypeOf(string name, out LevelWeatherType t) {
        // Enum names are tried first, with case-sensitive parsing, and must be defined values;
        // otherwise a registry weather whose name matches ignoring case gives its
        // VanillaWeatherType.
        if (System.Enum.TryParse(name, out t) && System.Enum.IsDefined(typeof(LevelWeatherType), t)) return true;
        foreach (var w in All())
            if (string.Equals(Name(w), name, System.StringComparison.OrdinalIgnoreCase)) { t = (LevelWeatherType)Type(w); return true; }
        return false;
    }

    // WR 경유(현재 날씨 이펙트 즉시 교체) — 실패 시 enum 직접 설정
    public static void Set(SelectableLevel lv, LevelWeatherType t) {
        Init();
        if (wc != null) {
            // Static ChangeWeather(SelectableLevel, LevelWeatherType) is looked up on every call.
            // On success Set returns; if the call throws, it logs and falls through to direct
            // assignment.
            var m = HarmonyLib.AccessTools.Method(wc, "ChangeWeather", new[] { typeof(SelectableLevel), typeof(LevelWeatherType) });
            if (m != null) { try { m.Invoke(null, new object[] { lv, t }); return; }
                             catch (System.Exception ex) { Plugin.Log.LogWarning("WR ChangeWeather: " + ex.Message); } }
        }
        lv.currentWeather = t;
    }
}

// 고철 가치 / 고철 양
[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
internal static class ScrapPatch {
    private static void Prefix(RoundManager __instance, out (float, float) __state) {
        // The original multipliers are saved and restored in the postfix, so card factors apply
        // only inside this call and never stack across rounds. Each factor is floored at 0.1:
        // ScrapValue -0.95 gives 0.1.
        __state = (__instance.scrapValueMultiplier, __instance.scrapAmountMultiplier);
        __instance.scrapValueMultiplier *= Mathf.Max(0.1f, 1f + Plugin.Sum(c => c.ScrapValue));
        __instance.scrapAmountMultiplier *= Mathf.Max(0.1f, 1f + Plugin.Sum(c => c.ScrapAmount));
    }
    private static void Postfix(RoundManager __instance, (float, float) __state) {
        __instance.scrapValueMultiplier = __state.Item1;
        __instance.scrapAmountMultiplier = __state.Item2;
    }
}

// 임무 시간 속도
[HarmonyPatch(typeof(TimeOfDay), "Update")]
internal static class TimePatch {
    private static void Prefix(TimeOfDay __instance) {
        // Overwritten before every Update and floored at 0.2: TimeSpeed -0.9 gives 0.2, and 0.5
        // gives 1.5.
        __instance.globalTimeSpeedMultiplier = Mathf.Max(0.2f, 1f + Plugin.Sum(c => c.TimeSpeed));
    }
}

// 삽 타격력: 기본 타격력에 카드 보정치를 더함
[HarmonyPatch(typeof(Shovel), "HitShovel")]
internal static class ShovelPatch {
    private static readonly System.Collections.Generic.Dictionary<Shovel, int> baseForce = new();
    private static void Prefix(Shovel __instance) {
        // The first force seen for each shovel is cached, so every hit adds the card sum to that
        // original and not to the last result; the result is at least 1, so base 1 with -3 gives
        // 1.
        if (!baseForce.TryGetValue(__instance, out int b)) baseForce[__instance] = b = __instance.shovelHitForce;
        __instance.shovelHitForce = Mathf.Max(1, b + (int)Plugin.Sum(x => x.ShovelForce));
    }
}
