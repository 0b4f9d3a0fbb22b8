/*
 * Starts the plugin, builds boon and curse offers, applies chosen cards and keeps the run state in
 * the save file. Awake binds the config, applies every Harmony patch class and attaches the GUI
 * components. The offer builders draw from All through Offerable and avoid two cards of one line
 * with SameLine. ApplyCard changes local state on every caller, runs item, credit, quota and
 * talent-loss effects only on the host, then calls Save. Save, Load and ResetRun are host-only and
 * key everything by the current save file name.
 */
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
using System.Text.RegularExpressions;

namespace RENLELIO.Gift
{
    public partial class Plugin
    {
        // cards weighted x3 in boon offers and given 1~3 times
        public static readonly HashSet<string> Hot = new HashSet<string> { "b_gshovel", "b_gsign", "i_Flashlight", "i_Pro-flashlight" };

        /// <summary>
        /// MakeCurseOffer adds one of these only when asked for the reckoning and exactly one day
        /// is left.
        /// </summary>
        private static readonly string[] Reckoning = { "c_liquidate", "p_delist" }; // 마감 하루 전 저주 선택지에 붙는 보상

        /// <summary>
        /// Most options are read once through .Value, so changing them needs a restart. The
        /// ConfigEntry fields are read live.
        /// </summary>
        private void Awake()
        {
            I = this; Log = Logger;
            CfgMoonLock = Config.Bind("호환", "유료 행성 잠금", true, "유료 행성을 잠그고 행성 카드로 해금").Value;
            CfgShopLock = Config.Bind("호환", "상점 봉쇄", true, "터미널 아이템 구매 금지 (보급 재능으로만)").Value;
            CfgModEnemyLock = Config.Bind("호환", "모드 몬스터 잠금", true, "모드 몬스터는 역병 카드로 해금해야 등장").Value;
            CfgModWeatherLock = Config.Bind("호환", "모드 날씨 잠금", true, "모드 날씨는 저주 카드로 해금해야 등장").Value;
            // Localisation is set up before any Loc.T lookups that later steps may make.
            Loc.Init(Config.Bind("Language", "Language", "Auto", "Auto / Korean / English (Auto = Korean only on a Korean system)").Value);
            CfgKoreanTerminal = Config.Bind("호환", "한글 터미널 명령", true, "한글/축약 행성·명령 입력 변환").Value;
            CfgTestCards = Config.Bind("Test", "GrantCards", "", "테스트용: 시작할 때 호스트에게 바로 줄 카드 id (쉼표 구분, 예: b_firefly,b_minimap)").Value;
            CfgHard = Config.Bind("난이도", "어려움", false, "켜면 하루를 마치고 궤도로 돌아와 정산이 끝난 뒤 저주를 한 번 더 받음 (호스트 설정 기준)");
            CfgVanillaMonsters = Config.Bind("호환", "바닐라 몬스터만", false, "켜면 모드 몬스터가 나오지 않고 해금 저주도 뜨지 않음 (호스트 설정 기준)");
            CfgVanillaInterior = Config.Bind("호환", "바닐라 인테리어만", false, "켜면 모드 인테리어 없이 시설·저택·광산만 생성 (호스트 설정 기준)");
            // 소리: 각자 자기 PC 소리라 호스트 설정 따르지 않음.
            CfgInteriorMusic = Config.Bind("소리", "인테리어 배경음 볼륨", 0.3f,
                new BepInEx.Configuration.ConfigDescription("모드 인테리어가 트는 고유 배경음의 볼륨 배율 (0 = 끔, 1 = 원래대로). 각자 설정",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            // Each type carrying a HarmonyPatch attribute is patched on its own. A failing class
            // is logged and skipped, so the rest of the mod still loads.
            var harmony = new Harmony("renlelio.gift");
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                { try { harmony.CreateClassProcessor(t).Patch(); } catch (System.Exception e) { Log.LogWarning($"patch {t.Name} skipped: {e.Message}"); } }
            gameObject.AddComponent<VoteUI>();
            gameObject.AddComponent<NewCardsGui>();
            gameObject.AddComponent<MonsterCardsGui>();
            // A failure here is only logged, leaving ActiveKeys.I unset while the components after
            // it are still added.
            try { ActiveKeys.I = new ActiveKeys(); } catch (System.Exception e) { Log.LogWarning($"active keys: {e.Message}"); }
            gameObject.AddComponent<TimeStopRunner>();
            gameObject.AddComponent<NewCards3Gui>();
            gameObject.AddComponent<PlaguesGui>();
            Log.LogInfo("RENLELIO_Gift loaded");
        }
        /// <summary>
        /// False before the NetworkManager exists, which makes Save, Load and GrantTestCards do
        /// nothing that early.
        /// </summary>
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public static bool HighTier
        {
            // True on the last day before the deadline and also at zero days left; false when no
            // TimeOfDay exists.
            get { var t = TimeOfDay.Instance; return t != null && t.daysUntilDeadline <= 1; }
        }

        private static Rarity RollRarity(float[] w = null)
        {
            w = w ?? RarityWeight;
            // Walks the cumulative weights. With LowWeight (total 100), r = 75 passes 60, leaves
            // 15 under 30, and returns tier 1. Zero weights are never chosen; if r reaches the
            // total, the loop ends and the first tier is returned.
            float r = Random.value * w.Sum(); for (int i = 0; i < w.Length; i++) { if (r < w[i]) return (Rarity)i; r -= w[i]; }
            return Rarity.일반;
        }

        /// <summary>
        /// Rejects Special cards and banned families. A stackable card is rejected once owned
        /// MaxStack times (0 means no limit), and any other card once owned at all. It also applies
        /// the card's Available check and requires the card named in Requires to be owned.
        /// </summary>
        private static bool Offerable(Card c)
        {
            if (c.Special || Ban.Banned.Contains(Fam(c))) return false;
            if (c.Stack ? (c.MaxStack > 0 && Owned.Count(o => o == c) >= c.MaxStack) : Owned.Contains(c)) return false;
            if (c.Available != null && !c.Available()) return false;
            return c.Requires == null || Owned.Any(o => o.Id == c.Requires);
        }
        public static string Fam(Card c)
        {
            // Every card for the same enemy counts as one family, whatever its id.
            if (c.EnemyName != null) return "e:" + c.EnemyName; // enemy cards share one pool
            // Trailing digits are removed, so f_spd3 and f_spd1 both give f_spd.
            return Regex.Replace(c.Id, @"\d+$", "");
        }
        public static bool SameLine(Card a, Card b) // same rarity family from the player's view
        {
            // Beyond a shared family, names count as one line if their cores match or one core is
            // the other's final word group. "가벼운 발 Ⅱ" and "가벼운 발" both reduce to "가벼운 발". A core
            // shorter than two characters never matches by name.
            if (Fam(a) == Fam(b)) return true;
            var ca = Core(a); var cb = Core(b);
            if (ca.Length < 2 || cb.Length < 2) return false;
            return ca == cb || ca.EndsWith(" " + cb) || cb.EndsWith(" " + ca);
        }
        private static string Core(Card c)
        {
            var n = c.Name ?? "";
            int cut = n.IndexOf(": ");
            // Drops a prefix ending in ": ", such as a category label, before comparing.
            if (cut >= 0) n = n.Substring(cut + 2);
            n = Regex.Replace(n, @"\s*[ⅠⅡⅢⅣⅤ]$", "");
            return n.Replace('-', ' ').Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Base of three choices plus one per owned ExtraChoice point.
        /// </summary>
        public static int ChoiceCount => 3 + (int)Sum(c => c.ExtraChoice);

        // ---------- offers ----------
        public static List<Card> MakeBoonOffer()
        {
            // Each slot rolls a rarity, then steps down one tier at a time until a pool of
            // offerable boons at that tier, unlike the cards already picked, yields a card.
            var picked = new List<Card>();
            for (int i = 0; i < ChoiceCount; i++)
            {
                var rarity = RollRarity(HighTier ? HighWeight : LowWeight);
                int n = picked.Count;
                for (int r = (int)rarity; r >= 0 && picked.Count == n; r--)
                {
                    var pool = All.Where(c => !c.Curse && (int)c.Rarity == r && Offerable(c)
                            && !picked.Any(p => SameLine(p, c))).ToList();
                    if (pool.Count > 0)
                    {
                        // Hot cards count three in the weighted draw. For a pool of one Hot card
                        // and one plain card, total = 4, rolls 0–2 give the Hot card and 3 gives
                        // the other.
                        int total = pool.Sum(c => Hot.Contains(c.Id) ? 3 : 1); int roll = Random.Range(0, total);
                        foreach (var c in pool) { roll -= Hot.Contains(c.Id) ? 3 : 1; if (roll < 0) { picked.Add(c); break; } }
                    }
                }
            }
            return picked;
        }

        /// <summary>
        /// Curse cards are drawn one slot at a time. When the reckoning reward applies, one slot is
        /// held back for it and it is appended last.
        /// </summary>
        public static List<Card> MakeCurseOffer(bool reckoning = false)
        {
            var picked = new List<Card>();
            // Exact equality, unlike HighTier, so the reward never shows at zero days left.
            bool last = TimeOfDay.Instance != null && TimeOfDay.Instance.daysUntilDeadline == 1;
            var reward = (reckoning && last)
                ? Reckoning.Select(ById).Where(c => c != null && (c.Available == null || c.Available())).ToList()
                : new List<Card>();
            int pickN = ChoiceCount - (reward.Count > 0 ? 1 : 0);
            for (int k = 0; k < pickN; k++)
            {
                // Up to ten draws per slot. If every draw is null or the same line as a picked
                // card, the slot stays empty and the offer is shorter.
                for (int tries = 0; tries < 10; tries++)
                {
                    var c = PickCurse();
                    if (c != null && !picked.Any(p => SameLine(p, c))) { picked.Add(c); break; }
                }
            }
            if (reward.Count > 0) picked.Add(reward[Random.Range(0, reward.Count)]);
            return picked;
        }

        public static Card PickCurse(bool forcePlague = false)
        {
            // forcePlague skips the roll. If the chosen side has no offerable curse, any offerable
            // curse is used, and null is returned only when none exists.
            bool plague = forcePlague || Random.value < PlagueChance;
            var pool = All.Where(c => c.Curse && c.Plague == plague && Offerable(c)).ToList();
            if (pool.Count == 0) pool = All.Where(c => c.Curse && Offerable(c)).ToList();
            return pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
        }

        // ---------- apply / persist ----------
        public static void ApplyCard(Card c, bool host)
        {
            // The card is added before its effects, so Sum and Has already include it during them.
            Owned.Add(c);
            // Consumable cards never stay in Owned, so they are neither saved nor counted toward
            // stack limits.
            if (c.Consumable) Owned.Remove(c);
            // The last curse decides SkipNextCurse: a plague sets it and a normal curse clears it.
            if (c.Curse) SkipNextCurse = c.Plague; // plague skips the next curse, a normal curse clears the skip
            // Moons.Apply runs only when a moon is newly unlocked.
            if (c.Moon != null && !UnlockedMoons.Contains(c.Moon)) { UnlockedMoons.Add(c.Moon); Moons.Apply(); }
            Rerolls += c.Rerolls;
            if (host)
            {
                if (c.ShopItems > 0) Shop.Grant(c.ShopItems);
                if (c.Credits != 0) Shop.AddCredits(c.Credits);
                if (c.GiveItems != null)
                {
                    // Hot 카드는 1~3번 지급
                    int mul = Hot.Contains(c.Id) ? Random.Range(1, 4) : 1;
                    for (int i = 0; i < mul; i++) foreach (var name in c.GiveItems) Shop.Give(name);
                }
                if (c.Unlock != null) Shop.Unlock(c.Unlock);
                // Scales the current quota. A quota of 300 with f_quo5 (-0.05) becomes round(285)
                // = 285, with the deadline kept.
                if (c.Quota != 0 && TimeOfDay.Instance != null)
                    MonsterCards.SetQuotaKeepDeadline(Mathf.RoundToInt(TimeOfDay.Instance.profitQuota * (1 + c.Quota)));
                // Talents are removed before Save so the saved ids already lack them, and
                // SendState then pushes the reduced list.
                if (c.LoseTalents > 0) { LoseTalents(c.LoseTalents, c.LoseUpTo); }
                Save();
                if (c.LoseTalents > 0) Net.SendState();
            }
        }

        public static List<Card> Losable(Rarity max)
        {
            // Only plain talents can be lost: no curses, specials, consumables, moon or unlock
            // cards, and nothing above max.
            return Owned.Where(o => !o.Curse && !o.Special && !o.Consumable && o.Moon == null && o.Unlock == null
                && o.Rarity <= max).ToList();
        }

        // host-side: remove random talents (curse penalty)
        private static void LoseTalents(int n, Rarity max)
        {
            // The pool is rebuilt every round and the loop stops early once it is empty. So n
            // larger than the losable count simply removes everything losable.
            var lost = new List<string>();
            for (int i = 0; i < n; i++)
            {
                var pool = Losable(max);
                if (pool.Count == 0) break;
                var pick = pool[Random.Range(0, pool.Count)];
                // the highest rank of the picked family goes
                var fam = Fam(pick);
                // The chosen family loses its highest owned tier. Picking f_spd1 while f_spd1–3
                // are owned removes f_spd3, so the lower tiers keep the cards they require.
                pick = pool.Where(o => Fam(o) == fam).OrderByDescending(o => o.Rarity).First();
                Owned.Remove(pick); lost.Add(Loc.T(pick.Name));
            }
            if (lost.Count > 0)
                try { HUDManager.Instance?.AddTextToChatOnServer(Loc.T("잃은 재능") + ": " + string.Join(", ", lost)); } catch { }
        }

        /// <summary>
        /// Keeps duplicates, so a card stacked three times is written three times.
        /// </summary>
        public static string IdString => string.Join(",", Owned.Select(c => c.Id));
        /// <summary>
        /// Rebuilds Owned from a comma list. Unknown ids and consumable cards are skipped, and a
        /// null list is treated as empty. Moon names are restored without empty entries before
        /// Moons.Apply runs.
        /// </summary>
        public static void SetFromIds(string ids, string moons, bool skip)
        {
            Owned.Clear();
            foreach (var s in (ids ?? "").Split(','))
            {
                var c = ById(s); if (c != null && !c.Consumable) Owned.Add(c);
            }
            UnlockedMoons.Clear();
            UnlockedMoons.AddRange((moons ?? "").Split(',').Where(s => s.Length > 0));
            SkipNextCurse = skip; Moons.Apply();
        }

        /// <summary>
        /// Null without a GameNetworkManager, which makes Save and Load return early.
        /// </summary>
        private static string File => GameNetworkManager.Instance?.currentSaveFileName;

        /// <summary>
        /// Host only. Every key is rewritten on each call, so the file always holds the whole
        /// current run.
        /// </summary>
        public static void Save()
        {
            if (!IsHost || File == null) return;
            ES3.Save(SaveKey, IdString, File); ES3.Save(SkipKey, SkipNextCurse, File);
            ES3.Save(MoonKey, string.Join(",", UnlockedMoons), File);
            ES3.Save(RerollKey, Rerolls, File); ES3.Save(BailKey, BailoutUsed, File);
            ES3.Save("RENLELIO_Gift_Bans", Ban.Encode(), File);
            ES3.Save("RENLELIO_Gift_Souls", Plagues.Save(), File);
            ES3.Save("RENLELIO_Gift_MoonVotes", MoonVoteWhenOrbit.Given, File);
            ES3.Save("RENLELIO_Gift_ReplaceCurses", ReplaceCurses, File);
            ES3.Save("RENLELIO_Gift_ShopBought", TalentShop.Encode(), File);
        }

        /// <summary>
        /// Missing keys fall back to defaults: no cards, StartRerolls and no bailout.
        /// </summary>
        public static void Load()
        {
            if (!IsHost || File == null) return;
            var ids = ES3.Load(SaveKey, File, "");
            SetFromIds(ids, ES3.Load(MoonKey, File, ""), ES3.Load(SkipKey, File, false));
            // fold legacy 벌집 into the saved-data conversion counter
            ReplaceCurses = ES3.Load("RENLELIO_Gift_ReplaceCurses", File, 0)
                + Regex.Matches(ids, @"e_(more|nest)_Docile Locust Bees").Count;
            if (ReplaceCurses > 0) { ES3.Save("RENLELIO_Gift_ReplaceCurses", ReplaceCurses, File); ES3.Save(SaveKey, Regex.Replace(ids, @"e_(more|nest)_Docile Locust Bees", ""), File); }
            Rerolls = ES3.Load(RerollKey, File, StartRerolls);
            BailoutUsed = ES3.Load(BailKey, File, false);
            Ban.Decode(ES3.Load("RENLELIO_Gift_Bans", File, ""));
            Plagues.Load(ES3.Load("RENLELIO_Gift_Souls", File, "0"));
            // A missing key gives -1 here, while ResetRun sets 0.
            MoonVoteWhenOrbit.Given = ES3.Load("RENLELIO_Gift_MoonVotes", File, -1);
            TalentShop.Decode(ES3.Load("RENLELIO_Gift_ShopBought", File, ""));
        }

        /// <summary>
        /// Clears every run value, including the file's counter and bans, then saves and sends the
        /// empty state to clients. Unlike Save, the counter write here is not limited to the host.
        /// </summary>
        public static void ResetRun()
        {
            ReplaceCurses = 0; if (File != null) ES3.Save("RENLELIO_Gift_ReplaceCurses", 0, File);
            Ban.Decode(""); Plagues.Souls = 0; MoonVoteWhenOrbit.Given = 0;
            Owned.Clear(); UnlockedMoons.Clear(); SkipNextCurse = false;
            BailoutUsed = false; Rerolls = StartRerolls;
            TalentShop.Decode(""); Moons.Apply(); Save(); Net.SendState();
        }
    
    }
}
