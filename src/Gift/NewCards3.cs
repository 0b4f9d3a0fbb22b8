/*
 * Implements a set of gameplay card effects and curses: it registers the cards, applies their
 * effects each frame for the local player, runs host-side ticks, and routes item transfers, enemy
 * stuns and enemy spawns through named network messages. Each effect is gated by its card key
 * through On, so turning a card off removes its behaviour without other changes. Clients ask the
 * host to act and the host does the authoritative work: HostTransfer despawns an object and
 * SpawnInShip recreates it in the ship with the same scrap value. OnLevelReady resets daily
 * counters and must run before the per-frame and host ticks, because they read the doors list it
 * rebuilds. The remaining entry points are hooks called by patches with the current player, item
 * or enemy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENLELIO.Gift
{
    public static class NewCards3
    {
        /// <summary>
        /// Message names shared by sender and receiver; a client request and the host reply must
        /// use the same string on both sides for a handler to fire.
        /// </summary>
        private const string MXfer = "RENLELIO_Xfer", MStunReq = "RENLELIO_StunReq", MStun = "RENLELIO_Stun", MSpawnReq = "RENLELIO_SpawnReq", MQReq = "RENLELIO_QReq", MQLeft = "RENLELIO_QLeft";
        private const string MRReq = "RENLELIO_RReq", MRLeft = "RENLELIO_RLeft";
        /// <summary>
        /// Daily use counters that OnLevelReady resets; QuantumUses is decremented only by the host
        /// and then pushed to everyone through MQLeft.
        /// </summary>
        public static int RemoteUses, QuantumUses, GoldLeft;
        public static bool CloneUsed;
        // === 공용 ===
        public static readonly List<Card> CurseCards = new List<Card>
        {
            new Card { Id="c_slip", Curse=true, Category="이동", Name="미끄러운 바닥", Desc="멈출 때 미끄러짐", Fx="slip" },
            new Card { Id="c_pocket", Curse=true, Category="장비", Name="좁은 주머니", Desc="인벤토리 마지막 칸 사용 불가", Fx="pocket" },
            new Card { Id="c_locks", Curse=true, Category="시설", Name="잠금 증식", Desc="문의 40%가 잠긴 채 시작", Fx="locks" },
            new Card { Id="c_steam", Curse=true, Category="시설", Name="증기 누출", Desc="증기 밸브 5곳이 처음부터 터져 있음", Fx="steam" },
            new Card { Id="c_exit", Curse=true, Category="시설", Name="비상구 봉쇄", Desc="비상구는 안에서만 열림", Fx="exitlock" },
            new Card { Id="c_tele", Curse=true, Category="함선", Name="불안정한 텔레포터", Desc="텔레포터가 함선 밖 아무 곳에 떨어뜨림", Fx="badtele" },
            new Card { Id="c_typo", Curse=true, Category="함선", Name="단선된 터미널", Desc="터미널 입력이 가끔 씹힘", Fx="typo" },
            new Card { Id="c_fscan", Curse=true, Category="정보", Name="오작동 스캐너", Desc="스캔에 가짜 표시가 섞임", Fx="fakescan" },
            new Card { Id="c_rust", Curse=true, Category="고철", Name="고철 부식", Desc="바닥에 60초 넘게 둔 고철은 가치 -30%", Fx="rust" },
            new Card { Id="c_grip", Curse=true, Category="이동", Name="약한 손아귀", Desc="사다리에서 맞으면 떨어짐", Fx="grip" },
            new Card { Id="c_coward", Curse=true, Category="보급", Name="겁쟁이 배송선", Desc="드랍쉽이 2배 늦게 옴", Fx="coward" },
            new Card { Id="c_greed", Curse=true, Category="고철", Name="탐욕의 무게", Desc="든 고철의 가치가 클수록 무거움", Fx="greed" },
            new Card { Id="c_maze", Curse=true, Category="시설", Name="혼선의 통로", Desc="출입구를 지나면 30% 확률로 다른 출입구로 나옴", Fx="maze" },
        };

        /// <summary>
        /// Shortcut for asking NewCards whether the card with this effect key is active.
        /// </summary>
        private static bool On(string fx) => NewCards.On(fx);
        /// <summary>
        /// Rebuilt by OnLevelReady in a fixed position order, so each machine holds the doors in
        /// the same sequence.
        /// </summary>
        private static List<DoorLock> doors = new List<DoorLock>();
        /// <summary>
        /// Cooldown and deadline fields compared against Time.time or counted down by deltaTime; a
        /// value of zero means ready or expired.
        /// </summary>
        private static float lockHold, sirenCd, flashCd, clutchUntil, clutchCd, exitSafeUntil, medicAcc;
        /// <summary>
        /// prevSprint starts at -1 so the stamina effects skip the first frame, when there is no
        /// previous sprint value to compare with.
        /// </summary>
        private static float prevSprint = -1f, droneT = 60f;
        private static Vector3 slipVel, lastPos, btLast;
        private static float stillT, jumpDist, hostT, turretT, remoteReadyAt, remoteLook, fakeUntil;
        private static bool wasInShipBT;
        private static Terminal codexTerm;
        /// <summary>
        /// Host-only bookkeeping for the rust curse, keyed by network id: when each scrap item was
        /// first seen on the ground, and which items are already devalued, so each item is cut at
        /// most once.
        /// </summary>
        private static readonly Dictionary<ulong, float> groundSince = new Dictionary<ulong, float>();
        private static readonly HashSet<ulong> rusted = new HashSet<ulong>();
        /// <summary>
        /// Scrap ids already doubled by the gold card, so grabbing the same item again does not
        /// double it a second time.
        /// </summary>
        private static readonly HashSet<ulong> goldDone = new HashSet<ulong>();
        /// <summary>
        /// Scrap the local player has recently looked at, mapped to the time it was last seen;
        /// UseRemote chooses its target from this.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, float> remoteSeen = new Dictionary<GrabbableObject, float>();

        /// <summary>
        /// Builds a non-curse card with the given rarity; cards that also need an Available rule
        /// are built with an object initializer instead.
        /// </summary>
        private static Card T(string id, string cat, Rarity r, string name, string desc, string fx) =>
            new Card { Id = id, Category = cat, Rarity = r, Name = name, Desc = desc, Fx = fx };

        /// <summary>
        /// Adds this module's cards to the shared card pool.
        /// </summary>
        public static void Register()
        {
            Plugin.All.AddRange(new[]
            {
                T("n_wrist", "이동", Rarity.일반, "강화 손목", "양손 고철을 들고 달릴 때 스태미나 소모 절반", "wrist"),
                T("n_back", "이동", Rarity.일반, "백스텝", "뒤로 걸을 때 이동 속도 +25%", "back"),
                T("n_siren", "정보", Rarity.일반, "함선 경보음", "함선 15m 안에 몬스터가 오면 경보", "siren"),
                T("n_belt", "장비", Rarity.고급, "확장 벨트", "손전등·무전기는 무게가 없음", "belt"),
                T("n_free", "장비", Rarity.고급, "양손의 자유", "양손 고철을 든 채 문을 여닫을 수 있음", "freehands"),
                T("n_lock", "장비", Rarity.고급, "자물쇠공", "잠긴 문을 보고 E를 4초 누르면 열림", "lock"),
                T("n_pad", "생존", Rarity.고급, "충격 흡수 패드", "지뢰가 1.5초 늦게 터짐", "pad"),
                T("n_decoy", "은신", Rarity.고급, "미끼 소음", "내려놓은 물건이 3초간 소리를 내 몬스터를 끌어감", "decoy"),
                T("n_vital", "정보", Rarity.고급, "생체 신호", "동료 머리 위에 체력 표시", "vital"),
                T("n_buddy", "생존", Rarity.고급, "동료애", "8m 안에 동료가 있으면 스태미나 회복 +30%", "buddy"),
                T("n_retreat", "이동", Rarity.고급, "전술적 후퇴", "몬스터에게 쫓기는 동안 이동 속도 +15%", "retreat"),
                T("n_medic", "생존", Rarity.고급, "응급 처치", "중상일 때 체력이 30까지 천천히 회복", "medic"),
                T("n_aim", "무기", Rarity.고급, "정밀 조준", "산탄총에 맞은 아군 피해 절반", "aim"),
                T("n_codex", "정보", Rarity.희귀, "몬스터 도감", "스캔한 적 있는 몬스터는 12m 안에서 벽 너머로 표시", "codex"),
                T("n_stealth", "은신", Rarity.희귀, "스텔스", "웅크리고 3초 가만히 있으면 몬스터가 못 봄", "stealth"),
                T("n_flash", "무기", Rarity.희귀, "과충전 플래시", "손전등을 켜면 앞의 몬스터 기절", "flash"),
                T("n_grav", "장비", Rarity.희귀, "중력 장갑", "양손 고철 무게 절반", "gravity"),
                T("n_exit", "생존", Rarity.희귀, "출구 안전지대", "출입구를 지난 뒤 3초간 피해 없음", "exitsafe"),
                T("n_clutch", "생존", Rarity.희귀, "위기 탈출", "체력이 10 이하가 되면 2초 무적", "clutch"),
                T("n_insure", "생존", Rarity.희귀, "사후 보험", "죽으면 소지품이 함선으로 전송", "insure"),
                T("n_gold", "고철", Rarity.희귀, "황금 손길", "하루에 처음 줍는 고철 3개의 가치 2배", "gold"),
                T("n_sturret", "함선", Rarity.서사, "함선 방어 포탑", "함선 20m 안의 몬스터를 사격", "sturret"),
                T("n_master", "장비", Rarity.서사, "만능 마스터키", "잠긴 문에 다가가면 자동으로 열림", "master"),
                new Card { Id="n_remote", Category="액티브", Rarity=Rarity.서사, Name="원격 전송기", Desc="액티브: 10초 안에 바라본 고철 중 가장 비싼 하나를 함선으로 전송, 재사용 대기는 인원 1명당 1분", Fx="remote", Available=() => TimeStop.ActiveCount < 3 },
                T("n_clone", "생존", Rarity.서사, "예비 클론", "하루 1번, 죽는 대신 함선에서 깨어남", "clone"),
                new Card { Id="n_quantum", Category="액티브", Rarity=Rarity.전설, Name="양자 백팩", Desc="액티브: 들고 있는 고철을 함선으로 전송", Fx="quantum", Available=() => TimeStop.ActiveCount < 3 },
                T("n_drone", "고철", Rarity.전설, "자동 수거 드론", "60초마다 시설 안 고철 1개가 함선으로 옴", "drone"),
            });
        }

        /// <summary>
        /// Wires up the network handlers; the request handlers act only when this machine is the
        /// host, so a stray request reaching a client does nothing.
        /// </summary>
        public static void RegisterNet(CustomMessagingManager cm)
        {
            cm.RegisterNamedMessageHandler(MXfer, (s, r) => { r.ReadValueSafe(out ulong id); if (Plugin.IsHost) HostTransfer(id); });
            // Stun requests are relayed by the host to all machines, so each one stuns its own
            // copy of the enemy through LocalStun.
            cm.RegisterNamedMessageHandler(MStunReq, (s, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out float t);
                if (Plugin.IsHost) Net.Send(MStun, null, w => { w.WriteValueSafe(ref id); w.WriteValueSafe(ref t); });
            });
            cm.RegisterNamedMessageHandler(MStun, (s, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out float t);
                LocalStun(id, t);
            });
            cm.RegisterNamedMessageHandler(MQReq, (s, r) => { r.ReadValueSafe(out ulong id); if (Plugin.IsHost) HostQuantum(id); });
            cm.RegisterNamedMessageHandler(MRReq, (s, r) => { r.ReadValueSafe(out ulong id); if (Plugin.IsHost) HostRemote(id); });
            // Only shows the tip on clients, because the host already shows its own tip locally in
            // UseRemote.
            cm.RegisterNamedMessageHandler(MRLeft, (s, r) => { r.ReadValueSafe(out int n); RemoteUses = n; if (!Plugin.IsHost) { HUDManager.Instance?.DisplayTip(Loc.T("원격 전송기"), Loc.T($"함선으로 전송 (남은 횟수 {n})"), false, false, "LC_Tip1"); } });
            cm.RegisterNamedMessageHandler(MQLeft, (s, r) => { r.ReadValueSafe(out int n); QuantumUses = n; });
            cm.RegisterNamedMessageHandler(MSpawnReq, (s, r) =>
            {
                r.ReadValueSafe(out string name); r.ReadValueSafe(out Vector3 pos);
                if (Plugin.IsHost) HostSpawn(name, pos);
            });
        }

        /// <summary>
        /// The host transfers the item directly; a client sends the item id to client id 0, which
        /// Netcode uses for the server.
        /// </summary>
        public static void RequestTransfer(ulong id)
        {
            if (Plugin.IsHost) { HostTransfer(id); return; }
            Net.Send(MXfer, 0UL, w => w.WriteValueSafe(ref id));
        }

        /// <summary>
        /// The host sends the stun broadcast straight away; a client first sends a request to the
        /// host, which sends the same stun message back out.
        /// </summary>
        public static void RequestStun(EnemyAI e, float t)
        {
            ulong id = e.NetworkObjectId;
            if (Plugin.IsHost) { Net.Send(MStun, null, w => { w.WriteValueSafe(ref id); w.WriteValueSafe(ref t); }); return; }
            Net.Send(MStunReq, 0UL, w => { w.WriteValueSafe(ref id); w.WriteValueSafe(ref t); });
        }

        /// <summary>
        /// Enemy spawning runs only on the host; a client sends the enemy name and position so the
        /// host can spawn it.
        /// </summary>
        public static void RequestSpawn(string enemy, Vector3 pos)
        {
            string n = enemy;
            if (Plugin.IsHost) { HostSpawn(n, pos); return; }
            Net.Send(MSpawnReq, 0UL, w => { w.WriteValueSafe(n, false); w.WriteValueSafe(ref pos); });
        }

        private static void LocalStun(ulong id, float t)
        {
            // Does nothing when the id no longer names a spawned object, for example an enemy that
            // despawned while the message was in flight.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
            var e = no.GetComponent<EnemyAI>();
            if (e != null && !e.isEnemyDead) e.SetEnemyStunned(true, t);
        }

        /// <summary>
        /// Searches every level's inside, outside and daytime enemy lists and returns the first
        /// type whose name matches, ignoring case; returns null if nothing matches or the level
        /// list is not ready.
        /// </summary>
        public static EnemyType FindEnemy(string name)
        {
            var levels = StartOfRound.Instance?.levels;
            if (levels == null) return null;
            return levels.SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
                .Select(e => e.enemyType).FirstOrDefault(t => t != null && string.Equals(t.enemyName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Spawns the named enemy with a random facing through RoundManager and returns its
        /// EnemyAI, or null if the name is unknown or the reference cannot be resolved.
        /// </summary>
        public static EnemyAI HostSpawn(string name, Vector3 pos)
        {
            var t = FindEnemy(name);
            if (t == null) { Plugin.Log.LogWarning("spawn: no enemy " + name); return null; }
            NetworkObjectReference r = RoundManager.Instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, t);
            return r.TryGet(out NetworkObject no) ? no.GetComponent<EnemyAI>() : null;
        }

        // 호스트: 고철을 함선 안으로 (집계 값 유지)
        public static void HostTransfer(ulong id)
        {
            // Returns without acting for unknown ids, items already in the ship, items with no
            // prefab to recreate, and items a player is holding. The value and item data are read
            // before Despawn, because the object is gone afterwards.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
            var g = no.GetComponent<GrabbableObject>();
            if (g == null || g.isInShipRoom || g.itemProperties == null || g.itemProperties.spawnPrefab == null) return;
            int v = g.scrapValue; var item = g.itemProperties;
            if (g.isHeld && g.playerHeldBy != null) return;
            no.Despawn(true);
            SpawnInShip(item, v);
        }

        /// <summary>
        /// Host-side: creates a fresh copy of the item inside the ship, within 1.2 m on x and z and
        /// 0.6 m above the first player spawn point, parented to the ship transform.
        /// </summary>
        public static void SpawnInShip(Item item, int value)
        {
            var sr = StartOfRound.Instance;
            Vector3 pos = sr.playerSpawnPositions[0].position + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0.6f, UnityEngine.Random.Range(-1.2f, 1.2f));
            var obj = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, sr.elevatorTransform);
            var grab = obj.GetComponent<GrabbableObject>();
            // The ship flags and a zero fall time are set before Spawn, so the item starts out
            // registered as lying in the ship.
            if (grab != null) { grab.fallTime = 0f; grab.isInShipRoom = true; grab.isInElevator = true; }
            obj.GetComponent<NetworkObject>().Spawn();
            // Only scrap carries a value, so non-scrap items keep their prefab defaults.
            if (grab != null && item.isScrap) SyncValue(grab, value);
        }

        /// <summary>
        /// Sets the value on the host and pushes it to clients through the scrap sync RPC, so scan
        /// values and totals agree everywhere.
        /// </summary>
        public static void SyncValue(GrabbableObject g, int value)
        {
            g.SetScrapValue(value);
            RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { g.NetworkObject }, new[] { value });
        }

        public static void OnLevelReady()
        {
            // Daily limits for the active cards and the gold card; they are reset here every
            // level.
            RemoteUses = 5;
            QuantumUses = 8;
            GoldLeft = 3;
            CloneUsed = false; // v18: 예비 클론 하루 1번
            droneT = 60f;
            // Sorting by x, then z, gives every machine the same door order, so the seeded random
            // picks below choose the same doors everywhere.
            doors = UnityEngine.Object.FindObjectsOfType<DoorLock>().OrderBy(d => d.transform.position.x).ThenBy(d => d.transform.position.z).ToList();
            if (On("freehands")) foreach (var d in doors) { if (d.doorTrigger != null) d.doorTrigger.twoHandedItemAllowed = true; if (d.doorTriggerB != null) d.doorTriggerB.twoHandedItemAllowed = true; }
            // The seed comes from the shared map seed, so each machine rolls the same sequence;
            // every roll is drawn in a fixed order from the sorted lists.
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 911);
            // Each unlocked door has a 40% chance to lock; with 10 doors, about 4 would start
            // locked.
            if (On("locks")) foreach (var d in doors) if (!d.isLocked && rng.NextDouble() < 0.4) d.LockDoor(30f);
            if (On("steam"))
            {
                // Valves are sorted by position, then shuffled with the seeded generator, and the
                // first 5 are burst; with fewer than 5 valves, all of them burst. BurstValve is
                // called by reflection, and any failure is ignored so level setup continues.
                foreach (var v in UnityEngine.Object.FindObjectsOfType<SteamValveHazard>().OrderBy(v => v.transform.position.x).ThenBy(v => v.transform.position.z).ToList().OrderBy(_ => rng.Next()).Take(5))
                    try { AccessTools.Method(typeof(SteamValveHazard), "BurstValve").Invoke(v, null); } catch { }
            }
        }

        /// <summary>
        /// Write-only deadline; Invulnerable compares it, together with the clutch deadline,
        /// against the current time.
        /// </summary>
        public static float ExitSafeUntil { set => exitSafeUntil = value; }
        public static bool Invulnerable => Time.time < clutchUntil || Time.time < exitSafeUntil;

        // === 매 프레임 ===
        public static void LocalUpdate(PlayerControllerB p)
        {
            // Runs every frame for the local player. prevSprint keeps last frame's stamina, so a
            // drop or rise between frames can be scaled afterwards.
            float dt = Time.deltaTime;
            // Gives back half of each frame's stamina loss while sprinting two-handed: a drop from
            // 0.8 to 0.7 becomes 0.75.
            if (prevSprint >= 0 && On("wrist") && p.twoHanded && p.isSprinting && p.sprintMeter < prevSprint) p.sprintMeter += (prevSprint - p.sprintMeter) * 0.5f;
            // Adds 30% to stamina regained while not sprinting, when another living player is
            // within 8 m: a rise from 0.5 to 0.6 becomes 0.63, capped at 1.
            if (On("buddy") && !p.isSprinting && prevSprint >= 0 && p.sprintMeter > prevSprint &&
                StartOfRound.Instance.allPlayerScripts.Any(o => o != p && o.isPlayerControlled && !o.isPlayerDead && Vector3.Distance(o.transform.position, p.transform.position) < 8f))
                p.sprintMeter = Mathf.Min(1f, p.sprintMeter + (p.sprintMeter - prevSprint) * 0.3f);
            prevSprint = p.sprintMeter;
            // moveInputVector.y is negative when walking backward, so forward times y points
            // backward; this adds 25% of movement speed in that direction.
            if (On("back") && p.moveInputVector.y < -0.1f && p.thisController.isGrounded)
                p.thisController.Move(p.transform.forward * p.moveInputVector.y * p.movementSpeed * 0.25f * dt);
            // Applies only while a living enemy within 20 m targets this player and moves toward
            // them, and the player is giving movement input.
            if (On("retreat") && RoundManager.Instance.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead && e.targetPlayer == p && e.movingTowardsTargetPlayer && Vector3.Distance(e.transform.position, p.transform.position) < 20f) && p.moveInputVector.sqrMagnitude > 0.01f)
            {
                Vector3 dir = p.transform.right * p.moveInputVector.x + p.transform.forward * p.moveInputVector.y;
                p.thisController.Move(dir * p.movementSpeed * 0.15f * dt);
            }

            // 미끄러운 바닥
            Vector3 dpos = (p.transform.position - lastPos) / Mathf.Max(dt, 0.0001f); dpos.y = 0;
            // dpos is the horizontal velocity since last frame, measured from the change in
            // position.
            lastPos = p.transform.position;
            if (On("slip") && p.thisController.isGrounded && !p.isClimbingLadder)
            {
                // With no input and a leftover slide faster than about 0.7 m/s, the player keeps
                // sliding while the slide decays toward zero. In every other grounded case the
                // current velocity is stored, except jumps above 12 m/s, which would be teleports
                // rather than walking.
                if (p.moveInputVector.sqrMagnitude < 0.01f && slipVel.sqrMagnitude > 0.5f)
                {
                    p.thisController.Move(slipVel * dt);
                    slipVel = Vector3.Lerp(slipVel, Vector3.zero, dt * 1.6f);
                }
                else if (dpos.magnitude < 12f) slipVel = dpos;
            }

            // 좁은 주머니
            if (On("pocket") && p.ItemSlots.Length >= 4 && p.currentItemSlot == p.ItemSlots.Length - 1 && p.ItemSlots[p.currentItemSlot] != null && p.isHoldingObject)
            {
                // Applies only to inventories with at least 4 slots; holding anything while the
                // last slot is selected drops it straight away.
                p.DiscardHeldObject();
                HUDManager.Instance?.DisplayTip(Loc.T("좁은 주머니"), Loc.T("마지막 칸은 쓸 수 없습니다"), true, false, "LC_Tip1");
            }

            // 함선 경보음
            if (On("siren"))
            {
                // When no enemy is found the check repeats every second; after an alert it waits
                // 10 seconds before checking again.
                sirenCd -= dt;
                if (sirenCd <= 0f && StartOfRound.Instance.shipHasLanded)
                {
                    Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
                    if (RoundManager.Instance.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead && e.isOutside && Vector3.Distance(e.transform.position, ship) < 15f))
                    {
                        sirenCd = 10f;
                        HUDManager.Instance?.DisplayTip(Loc.T("함선 경보"), Loc.T("함선 근처에 몬스터가 있습니다!"), true, false, "LC_Tip1");
                    }
                    else sirenCd = 1f;
                }
            }

            // 자물쇠공 / 마스터키: 쳐다본 문
            var kb = Keyboard.current;
            // Looks for a door within 2.5 m along the camera ray, including trigger colliders, and
            // checks both parents and children of the hit collider.
            if (On("lock") || On("master"))
            {
                if (p.gameplayCamera != null)
                {
                    DoorLock aim = null;
                    if (Physics.Raycast(p.gameplayCamera.transform.position, p.gameplayCamera.transform.forward, out var hit, 2.5f, -1, QueryTriggerInteraction.Collide))
                        aim = hit.collider.GetComponentInParent<DoorLock>() ?? hit.collider.GetComponentInChildren<DoorLock>();
                    // The master key unlocks any locked door within 2.2 m that is not already
                    // being picked, every frame, whatever the player is looking at.
                    if (On("master"))
                        foreach (var d in doors)
                            if (d != null && d.isLocked && !d.isPickingLock && Vector3.Distance(d.transform.position, p.transform.position) < 2.2f)
                                d.UnlockDoorSyncWithServer();
                    // E must stay held on the same locked, aimed-at door for 4 continuous seconds;
                    // looking away or letting go resets the timer to zero.
                    if (On("lock") && aim != null && aim.isLocked && kb != null && kb.eKey.isPressed)
                    {
                        lockHold += dt;
                        if (lockHold >= 4f) { aim.UnlockDoorSyncWithServer(); lockHold = 0f; }
                    }
                    else lockHold = 0f;
                }
            }

            // 응급 처치
            if (On("medic") && p.criticallyInjured && p.health < 30)
            {
                // Adds 1 health every 2 seconds while critically injured and below 30: going from
                // 10 to 30 takes about 40 seconds. The new health is sent out through Net.SendHp.
                medicAcc += dt;
                if (medicAcc >= 2f) { medicAcc = 0f; p.health++; HUDManager.Instance?.UpdateHealthUI(p.health, false); Net.SendHp(p); }
            }
            clutchCd -= dt;

            // v18: 불안정한 텔레포터
            jumpDist = Vector3.Distance(p.transform.position, btLast);
            // Treats a jump of more than 25 m on the frame the player enters the ship room as a
            // teleport into the ship, and moves the player to a random outside AI node instead.
            if (On("badtele") && p.isInHangarShipRoom && !wasInShipBT && jumpDist > 25f)
            {
                var nodes = RoundManager.Instance.outsideAINodes;
                if (nodes != null && nodes.Length > 0)
                    p.TeleportPlayer(nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position, false, 0f, false, true);
            }
            btLast = p.transform.position;
            wasInShipBT = p.isInHangarShipRoom;

            stillT = p.isCrouching && p.moveInputVector.sqrMagnitude < 0.01f ? stillT + dt : 0f;
        }

        /// <summary>
        /// Runs only when the local player switches a held flashlight on and the 25-second cooldown
        /// has passed. The cooldown starts even when no enemy is hit.
        /// </summary>
        public static void OnFlashlight(FlashlightItem f, bool on)
        {
            var p = f.playerHeldBy;
            if (!on || p == null || p != GameNetworkManager.Instance?.localPlayerController || !On("flash") || Time.time < flashCd) return;
            flashCd = Time.time + 25f;
            var cam = p.gameplayCamera.transform;
            // Enemies within 8 m and 35 degrees of the view direction are stunned for 2.5 seconds
            // through the networked stun request.
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, cam.position) < 8f && Vector3.Angle(cam.forward, e.transform.position - cam.position) < 35f)
                    RequestStun(e, 2.5f);
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
        }

        /// <summary>
        /// Returns false when the hit is cancelled, either because a window of invulnerability is
        /// active or because a clone revived the player; otherwise it returns true, with dmg
        /// possibly reduced.
        /// </summary>
        public static bool OnDamage(PlayerControllerB p, ref int dmg, CauseOfDeath cause)
        {
            if (Invulnerable) return false;
            // Friendly shotgun damage is halved with a floor of 1: 15 becomes 7, and 1 stays 1.
            if (cause == CauseOfDeath.Gunshots && On("aim")) dmg = Mathf.Max(1, dmg / 2);
            // Caps the hit so health lands at 10, then grants 2 seconds of invulnerability on a
            // 60-second cooldown. For example, at 30 health a 25-damage hit becomes 20. Because
            // this runs before the clone check, a clutched hit never reaches 0.
            if (On("clutch") && clutchCd <= 0f && p.health - dmg <= 10 && p.health > 1)
            { clutchCd = 60f; clutchUntil = Time.time + 2f; dmg = Mathf.Max(0, p.health - 10); }
            // A hit that would be lethal may be replaced by the clone revival instead.
            if (p.health - dmg <= 0 && TryClone(p)) return false;
            if (On("grip") && p.isClimbingLadder) p.CancelSpecialTriggerAnimations();
            return true;
        }

        /// <summary>
        /// Works once per day and only after the ship has landed: it sets health to 20, sends the
        /// new value, and moves the player to the first spawn point with the ship-room flags set to
        /// match.
        /// </summary>
        public static bool TryClone(PlayerControllerB p)
        {
            if (!On("clone") || CloneUsed || !StartOfRound.Instance.shipHasLanded) return false;
            CloneUsed = true;
            p.health = 20;
            HUDManager.Instance?.UpdateHealthUI(20, false);
            Net.SendHp(p);
            p.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position);
            p.isInsideFactory = false; p.isInElevator = true; p.isInHangarShipRoom = true;
            HUDManager.Instance?.DisplayTip(Loc.T("예비 클론"), Loc.T("클론이 대신 쓰러졌습니다. 함선에서 깨어났습니다."), true, false, "LC_Tip1");
            return true;
        }

        /// <summary>
        /// Item ids are collected before dropping, because dropping empties the slots.
        /// </summary>
        public static void OnDeath(PlayerControllerB p)
        {
            if (!On("insure")) return;
            var ids = p.ItemSlots.Where(i => i != null).Select(i => i.NetworkObjectId).ToList();
            p.DropAllHeldItemsAndSyncNonexact();
            I.StartCoroutine(SendLater(ids));
        }

        /// <summary>
        /// The 0.6-second wait gives the drop time to clear the held state, since HostTransfer
        /// skips items that still have a holder.
        /// </summary>
        private static IEnumerator SendLater(List<ulong> ids)
        {
            yield return new WaitForSeconds(0.6f);
            foreach (var id in ids) RequestTransfer(id);
        }

        // === 호스트 틱 ===
        public static MonoBehaviour I => Plugin.I;

        /// <summary>
        /// Runs on the host only, after landing. The turret and drone use their own timers;
        /// everything after hostT runs once every 5 seconds.
        /// </summary>
        public static void HostUpdate()
        {
            if (!Plugin.IsHost || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded) return;
            float dt = Time.deltaTime;
            if (On("sturret"))
            {
                turretT -= dt;
                if (turretT <= 0f)
                {
                    // Every 1.5 seconds, hits only the first living outside enemy within 20 m of
                    // the ship, for 1 damage.
                    turretT = 1.5f;
                    Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
                    foreach (var e in RoundManager.Instance.SpawnedEnemies.ToList())
                        if (e != null && !e.isEnemyDead && e.isOutside && Vector3.Distance(e.transform.position, ship) < 20f)
                        { e.HitEnemyOnLocalClient(1, Vector3.zero, null, true, -1); break; }
                }
            }
            if (On("drone"))
            {
                droneT -= dt;
                if (droneT <= 0f)
                {
                    // Every 60 seconds, picks one random unheld, active scrap item in the facility
                    // that is worth more than 0 and sends it to the ship.
                    droneT = 60f;
                    var g = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(x => x.itemProperties != null && x.itemProperties.isScrap && x.isInFactory && !x.isHeld && !x.isInShipRoom && !x.deactivated && x.scrapValue > 0)
                        .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    if (g != null) HostTransfer(g.NetworkObjectId);
                }
            }
            hostT -= dt;
            if (hostT > 0f) return;
            hostT = 5f;
            // 부식: 바닥에 60초 이상
            if (On("rust"))
            {
                foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    // An item's ground time starts when it is first seen unheld and restarts after
                    // it is picked up. Once it has been down for more than 60 seconds, its value
                    // drops to 70%, rounded, with a minimum of 1: 100 becomes 70, and 2 becomes 1.
                    if (g.itemProperties == null || !g.itemProperties.isScrap || g.isInShipRoom || rusted.Contains(g.NetworkObjectId)) continue;
                    if (g.isHeld) { groundSince.Remove(g.NetworkObjectId); continue; }
                    if (!groundSince.TryGetValue(g.NetworkObjectId, out float t0)) { groundSince[g.NetworkObjectId] = Time.time; continue; }
                    if (Time.time - t0 > 60f && g.scrapValue > 1) { rusted.Add(g.NetworkObjectId); SyncValue(g, Mathf.Max(1, Mathf.RoundToInt(g.scrapValue * 0.7f))); }
                }
            }
            // v18: 스텔스용 정지 시간 갱신
            foreach (var pl in StartOfRound.Instance.allPlayerScripts)
            {
                if (pl == null || !pl.isPlayerControlled) continue;
                // Compares each player's position with the previous 5-second tick; moving less
                // than 0.2 m while crouching counts as still.
                bool still = pl.isCrouching && (pl.transform.position - (lastP.TryGetValue(pl, out var lp) ? lp : pl.transform.position)).sqrMagnitude < 0.04f;
                lastP[pl] = pl.transform.position;
                // Keeps the original start time while the player stays still; float.MaxValue marks
                // a player who is not still, so Hidden's subtraction gives a negative value.
                stillSince[pl] = still ? (stillSince.TryGetValue(pl, out float s) && s != float.MaxValue ? s : Time.time) : float.MaxValue;
            }
        }

        private static Dictionary<PlayerControllerB, Vector3> lastP = new Dictionary<PlayerControllerB, Vector3>();
        private static Dictionary<PlayerControllerB, float> stillSince = new Dictionary<PlayerControllerB, float>();

        /// <summary>
        /// True once a still streak recorded by the host tick is at least 3 seconds old.
        /// </summary>
        public static bool Hidden(PlayerControllerB pl) => On("stealth") && stillSince.TryGetValue(pl, out float t) && Time.time - t >= 3f;

        /// <summary>
        /// Clears the rust tracking so network ids from the previous day do not carry over.
        /// </summary>
        public static void NewDayHost() { groundSince.Clear(); rusted.Clear(); }

        public static void OnGrab(GrabbableObject g)
        {
            // The host doubles the value of the first 3 distinct scrap items picked up outside the
            // ship each day; a value of 40 becomes 80.
            if (!Plugin.IsHost || !On("gold") || GoldLeft <= 0 || g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.isInShipRoom || goldDone.Contains(g.NetworkObjectId)) return;
            goldDone.Add(g.NetworkObjectId); GoldLeft--;
            SyncValue(g, g.scrapValue * 2);
        }

        public static void OnScan()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead) return;
            // Keeps the fake scan markers shown for 3 seconds after each scan.
            if (On("fakescan")) fakeUntil = Time.time + 3f;
        }

        // === 원격 전송기 ===
        public static float RemoteReadyAt => remoteReadyAt;

        /// <summary>
        /// Picks the most valuable scrap seen within the last 10 seconds that is not held, not in
        /// the ship, and still counts as scrap. Without a target it only plays a click and starts
        /// no cooldown.
        /// </summary>
        public static void UseRemote()
        {
            if (Time.time < remoteReadyAt) { HUDManager.Instance?.DisplayTip(Loc.T("원격 전송기"), Loc.T($"재사용 대기 {Mathf.CeilToInt(remoteReadyAt - Time.time)}초"), false, false, "LC_Tip1"); return; }
            GrabbableObject best = null;
            foreach (var kv in remoteSeen)
            {
                var g = kv.Key;
                if (g == null || Time.time - kv.Value > 10f || g.isHeld || g.isHeldByEnemy || g.isInShipRoom || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                if (best == null || g.scrapValue > best.scrapValue) best = g;
            }
            if (best != null)
            {
                // v16/v17: 재사용 대기는 인원 1명당 1분, 성공 시에만 걸림. 전송은 서버 권한으로 즉시 + 클라 동기
                remoteReadyAt = Time.time + 60f * (StartOfRound.Instance.connectedPlayersAmount + 1);
                // Clears the seen list so the same sighting cannot be used again after the
                // cooldown.
                remoteSeen.Clear();
                ulong id = best.NetworkObjectId;
                if (Plugin.IsHost) HostRemote(id);
                else Net.Send(MRReq, 0UL, w => w.WriteValueSafe(ref id));
                HUDManager.Instance?.DisplayTip(Loc.T("원격 전송기"), Loc.T("함선으로 전송"), false, false, "LC_Tip1");
            }
            else Sfx.Play(() => Sfx.Click);
        }

        private static void HostRemote(ulong id)
        {
            // v17: 5회 제한 제거(쿨타임만)
            HostTransfer(id);
        }

        /// <summary>
        /// Every 0.25 seconds, records each unheld scrap item within 20 m (400 squared) and 15
        /// degrees of the view, whose line of sight is not blocked by room colliders.
        /// </summary>
        public static void RemoteWatch(PlayerControllerB p)
        {
            if (!On("remote")) return;
            remoteLook += Time.deltaTime;
            if (remoteLook < 0.25f || p.gameplayCamera == null) return;
            remoteLook = 0f;
            var cam = p.gameplayCamera.transform;
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.isHeld || g.isInShipRoom || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                Vector3 d = g.transform.position - cam.position;
                if (d.sqrMagnitude > 400f || Vector3.Angle(cam.forward, d) > 15f) continue;
                if (Physics.Linecast(cam.position, g.transform.position + Vector3.up * 0.2f, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) continue;
                remoteSeen[g] = Time.time;
            }
        }


        // === 양자 백팩 ===
        public static void UseQuantum(PlayerControllerB p)
        {
            // v17: 들고 있는 고철만
            var held = p.currentlyHeldObjectServer;
            // Without uses left or held scrap, only plays a click. Otherwise the item is dropped
            // and its id sent after a delay, so the host sees it as no longer held.
            if (QuantumUses <= 0 || held == null || held.itemProperties == null || !held.itemProperties.isScrap) { Sfx.Play(() => Sfx.Click); return; }
            ulong id = held.NetworkObjectId;
            p.DiscardHeldObject();
            I.StartCoroutine(QuantumLater(id));
        }

        private static IEnumerator QuantumLater(ulong id)
        {
            yield return new WaitForSeconds(0.6f);
            if (Plugin.IsHost) HostQuantum(id);
            else Net.Send(MQReq, 0UL, w => w.WriteValueSafe(ref id));
        }

        /// <summary>
        /// The host is the authority for the count: it checks and decrements, transfers the item,
        /// then sends the remaining uses out so every copy of QuantumUses matches.
        /// </summary>
        private static void HostQuantum(ulong id)
        {
            if (QuantumUses <= 0) return;
            QuantumUses--;
            HostTransfer(id);
            int left = QuantumUses;
            Net.Send(MQLeft, null, w => w.WriteValueSafe(ref left));
        }

        // === GUI ===
        public static void Gui()
        {
            // Draws the local overlays for the vital, codex and fake-scan cards; nothing is drawn
            // while the player is dead or has no camera.
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead || p.gameplayCamera == null) return;
            var cam = p.gameplayCamera;
            var style = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            // 생체 신호
            if (On("vital"))
            {
                foreach (var o in StartOfRound.Instance.allPlayerScripts)
                {
                    if (o == null || o == p || !o.isPlayerControlled || o.isPlayerDead) continue;
                    Vector3 wp = o.transform.position + Vector3.up * 2.3f;
                    if (Vector3.Distance(wp, cam.transform.position) > 30f) continue;
                    // A z value of 0 or less means the point is behind the camera. The screen
                    // point is scaled from the camera's pixel size to the screen, and y is flipped
                    // because GUI coordinates start at the top.
                    Vector3 s = cam.WorldToScreenPoint(wp);
                    if (s.z <= 0) continue;
                    // Health above 60 shows green, above 25 yellow, otherwise red: 40 is yellow.
                    style.normal.textColor = o.health > 60 ? new Color(0.4f, 1f, 0.5f) : o.health > 25 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.35f, 0.35f);
                    GUI.Label(new Rect(s.x / cam.pixelWidth * Screen.width - 60f, Screen.height - s.y / cam.pixelHeight * Screen.height - 12f, 120f, 24f), $"♥ {o.health}", style);
                }
            }
            // 도감
            if (On("codex"))
            {
                // The terminal is found once and cached, because it holds the list of scanned
                // enemy ids.
                if (codexTerm == null) codexTerm = UnityEngine.Object.FindObjectOfType<Terminal>();
                var scanned = codexTerm != null ? codexTerm.scannedEnemyIDs : null;
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead || Vector3.Distance(e.transform.position, cam.transform.position) > 12f) continue;
                    ScanNodeProperties sn = e.GetComponentInChildren<ScanNodeProperties>();
                    // Labels an enemy within 12 m only if its scan node's creature id has already
                    // been scanned, drawing it through walls.
                    if (sn == null || scanned == null || !scanned.Contains(sn.creatureScanID)) continue;
                    Vector3 s = cam.WorldToScreenPoint(e.transform.position + Vector3.up * 1f);
                    if (s.z <= 0) continue;
                    style.normal.textColor = new Color(1f, 0.3f, 0.3f, 0.9f);
                    GUI.Label(new Rect(s.x / cam.pixelWidth * Screen.width - 80f, Screen.height - s.y / cam.pixelHeight * Screen.height - 12f, 160f, 24f), "◆ " + Loc.T(Enemies.Disp(e.enemyType.enemyName)), style);
                }
            }
            // 가짜 스캔
            if (Time.time < fakeUntil)
            {
                style.normal.textColor = new Color(1f, 0.4f, 0.4f, 0.8f);
                // Seeding with the deadline keeps the 3 fake markers in the same place on every
                // GUI call during that 3-second window; each shows a number from 20 to 119.
                var rng = new System.Random((int)(fakeUntil * 10));
                for (int k = 0; k < 3; k++)
                    GUI.Label(new Rect(rng.Next(100, Screen.width - 200), rng.Next(100, Screen.height - 200), 160f, 24f), "??? " + rng.Next(20, 120), style);
            }
        }

        private static readonly System.Random fr = new System.Random();
    }
}
