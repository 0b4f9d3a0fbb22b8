/*
 * Defines 46 monster cards, paired per monster as a permanent curse (Fx "mc_" + id) and a plague
 * (Fx "mp_" + id), and applies their effects from hooks called elsewhere: EnemyUpdate for every
 * enemy each frame, LocalUpdate for the local player, HostUpdate on the server, and the kill, hit,
 * damage, worm and tongue callbacks. Every effect check goes through On, which reads a cache of
 * owned "m…" effects rebuilt at most once per second. Per-enemy timers and one-shot flags keyed by
 * (enemy, slot), the daily spawn counter and the swarm and frenzy sets are shared static state
 * that NewDay clears. Extra monsters are spawned only on the server under a daily cap. Frenzy and
 * quota changes travel as named network messages whose handlers RegisterNet installs on each peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    /// <summary>몬스터 저주/역병 46장.</summary>
    public static class MonsterCards
    {
        /// <summary>
        /// Cache of owned monster effect ids, rebuilt by On; ownedAt holds the Time.time of the
        /// last rebuild.
        /// </summary>
        static readonly HashSet<string> owned = new HashSet<string>();
        static float ownedAt = -1f;

        // 면제 선택 사용 시 다음 저주 1장을 거부 없이 건너뛰는 문구.
        const string Skip = "\n다음 저주 선택 면제";

        /// <summary>
        /// Curse card whose Id and Fx are both "mc_" + id, so the strings tested with On below are
        /// exactly these Fx values.
        /// </summary>
        static Card C(string id, string name, string desc)
        {
            return new Card { Id = "mc_" + id, Fx = "mc_" + id, Category = "몬스터",
                Curse = true, Name = name, Desc = desc };
        }
        /// <summary>
        /// Plague card with the "mp_" prefix and the Plague flag set; the Skip text is appended to
        /// every plague description.
        /// </summary>
        static Card P(string id, string name, string desc)
        {
            return new Card { Id = "mp_" + id, Fx = "mp_" + id, Category = "몬스터",
                Curse = true, Plague = true, Name = name, Desc = desc + Skip };
        }

        /// <summary>
        /// Each monster key yields one C and one P card, and the hooks test the resulting Fx
        /// strings literally, so changing an id here turns its effect off without any error.
        /// </summary>
        public static void Register()
        {
            Plugin.All.AddRange(new[]
            {
                // ── 저주(상시 패널티)와 역병(다음 날 면제)을 몬스터별로 짝지어 ──
                C("nut", "광란의 제식", "호두까기 인형이 아무 때나 샷건을 발사"),
                P("nut", "죽음에서 피어난 광란", "호두까기 인형이 죽을 피해를 받으면 20% 확률로 버티고 광란에 빠짐"),
                C("flea", "매복 본능", "올가미 벼룩이 더 멀리서 천장에서 떨어짐"),
                P("flea", "기생 번식", "올가미 벼룩이 머리에 붙어 있는 동안 새 올가미 벼룩이 생겨남"),
                C("spider", "점성 거미줄", "거미줄에 걸리면 훨씬 느려짐"),
                P("spider", "산란의 악몽", "벙커 거미가 죽으면 거미 2마리가 나타남"),
                C("hoard", "탐욕의 눈", "물건을 들고 다가가면 비축 벌레가 바로 화냄"),
                P("hoard", "적대적 군집", "비축 벌레가 한 번 화나면 모든 비축 벌레가 분노를 가라앉히지 않음"),
                C("bracken", "뒤돌아보지 마", "브래컨이 쳐다봐도 물러나지 않음"),
                P("bracken", "시선의 파괴자", "브래컨을 2초 넘게 쳐다보면 정면으로 돌진"),
                C("thump", "벽면 도약", "썸퍼가 벽에 부딪혀도 금방 다시 달림"),
                P("thump", "분쇄 기관", "썸퍼가 벽에 부딪혀도 전혀 느려지지 않음"),
                C("blob", "끈적이는 추격자", "하이그로디어가 가장 가까운 직원을 향해 기어옴"),
                P("blob", "점액 분열", "하이그로디어가 맞을 때 50% 확률로 분열"),
                C("girl", "불길한 기척", "유령 소녀가 다른 직원에게도 가끔 보임"),
                P("girl", "죽음의 초대", "유령 소녀의 표적이 죽으면 다른 생존자를 노림"),
                C("puffer", "겁쟁이의 반격", "포자 도마뱀이 가까이 오면 도망 대신 위협"),
                P("puffer", "포자 구름", "포자 도마뱀 주변이 항상 포자 구름으로 가득함"),
                C("coil", "잔상", "코일헤드가 쳐다본 뒤에도 잠깐 더 미끄러져 옴"),
                P("coil", "시선 마비", "코일헤드를 2초 넘게 쳐다보면 1초간 눈이 감기고 그사이 움직임"),
                C("jester", "조급한 태엽", "광대의 태엽 감는 시간이 절반"),
                P("jester", "끝없는 앙코르", "튀어나온 광대가 상자로 돌아가지 않음"),
                C("masked", "완벽한 위장", "가면 쓴 사람의 가면이 보이지 않음"),
                P("masked", "가면의 전염", "가면 쓴 사람에게 죽은 자리에 가면 쓴 사람이 하나 더 나타남"),
                C("butler", "강화된 칼날", "집사의 공격력 2배"),
                P("butler", "말벌 군단", "집사가 죽을 때 위장 말벌 3배"),
                C("maneater", "조숙한 성장", "맨이터가 5초 넘게 울면 바로 성체가 됨"),
                P("maneater", "포식의 악순환", "성체 맨이터가 직원을 죽이면 맨이터가 하나 더 나타남"),
                C("barber", "엇박자 행진", "이발사의 걸음 박자가 불규칙해짐"),
                P("barber", "거대 가위질", "이발사의 가위 범위 2배"),
                C("dog", "예민한 고막", "눈 없는 개가 소리를 1.5배 멀리서 들음"),
                P("dog", "눈 뜬 개", "눈 없는 개에게 시야가 생김"),
                C("giant", "매의 눈", "숲지기가 직원을 2배 빨리 알아챔"),
                P("giant", "대지 울림", "숲지기가 달릴 때 근처 직원이 양손 물건을 떨어뜨림"),
                C("worm", "전조 은폐", "육지 레비아탄이 더 일찍 솟구쳐 경고가 짧음"),
                P("worm", "연속 포식", "육지 레비아탄이 솟구칠 때 다른 레비아탄이 나타남"),
                C("baboon", "겁 없는 무리", "개코 매가 인원 수와 상관없이 겁먹지 않음"),
                P("baboon", "무리 사냥", "개코 매 하나가 덤비면 주변 개코 매가 전부 몰려옴"),
                C("mech", "열화상 조준", "올드 버드의 시야 1.5배, 미사일 간격 -30%"),
                P("mech", "종말의 포격", "올드 버드의 미사일이 터질 때 주변에 추가 폭발"),
                C("fox", "신속한 납치", "납치범 여우가 더 세게 끌고, 혀가 2배 단단함"),
                P("fox", "정글에 오신 것을 환영합니다", "납치범 여우가 덤불 속에 숨으면 보이지 않음"),
                C("snake", "하늘의 납치범", "튤립 뱀이 더 멀리, 더 빨리 날아들어 달라붙음"),
                P("snake", "하늘의 군집", "튤립 뱀 하나가 달라붙으면 주변 튤립 뱀이 전부 몰려옴"),
                C("bees", "과전압", "회로 벌이 더 오래 쫓아오고 더 자주 감전시킴"),
                P("bees", "전자기 펄스", "회로 벌이 쫓아오는 동안 근처 장비 배터리가 빠르게 방전"),
            });
        }

        /// <summary>해당 몬스터 카드 효과를 보유 중인지.</summary>
        public static bool On(string fx)
        {
            // 보유 목록은 1초마다만 다시 만든다.
            if (Time.time - ownedAt > 1f)
            {
                ownedAt = Time.time;
                owned.Clear();
                // Only effects starting with "m" are cached, which covers both prefixes; a card
                // gained or lost mid-round takes effect within about one second.
                foreach (var b in Plugin.Owned)
                    if (b.Fx != null && b.Fx.StartsWith("m")) owned.Add(b.Fx);
            }
            return owned.Contains(fx);
        }

        // ── 몬스터 생성 (역병: 죽은 곳 근처, 하루 상한) ──
        static bool Server
        {
            // True only when a NetworkManager exists and this peer is the server or host; it gates
            // spawning, the host loop and the server-only plague branches.
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }
        /// <summary>
        /// One budget shared by all plague spawns on a day, not one per card.
        /// </summary>
        const int SpawnCap = 6;
        static int spawnsToday;
        /// <summary>
        /// Enemies created by Spawn; AfterKill, WormSpawn and the flea plague skip them, so a
        /// spawned spider cannot spawn more spiders in a chain.
        /// </summary>
        static readonly HashSet<EnemyAI> spawnedByUs = new HashSet<EnemyAI>();
        /// <summary>
        /// Once any owned hoarding bug is angry under the plague, this stays true for all of them
        /// until NewDay.
        /// </summary>
        static bool hoardSwarm;
        /// <summary>
        /// Clears every per-day set; timers and flags hold EnemyAI references, so without this they
        /// would keep entries for enemies from earlier days.
        /// </summary>
        public static void NewDay() { spawnedByUs.Clear(); spawnsToday = 0; deadSeen.Clear(); hoardSwarm = false; Frenzied.Clear(); timers.Clear(); flags.Clear(); }
        /// <summary>서버 전용. 이름은 게임 프리팹 이름과 일치해야 한다.</summary>
        static void Spawn(string name, Vector3 pos)
        {
            // Does nothing on clients or once six spawns succeeded today; for example, a seventh
            // request on the same day is dropped.
            if (!Server || spawnsToday >= SpawnCap) return;
            // Offsets up to 1.5 units in x and z with y unchanged, so the two spiders or two bee
            // spawns from one point do not land on the same spot.
            var e = NewCards3.HostSpawn(name, pos + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f)));
            // Only a non-null result counts toward the cap and is marked as ours.
            if (e != null) { spawnsToday++; spawnedByUs.Add(e); }
        }
        /// <summary>
        /// playerClientId values, cast to int, of dead players HostUpdate has already handled, so
        /// each death triggers its spawns at most once until that player is alive again.
        /// </summary>
        static readonly HashSet<int> deadSeen = new HashSet<int>();

        // ── 공용 타이머 (적별 Update 훅마다 씀, 프레임 수는 시간 기준) ──
        static readonly Dictionary<(EnemyAI, int), float> timers = new Dictionary<(EnemyAI, int), float>();
        /// <summary>
        /// One-shot markers per (enemy, slot); slot numbers only mean something inside each
        /// monster's own branch below.
        /// </summary>
        static readonly HashSet<(EnemyAI, int)> flags = new HashSet<(EnemyAI, int)>();
        /// <summary>
        /// Adds add to the (enemy, slot) timer, treating a missing entry as 0, and returns the new
        /// total; calling with add 0 reads without advancing. For example, three frames of 0.02
        /// return 0.06.
        /// </summary>
        static float Tick(EnemyAI e, int k, float add)
        {
            timers.TryGetValue((e, k), out var t);
            t += add;
            timers[(e, k)] = t;
            return t;
        }
        /// <summary>
        /// Zeroes the timer but keeps the entry.
        /// </summary>
        static void Reset(EnemyAI e, int k) { timers[(e, k)] = 0f; }
        /// <summary>비공개 필드를 리플렉션으로 읽고/쓴다 — 실패해도 조용히.</summary>
        static T F<T>(object o, string f)
        {
            return Traverse.Create(o).Field(f).GetValue<T>();
        }
        static void SetF(object o, string f, object v)
        {
            Traverse.Create(o).Field(f).SetValue(v);
        }
        /// <summary>없으면/막히면 무시.</summary>
        static void Call(object o, string m, params object[] a)
        {
            // Looks the method up by name on the runtime type and invokes it with the given
            // arguments, so count and types must match; a missing method gives null and is skipped
            // silently, while an invocation failure is logged as a warning and not rethrown.
            try
            {
                var mi = AccessTools.Method(o.GetType(), m);
                mi?.Invoke(o, a);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("mc " + m + ": " + (ex.InnerException?.Message ?? ex.Message)); }
        }

        // ── 광란 (이름 있는 메시지로 동기화) ──
        const string MFrenzy = "RENLELIO_Frenzy";
        /// <summary>
        /// NetworkObjectIds of nutcrackers that survived a killing blow through the plague; read on
        /// every peer to speed them up and fire periodically.
        /// </summary>
        public static readonly HashSet<ulong> Frenzied = new HashSet<ulong>();
        const string MQuota = "RENLELIO_QuotaOnly";
        /// <summary>
        /// Any caller sets its own quota first; only the server then broadcasts the int, so a
        /// client call changes only its own copy.
        /// </summary>
        public static void SetQuotaKeepDeadline(int q)
        {
            var nm = NetworkManager.Singleton;
            ApplyQuota(q);
            if (nm == null || !nm.IsServer) return;
            // Eight bytes is enough for the four-byte int.
            using (var w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(q);
                nm.CustomMessagingManager.SendNamedMessageToAll(MQuota, w);
            }
        }
        /// <summary>할당량·광란 메시지 처리기 등록 — deadline은 안 건드림.</summary>
        public static void RegisterNet(Unity.Netcode.CustomMessagingManager cm)
        {
            // Applies the received quota without checking who sent it.
            cm.RegisterNamedMessageHandler(MQuota, (s, r) =>
            {
                r.ReadValueSafe(out int q);
                ApplyQuota(q);
            });
            // On the server, a request from a client (sender other than 0) is rebroadcast through
            // SendFrenzy instead of applied directly; any other received message is applied.
            cm.RegisterNamedMessageHandler(MFrenzy, (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                if (NetworkManager.Singleton.IsServer && sender != 0)
                {
                    // 서버가 확정한 것만 브로드캐스트해야 클라끼리 갈라지지 않는다.
                    SendFrenzy(id);
                }
                else ApplyFrenzy(id);
            });
        }
        /// <summary>
        /// Returns quietly if TimeOfDay is not ready; an exception from the display refresh is
        /// swallowed, and the new quota value stays set.
        /// </summary>
        static void ApplyQuota(int q)
        {
            var t = TimeOfDay.Instance;
            if (t == null) return;
            t.profitQuota = q;
            try { t.UpdateProfitQuotaCurrentTime(); } catch { }
        }
        /// <summary>
        /// The server broadcasts to everyone, while a client sends only to the server (client id
        /// 0), whose handler relays it.
        /// </summary>
        static void SendFrenzy(ulong id)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(id);
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(MFrenzy, w);
                else nm.CustomMessagingManager.SendNamedMessage(MFrenzy, 0UL, w);
            }
        }
        static void ApplyFrenzy(ulong id)
        {
            // HashSet.Add returns false for an id already present, so repeated messages do not
            // recolor again.
            if (!Frenzied.Add(id)) return;
            // The id is recorded before this lookup, so an enemy missing from SpawnedEnemies on
            // this peer still counts as frenzied but is never recolored afterwards.
            var b = RoundManager.Instance?.SpawnedEnemies
                .FirstOrDefault(x => x != null && x.NetworkObjectId == id);
            if (b == null) return;
            // 색은 순수 시각뿐이니 양쪽에서 같이 바꿔도 괜찮다.
            foreach (var r in b.GetComponentsInChildren<Renderer>())
                foreach (var m in r.materials)
                    if (m.HasProperty("_Color")) m.color = new Color(1f, 0.15f, 0.12f);
            // Second pass for materials that expose _BaseColor instead of _Color, giving both
            // kinds the same red tint.
            foreach (var r in b.GetComponentsInChildren<Renderer>())
                foreach (var m in r.materials)
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1f, 0.15f, 0.12f));
        }

        // ── 몬스터별 훅 (EnemyAI.Update 후) ──
        public static void EnemyUpdate(EnemyAI e)
        {
            // Runs on every peer for every enemy, so most branches require own (IsOwner) to act
            // once; the ghost girl, masked, fox and bee pulse branches run everywhere because they
            // change only local visuals or the local player.
            if (e == null || e.isEnemyDead) return;
            float dt = Time.deltaTime;
            bool own = e.IsOwner;

            // 호두까기 인형: 저주 = 무장. 역병 = 광란 상태면 주기적 발사.
            if (e is NutcrackerEnemyAI nut)
            {
                // Only the owner, and only when a gun is attached, drives the shots.
                if (own && nut.gun != null)
                {
                    if (On("mc_nut") || Frenzied.Contains(nut.NetworkObjectId))
                    {
                        // The 1.2 s period exists only for frenzied nutcrackers; 0 disables the
                        // periodic branch and leaves only the curse's random shots.
                        float period = Frenzied.Contains(nut.NetworkObjectId) ? 1.2f : 0f;
                        // Timer slot 1 advances only in behaviour state 2 and fires after 1.2 s,
                        // then resets, so a frenzied nutcracker shoots about every 1.2 s in that
                        // state.
                        if (period > 0f && nut.currentBehaviourStateIndex == 2 && Tick(e, 1, dt) > period)
                        {
                            Reset(e, 1);
                            nut.gun.shellsLoaded = 2;
                            nut.FireGunServerRpc();
                        }
                        // Slot 2 advances by dt, then is read back with add 0 against a threshold
                        // drawn anew between 14 and 40 every frame: no shot before 14 s, a growing
                        // chance between 14 and 40, and a certain shot once past 40.
                        if (On("mc_nut") && Tick(e, 2, dt) > 0f && Tick(e, 2, 0f) > UnityEngine.Random.Range(14f, 40f))
                        {
                            Reset(e, 2);
                            // Makes sure at least one shell is loaded without lowering a larger
                            // count.
                            nut.gun.shellsLoaded = Mathf.Max(1, nut.gun.shellsLoaded);
                            nut.FireGunServerRpc();
                        }
                    }
                }
                // Applied every frame on the owner, separately from the gun check.
                if (own && Frenzied.Contains(nut.NetworkObjectId) && nut.agent != null) nut.agent.speed *= 1.6f;
            }

            // 올가미 벼룩: 천장에서 더 일찍 떨어짐 / 머리에 붙은 동안 하나 더.
            if (e is CentipedeAI cen)
            {
                // While the flea clings to the ceiling and has not fallen, any living player below
                // it within 3.5 units horizontally triggers the fall; for example, a player 2
                // units lower and 3 units away qualifies.
                if (own && MonsterCards.On("mc_flea") && F<bool>(cen, "clingingToCeiling") && !F<bool>(cen, "triggeredFall"))
                {
                    var under = Alive.FirstOrDefault(x =>
                    {
                        var d = x.transform.position - cen.transform.position;
                        return d.y < 0f && new Vector2(d.x, d.z).magnitude < 3.5f;
                    });
                    if (under != null) Call(cen, "TriggerCentipedeFallServerRpc", under.playerClientId);
                }
                // Server side, while attached to a player, every 6 s on slot 1, and never for
                // fleas we spawned.
                if (Server && MonsterCards.On("mp_flea") && cen.clingingToPlayer != null && !spawnedByUs.Contains(cen) && Tick(e, 1, dt) > 6f)
                {
                    Reset(e, 1);
                    // Slot 2 serves as a counter that grows by 1 per attempt even if Spawn
                    // refuses, so each original flea makes at most two extra fleas per day, also
                    // bounded by the cap.
                    if (Tick(e, 2, 1f) <= 2f) Spawn("Centipede", cen.clingingToPlayer.transform.position);
                }
            }

            // 탐욕의 눈: 들고 있으면 빠르게 화남 / 화난 놈이 하나면 전부 화남.
            if (e is HoarderBugAI hb)
            {
                // When calm, every 0.5 s this looks for a living player holding an item within 8
                // units and in line of sight; the first match becomes the target with angryTimer
                // set to 8.
                if (own && MonsterCards.On("mc_hoard") && hb.angryTimer <= 0f && Tick(e, 1, dt) > 0.5f)
                {
                    Reset(e, 1);
                    var victim = Alive.FirstOrDefault(x => x.currentlyHeldObjectServer != null && Vector3.Distance(x.transform.position, hb.transform.position) < 8f && hb.CheckLineOfSightForPosition(x.gameplayCamera.transform.position, 120f, 12));
                    if (victim != null) { hb.angryAtPlayer = victim; hb.angryTimer = 8f; }
                }
                if (own && MonsterCards.On("mp_hoard"))
                {
                    // Any angry owned bug switches on the shared swarm for every bug this peer
                    // owns.
                    if (hb.angryTimer > 0f) hoardSwarm = true;
                    if (hoardSwarm)
                    {
                        // Keeps the current target only if alive and inside the factory, otherwise
                        // picks the nearest living player inside; angryTimer is then held at no
                        // less than 5, so the anger does not run out while a target exists.
                        if (hb.angryAtPlayer == null || hb.angryAtPlayer.isPlayerDead || !hb.angryAtPlayer.isInsideFactory)
                            hb.angryAtPlayer = Alive.Where(x => x.isInsideFactory).OrderBy(x => Vector3.Distance(x.transform.position, hb.transform.position)).FirstOrDefault();
                        if (hb.angryAtPlayer != null) hb.angryTimer = Mathf.Max(hb.angryTimer, 5f);
                    }
                }
            }

            // 시선의 파괴자: 2초 넘게 쳐다보면 분노.
            if (e is FlowermanAI fm)
            {
                if (own)
                {
                    // Slot 1 counts continuous time in behaviour state 1 while not angry; any
                    // break resets it, and after 2 s the anger RPC is called with 10.
                    if (MonsterCards.On("mp_bracken") && !fm.isInAngerMode && fm.currentBehaviourStateIndex == 1)
                    {
                        if (Tick(e, 1, dt) > 2f) { Reset(e, 1); fm.EnterAngerModeServerRpc(10f); }
                    }
                    else Reset(e, 1);
                }
            }

            // 하이그로디어: 기본 추격자 / 맞을 때 분열은 AfterHit에서.
            if (e is BlobAI blob)
            {
                // Slot 1 advances only while the blob has no target; every 2 s it heads for the
                // nearest living player inside the factory.
                if (own && MonsterCards.On("mc_blob") && blob.targetPlayer == null && Tick(e, 1, dt) > 2f)
                {
                    Reset(e, 1);
                    var prey = Alive.Where(x => x.isInsideFactory).OrderBy(x => Vector3.Distance(x.transform.position, blob.transform.position)).FirstOrDefault();
                    if (prey != null) blob.SetDestinationToPosition(prey.transform.position);
                }
            }

            // 유령 소녀: 다른 직원에게 가끔 보임 / 표적 죽으면 전염.
            if (e is DressGirlAI girl)
            {
                // Runs on peers the girl is not haunting; slot 1 advances only while staring or in
                // state 1, and the mesh shows during the first 1.5 s of each 12 s, so at 13.0 s it
                // is visible and at 14.0 s it is hidden.
                if (MonsterCards.On("mc_girl") && !girl.hauntingLocalPlayer)
                {
                    if (girl.staringInHaunt || girl.currentBehaviourStateIndex == 1)
                        girl.EnableEnemyMesh(Tick(e, 1, dt) % 12f < 1.5f, false, false);
                }
                // Flag slot 1 makes the new-target RPC fire once per death of the haunted player,
                // and only if some player is still alive.
                if (Server && MonsterCards.On("mp_girl") && girl.hauntingPlayer != null && girl.hauntingPlayer.isPlayerDead && !flags.Contains((e, 1)))
                {
                    flags.Add((e, 1));
                    if (Alive.Any()) Call(girl, "ChooseNewHauntingPlayerClientRpc");
                }
                // The flag is cleared once the target is alive again, so a later death triggers
                // again.
                if (girl.hauntingPlayer != null && !girl.hauntingPlayer.isPlayerDead) flags.Remove((e, 1));
            }

            // 포자 도마뱀: 가까우면 위협 / 주기적으로 포자 구름.
            if (e is PufferAI pu)
            {
                // Slot 1 is advanced before the proximity test, so after 5 s the stomp happens as
                // soon as someone comes within 6 units.
                if (own && MonsterCards.On("mc_puffer") && Tick(e, 1, dt) > 5f && Alive.Any(x => Vector3.Distance(x.transform.position, pu.transform.position) < 6f))
                {
                    Reset(e, 1);
                    pu.StompServerRpc();
                }
                // Tail shake every 6 s whether or not players are near.
                if (own && MonsterCards.On("mp_puffer") && Tick(e, 2, dt) > 6f)
                {
                    Reset(e, 2);
                    pu.ShakeTailServerRpc();
                }
            }

            // 코일헤드: 쳐다본 뒤 미끄러짐 / 마비시선.
            if (e is SpringManAI sp)
            {
                // setUp is true while either private stop field is set; speed is its current chase
                // speed, read for the floors below.
                bool setUp = F<bool>(sp, "stoppingMovement") || F<bool>(sp, "hasStopped");
                float speed = F<float>(sp, "currentChaseSpeed");
                if (own && MonsterCards.On("mc_coil"))
                {
                    // The first halted frame sets the flag and restarts slot 1, and moving again
                    // clears it, so every halt gets a fresh window.
                    if (setUp && !flags.Contains((e, 1))) { flags.Add((e, 1)); Reset(e, 1); }
                    if (!setUp) flags.Remove((e, 1));
                    // For the first 0.35 s of a halt the agent speed is held at no less than the
                    // larger of its chase speed and 6.
                    if (setUp && Tick(e, 1, dt) < 0.35f && sp.agent != null)
                        sp.agent.speed = Mathf.Max(speed, 6f);
                }
                if (own && MonsterCards.On("mp_coil"))
                {
                    // Slot 2 counts halted time: between 2 and 3 s the speed floor is 8, and at 3
                    // s it resets, so the cycle repeats every 3 s; at 2.5 s it moves, at 3.0 it
                    // starts over.
                    var t = setUp ? Tick(e, 2, dt) : 0f;
                    if (!setUp) Reset(e, 2);
                    if (t > 2f && t < 3f && sp.agent != null) sp.agent.speed = Mathf.Max(speed, 8f);
                    if (t >= 3f) Reset(e, 2);
                }
                // Runs on every peer for its own player: blindStare grows while within 25 units of
                // any halted coilhead and is not cleared on moving away; past 2 s it becomes -1
                // and BlindUntil is set one second ahead, which Gui draws as black.
                if (MonsterCards.On("mp_coil") && Local != null && !Local.isPlayerDead && setUp && Vector3.Distance(Local.transform.position, sp.transform.position) < 25f)
                {
                    if ((blindStare += dt) > 2f) { blindStare = -1f; BlindUntil = Time.time + 1f; }
                }
            }

            // 조급한 태엽: 튀어나오는 시간 절반 / 상자로 안 돌아감.
            if (e is JesterAI je)
            {
                if (own && MonsterCards.On("mc_jester"))
                {
                    // On entering state 1 the pop-up timer is halved once, so 30 becomes 15; the
                    // flag clears when leaving state 1 so the next entry halves again.
                    if (e.currentBehaviourStateIndex == 1 && !flags.Contains((e, 1))) { flags.Add((e, 1)); je.popUpTimer *= 0.5f; }
                    if (e.currentBehaviourStateIndex != 1) flags.Remove((e, 1));
                }
                // In state 2 the no-players timer is kept at 5 or more every frame, so it does not
                // count down to its end.
                if (own && MonsterCards.On("mp_jester") && e.currentBehaviourStateIndex == 2)
                    SetF(je, "noPlayersToChaseTimer", Mathf.Max(F<float>(je, "noPlayersToChaseTimer"), 5f));
            }

            // 완벽한 위장: 가면 메시를 숨김.
            if (e is MaskedPlayerEnemy masked && MonsterCards.On("mc_masked") && masked.maskTypes != null)
                foreach (var m in masked.maskTypes)
                    if (m != null && m.activeSelf) m.SetActive(false);

            // 맨이터: 빨리 자람.
            if (e is CaveDwellerAI cd)
            {
                // Slot 1 counts only time spent crying, so five seconds in total, not necessarily
                // in a row, turn the baby adult once.
                if (own && MonsterCards.On("mc_maneater") && cd.babyCrying && !flags.Contains((e, 1)) && Tick(e, 1, dt) > 5f)
                {
                    flags.Add((e, 1));
                    Call(cd, "TurnIntoAdultServerRpc");
                }
            }

            // 이발사: 걸음 박자 불규칙.
            if (e is ClaySurgeonAI cs)
            {
                if (own && MonsterCards.On("mc_barber") && Tick(e, 1, dt) > 1.5f)
                {
                    Reset(e, 1);
                    // Every 1.5 s the interval is multiplied by 0.6 to 1.5 and clamped between 0.7
                    // times endingInterval and 1.3 times startingInterval; for example, 2.0 times
                    // 1.5 gives 3.0 unless the upper bound is lower.
                    cs.currentInterval = Mathf.Clamp(cs.currentInterval * UnityEngine.Random.Range(0.6f, 1.5f), cs.endingInterval * 0.7f, cs.startingInterval * 1.3f);
                }
            }

            // 눈 없는 개: 시야 생김.
            if (e is MouthDogAI dog)
            {
                // Every 0.5 s, while not fully chasing or killing, the closest player in line of
                // sight (70, 30) enrages the dog at that player's position and distance.
                if (own && MonsterCards.On("mp_dog") && !F<bool>(dog, "hasEnteredChaseModeFully") && !F<bool>(dog, "inKillAnimation") && Tick(e, 1, dt) > 0.5f)
                {
                    Reset(e, 1);
                    var target = e.CheckLineOfSightForClosestPlayer(70f, 30);
                    if (target != null)
                        Call(dog, "EnrageDogOnLocalClient", target.transform.position, Vector3.Distance(target.transform.position, dog.transform.position), false, true);
                }
            }

            // 숲지기: 감지 2배.
            if (e is ForestGiantAI fg)
            {
                // Each positive change of a stealth meter is added again, capped at 1; prev is
                // cloned on first sight or when the array length changes.
                if (own && MonsterCards.On("mc_giant") && fg.playerStealthMeters != null)
                {
                    var m = fg.playerStealthMeters;
                    if (!prevStealth.TryGetValue(fg, out var prev) || prev.Length != m.Length)
                        prev = prevStealth[fg] = (float[])m.Clone();
                    // Example: prev 0.2 and now 0.3 give d 0.1, so the meter becomes 0.4, and prev
                    // stores the boosted 0.4, so the next delta is measured from it.
                    for (int i = 0; i < m.Length; i++)
                    {
                        float d = m[i] - prev[i];
                        if (d > 0f) m[i] = Mathf.Min(1f, m[i] + d);
                        prev[i] = m[i];
                    }
                }
            }

            // 전조 은폐: 가까우면 일찍 솟구침.
            if (e is SandWormAI worm)
            {
                // Slot 1 advances only while in state 1, not emerging and within 9 units of its
                // target, and after 3 s of that the emerge animation starts early.
                if (own && MonsterCards.On("mc_worm") && worm.currentBehaviourStateIndex == 1 && !worm.inEmergingState && worm.targetPlayer != null && Vector3.Distance(worm.targetPlayer.transform.position, worm.transform.position) < 9f && Tick(e, 1, dt) > 3f)
                {
                    Reset(e, 1);
                    Call(worm, "StartEmergeAnimation");
                }
            }

            // 겁 없는 무리: 무리가 줄어도 겁먹지 않음.
            if (e is BaboonBirdAI bab)
            {
                // Any fear above zero is set back to zero on every owned baboon each frame.
                if (own && MonsterCards.On("mc_baboon") && F<float>(bab, "fearLevel") > 0f) SetF(bab, "fearLevel", 0f);
            }

            // 숨겨진 납치범: 덤불에 숨으면 보이지 않음.
            if (e is BushWolfEnemy wolf)
            {
                if (MonsterCards.On("mp_fox"))
                {
                    // Flag slot 1 records that this code hid the mesh, so it is shown again once,
                    // when hiding ends, and left alone otherwise.
                    if (wolf.isHiding) { wolf.EnableEnemyMesh(false, false, false); flags.Add((e, 1)); }
                    else if (flags.Remove((e, 1))) wolf.EnableEnemyMesh(true, false, false);
                }
            }

            // 하늘의 군집: 달라붙은 직원에게 몰려옴.
            if (e is FlowerSnakeEnemy snake)
            {
                // Every second, a snake that is not attached heads for the first player held by
                // any snake within 20 units.
                if (own && MonsterCards.On("mp_snake") && snake.clingingToPlayer == null && Tick(e, 1, dt) > 1f)
                {
                    Reset(e, 1);
                    var target = RoundManager.Instance.SpawnedEnemies.OfType<FlowerSnakeEnemy>().Select(x => x.clingingToPlayer).FirstOrDefault(x => x != null && Vector3.Distance(x.transform.position, snake.transform.position) < 20f);
                    if (target != null) snake.SetDestinationToPosition(target.transform.position);
                }
            }

            // 회로 벌: 더 오래 쫓기 / 전자 펄스.
            if (e is RedLocustBees bee)
            {
                // While positive, lostLOSTimer is reduced by half a frame's time, floored at 0.
                if (own && MonsterCards.On("mc_bees") && F<float>(bee, "lostLOSTimer") > 0f)
                    SetF(bee, "lostLOSTimer", Mathf.Max(0f, F<float>(bee, "lostLOSTimer") - dt * 0.5f));
                // Each peer drains its own player: in state 2 within 15 units, every battery item
                // loses 0.15 charge per second, so a charge of 1 empties in about 6.7 s.
                if (MonsterCards.On("mp_bees") && bee.currentBehaviourStateIndex == 2 && Local != null && Vector3.Distance(Local.transform.position, bee.transform.position) < 15f)
                    foreach (var it in Local.ItemSlots)
                        if (it != null && it.insertedBattery != null && it.insertedBattery.charge > 0f)
                            it.insertedBattery.charge = Mathf.Max(0f, it.insertedBattery.charge - dt * 0.15f);
            }
        }

        static PlayerControllerB Local { get { return GameNetworkManager.Instance?.localPlayerController; } }
        static IEnumerable<PlayerControllerB> Alive
        {
            // Players controlled and alive; re-evaluated each time it is enumerated.
            get { return StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead); }
        }

        public static void LocalUpdate(PlayerControllerB p)
        {
            if (p == null || p.isPlayerDead || RoundManager.Instance == null) return;
            // 코일 시선 마비: 발동은 로컬에서.
            if (blindStare < 0f && Time.time > BlindUntil) blindStare = 0f;
            var enemies = RoundManager.Instance.SpawnedEnemies;
            // 거미줄: 걸려 있으면 느림.
            if (MonsterCards.On("mc_spider") && p.isMovementHindered > 0)
            {
                // Scans every web trap only while movement is hindered, and raises the multiplier
                // to at least 7 when one reports it is hindering the local player.
                bool stuck = UnityEngine.Object.FindObjectsOfType<SandSpiderWebTrap>()
                    .Any(w => F<bool>(w, "hinderingLocalPlayer"));
                if (stuck) p.hinderedMultiplier = Mathf.Max(p.hinderedMultiplier, 7f);
            }
            // 거대 가위질: 가까이 있으면 가위에 닿은 것으로 처리.
            if (MonsterCards.On("mp_barber"))
                foreach (var e in enemies.OfType<ClaySurgeonAI>())
                    if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, p.transform.position) < 2.4f)
                    { e.OnCollideWithPlayer(p.GetComponent<Collider>()); break; }
            // 대지 울림: 숲지기가 근처에서 쫓으면 양손 물건을 종종 떨어뜨림.
            if (MonsterCards.On("mp_giant"))
            {
                // giantT runs only while the plague is owned; every 1.5 s a two-handed item is
                // dropped with 30% chance if a giant in state 1 is within 25 units.
                if ((giantT += Time.deltaTime) > 1.5f)
                {
                    giantT = 0f;
                    var held = p.currentlyHeldObjectServer;
                    if (held != null && held.itemProperties != null && held.itemProperties.twoHanded
                        && enemies.OfType<ForestGiantAI>().Any(g => g != null && !g.isEnemyDead && g.currentBehaviourStateIndex == 1 && Vector3.Distance(g.transform.position, p.transform.position) < 25f)
                        && UnityEngine.Random.value < .3f)
                        p.DiscardHeldObject(false);
                }
            }
        }
        static float blindStare, giantT;
        static float hostT;
        public static void HostUpdate()
        {
            // Server only, after the ship has landed, and throttled by hostT to one pass every 0.5
            // s.
            if (!Server || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded || (hostT += Time.deltaTime) < .5f) return;
            hostT = 0f;
            var enemies = RoundManager.Instance.SpawnedEnemies;
            // 가면·맨이터 역병: 죽은 자리 근처에 하나 더.
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                // deadSeen.Add returns false for deaths already handled.
                if (p == null || !p.isPlayerDead || !deadSeen.Add((int)p.playerClientId)) continue;
                // Uses the body's position when there is one, otherwise the player's.
                var pos = p.deadBody != null ? p.deadBody.transform.position : p.transform.position;
                // A living masked enemy within 4 units of the death point counts as the killer
                // here.
                if (MonsterCards.On("mp_masked") && enemies.OfType<MaskedPlayerEnemy>().Any(m => m != null && !m.isEnemyDead && Vector3.Distance(m.transform.position, pos) < 4f))
                    Spawn("Masked", pos);
                // An adult maneater (adultContainer active) within 5 units counts as the killer.
                if (MonsterCards.On("mp_maneater") && enemies.OfType<CaveDwellerAI>().Any(m => m != null && !m.isEnemyDead && m.adultContainer != null && m.adultContainer.activeSelf && Vector3.Distance(m.transform.position, pos) < 5f))
                    Spawn("Maneater", pos);
            }
            // Living players are removed so a revived player's next death counts again.
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && !p.isPlayerDead) deadSeen.Remove((int)p.playerClientId);
            // 무리 사냥: 하나가 덤비면 근처 무리가 몰려옴.
            if (MonsterCards.On("mp_baboon"))
                foreach (var b in enemies.OfType<BaboonBirdAI>().Where(x => x != null && !x.isEnemyDead && F<int>(x, "aggressiveMode") >= 2 && x.focusedThreatTransform != null).ToList())
                    foreach (var o in enemies.OfType<BaboonBirdAI>())
                        if (o != null && o != b && !o.isEnemyDead && o.IsOwner && F<int>(o, "aggressiveMode") < 2 && Vector3.Distance(o.transform.position, b.transform.position) < 30f)
                        {
                            // Each other owned baboon within 30 units that is below mode 2 is
                            // raised to 2 and sent to the attacker's threat; the outer list is
                            // snapshotted with ToList.
                            o.SetAggressiveModeServerRpc(2);
                            o.SetDestinationToPosition(b.focusedThreatTransform.position);
                        }
        }

        /// <summary>죽임 전(서버). false면 죽임 무시 — 역병 호두까기 인형 20%로 버팀.</summary>
        public static bool BeforeKill(EnemyAI e)
        {
            // A plague nutcracker not yet frenzied survives a killing blow with 20% chance, only
            // once, because Frenzied is checked first.
            if (e is NutcrackerEnemyAI && MonsterCards.On("mp_nut") && !Frenzied.Contains(e.NetworkObjectId) && UnityEngine.Random.value < .2f)
            {
                e.enemyHP = 3;
                SendFrenzy(e.NetworkObjectId);
                // The server applies the frenzy itself right away instead of relying on its own
                // broadcast.
                if (Server) ApplyFrenzy(e.NetworkObjectId);
                return false;
            }
            return true;
        }

        /// <summary>죽은 뒤(서버): 거미·집사 역병 생성.</summary>
        public static void AfterKill(EnemyAI e)
        {
            // No plague spawns come from deaths of enemies we spawned.
            if (!Server || spawnedByUs.Contains(e)) return;
            // Each Spawn counts separately against the cap, so with five spawns already today only
            // one spider appears.
            if (e is SandSpiderAI && MonsterCards.On("mp_spider")) { Spawn("Bunker Spider", e.transform.position); Spawn("Bunker Spider", e.transform.position); }
            if (e is ButlerEnemyAI && MonsterCards.On("mp_butler")) { Spawn("Butler Bees", e.transform.position); Spawn("Butler Bees", e.transform.position); }
        }

        /// <summary>맞은 뒤(서버): 하이그로디어 분열 50%.</summary>
        public static void AfterHit(EnemyAI e)
        {
            // Unlike AfterKill, this does not check spawnedByUs, so spawned blobs can split as
            // well, limited by the cap.
            if (Server && e is BlobAI && MonsterCards.On("mp_blob") && !e.isEnemyDead && UnityEngine.Random.value < .5f)
                Spawn("Blob", e.transform.position);
        }

        // ── 강화된 칼날: 집사 근처에서 칼 피해 2배 ──
        public static void OnDamage(PlayerControllerB p, ref int dmg, CauseOfDeath cause)
        {
            // Applies only to stabbing damage under the curse.
            if (cause != CauseOfDeath.Stabbing || !MonsterCards.On("mc_butler") || RoundManager.Instance == null) return;
            // A living butler within 5 units of the player doubles the damage, for example 20 to
            // 40.
            if (RoundManager.Instance.SpawnedEnemies.OfType<ButlerEnemyAI>().Any(b => b != null && !b.isEnemyDead && Vector3.Distance(b.transform.position, p.transform.position) < 5f))
                dmg *= 2;
        }

        // ── 연속 포식: 솟구칠 때 다른 육지 레비아탄도 생성 ──
        public static void WormSpawn(Vector3 pos, EnemyAI from)
        {
            // No card check here; Spawn enforces the server and the cap, and a spawned worm does
            // not produce another.
            if (!spawnedByUs.Contains(from)) Spawn("Earth Leviathan", pos);
        }

        /// <summary>
        /// Last seen stealth meters per giant; NewDay does not clear it.
        /// </summary>
        static readonly Dictionary<ForestGiantAI, float[]> prevStealth = new Dictionary<ForestGiantAI, float[]>();
        static int foxHits;
        public static bool OnTongueHit()
        {
            // Under the curse only every second tongue hit counts: the first returns false, the
            // second true; without the card every hit counts. The count is shared by all foxes.
            return MonsterCards.On("mc_fox") ? (++foxHits % 2 == 0) : true;
        }
        public static void Gui()
        {
            // Draws a full-screen black rectangle while the coilhead blackout lasts, restoring
            // GUI.color afterwards.
            if (Time.time >= BlindUntil) return;
            var c = GUI.color; GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = c;
        }
        /// <summary>
        /// Set by the coilhead plague in EnemyUpdate; read by Gui and LocalUpdate.
        /// </summary>
        public static float BlindUntil;
    }
}
