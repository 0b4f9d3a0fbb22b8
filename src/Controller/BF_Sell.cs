/*
 * Keeps pending dropship orders and the three RENLELIO.Gift.Shop queues in the current save file,
 * and restores them when ship items load. Save writes only for a hosting game in the ship phase.
 * Load first empties the gift queues, reads the new keys before falling back to old ones, and
 * drops any index or name that no longer matches the current shop. The reset postfix clears orders
 * and gift queues on the server and despawns a magnet-held vehicle with its parented items. On
 * every machine it also clears the warranty and, in challenge files, drunkenness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RENLELIO.Controller
{
    // 드랍쉽/우주선 상태 저장·복원. ButteryFixes DropshipPatch 원본 + RENLELIO 선물 대기열 함께.
    internal static class BFDropship
    {
        /// <summary>
        /// Load checks KItems and KVehicle first; the three gift-queue keys have no fallback and
        /// simply load as empty when absent.
        /// </summary>
        private const string KItems = "LHKC_BF_DropshipItems"; // 새 키
        private const string KVehicle = "LHKC_BF_DropshipVehicle";
        private const string KPending = "LHKC_BF_RenlelioPending";
        private const string KScrap = "LHKC_BF_RenlelioPendingScrap";
        private const string KVehicles = "LHKC_BF_RenlelioPendingVehicles";

        // BF 구버전 키 — 읽기만 (구버전 세이브 그대로 이어받기)
        private const string OldItems = "ButteryFixes_DeliveryItems";
        /// <summary>
        /// Save never writes the old keys; Load reads them only when the matching new key is
        /// missing.
        /// </summary>
        private const string OldVehicle = "ButteryFixes_DeliveryVehicle";

        public static void Save(GameNetworkManager gnm)
        {
            StartOfRound round = StartOfRound.Instance;
            Terminal terminal = BF.Terminal;
            // Without a hosting, non-challenge game in the ship phase and a terminal nothing is
            // written, and the file keeps whatever these keys held before.
            if (gnm == null || !gnm.isHostingGame || round == null || round.isChallengeFile || !round.inShipPhase || terminal == null) { return; }
            string file = gnm.currentSaveFileName;
            ES3.Save(KItems, new List<int>(terminal.orderedItemsFromTerminal), file);
            // -1 stands for no vehicle, and Load only accepts 0 up to vehicleCount - 1.
            ES3.Save(KVehicle, terminal.vehicleInDropship ? terminal.orderedVehicleFromTerminal : -1, file);
            ES3.Save(KPending, RENLELIO.Gift.Shop.Pending.ToList(), file);
            // Scrap is saved by item name, with a leading * when Item2 is true, so such an entry
            // for an item named Bell becomes *Bell. Entries with a null item are left out.
            ES3.Save(KScrap, RENLELIO.Gift.Shop.PendingScrap.Where(p => p.Item1 != null).Select(p => (p.Item2 ? "*" : "") + p.Item1.itemName).ToList(), file);
            ES3.Save(KVehicles, RENLELIO.Gift.Shop.PendingVehicles.ToList(), file);
            BF.Info($"드랍쉽 저장: 물건 {terminal.orderedItemsFromTerminal.Count}, 차량 {(terminal.vehicleInDropship ? 1 : 0)}, RENLELIO 대기 {RENLELIO.Gift.Shop.Pending.Count}/{RENLELIO.Gift.Shop.PendingScrap.Count}/{RENLELIO.Gift.Shop.PendingVehicles.Count}");
        }

        public static void Load()
        {
            StartOfRound round = StartOfRound.Instance;
            Terminal terminal = BF.Terminal;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // The queues are emptied before any early return, with a null reason so nothing is
            // logged; even a failed guard leaves them empty.
            ClearRenlelioQueues(null);
            if (round == null || terminal == null || gnm == null || round.isChallengeFile) { return; }
            string file = gnm.currentSaveFileName;
            // When neither key exists, the defaults give an empty item list and vehicle -1.
            List<int> items = ES3.KeyExists(KItems, file) ? ES3.Load<List<int>>(KItems, file, new List<int>()) : ES3.Load<List<int>>(OldItems, file, new List<int>());
            int vehicle = ES3.KeyExists(KVehicle, file) ? ES3.Load<int>(KVehicle, file, -1) : ES3.Load<int>(OldVehicle, file, -1);
            // Every restored index is checked against these counts; a null shop list counts as 0
            // and drops all saved entries of that kind.
            int itemCount = terminal.buyableItemsList?.Length ?? 0;
            int vehicleCount = terminal.buyableVehicles?.Length ?? 0;

            terminal.orderedItemsFromTerminal.Clear();
            // With 20 buyable items, a saved list of 3, 25, 7 is restored as 3, 7.
            foreach (int i in items) // shop may have been reordered after the save
            {
                if (i >= 0 && i < itemCount) { terminal.orderedItemsFromTerminal.Add(i); }
            }
            // The dropship count follows the filtered list, not the saved one.
            terminal.numberOfItemsInDropship = terminal.orderedItemsFromTerminal.Count;
            // An out-of-range vehicle leaves the terminal's vehicle fields as they were, because
            // they are only set here, never cleared.
            if (vehicle >= 0 && vehicle < vehicleCount)
            {
                terminal.orderedVehicleFromTerminal = vehicle;
                terminal.vehicleInDropship = true;
            }

            foreach (int i in ES3.Load<List<int>>(KPending, file, new List<int>())) // RENLELIO 대기열 복원
            {
                if (i >= 0 && i < itemCount) { RENLELIO.Gift.Shop.Pending.Enqueue(i); }
            }
            foreach (int i in ES3.Load<List<int>>(KVehicles, file, new List<int>()))
            {
                if (i >= 0 && i < vehicleCount) { RENLELIO.Gift.Shop.PendingVehicles.Enqueue(i); }
            }
            List<Item> items2 = round.allItemsList?.itemsList;
            foreach (string name in ES3.Load<List<string>>(KScrap, file, new List<string>()))
            {
                // A leading * restores the flag as true and is stripped before the lookup, which
                // ignores case, so *bell matches an item named Bell.
                bool paused = name.StartsWith("*");
                string itemName = paused ? name.Substring(1) : name;
                Item found = items2?.FirstOrDefault(x => x != null && string.Equals(x.itemName, itemName, StringComparison.OrdinalIgnoreCase));
                if (found != null && found.spawnPrefab != null) { RENLELIO.Gift.Shop.PendingScrap.Enqueue((found, paused)); } // 프리팹 없는 항목은 조용히 버림
            }
            // Logs only when something was actually restored.
            if (terminal.numberOfItemsInDropship > 0 || terminal.vehicleInDropship || RENLELIO.Gift.Shop.Pending.Count + RENLELIO.Gift.Shop.PendingScrap.Count + RENLELIO.Gift.Shop.PendingVehicles.Count > 0)
            {
                BF.Info($"드랍쉽 복원: 물건 {terminal.numberOfItemsInDropship}, 차량 {(terminal.vehicleInDropship ? 1 : 0)}, RENLELIO 대기 {RENLELIO.Gift.Shop.Pending.Count}/{RENLELIO.Gift.Shop.PendingScrap.Count}/{RENLELIO.Gift.Shop.PendingVehicles.Count}");
            }
        }

        /// <summary>
        /// Empties all three queues. A null reason clears them silently, and the log line appears
        /// only when a reason is given and something was removed.
        /// </summary>
        public static void ClearRenlelioQueues(string why) // 새 라운드 시작/우주선 리셋 = 우주선 비우기
        {
            int total = RENLELIO.Gift.Shop.Pending.Count + RENLELIO.Gift.Shop.PendingScrap.Count + RENLELIO.Gift.Shop.PendingVehicles.Count;
            RENLELIO.Gift.Shop.Pending.Clear();
            RENLELIO.Gift.Shop.PendingScrap.Clear();
            RENLELIO.Gift.Shop.PendingVehicles.Clear();
            if (total > 0 && why != null)
            {
                BF.Info($"RENLELIO 보급 대기열 {total}개 비움 ({why})");
            }
        }
    }

    // ButteryFixes DropshipPatch로 자리 이동.
    [HarmonyPatch]
    [Absorbed]
    internal static class BF_ShipSave
    {
        /// <summary>
        /// When BF.Ready() returns false, Harmony skips every patch in this class.
        /// </summary>
        private static bool Prepare() { return BF.Ready(); }
        // 드랍쉽 저장
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
        [HarmonyPostfix]
        private static void Save(GameNetworkManager __instance)
        {
            // Saving runs after the game's own SaveGame and only when BF.F allows DropshipPersist;
            // errors are logged, not thrown.
            if (!BF.F("DropshipPersist")) { return; }
            try
            {
                BFDropship.Save(__instance);
            }
            catch (Exception e) { BF.Warn("dropship save", e); }
        }

        // 아이템 이름 변형은 우주선 로드 직전에 고정한다.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
        [HarmonyPrefix]
        private static void BeforeLoad()
        {
            try
            {
                // As a prefix, this runs on every ship load before the game loads items and before
                // AfterLoad restores the queues, whatever DropshipPersist says.
                BFItems.Rename();
            }
            catch (Exception e) { BF.Warn("rename items", e); }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
        [HarmonyPostfix]
        private static void AfterLoad()
        {
            // Restoring runs only when BF.F allows DropshipPersist; otherwise the saved keys stay
            // in the file unused.
            if (!BF.F("DropshipPersist")) { return; }
            try
            {
                BFDropship.Load();
            }
            catch (Exception e) { BF.Warn("dropship load", e); }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShipFurniture))]
        [HarmonyPostfix]
        private static void Reset(StartOfRound __instance)
        {
            try
            {
                Terminal terminal = BF.Terminal;
                // Order clearing and magnet handling run only on the server; the warranty and
                // drunkenness resets below run on every machine.
                if (__instance.IsServer)
                {
                    if (terminal != null && BF.F("DropshipResetOnFire"))
                    {
                        // The credit sync is sent only when there were ordered items, and it
                        // passes the current credit total.
                        if (terminal.orderedItemsFromTerminal.Count > 0)
                        {
                            terminal.orderedItemsFromTerminal.Clear();
                            terminal.SyncGroupCreditsServerRpc(terminal.groupCredits, 0); // updates buy node display
                        }
                        // These values match the no-vehicle state that Save writes as -1.
                        terminal.numberOfItemsInDropship = 0;
                        terminal.orderedVehicleFromTerminal = -1;
                        terminal.vehicleInDropship = false;

                        // The logged reason depends on whether this is a challenge file.
                        BFDropship.ClearRenlelioQueues(__instance.isChallengeFile ? "챌린지 재시작" : "해고"); // 우주선 리셋 = 보급 대기열도 비움
                    }
                    if (__instance.magnetOn && BF.F("CruiserResetOnFire"))
                    {
                        VehicleController vehicle = __instance.attachedVehicle; // deal with current magnet rather than cruiser just having been ordered
                        if (__instance.isObjectAttachedToMagnet && vehicle != null && vehicle.TryGetComponent(out Unity.Netcode.NetworkObject cruiserObject) && cruiserObject.IsSpawned) // isObjectAttachedToMagnet isn't reset when this is called and cruiser somehow doesn't tend to despawn otherwise
                        {
                            __instance.isObjectAttachedToMagnet = false;
                            // Only spawned items parented directly to the vehicle are despawned,
                            // and this happens before the vehicle itself. The true argument also
                            // reaches inactive children.
                            foreach (GrabbableObject grabbable in vehicle.GetComponentsInChildren<GrabbableObject>(true)) // despawn parented items manually when cruiser destroyed
                            {
                                if (grabbable != null && grabbable.transform.parent == vehicle.transform && grabbable.NetworkObject != null && grabbable.NetworkObject.IsSpawned)
                                {
                                    grabbable.NetworkObject.Despawn(true);
                                }
                            }
                            cruiserObject.Despawn(true);
                            BF.Info("자석에 붙은 크루저 삭제 (해고)");
                        }
                        // The lever is triggered whenever the magnet was on and BF.F allows
                        // CruiserResetOnFire, even when no vehicle was despawned.
                        __instance.magnetLever.TriggerAnimation(BF.Local); // turn magnet off
                    }
                }
                if (terminal != null && BF.F("WarrantyResetOnFire"))
                {
                    terminal.hasWarrantyTicket = false;
                }
                // Drunkenness and its inertia are zeroed for every player script, and only in
                // challenge files.
                if (__instance.isChallengeFile && BF.F("DrunkResetOnFire"))
                {
                    foreach (PlayerControllerB scrpt in __instance.allPlayerScripts)
                    {
                        scrpt.drunkness = 0f;
                        scrpt.drunknessInertia = 0f;
                    }
                }
            }
            catch (Exception e) { BF.Warn("reset furniture", e); }
        }
    }
}
