/*
 * Collects the run's gameplay effects as Harmony patches together with the Moons helper. Moons
 * reads the moon list from LethalLevelLoader by reflection when it is present, and otherwise from
 * the terminal's route keyword. It builds a card for each lockable moon and either hides loader
 * routes or refuses the reroute at the terminal. HUD and round update postfixes drive periodic
 * refills, dropship calls, the dead-player early-leave vote, curse pages and moon votes after each
 * fulfilled quota. Quota, buying-rate and round lifecycle patches apply card bonuses and reset or
 * load the run state held in Plugin, and most host-only steps return early on clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace RENLELIO.Gift
{
    /// <summary>
    /// 행성 지원. 유료 행성과 바닐라 목록에 없는 행성은 행성 카드로 해금해야 이동할 수 있습니다.
    ///
    /// 행성 목록은 LethalLevelLoader가 있으면 그 데이터에서, 없으면 바닐라 터미널의
    /// 라우트 목록에서 읽습니다.
    /// </summary>
    public static class Moons
    {
        /// <summary>
        /// Finds PatchedContent first through a loaded plugin whose instance lives in the
        /// LethalLevelLoader namespace, then by type name. It reads the static ExtendedLevels
        /// property and yields nothing when the type or value is missing, so callers treat an
        /// absent loader as an empty list.
        /// </summary>
        static System.Collections.Generic.IEnumerable<object> Extended()
        {
            Type type = null;
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                var inst = kv.Value.Instance;
                if (inst != null && inst.GetType().Namespace == "LethalLevelLoader")
                {
                    type = inst.GetType().Assembly.GetType("LethalLevelLoader.PatchedContent");
                    if (type != null) break;
                }
            }
            if (type == null) type = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
            System.Collections.IEnumerable en = type == null ? null
                : Traverse.Create(type).Property("ExtendedLevels").GetValue() as System.Collections.IEnumerable;
            return en != null ? en.Cast<object>() : Enumerable.Empty<object>();
        }

        /// <summary>
        /// These reflected names and prices feed both card building and Apply, so unlock checks
        /// compare this same name string against Plugin.UnlockedMoons.
        /// </summary>
        static string Name(object e) { return Traverse.Create(e).Property("NumberlessPlanetName").GetValue<string>(); }
        static int Price(object e) { return Traverse.Create(e).Property("RoutePrice").GetValue<int>(); }

        public static bool HasLLL
        {
            // Each read repeats the reflection scan, and the result is true only when the loader
            // exposes at least one level.
            get { return Extended().Any(); }
        }

        /// <summary>라우트 키워드. route 키워드를 우선 사용.</summary>
        public static TerminalKeyword RouteKeyword(Terminal t)
        {
            TerminalKeyword k = (t == null || t.terminalNodes == null || t.terminalNodes.allKeywords == null) ? null
                : t.terminalNodes.allKeywords.FirstOrDefault(kw =>
                    kw != null && kw.word == "route" && kw.compatibleNouns != null);
            // The fallback picks the first keyword that has a noun whose node resolves to a level,
            // has a non-negative cost, and offers an option that confirms a reroute.
            if (k == null)
                k = t == null || t.terminalNodes == null || t.terminalNodes.allKeywords == null ? null
                    : t.terminalNodes.allKeywords.FirstOrDefault(kw => kw != null && kw.compatibleNouns != null &&
                        kw.compatibleNouns.Any(cn => cn.result != null && LevelOf(cn.result) >= 0 &&
                            cn.result.itemCost >= 0 && cn.result.terminalOptions != null &&
                            cn.result.terminalOptions.Any(o => o?.result != null && o.result.buyRerouteToMoon >= 0)));
            return k;
        }

        /// <summary>route 노드가 어떤 행성으로 가는지. buyRerouteToMoon이 비어 있으면
        /// 선택지 안쪽에서 찾고, 마지막으로 displayPlanetInfo를 쓴다.</summary>
        public static int LevelOf(TerminalNode n)
        {
            // The lookup order is: the node's own reroute, then the first option with a reroute,
            // then displayPlanetInfo. Callers treat any negative result as no level.
            if (n == null) return -1;
            if (n.buyRerouteToMoon >= 0) return n.buyRerouteToMoon;
            if (n.terminalOptions != null)
                foreach (CompatibleNoun cn in n.terminalOptions)
                    if (cn?.result != null && cn.result.buyRerouteToMoon >= 0) return cn.result.buyRerouteToMoon;
            return n.displayPlanetInfo;
        }

        public static string LevelName(int id)
        {
            var lv = StartOfRound.Instance?.levels?.FirstOrDefault(l => l != null && l.levelID == id);
            // Strips leading digits, spaces and dashes, so "41 Experimentation" becomes
            // "Experimentation", matching the spelling used in VanillaMoons.
            return lv == null ? null
                : System.Text.RegularExpressions.Regex.Replace(lv.PlanetName ?? "", @"^[\d\s\-]+", "").Trim();
        }

        /// <summary>터미널 라우트 목록에 있는 행성 (이름, 가격, 레벨 ID).</summary>
        public static IEnumerable<(string name, int price, int id)> Scanned()
        {
            // The iterator is lazy, so the scene search for a Terminal runs again on every
            // enumeration.
            TerminalKeyword route = RouteKeyword(UnityEngine.Object.FindObjectOfType<Terminal>());
            if (route == null) yield break;
            var seen = new System.Collections.Generic.HashSet<int>();
            foreach (CompatibleNoun c in route.compatibleNouns)
            {
                int id = LevelOf(c?.result);
                // Several nouns can route to one level, so only the first occurrence is kept,
                // along with its cost.
                if (id < 0 || !seen.Add(id)) continue;
                string name = LevelName(id);
                if (!string.IsNullOrEmpty(name)) yield return (name, c.result.itemCost, id);
            }
        }

        public static bool IsLocked(int id)
        {
            // A moon absent from the scan yields the default tuple with a null name, so it is
            // never reported as locked.
            if (!Plugin.CfgMoonLock || id < 0) return false;
            var m = Scanned().FirstOrDefault(x => x.id == id);
            return m.name != null && Lockable(m.name, m.price) && !Plugin.UnlockedMoons.Contains(m.name);
        }

        /// <summary>유료 행성과 바닐라 목록에 없는 행성만 카드로 해금.</summary>
        public static bool Lockable(string name, int price)
        {
            // Any paid route is lockable. A free moon is lockable only if its trimmed name is
            // missing from the vanilla list, which is compared case-insensitively. A vanilla moon
            // with a route price of 550 is therefore lockable, while a free vanilla moon is not.
            return !string.IsNullOrEmpty(name) && (price > 0 || !VanillaMoons.Contains(name.Trim()));
        }

        static readonly HashSet<string> VanillaMoons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend",
            "Dine", "Titan", "Artifice", "Embrion", "Gordion", "Liquidation", "Company Building"
        };

        static Rarity ByPrice(int p)
        {
            // For example, a price of 600 falls into 희귀 (at least 500 but below 800), and a price
            // of 0 falls into 일반.
            return p >= 1200 ? Rarity.전설 : p >= 800 ? Rarity.서사 : p >= 500 ? Rarity.희귀 : p >= 200 ? Rarity.고급 : Rarity.일반;
        }

        /// <summary>잠글 수 있는 행성마다 행성 카드. LLL이 있으면 LLL 데이터, 아니면 터미널 데이터.</summary>
        public static void BuildCards()
        {
            // Old moon cards are removed before the lock check, so rebuilding never duplicates
            // them and turning locking off leaves none.
            Plugin.All.RemoveAll(c => c.Moon != null);
            if (!Plugin.CfgMoonLock) return;   // 고정: 행성 카드 없음
            var moons = (HasLLL ? Extended().Select(e => (Name(e), Price(e))) : Scanned().Select(s => (s.name, s.price))).ToList();
            Plugin.Log.LogInfo($"[RENLELIO] 행성 스캔: {moons.Count}개 ({(HasLLL ? "LethalLevelLoader" : "터미널")})");
            foreach ((string n, int price) in moons)
                if (!string.IsNullOrEmpty(n) && Lockable(n, price))
                    Plugin.All.Add(new Card { Id = "m_" + n, Moon = n, Special = true, Rarity = ByPrice(price),
                        Name = "좌표: " + n, Category = "행성", Desc = $"행성 {n} 해금" });
        }

        /// <summary>
        /// Only loader levels are affected, so without the loader this loop is empty and ShopLock
        /// enforces locks instead. Both flags take the same value, and when locking is off every
        /// lockable route is shown and opened.
        /// </summary>
        public static void Apply()
        {
            foreach (object e in Extended())
                if (Lockable(Name(e), Price(e)))
                {
                    bool unlocked = !Plugin.CfgMoonLock || Plugin.UnlockedMoons.Contains(Name(e));
                    Traverse.Create(e).Property("IsRouteHidden").SetValue(!unlocked);  // LLL 터미널 목록에서 숨김
                    Traverse.Create(e).Property("IsRouteLocked").SetValue(!unlocked);  // 터미널에서도 봉쇄
                }
        }
    }

    /// <summary>주기적으로 물자·차량을 보충하고, 대기 중인 물자가 있으면 드랍십을 부른다.</summary>
    [HarmonyPatch(typeof(HUDManager), "Update")]
    internal static class SupplyRefill
    {
        /// <summary>
        /// Seconds accumulated toward the next refill tick.
        /// </summary>
        static float t;

        static void Postfix()
        {
            // Watch runs on every HUD frame and is not throttled.
            TalentShop.Watch();
            if ((t += Time.deltaTime) < 2f) return;
            t = 0;
            // The steps run in this order roughly every two seconds; if an earlier step throws,
            // the later ones are skipped until the next tick.
            try { Shop.Refill(); Shop.RefillVehicle(); ScrapCall(); } catch { }
        }

        /// <summary>
        /// 함선이 착륙해 있고 대기 중인 물자가 있으며 드랍십이 비어 있고
        /// 터미널 주문도 없으면 드랍십을 내보냅니다.
        /// </summary>
        static void ScrapCall()
        {
            if (!Plugin.IsHost || Shop.PendingScrap.Count == 0) return;
            if (!StartOfRound.Instance.shipHasLanded) return;
            ItemDropship ds = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The dropship is reused only when it is idle and the terminal holds no orders, so
            // scrap never mixes with a purchased delivery.
            if (ds == null || term == null || ds.deliveringOrder || ds.shipLanded
                || term.orderedItemsFromTerminal.Count > 0) return;
            // The private landing routine is invoked by reflection; the later door opening then
            // triggers DropshipScrap.
            AccessTools.Method(typeof(ItemDropship), "LandShipOnServer").Invoke(ds, null);
        }
    }

    /// <summary>드랍십 문이 열린 직후 대기 중인 물자를 떨어뜨린다.</summary>
    [HarmonyPatch(typeof(ItemDropship), "OpenShipDoorsOnServer")]
    internal static class DropshipScrap
    {
        /// <summary>
        /// Runs after the vanilla door opening, on the host only, and logs failures instead of
        /// rethrowing them.
        /// </summary>
        static void Postfix(ItemDropship __instance)
        {
            if (!Plugin.IsHost) return;
            try { Shop.DropScrap(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("dropship scrap: " + e.Message); }
        }
    }

    /// <summary>
    /// 조기 탈출 투표: 함선이 착륙해 있는 동안 죽은 플레이어가 상호작용 키를
    /// 2초 누르면 조기 탈출에 투표합니다.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "Update")]
    internal static class EarlyLeaveVote
    {
        /// <summary>
        /// Seconds the Interact action has been held continuously; every disqualifying frame resets
        /// it, so releasing the key restarts the two-second count.
        /// </summary>
        static float held;
        static Type ghostType;
        static System.Reflection.FieldInfo ghostActive;
        static Func<object> ghostInstance;
        /// <summary>
        /// The Poltergeist lookup runs once; if the type is missing, ghostType stays null and
        /// GhostCam always returns false.
        /// </summary>
        static bool ghostChecked;

        static bool GhostCam()
        {
            if (!ghostChecked)
            {
                ghostChecked = true;
                ghostType = AccessTools.TypeByName("Poltergeist.SpectatorCamController");
                if (ghostType != null)
                {
                    ghostActive = AccessTools.Field(ghostType, "camControllerActive");
                    if (ghostActive == null)   // 없으면 Patches의 필드를 사용
                    {
                        var patches = AccessTools.TypeByName("Poltergeist.Patches");
                        if (patches != null) ghostActive = AccessTools.Field(patches, "camControllerActive");
                    }
                    // The instance comes from a property or a field; if neither exists, only a
                    // static active field can be read.
                    var p = AccessTools.Property(ghostType, "instance");
                    var f = AccessTools.Field(ghostType, "instance");
                    if (p != null) ghostInstance = () => p.GetValue(null);
                    else if (f != null) ghostInstance = () => f.GetValue(null);
                    Plugin.Log.LogInfo("early leave: Poltergeist found (active field " + (ghostActive != null) + ")");
                }
            }
            if (ghostType == null) return false;
            try
            {
                object inst = ghostInstance != null ? ghostInstance() : null;
                if (ghostActive != null && (ghostActive.IsStatic || inst != null))
                {
                    object v = ghostActive.GetValue(ghostActive.IsStatic ? null : inst);
                    // Returns true only when the reflected value is a boxed true.
                    return v is bool b && b;
                }
            }
            catch { }
            return false;
        }

        static void Postfix()
        {
            try
            {
                PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
                TimeOfDay tod = TimeOfDay.Instance;
                // Living players, a leaving ship and a ship that has not landed all reset the hold
                // and skip voting.
                if (me == null || tod == null || !me.isPlayerDead || StartOfRound.Instance.shipIsLeaving
                    || !StartOfRound.Instance.shipHasLanded)
                {
                    held = 0;
                    return;
                }
                // 이미 투표했으면 중단
                if (Traverse.Create(tod).Field("votedShipToLeaveEarlyThisRound").GetValue<bool>())
                {
                    held = 0;
                    return;
                }
                // Poltergeist 관전 카메라 사용 중엔 투표 금지
                if (GhostCam()) { held = 0; return; }
                // For example, at 60 frames per second the vote fires after about 120 held frames;
                // afterwards the voted flag stops any repeat in the same round.
                InputAction act = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
                if (act != null && act.IsPressed())
                {
                    held += Time.deltaTime;
                    if (held >= 2f) { held = 0; tod.VoteShipToLeaveEarly(); }
                }
                else held = 0;
            }
            catch { }
        }
    }

    /// <summary>새 할당량이 정해지면 카드 보너스를 적용하고 저주 카드만큼 할당량을 올린다.</summary>
    [HarmonyPatch(typeof(TimeOfDay), "SetNewProfitQuota")]
    internal static class QuotaMoonVote
    {
        static void Postfix()
        {
            if (!Plugin.IsHost) return;
            // Each owned qban or qrrl card counts separately, so duplicates stack; the bonuses are
            // added every time a new quota is set, and the state is saved only when something was
            // added.
            int ban = Plugin.Owned.Count(c => c.Fx == "qban");
            int rer = Plugin.Owned.Count(c => c.Fx == "qrrl");
            if (ban + rer > 0) { Ban.Bonus += ban; Plugin.Rerolls += rer; Plugin.Save(); }
            // 저주 카드의 할당량 증가율 합산
            float defPct = Plugin.Owned.Where(c => c.Curse && !c.Plague && c.Quota > 0f).Sum(c => c.Quota);
            TimeOfDay tod = TimeOfDay.Instance;
            if (defPct > 0f && tod != null)
            {
                // For example, a quota of 300 with curse rates 0.1 and 0.15 becomes RoundToInt(300
                // × 1.25) = 375; plague curses and non-positive rates are excluded.
                tod.profitQuota = Mathf.RoundToInt(tod.profitQuota * (1f + defPct));
                // Broadcasts the raised quota so clients show the same value the host uses.
                tod.SyncNewProfitQuotaClientRpc(tod.profitQuota, 0, tod.timesFulfilledQuota);
            }
        }
    }

    /// <summary>하드 모드: 행성에서 귀환해 다음 날로 넘어가면 저주 페이지를 예약.</summary>
    [HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay")]
    internal static class HardReturnCurse
    {
        static void Postfix(StartOfRound __instance)
        {
            try
            {
                // A missing hard-mode config entry counts as off.
                if (!Plugin.IsHost || Plugin.CfgHard == null || !Plugin.CfgHard.Value) return;
                SelectableLevel cur = __instance.currentLevel;
                if (cur == null || cur.sceneName == "CompanyBuilding") return;   // 회사 건물에서는 제외
                // The flag and timestamp are read and cleared by MoonVoteWhenOrbit.
                Plugin.ReturnCurse = true;
                Plugin.ReturnCurseAt = UnityEngine.Time.time + 12f;   // 12초 뒤 전개
            }
            catch { }
        }
    }

    /// <summary>
    /// The host loop runs once per second while in orbit. It keeps cursed weather in place, fires a
    /// pending return curse, then spends replacement curses, and finally opens one moon vote for
    /// each newly fulfilled quota, counted through Given.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class MoonVoteWhenOrbit
    {
        /// <summary>
        /// -1 means not yet set; the first tick records the current count without voting, so
        /// loading a run does not replay votes for quotas already passed.
        /// </summary>
        public static int Given = -1;
        static float next;
        static bool wxCards;

        static void Postfix(StartOfRound __instance)
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            // 날씨 저주 카드 빌드(1회)
            if (!wxCards && __instance.inShipPhase) { wxCards = true; try { ModWeather.BuildCards(); } catch { } }
            if (!Plugin.IsHost) return;
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null || !__instance.inShipPhase || __instance.travellingToNewLevel) return;
            // 저주 날씨 유지
            try { ModWeather.Enforce(__instance.levels); } catch (Exception e) { Plugin.Log.LogWarning("weather lock: " + e.Message); }
            // The current quota counts as done once reached: with timesFulfilledQuota at 2 and 400
            // collected against a quota of 350, the count is 3.
            int fulfilled = tod.timesFulfilledQuota + (tod.quotaFulfilled >= tod.profitQuota && tod.profitQuota > 0 ? 1 : 0);
            if (Given < 0) { Given = fulfilled; return; }   // 세션 시작 시점 보정
            if (Vote.Busy) return;
            if (Plugin.ReturnCurse && Time.time >= Plugin.ReturnCurseAt && !__instance.shipIsLeaving)
            {
                Plugin.ReturnCurse = false;
                // The flag is already cleared, so a page that fails to open is not retried and the
                // loop falls through to the next checks.
                if (Vote.HostCursePage(false)) return;
            }
            // 대체 저주가 남아 있으면 먼저 전개
            if (Plugin.ReplaceCurses > 0 && Vote.HostReplacementCurse())
            {
                Plugin.ReplaceCurses--;
                Plugin.Save();
                return;
            }
            // Only one vote opens per tick, so if two quotas have passed, Given catches up one
            // vote at a time while Vote.Busy holds the rest back.
            if (Given >= fulfilled) return;
            Given++;
            Plugin.Save();
            Vote.HostBeginMoon();
        }
    }

    /// <summary>
    /// 상점 봉쇄: 터미널에서 물품·차량 구매를 막고, 미해금 행성으로의 이동도 막습니다.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable")]
    internal static class ShopLock
    {
        /// <summary>
        /// The refusal nodes are created lazily once and reused for later refusals.
        /// </summary>
        static TerminalNode locked;
        static TerminalNode moonLocked;

        static bool Prefix(Terminal __instance, TerminalNode node)
        {
            // 미해금 행성으로의 이동 거부 (LethalLevelLoader가 없을 때)
            if (node != null && node.buyRerouteToMoon >= 0 && !Moons.HasLLL && Moons.IsLocked(node.buyRerouteToMoon))
            {
                // This runs only without the loader, because Moons.Apply already hides and locks
                // loader routes.
                if (moonLocked == null)
                {
                    moonLocked = ScriptableObject.CreateInstance<TerminalNode>();
                    moonLocked.displayText = Loc.T("좌표가 확보되지 않은 행성입니다.\n행성 카드로 해금하세요.\n\n");
                    moonLocked.clearPreviousText = true;
                }
                __instance.LoadNewNode(moonLocked);
                return false;
            }
            if (!Plugin.CfgShopLock) return true;
            if (node != null && node.shipUnlockableID >= 0)   // 업그레이드가 아닌 장식은 무료 처리
            {
                var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
                if (unlockables != null && node.shipUnlockableID < unlockables.Count
                    && !Shop.IsUpgrade(unlockables[node.shipUnlockableID]))
                    Shop.FreeDecor(__instance, node);
            }
            // Nodes that buy neither an item nor a vehicle pass through, and so do reroute or
            // unlockable purchases; the free-decor step above never blocks the vanilla purchase.
            if (node == null || (node.buyItemIndex < 0 && node.buyVehicleIndex < 0)) return true;
            if (node.buyRerouteToMoon != -1 || node.buyUnlockable) return true;
            if (locked == null)
            {
                locked = ScriptableObject.CreateInstance<TerminalNode>();
                locked.displayText = Loc.T("회사 상점이 봉쇄되었습니다.\n물자는 보급 재능으로만 받을 수 있습니다.\n\n");
                locked.clearPreviousText = true;
            }
            // Returning false skips the vanilla purchase, and the terminal shows the refusal node
            // instead.
            __instance.LoadNewNode(locked);
            return false;
        }
    }

    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class TerminalMoons
    {
        /// <summary>
        /// Reapplies the loader route flags whenever a terminal starts.
        /// </summary>
        static void Postfix() { Moons.Apply(); }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class RoundPatches
    {
        /// <summary>
        /// Card lists are rebuilt before Plugin.Load, and Moons.Apply runs after it because it
        /// reads the UnlockedMoons set that was cleared above.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("Start")]
        static void Start()
        {
            Plugin.Owned.Clear();
            Plugin.UnlockedMoons.Clear();
            Vote.Close();
            Moons.BuildCards();
            Enemies.BuildCards();
            ModWeather.BuildCards();
            Shop.BuildCards();
            Net.Register();
            Plugin.Load();
            Moons.Apply();
            Plugin.GrantTestCards();
        }

        [HarmonyPostfix, HarmonyPatch("SetShipReadyToLand")]
        static void Returned()
        {
            Plugin.SecondWindUsed = false;   // 다음 착륙에서 다시 쓸 수 있게 초기화
        }

        /// <summary>
        /// 해고로 함선이 초기화되면 런을 초기화합니다.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("ResetShip")]
        static void Fired()
        {
            // Only the host resets the run.
            if (Plugin.IsHost) Plugin.ResetRun();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    internal static class UnregisterPatch
    {
        static void Prefix()
        {
            // UnlockedMoons is not cleared here; StartOfRound's Start clears it on the next load.
            Plugin.Owned.Clear();
            Vote.Close();   // 씬이 바뀌므로 진행 중인 투표는 무효
        }
    }

    /// <summary>판매 카드 보너스만큼 회사 매입률(companyBuyingRate)을 올린다.</summary>
    [HarmonyPatch(typeof(TimeOfDay), "SetBuyingRateForDay")]
    internal static class SellPatch
    {
        static void Postfix()
        {
            StartOfRound r = StartOfRound.Instance;
            // Scales the rate after vanilla sets it, on every peer; for example, a rate of 0.8
            // with a summed Sell bonus of 0.25 becomes 1.0.
            if (r != null) r.companyBuyingRate *= 1f + Plugin.Sum(c => c.Sell);
        }
    }
}
