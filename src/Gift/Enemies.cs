/*
 * Builds monster cards for every enemy type found on any level, and applies the weights of owned
 * cards to each level's spawn lists. For each enemy, the EnemyWeight values of all owned cards are
 * summed into a multiplier on the spawn entry's first-seen rarity. That rarity is kept in orig, so
 * repeated ApplyWeights calls never compound. Whether an enemy may spawn at all depends on
 * Plugin.VanillaMonsters, Plugin.CfgModEnemyLock and any owned unlock card for that enemy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RENLELIO.Gift;

public static class Enemies
{
    /// <summary>
    /// Names treated as base-game enemies; every other enemy name counts as modded.
    /// </summary>
    static readonly HashSet<string> Vanilla = new(StringComparer.OrdinalIgnoreCase)
    {
        "Centipede", "Bunker Spider", "Hoarding bug", "Flowerman", "Crawler", "Blob", "Girl",
        "Puffer", "Nutcracker", "Spring", "Jester", "Masked", "Butler", "Butler Bees", "Maneater",
        "Clay Surgeon", "Red Locust Bees", "Docile Locust Bees", "Manticoil", "ForestGiant", "MouthDog",
        "Earth Leviathan", "RadMech", "Baboon hawk", "Tulip Snake", "Bush Wolf", "GiantKiwi", "Lasso",
    };
    public static bool IsVanilla(string n) => Vanilla.Contains(n);

    static readonly Dictionary<string, (string ko, string en)> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Centipede"] = ("올가미 벼룩", "Snare Flea"), ["Bunker Spider"] = ("벙커 거미", "Bunker Spider"),
        ["Hoarding bug"] = ("비축 벌레", "Hoarding Bug"), ["Flowerman"] = ("브래컨", "Bracken"),
        ["Crawler"] = ("썸퍼", "Thumper"), ["Blob"] = ("하이그로디어", "Hygrodere"), ["Girl"] = ("유령 소녀", "Ghost Girl"),
        ["Puffer"] = ("포자 도마뱀", "Spore Lizard"), ["Nutcracker"] = ("호두까기 인형", "Nutcracker"),
        ["Spring"] = ("코일헤드", "Coil-Head"), ["Jester"] = ("광대", "Jester"), ["Masked"] = ("가면 쓴 사람", "Masked"),
        ["Butler"] = ("집사", "Butler"), ["Butler Bees"] = ("위장 말벌", "Mask Hornets"), ["Maneater"] = ("맨이터", "Maneater"),
        ["Clay Surgeon"] = ("이발사", "Barber"), ["Red Locust Bees"] = ("회로 벌", "Circuit Bees"),
        ["Docile Locust Bees"] = ("배회 메뚜기", "Roaming Locusts"), ["Manticoil"] = ("만티코일", "Manticoil"),
        ["ForestGiant"] = ("숲지기", "Forest Keeper"), ["MouthDog"] = ("눈 없는 개", "Eyeless Dog"),
        ["Earth Leviathan"] = ("육지 레비아탄", "Earth Leviathan"), ["RadMech"] = ("올드 버드", "Old Bird"),
        ["Baboon hawk"] = ("개코 매", "Baboon Hawk"), ["Tulip Snake"] = ("튤립 뱀", "Tulip Snake"),
        ["Bush Wolf"] = ("납치범 여우", "Kidnapper Fox"), ["GiantKiwi"] = ("거대 딱따구리", "Giant Sapsucker"),
        ["Lasso"] = ("밧줄 인간", "Lasso Man"),
    };
    /// <summary>
    /// Like Shop.Ko, records the Korean/English pair through Loc.Add and returns the Korean name.
    /// Unlisted names are returned unchanged.
    /// </summary>
    public static string Disp(string n)
    {
        if (n == null || !Names.TryGetValue(n, out var v)) return n;
        Loc.Add(v.ko, v.en);
        return v.ko;
    }

    // 모든 행성의 스폰 목록에서 몬스터 종류를 이름별로 하나씩 모은다
    static IEnumerable<EnemyType> AllTypes()
    {
        // Merges the inside, outside and daytime lists of all levels, keeps the first type for
        // each name, and sorts by name. With no levels it yields nothing.
        var levels = StartOfRound.Instance?.levels;
        if (levels == null) return Enumerable.Empty<EnemyType>();
        return levels.Where(l => l != null)
            .SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            .Select(e => e?.enemyType)
            .Where(t => t != null && !string.IsNullOrEmpty(t.enemyName))
            .GroupBy(t => t.enemyName).Select(g => g.First()).OrderBy(t => t.enemyName);
    }

    /// <summary>
    /// The nest card for these enemies gets half the weight.
    /// </summary>
    public static readonly HashSet<string> Deadly = new() { "Jester", "ForestGiant", "Nutcracker", "RadMech", "MouthDog", "Butler", "Maneater", "Clay Surgeon" };

    public static void BuildCards()
    {
        // Every card with an EnemyName is removed first, so rebuilding replaces the monster cards.
        Plugin.All.RemoveAll(c => c.EnemyName != null);
        Plugin.Log.LogInfo($"[RENLELIO] 몬스터 스캔: {AllTypes().Count()}종 (모드 {AllTypes().Count(t => !IsVanilla(t.enemyName))}종)");
        foreach (var t in AllTypes())
        {
            string n = t.enemyName, disp = Disp(n);
            if (IsVanilla(n))
            {
                // Each stack adds -0.4, so two stacks together give -0.8.
                Plugin.All.Add(new Card { Id = "e_less_" + n, Category = "몬스터", Rarity = Rarity.고급, Stack = true, MaxStack = 2,
                    Name = disp + " 퇴치 계약", Desc = disp + " 출현 확률 -40%", EnemyName = n, EnemyWeight = -0.4f });
                if (n == "Docile Locust Bees") continue;   // 배회 메뚜기는 저주 카드 없음
                // Curse cards for base-game enemies exist only when Plugin.CursePack is set.
                if (!Plugin.CursePack) continue;
                Plugin.All.Add(new Card { Id = "e_more_" + n, Category = "몬스터", Curse = true, Stack = true, MaxStack = 5,
                    Name = disp + " 증식", Desc = disp + " 출현 확률 +50%", EnemyName = n, EnemyWeight = 0.5f });
                // 군락: 증식보다 큰 가중치, 위험한 몬스터는 절반
                bool frighten = Deadly.Contains(n);
                // Weight is 1 for Deadly enemies and 2 otherwise, so two Jester nests add +2.
                Plugin.All.Add(new Card { Id = "e_nest_" + n, Category = "몬스터", Curse = true, Plague = true, Stack = true, MaxStack = 2,
                    Name = disp + " 군락", Desc = $"{disp} 출현 확률 +{(frighten ? 100 : 200)}%\n다음 저주 선택 면제",
                    EnemyName = n, EnemyWeight = frighten ? 1f : 2f });
            }
            else if (Plugin.CfgModEnemyLock && Plugin.CursePack)
            {
                // Any enemy whose name contains "slender" in any case gets the fixed paper name
                // and text below.
                bool isSlender = n.IndexOf("slender", StringComparison.OrdinalIgnoreCase) >= 0;
                // Offered only while Plugin.VanillaMonsters is off, because ApplyWeights ignores
                // unlock cards in vanilla mode.
                Plugin.All.Add(new Card
                {
                    Id = "e_new_" + n, Category = "몬스터", Curse = true, Plague = true,
                    Available = () => !Plugin.VanillaMonsters,
                    Name = isSlender ? "저주 받은 종이" : disp + " 출몰",
                    Desc = (isSlender ? "저주 받은 종이가 간혹 나타납니다." : disp + "이(가) 행성에 나타나기 시작함") + "\n다음 저주 선택 면제",
                    EnemyName = n, UnlockEnemy = true,
                });
            }
        }
    }

    public static void ApplyWeights(SelectableLevel level)
    {
        if (level == null) return;
        foreach (var sp in level.Enemies.Concat(level.OutsideEnemies).Concat(level.DaytimeEnemies))
        {
            if (sp?.enemyType == null) continue;
            // The rarity is stored the first time an entry is seen, and later calls always scale
            // from that base.
            if (!orig.TryGetValue(sp, out var baseW)) orig[sp] = baseW = sp.rarity;
            string n = sp.enemyType.enemyName;
            // In vanilla mode only base-game enemies spawn. Otherwise, modded enemies need an
            // owned unlock card, but only when CfgModEnemyLock is set.
            bool allowed = Plugin.VanillaMonsters ? IsVanilla(n)
                : !Plugin.CfgModEnemyLock || IsVanilla(n) || Plugin.Owned.Any(c => c.UnlockEnemy && c.EnemyName == n);
            // 가중치 합산: 저주는 +, 퇴치 계약은 −(합쳐서 0 이하면 완전히 사라짐)
            float plus = 1f + Plugin.Owned.Where(c => c.EnemyName == n).Sum(c => c.EnemyWeight);
            sp.rarity = allowed ? Mathf.Max(0, Mathf.RoundToInt(baseW * Mathf.Max(0f, plus))) : 0;
        }
    }

    /// <summary>
    /// Keyed by spawn-entry object and static, so the first-seen rarities last as long as those
    /// entries do.
    /// </summary>
    static readonly Dictionary<SpawnableEnemyWithRarity, int> orig = new();
}
