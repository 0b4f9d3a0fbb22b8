/*
 * Implements the plague curse cards and the game-side effects of each active one, all gated
 * through On so inactive curses cost only a check. OnLevelReady resets per-round state when a
 * level finishes generating, then spawns the jester and turret on the host. HostUpdate drives
 * timers for deaths, loneliness, hive pulling and the king, and LocalUpdate runs oxygen and the
 * noise cooldown on each client for its own player. Event hooks (kills, enemy starts, noise, lever
 * pulls) and Gui read the same static fields, and the Harmony patch classes below are what call
 * into them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    // 패턴 진영 — 조건 달성 목표가 아니라 주기적 상황과 위기로 점수를 굴리는 저주.
    public static class Plagues
    {
        /// <summary>
        /// Card list for this faction. Most entries go through P, which marks them as curse and
        /// plague; p_dark and p_eclipse are built inline only so they can also set BatteryDrain or
        /// TimeSpeed.
        /// </summary>
        public static readonly List<Card> Cards = new List<Card>
        {
            // 몬스터 행동
            P("p_jester", "몬스터", "제스터의 행진", "매일 시설 깊은 곳에 제스터 1마리, 태엽 시간 1.5배", "p_jester"),
            P("p_lonely", "몬스터", "외톨이 사냥꾼", "시설 안에서 60초 넘게 혼자 있으면 유령 소녀가 나타날 수 있음", "p_lonely"),
            P("p_silence", "몬스터", "침묵의 규율", "밖에서 큰 소리를 내면 경고 5초 뒤 그 자리에 대지 벌레", "p_silence"),
            P("p_oxygen", "생존", "시한부 산소", "시설 안 산소 5분, 밖으로 나가면 다시 참. 다 떨어지면 초당 체력 2 감소", "p_oxygen"),
            P("p_idol", "시설", "저주받은 우상", "동력 장치를 함선에 싣기 전엔 이륙 레버가 안 움직임", "p_idol"),
            P("p_mask", "몬스터", "가면의 역병", "회수하지 않은 시체는 10초 뒤 가면 쓴 사람이 됨", "p_mask"),
            new Card { Id="p_dark", Category="시야", Name="암흑 속에서", Desc="손전등 배터리 3배 소모, 함선 조명 꺼짐", Fx="p_dark", Curse=true, Plague=true, BatteryDrain=2f },
            P("p_turret", "함선", "배신자의 포탑", "함선 문 앞을 지키는 꺼지지 않는 포탑", "p_turret"),
            new Card { Id="p_eclipse", Category="시간", Name="핏빛 일식", Desc="오후에 착륙하지만 시간이 느리게 흐름", Fx="p_eclipse",
                Curse=true, Plague=true, TimeSpeed=-0.22222222f },
            P("p_hive", "몬스터", "군체 의식", "몬스터 하나가 추격하면 근처 몬스터도 그 위치로 모임", "p_hive"),
            P("p_soul", "몬스터", "영혼 수확", "직원이 죽을 때마다 몬스터 체력 +1", "p_soul"),
            P("p_undead", "몬스터", "불사의 군단", "처치한 몬스터가 60초 뒤 한 번 되살아남", "p_undead"),
            P("p_king", "몬스터", "사냥꾼의 왕", "강화된 바깥 몬스터 1마리가 밖의 직원을 계속 추적", "p_king"),
        };

        static Card P(string id, string cat, string name, string desc, string fx) =>
            new Card { Id = id, Category = cat, Name = name, Desc = desc, Fx = fx, Curse = true, Plague = true };

        /// <summary>
        /// Delegates the "is this curse active" check to NewCards, so every effect below silently
        /// does nothing when its card is not held.
        /// </summary>
        static bool On(string fx) => NewCards.On(fx);

        // 영혼 수확 재료: 몬스터 체력 +1씩, 최대 5.
        public static int Souls;
        /// <summary>
        /// Souls is the only plague value that persists, saved as its decimal text.
        /// </summary>
        public static string Save() => Souls.ToString();
        /// <summary>
        /// int.TryParse sets Souls to 0 when the text is not a number, so a bad save starts the
        /// soul count over.
        /// </summary>
        public static void Load(string s) { int.TryParse(s, out Souls); }

        /// <summary>
        /// Captured at level ready, so a level that generated without any LungProp never blocks the
        /// lever, even with p_idol active.
        /// </summary>
        static bool idolRequired;
        /// <summary>
        /// Countdown in seconds until the king spawns; any value at or below zero means no pending
        /// spawn.
        /// </summary>
        static float kingDelay = -1f;

        /// <summary>
        /// Runs on every client after level generation; the part above the host check resets
        /// client-local state.
        /// </summary>
        public static void OnLevelReady()
        {
            oxygen = OxMax; oxWarned = false;
            idolRequired = Object.FindObjectsOfType<LungProp>().Any();
            if (On("p_eclipse") && TimeOfDay.Instance != null)
                TimeOfDay.Instance.currentDayTime = TimeOfDay.Instance.totalTime * 4f / 18f;
            if (!Plugin.IsHost) return;
            // Host-only bookkeeping from the previous moon is cleared here, which also re-enables
            // the one ghost girl per map.
            respawned.Clear(); deadAt.Clear(); masked.Clear(); girlDone = false; aloneSince.Clear(); deadSeen.Clear();
            king = null;
            kingDelay = On("p_king") ? 60f : -1f;
            if (On("p_jester")) SpawnJester();
            if (On("p_turret")) Plugin.I.StartCoroutine(SpawnTurret());
        }

        // 정문의 시설 안쪽 위치(없으면 원점).
        static Vector3 MainEntranceInside()
        {
            var e = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(x => x.entranceId == 0 && !x.isEntranceToBuilding);
            return e != null ? e.transform.position : Vector3.zero;
        }

        static void SpawnJester()
        {
            var nodes = RoundManager.Instance.insideAINodes;
            if (nodes == null || nodes.Length == 0) return;
            var main = MainEntranceInside();
            // Keeps the farthest fifth of the inside nodes from the main entrance and picks one at
            // random, e.g. 23 nodes leave the 4 farthest, and 3 nodes still leave 1 because of
            // Mathf.Max.
            var pick = nodes.Where(n => n != null).OrderByDescending(n => Vector3.Distance(n.transform.position, main))
                .Take(Mathf.Max(1, nodes.Length / 5)).OrderBy(_ => Random.value).First().transform.position;
            NewCards3.HostSpawn("Jester", pick);
        }

        static IEnumerator SpawnTurret()
        {
            // The three-second wait gives the level and ship door time to exist before they are
            // searched for.
            yield return new WaitForSeconds(3f);
            GameObject prefab = null;
            // Takes the turret prefab from any level's spawnable map objects, since the current
            // moon may not list one.
            foreach (var lvl in StartOfRound.Instance.levels)
                foreach (var sm in lvl.spawnableMapObjects ?? new SpawnableMapObject[0])
                    if (sm?.prefabToSpawn != null && sm.prefabToSpawn.GetComponentInChildren<Turret>() != null) { prefab = sm.prefabToSpawn; break; }
            var door = Object.FindObjectOfType<HangarShipDoor>();
            if (prefab == null || door == null) { Plugin.Log.LogWarning("plague turret: prefab/door missing"); yield break; }
            // 문 밖 바깥쪽(문에서 내부보다 더 멀리 나간 방향)에 둔다.
            var from = StartOfRound.Instance.elevatorTransform.position;
            var dir = (door.transform.position - from);
            dir.y = 0; dir.Normalize();
            // Steps 7 units out from the door along the flattened elevator-to-door direction and 5
            // up, then the 30-unit downward raycast drops the turret onto whatever surface is
            // below.
            var pos = door.transform.position + dir * 7f + Vector3.up * 5f;
            Ray r = new Ray(pos, Vector3.down);
            if (Physics.Raycast(r, out var hit, 30f, StartOfRound.Instance.collidersAndRoomMaskAndDefault)) pos = hit.point;
            var go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(dir), RoundManager.Instance.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null);
            var t = go.GetComponentInChildren<Turret>();
            if (t != null) t.rotationRange = 40f; // 앞쪽 40도 범위만 회전
            var no = go.GetComponent<NetworkObject>();
            // Spawn(true) makes the turret a networked object that is destroyed with the scene.
            no?.Spawn(true);
        }

        public static void HostUpdate()
        {
            // Everything here is host-only and paused until the ship has landed, so none of the
            // timers run in orbit.
            if (!Plugin.IsHost || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded) return;
            // The king countdown is only decremented while positive, so once it crosses zero
            // SpawnKing fires exactly once per round.
            float dt = Time.deltaTime;
            // 사냥꾼의 왕: 착륙 뒤 60초가 지나면 강화된 한 마리 등장
            if (kingDelay > 0f && (kingDelay -= dt) <= 0f) SpawnKing();
            // t1 gates the once-per-second checks and t3 the 2.5-second checks, so the heavier
            // scans do not run every frame.
            t1 -= dt;
            if (t1 <= 0f)
            {
                t1 = 1f;
                DeathWatch();
                if (On("p_dark"))
                {
                    var sl = Object.FindObjectOfType<ShipLights>();
                    // Reapplied every second, so turning the ship lights back on only lasts until
                    // the next tick.
                    if (sl != null && sl.areLightsOn) sl.SetShipLightsBoolean(false);
                }
                if (On("p_lonely")) Lonely();
            }
            t3 -= dt;
            if (t3 <= 0f)
            {
                t3 = 2.5f;
                if (On("p_hive")) Hive();
                if (king != null && !king.isEnemyDead) Chase(); // 군체 추격보다 왕의 추격이 우선(SetDestination 덮어쓰기)
            }
        }

        // 사망 시점: 영혼 재료 + 가면 역병 타이머
        static readonly HashSet<int> deadSeen = new HashSet<int>();
        /// <summary>
        /// Per player id: deadSeen marks deaths already counted, deadAt holds when the death was
        /// first seen, and masked marks bodies already handled by the mask plague.
        /// </summary>
        static readonly Dictionary<int, float> deadAt = new Dictionary<int, float>();
        static readonly HashSet<int> masked = new HashSet<int>();
        static void DeathWatch()
        {
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null) continue;
                int id = (int)p.playerClientId;
                // Removing the id when the player is alive lets a revived player's next death
                // count again for souls and masking.
                if (!p.isPlayerDead) { deadSeen.Remove(id); continue; }
                if (deadSeen.Add(id))
                {
                    deadAt[id] = Time.time;
                    // Souls stop at 5, and every increment is saved immediately.
                    if (On("p_soul") && Souls < 5) { Souls++; Plugin.Save(); }
                }
                if (On("p_mask") && !masked.Contains(id) && deadAt.TryGetValue(id, out float t) && Time.time - t >= 10f)
                {
                    // Checked once per second from ten seconds after death until the body is
                    // resolved.
                    var body = p.deadBody;
                    // 시체가 없거나 이미 사라졌으면 건너뛴다.
                    if (body == null || body.deactivated) { masked.Add(id); continue; }
                    // A body being carried or sitting in the ship is not marked, so if it is later
                    // dropped outside the ship it can still turn.
                    if (body.grabBodyObject != null && body.grabBodyObject.isHeld) continue;
                    if (body.isInShip) continue; // 회수했으면 안전
                    masked.Add(id);
                    NewCards3.HostSpawn("Masked", body.transform.position); // 시체 자리에 가면 쓴 사람
                    // The corpse is removed so the masked enemy replaces it rather than appearing
                    // beside it.
                    body.DeactivateBody(false);
                }
            }
        }

        // 외톨이 사냥꾼: 시설 안에서 60초 넘게 혼자면 매초 3% 굴림, 성공 시 유령 소녀 1명(맵당 1회)
        static float t1, t3;
        /// <summary>
        /// Maps each player to the time they were first seen alone; any company or leaving the
        /// facility removes the entry and restarts the 60 seconds.
        /// </summary>
        static readonly Dictionary<PlayerControllerB, float> aloneSince = new Dictionary<PlayerControllerB, float>();
        static bool girlDone;
        static void Lonely()
        {
            // Stops once a girl has been spawned this map, or if one already exists from normal
            // spawning.
            if (girlDone || Object.FindObjectOfType<DressGirlAI>() != null) return;
            var players = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToList();
            // 20m 이내에 다른 사람이 없으면 혼자로 본다.
            foreach (var p in players)
            {
                if (!p.isInsideFactory || players.Any(o => o != p && Vector3.Distance(o.transform.position, p.transform.position) < 20f))
                { aloneSince.Remove(p); continue; }
                if (!aloneSince.TryGetValue(p, out float since)) { aloneSince[p] = Time.time; continue; }
                // After 60 seconds alone, each once-per-second call has a 3% chance, so the wait
                // past the minute is about 33 seconds on average.
                if (Time.time - since < 60f || Random.value >= 0.03f) continue;
                // Picks the inside node whose distance is closest to 25 m, e.g. nodes at 10, 24
                // and 40 m give the 24 m node.
                var spot = RoundManager.Instance.insideAINodes.Where(x => x != null).OrderBy(x => Mathf.Abs(Vector3.Distance(x.transform.position, p.transform.position) - 25f)).FirstOrDefault();
                // 25m에 가장 가까운 노드
                if (spot != null) NewCards3.HostSpawn("Girl", spot.transform.position);
                // Set even when no node was found, so the attempt is used up for this map.
                girlDone = true;
                return;
            }
        }

        // 군체 의식: 몬스터 하나가 사람에게 붙으면 같은 층의 다른 몬스터도 그 자리로 모인다.
        static void Hive()
        {
            var alive = RoundManager.Instance.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead).ToList();
            // Each enemy already chasing a player pulls idle enemies on the same side (inside or
            // outside) within 25 m toward that player's position.
            foreach (var a in alive.Where(e => e.movingTowardsTargetPlayer && e.targetPlayer != null))
                foreach (var o in alive)
                    if (o != a && !o.movingTowardsTargetPlayer && o.isOutside == a.isOutside
                        && Vector3.Distance(o.transform.position, a.transform.position) < 25f)
                    {
                        // Errors from a single enemy's pathing are swallowed so one enemy cannot
                        // stop the rest of the pull.
                        try { o.SetDestinationToPosition(a.targetPlayer.transform.position, true); } catch { }
                    }
        }

        // 사냥꾼의 왕: 레벨 바깥 몬스터 1마리 강화(체력 +3)해서 부른다. 이후 가장 가까운 바깥 직원을 추적한다(함선 안은 추격하지 않음).
        static EnemyAI king;
        static void SpawnKing()
        {
            var lvl = RoundManager.Instance.currentLevel;
            var nodes = RoundManager.Instance.outsideAINodes;
            if (lvl == null || nodes == null || nodes.Length == 0) return;
            // The king is drawn from the level's outside enemy types, excluding the Earth
            // Leviathan.
            var types = lvl.OutsideEnemies.Select(x => x.enemyType).Where(t => t != null && t.enemyName != "Earth Leviathan" && t.enemyPrefab != null).ToList();
            if (types.Count == 0) return;
            var et = types[Random.Range(0, types.Count)];
            var ship = StartOfRound.Instance.elevatorTransform.position;
            // The king starts at the outside node farthest from the ship.
            var pos = nodes.Where(n => n != null).OrderByDescending(n => Vector3.Distance(n.transform.position, ship)).First().transform.position;
            king = NewCards3.HostSpawn(et.enemyName, pos);
            // The +3 is added after the spawn returns, on top of whatever health the enemy already
            // has.
            if (king != null) king.enemyHP += 3;
        }

        // 왕의 추격: 시설과 함선 밖에 있는 가장 가까운 직원에게 간다.
        static void Chase()
        {
            // Only living, controlled players who are neither in the facility nor in the ship room
            // are chased, so reaching either one drops the chase.
            var freeRoam = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory && !p.isInHangarShipRoom).OrderBy(p => Vector3.Distance(p.transform.position, king.transform.position)).FirstOrDefault();
            // Called after Hive in the same tick, so the king's destination overrides any pull
            // from the hive.
            if (freeRoam != null) { try { king.SetDestinationToPosition(freeRoam.transform.position, true); } catch { } }
        }

        public static void OnEnemyKilled(EnemyAI e)
        {
            // Enemies that have already been revived are in respawned, so each kill line is
            // revived at most once.
            if (!Plugin.IsHost || !On("p_undead") || e == null || e.enemyType == null || respawned.Contains(e.GetInstanceID())) return;
            Plugin.I.StartCoroutine(Respawn(e.enemyType.enemyName, e.transform.position));
        }
        /// <summary>
        /// Instance ids of revived enemies.
        /// </summary>
        static readonly HashSet<int> respawned = new HashSet<int>();
        static IEnumerator Respawn(string name, Vector3 pos)
        {
            yield return new WaitForSeconds(60f);
            // A revive that comes due after the ship leaves is dropped.
            if (!StartOfRound.Instance.shipHasLanded) yield break;
            var e = NewCards3.HostSpawn(name, pos);
            if (e != null) respawned.Add(e.GetInstanceID());
        }

        // 새로 나온 몬스터의 체력 강화(영혼 수확) — 등장 후에만 유효.
        public static void OnEnemyStart(EnemyAI e)
        {
            if (!Plugin.IsHost || e == null) return;
            // Adds Souls capped at 5, e.g. 3 souls give +3, and a loaded value above 5 still gives
            // only +5.
            if (On("p_soul") && Souls > 0) e.enemyHP += Mathf.Min(5, Souls);
        }

        // 시한부 산소: 시설 안에서만 300초, 밖으로 나가면 다시 참.
        const float OxMax = 300f;
        /// <summary>
        /// Oxygen is one static value per client, tracking only the local player.
        /// </summary>
        static float oxygen = OxMax;
        static float oxDmg;
        static bool oxWarned;
        public static void LocalUpdate(PlayerControllerB p)
        {
            if (On("p_oxygen") && StartOfRound.Instance.shipHasLanded)
            {
                // Being anywhere outside the facility refills the tank and rearms the 30-second
                // warning.
                if (!p.isInsideFactory) { oxygen = OxMax; oxWarned = false; }
                else
                {
                    oxygen -= Time.deltaTime;
                    if (oxygen <= 30f && !oxWarned) { oxWarned = true; HUDManager.Instance?.DisplayTip(Loc.T("시한부 산소"), Loc.T("산소가 30초 남았습니다! 밖으로 나가세요"), true, false, "LC_Tip1"); }
                    // oxDmg builds up frame time, so an empty tank costs 2 health per full second
                    // regardless of frame rate.
                    if (oxygen <= 0f && (oxDmg += Time.deltaTime) >= 1f) { oxDmg = 0f; p.DamagePlayer(2, true, true, CauseOfDeath.Suffocation); }
                }
            }
            // The noise cooldown only ticks down while this runs, which is only for the living
            // local player.
            silenceCd -= Time.deltaTime;
        }

        // 침묵의 규율: 밖에서 내 4m 이내의 큰 소리(세기 0.85 이상 또는 범위 35m 이상)
        static float silenceCd;
        static bool silencePending;
        /// <summary>
        /// Has no host check: each client judges only noise near its own player.
        /// </summary>
        public static void OnNoise(Vector3 pos, float range, float loud)
        {
            // A pending worm or an active 90-second cooldown ignores further noise.
            if (!On("p_silence") || silencePending || silenceCd > 0f) return;
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.isPlayerDead || me.isInsideFactory || me.isInHangarShipRoom || !StartOfRound.Instance.shipHasLanded) return; // 밖에 나온 직원만
            // Noise must be within 4 m and either loud at 0.85 or more or spread at 35 m or more,
            // e.g. loudness 0.6 with range 40 passes, but 0.6 with range 20 does not.
            if (Vector3.Distance(pos, me.transform.position) > 4f || (loud < 0.85f && range < 35f)) return;
            silencePending = true;
            silenceCd = 90f;
            HUDManager.Instance?.DisplayTip(Loc.T("침묵의 규율"), Loc.T("땅이 울립니다... 5초 안에 그 자리를 벗어나세요!"), true, false, "LC_Tip1");
            // The worm is summoned at the noise position, not the player's, so moving away within
            // five seconds avoids it.
            Plugin.I.StartCoroutine(Worm(pos));
        }
        // 경고 5초 뒤 그 자리에 대지 벌레를 부른다.
        static IEnumerator Worm(Vector3 pos)
        {
            yield return new WaitForSeconds(5f);
            // The pending flag is cleared before the spawn, while the 90-second cooldown still
            // blocks new triggers.
            silencePending = false;
            if (StartOfRound.Instance.shipHasLanded) NewCards3.RequestSpawn("Earth Leviathan", pos);
        }

        // 저주받은 우상: 레버를 당기려면 동력 장치를 함선 위(ship room)에 올려놔야 한다.
        public static bool LeverBlocked()
        {
            if (!On("p_idol") || !idolRequired || !StartOfRound.Instance.shipHasLanded) return false;
            var idols = Object.FindObjectsOfType<LungProp>();
            // Any one LungProp counted as in the ship room or elevator is enough to unblock the
            // lever.
            return !idols.Any(l => l.isInShipRoom || l.isInElevator);
        }

        // 핏빛 일식: 밖에서 옅은 붉은 필터, 시한부 산소: 남은 산소 막대
        public static void Gui()
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.isPlayerDead) return;
            if (On("p_eclipse") && StartOfRound.Instance.shipHasLanded && !me.isInsideFactory)
            {
                var old = GUI.color;
                GUI.color = new Color(0.5f, 0f, 0f, 0.12f);
                // A full-screen dark red tint at 0.12 alpha; GUI.color is restored afterwards so
                // other OnGUI drawing is not tinted.
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = old;
            }
            if (On("p_oxygen") && me.isInsideFactory && StartOfRound.Instance.shipHasLanded)
            {
                float w = 220f, x = Screen.width / 2f - w / 2f, y = 18f;
                // Bar fill is oxygen over 300, e.g. 150 s left gives 0.5 and a 110-pixel bar out
                // of 220.
                float fr = Mathf.Clamp01(oxygen / OxMax);
                var old = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(x - 2, y - 2, w + 4, 16), Texture2D.whiteTexture);
                // The bar turns red once a quarter or less is left, which is 75 seconds or under.
                GUI.color = fr > 0.25f ? new Color(0.45f, 0.8f, 1f, 0.9f) : new Color(1f, 0.3f, 0.3f, 0.95f);
                GUI.DrawTexture(new Rect(x, y, w * fr, 12), Texture2D.whiteTexture);
                GUI.color = old;
                var st = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                // Rounds up and never shows a negative value, e.g. 12.3 s shows as 13s and an
                // empty tank as 0s.
                GUI.Label(new Rect(x, y + 12, w, 20), Loc.T("산소") + $" {Mathf.CeilToInt(Mathf.Max(0f, oxygen))}s", st);
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    static class PL_LevelReady
    {
        /// <summary>
        /// A client RPC postfix, so level setup runs on every client; failures are logged rather
        /// than thrown into the game's RPC.
        /// </summary>
        static void Postfix() { try { Plagues.OnLevelReady(); } catch (System.Exception ex) { Plugin.Log.LogWarning("plague level: " + ex.Message); } }
    }
    [HarmonyPatch(typeof(RoundManager), "Update")]
    static class PL_HostUpdate
    {
        /// <summary>
        /// Exceptions are swallowed so a plague error cannot break the round manager's update.
        /// </summary>
        static void Postfix() { try { Plagues.HostUpdate(); } catch { } }
    }
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class PL_PlayerUpdate
    {
        static void Postfix(PlayerControllerB __instance)
        {
            // Only the living local player runs oxygen and the noise cooldown.
            if (__instance != GameNetworkManager.Instance?.localPlayerController || __instance.isPlayerDead) return;
            try { Plagues.LocalUpdate(__instance); } catch { }
        }
    }
    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    static class PL_Kill
    {
        static void Postfix(EnemyAI __instance) { try { Plagues.OnEnemyKilled(__instance); } catch { } }
    }
    [HarmonyPatch(typeof(EnemyAI), "Start")]
    static class PL_EnemyStart
    {
        static void Postfix(EnemyAI __instance) { try { Plagues.OnEnemyStart(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(StartMatchLever), "PullLever")]
    static class PL_Idol
    {
        static bool Prefix()
        {
            if (!Plagues.LeverBlocked()) return true;
            HUDManager.Instance?.DisplayTip(Loc.T("저주받은 우상"), Loc.T("동력 장치를 함선에 실어야 이륙할 수 있습니다"), true, false, "LC_Tip1");
            // Returning false skips the original PullLever, so the lever does not move while
            // blocked.
            return false;
        }
    }

    // 제스터의 행진: 태엽이 감긴 동안 실제 마음 계수 × 1.5
    [HarmonyPatch(typeof(JesterAI), "Update")]
    static class PL_Jester
    {
        /// <summary>
        /// Instance ids of jesters already scaled in their current wind-up, so the timer is
        /// multiplied once per wind-up and not every frame.
        /// </summary>
        static readonly HashSet<int> scaled = new HashSet<int>();
        static void Postfix(JesterAI __instance)
        {
            // Only the owner changes the timer, so it is scaled on a single machine.
            if (!NewCards.On("p_jester") || !__instance.IsOwner) return;
            int id = __instance.GetInstanceID();
            // 각성(currentBehaviourStateIndex 1) 동안 실제 마음 계수에 곱해진다
            if (__instance.currentBehaviourStateIndex == 1)
            { if (scaled.Add(id)) { __instance.popUpTimer *= 1.5f; } }
            else scaled.Remove(id);
        }
    }

    // 저주 화면 표시
    public class PlaguesGui : MonoBehaviour
    {
        /// <summary>
        /// Drawn once per OnGUI event, and errors are swallowed so a failed overlay does not break
        /// other GUI drawing.
        /// </summary>
        void OnGUI() { try { Plagues.Gui(); } catch { } }
    }
}
