/*
 * Registers nine perk cards and keeps a list of ten curse cards, then applies their effects
 * through a per-frame update for the local player, an OnGUI overlay and Harmony patches on game
 * methods. Which effects run is decided by NewCards.On for each effect key. The door and step
 * depth counters are raised around door and footstep calls so that the PlayAudibleNoise prefix can
 * tell which sounds to cancel or rescale. Static timers and the alarmed id set persist across
 * frames; fuelDone is re-armed in OnLevelReady after each level finishes generating.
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
    // === 새 카드(26) ===
    public static class NewCards2
    {
        public static void Register()
        {
            // Each call appends all nine cards again; nothing here checks Plugin.All for ids
            // already present.
            Plugin.All.AddRange(new[]
            {
                T("n_oil", "은신", Rarity.일반, "기름칠된 경첩", "문 여닫는 소리가 몬스터에게 들리지 않음", "oil"),
                T("n_sole", "은신", Rarity.일반, "무소음 밑창", "발소리가 들리는 범위 -60%", "sole"),
                T("n_hands", "장비", Rarity.일반, "빠른 손", "물건을 즉시 주움", "hands"),
                T("n_swamp", "이동", Rarity.일반, "늪 탈출", "늪에 절반 속도로 빠짐", "swamp"),
                T("n_mask", "생존", Rarity.일반, "방독 필터", "어지러움 면역", "mask"),
                T("n_key", "장비", Rarity.일반, "비상 열쇠고리", "착륙마다 드랍쉽으로 열쇠 1개 배송", "key"),
                T("n_insul", "생존", Rarity.일반, "절연 장갑", "번개가 금속에 떨어지기까지 +3초", "insul"),
                T("n_skull", "생존", Rarity.일반, "단단한 두개골", "올가미 벼룩이 붙으면 2초 뒤 떼어냄", "skull"),
                T("n_appr", "정보", Rarity.일반, "고철 감별사", "바라보는 고철의 가치 표시", "appraise")
            });
        }

        /// <summary>
        /// Effect keys are checked through NewCards.On, so perk and curse cards share one on/off
        /// lookup.
        /// </summary>
        static bool On(string fx) { return NewCards.On(fx); }
        static Card T(string id, string cat, Rarity r, string name, string desc, string fx)
        {
            return new Card { Id = id, Category = cat, Rarity = r, Name = name, Desc = desc, Fx = fx };
        }

        /// <summary>
        /// Curse cards never set Rarity, so they keep the enum's default value.
        /// </summary>
        public static readonly List<Card> CurseCards = new List<Card>
        {
            new Card { Id = "c_rusty", Curse = true, Category = "소음", Name = "녹슨 경첩", Desc = "문 여닫는 소리가 2배 멀리 퍼짐", Fx = "rusty" },
            new Card { Id = "c_heavy", Curse = true, Category = "소음", Name = "무거운 발걸음", Desc = "발소리가 2배 멀리 퍼짐", Fx = "heavy" },
            new Card { Id = "c_tunnel", Curse = true, Category = "시야", Name = "시야 협착", Desc = "헬멧 가장자리가 가려짐", Fx = "tunnel" },
            new Card { Id = "c_blood", Curse = true, Category = "생존", Name = "피의 냄새", Desc = "체력 50 이하면 기침해서 위치가 드러남", Fx = "blood" },
            new Card { Id = "c_halluc", Curse = true, Category = "정신", Name = "환청", Desc = "시설 안에서 가짜 발소리가 들림", Fx = "halluc" },
            new Card { Id = "c_misfire", Curse = true, Category = "무기", Name = "산탄 불발", Desc = "산탄총이 25% 확률로 불발", Fx = "misfire" },
            new Card { Id = "c_fuel", Curse = true, Category = "시간", Name = "연료 누출", Desc = "오후 9시에 함선이 떠남", Fx = "fuel" },
            new Card { Id = "c_panic", Curse = true, Category = "정신", Name = "공포 전염", Desc = "누가 죽으면 5초간 공포에 질려 달릴 수 없음", Fx = "panic" },
            new Card { Id = "c_shaky", Curse = true, Category = "장비", Name = "수전증", Desc = "양손 고철을 가끔 떨어뜨림", Fx = "shaky" },
            new Card { Id = "c_alarm", Curse = true, Category = "고철", Name = "도난 경보 고철", Desc = "고철 4개 중 1개는 집는 순간 경보가 울림", Fx = "alarm" }
        };

        // 런타임 상태
        public static int door, step; // 문/발소리 처리 중 깊이 (오디오 프리픽스 판별용)
        /// <summary>
        /// hallT starts at 60, so the first fake footsteps need a full minute inside the facility;
        /// bloodT starts at 0, so the first cough comes as soon as health drops to 50 or below.
        /// </summary>
        static float skullT, bloodT, hallT = 60f, panicT;
        static int deadSeen;
        static bool fuelDone;
        static GrabbableObject lastHeld;

        public static void OnLevelReady()
        {
            // Only the host calls Shop.Give("Key"), although this runs on every client that
            // finishes level generation.
            if (Plugin.IsHost && On("key")) Shop.Give("Key");
            fuelDone = false;
        }

        // 매 프레임 플레이어 효과
        public static void LocalUpdate(PlayerControllerB p)
        {
            // The value is written every frame, so any reset by the game is overwritten on the
            // next Update.
            if (On("hands")) p.grabObjectAnimationTime = 0.01f;
            // While sinking, this subtracts deltaTime × sinkingSpeedMultiplier × 0.5 each frame
            // and clamps the result at 0.
            if (On("swamp") && p.isSinking) p.sinkingValue = Mathf.Max(0f, p.sinkingValue - Time.deltaTime * p.sinkingSpeedMultiplier * 0.5f);
            if (On("mask")) { p.drunkness = 0f; p.drunknessInertia = 0f; }

            if (On("skull"))
            {
                var c = RoundManager.Instance == null ? null :
                    RoundManager.Instance.SpawnedEnemies.OfType<CentipedeAI>().FirstOrDefault(x => x != null && x.clingingToPlayer == p);
                // The timer counts only while a centipede is clinging; letting go resets it to 0.
                if (c == null) skullT = 0f;
                else if ((skullT += Time.deltaTime) > 2f)
                {
                    // Setting the timer to -3 means a centipede that stays attached needs 5 more
                    // seconds, not 2, before the next hit.
                    skullT = -3f;
                    // 시그니처로 인자 유추.
                    var m = AccessTools.Method(typeof(EnemyAI), "HitEnemyOnLocalClient");
                    var ps = m.GetParameters();
                    var args = new object[ps.Length];
                    // Arguments are built from the parameter types: the first int gets 1 and any
                    // later int gets -1, a PlayerControllerB gets p, bools get true, a Vector3
                    // gets zero and any other type gets null.
                    for (int i = 0; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType == typeof(int) ? (i == 0 ? (object)1 : (object)(-1))
                                : ps[i].ParameterType == typeof(PlayerControllerB) ? (object)p
                                : ps[i].ParameterType == typeof(bool) ? (object)true
                                : ps[i].ParameterType == typeof(Vector3) ? (object)Vector3.zero : null;
                    m.Invoke(c, args);
                }
            }
            // The countdown runs only while health is 50 or below, so it fires every 6 seconds as
            // a noise of range 18 and loudness 0.7 at the player.
            if (On("blood") && p.health <= 50 && (bloodT -= Time.deltaTime) <= 0f)
            {
                bloodT = 6f;
                RoundManager.Instance?.PlayAudibleNoise(p.transform.position, 18f, 0.7f, 0, p.isInHangarShipRoom, 0);
                HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
            }
            // The timer only ticks inside the facility, and after each burst it rerolls to 40–90
            // seconds.
            if (On("halluc") && p.isInsideFactory && (hallT -= Time.deltaTime) <= 0f)
            {
                hallT = UnityEngine.Random.Range(40f, 90f);
                var fs = StartOfRound.Instance?.footstepSurfaces;
                var clips = fs != null && fs.Length > 0 ? fs[0].clips : null;
                if (clips != null && clips.Length > 0)
                {
                    var go = new GameObject("RENLELIO_Halluc");
                    // onUnitSphere also points up or down, so the source sits 6 units away in any
                    // 3D direction.
                    go.transform.position = p.transform.position + UnityEngine.Random.onUnitSphere * 6f;
                    var a = go.AddComponent<AudioSource>();
                    a.spatialBlend = 1f; a.maxDistance = 25f;
                    // PlayOneShot overlaps the clips, so four random clips from the first footstep
                    // surface sound at once; the object is destroyed after 3 seconds.
                    for (int i = 0; i < 4; i++) a.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
                    UnityEngine.Object.Destroy(go, 3f);
                }
            }
            // deadSeen is updated every frame even with the card off, so enabling panic later does
            // not react to deaths that came earlier.
            int dead = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts.Count(x => x != null && x.isPlayerDead && x != p) : 0;
            if (On("panic") && dead > deadSeen)
            {
                panicT = 5f;
                // If the dead count drops, for example on a new round, deadSeen simply follows it
                // down and no panic starts.
                p.JumpToFearLevel(1f);
            }
            deadSeen = dead;
            // panicT decays whether or not the card is on; while it is positive, sprintMeter is
            // capped at 0.05.
            if (panicT > 0f)
            {
                panicT -= Time.deltaTime;
                p.sprintMeter = Mathf.Min(p.sprintMeter, 0.05f);
            }
            // The chance per frame is deltaTime × 0.015, so about 0.015 per second, or one drop
            // per roughly 67 seconds of two-handed carrying.
            if (On("shaky") && p.twoHanded && p.currentlyHeldObjectServer != null && UnityEngine.Random.value < Time.deltaTime * 0.015f)
                p.DiscardHeldObject();
            var held = p.currentlyHeldObjectServer;
            // The check runs only when the held object changes. Choosing by NetworkObjectId % 4
            // gives every client the same one-in-four scrap. alarmed.Add is evaluated last, so
            // only scrap that sets off the alarm is recorded, and each id alarms once.
            if (held != lastHeld && held != null && On("alarm") && held.itemProperties != null && held.itemProperties.isScrap
                && held.NetworkObjectId % 4 == 0 && alarmed.Add(held.NetworkObjectId))
            {
                RoundManager.Instance?.PlayAudibleNoise(held.transform.position, 45f, 1f);
                var snd = HUDManager.Instance?.radiationWarningAudio;
                if (snd != null) HUDManager.Instance.UIAudio.PlayOneShot(snd);
                HUDManager.Instance?.DisplayTip(Loc.T("도난 경보"), Loc.T("이 고철에서 경보가 울립니다!"), true);
            }
            lastHeld = held;
            var tod = TimeOfDay.Instance;
            // Host only, and once per level. The trigger is normalizedTimeOfDay reaching 0.8333333
            // while the ship has landed.
            if (Plugin.IsHost && On("fuel") && !fuelDone && tod != null && StartOfRound.Instance.shipHasLanded
                && tod.normalizedTimeOfDay >= 0.8333333f)
            {
                fuelDone = true;
                StartOfRound.Instance.ShipLeaveAutomatically(false);
            }
        }

        // 화면: 시야 협착 / 고철 감별
        public static void Gui()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead) return;
            if (On("tunnel"))
            {
                var c = new Color(0, 0, 0, 0.92f);
                // At 1920×1080, w=288 and h=162. The side strips cover the full height, and the
                // top and bottom strips span only the 1344 pixels between them, so the bands never
                // overlap.
                float w = Screen.width * 0.15f, h = Screen.height * 0.15f;
                Fill(new Rect(0, 0, w, Screen.height), c);
                Fill(new Rect(Screen.width - w, 0, w, Screen.height), c);
                Fill(new Rect(w, 0, Screen.width - 2 * w, h), c);
                Fill(new Rect(w, Screen.height - h, Screen.width - 2 * w, h), c);
            }
            // The ray reaches 5 units on all layers and also hits trigger colliders.
            // GetComponentInParent then finds the item even when a child collider is hit.
            if (On("appraise") && p.gameplayCamera != null
                && Physics.Raycast(p.gameplayCamera.transform.position, p.gameplayCamera.transform.forward, out var hit, 5f, -1, QueryTriggerInteraction.Collide))
            {
                var g = hit.collider.GetComponentInParent<GrabbableObject>();
                if (g != null && g.itemProperties != null && g.itemProperties.isScrap && !g.isHeld)
                {
                    var s = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    s.normal.textColor = new Color(0.55f, 1f, 0.55f);
                    // The label is 300 pixels wide and centred horizontally, 30 pixels below the
                    // screen centre.
                    GUI.Label(new Rect(Screen.width / 2 - 150, Screen.height / 2 + 30, 300, 30), "$" + g.scrapValue, s);
                }
            }
        }

        static readonly HashSet<ulong> alarmed = new HashSet<ulong>();
        static void Fill(Rect r, Color c)
        {
            // GUI.color is restored afterwards so that later GUI drawing is not tinted.
            var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o;
        }
    }

    // 오디오 프리픽스의 문/발소리 판별
    [HarmonyPatch(typeof(DoorLock), "OpenOrCloseDoor")]
    static class NC2_Door { static void Prefix() { NewCards2.door++; } static void Finalizer() { NewCards2.door--; } }
    /// <summary>
    /// The Finalizer runs even if the patched method throws, so each increment is always matched by
    /// a decrement. Because these are depth counters rather than flags, nested calls stay correct.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
    static class NC2_Step { static void Prefix() { NewCards2.step++; } static void Finalizer() { NewCards2.step--; } }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise))]
    static class NC2_Noise
    {
        static bool Prefix(UnityEngine.Vector3 noisePosition, ref float noiseRange, ref float noiseLoudness)
        {
            // Plagues receives the noise values before any card changes them, and its errors are
            // swallowed.
            try { Plagues.OnNoise(noisePosition, noiseRange, noiseLoudness); } catch { }
            if (NewCards2.door > 0)
            {
                // Returning false skips the original, so the door noise never happens; oil wins
                // over rusty when both are on.
                if (NewCards.On("oil")) return false;
                // Range is doubled, and loudness is multiplied by 1.5 but capped at 1, so 0.8
                // becomes 1.
                if (NewCards.On("rusty")) { noiseRange *= 2f; noiseLoudness = Mathf.Min(1f, noiseLoudness * 1.5f); }
            }
            if (NewCards2.step > 0)
            {
                if (NewCards.On("sole")) noiseRange *= 0.4f;
                // With both cards on the multipliers stack: 0.4 × 2 gives 0.8 of the original
                // range.
                if (NewCards.On("heavy")) noiseRange *= 2f;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(StormyWeather), "SetStaticElectricityWarning")]
    static class NC2_Insul
    {
        static void Postfix(StormyWeather __instance)
        {
            if (NewCards.On("insul"))
            {
                var t = Traverse.Create(__instance).Field("strikeMetalObjectTimer");
                // The three seconds are added after the original method has run, so they extend
                // the value that method left in strikeMetalObjectTimer.
                t.SetValue(t.GetValue<float>() + 3f);
            }
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGunAndSync))]
    static class NC2_Misfire
    {
        static bool Prefix(ShotgunItem __instance)
        {
            // Random.value below 0.25 misfires, which is a 25% chance per trigger pull.
            if (!NewCards.On("misfire") || UnityEngine.Random.value >= 0.25f) return true;
            if (__instance.gunAudio != null && __instance.noAmmoSFX != null) __instance.gunAudio.PlayOneShot(__instance.noAmmoSFX);
            // Skipping the original means no shot is fired; only the empty sound plays, and only
            // on this client.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class NC2_PlayerUpdate
    {
        static void Postfix(PlayerControllerB __instance)
        {
            // Only the local player's controller drives the effects, and exceptions are swallowed
            // so they cannot break the game's own Update.
            if (__instance == GameNetworkManager.Instance?.localPlayerController)
                try { NewCards2.LocalUpdate(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    static class NC2_LevelReady
    {
        static void Postfix() { try { NewCards2.OnLevelReady(); } catch { } }
    }

    public class NewCardsGui : MonoBehaviour
    {
        /// <summary>
        /// Unity may call OnGUI more than once a frame, for layout and repaint, so Gui redraws
        /// everything on each call.
        /// </summary>
        void OnGUI() { try { NewCards2.Gui(); } catch { } }
    }
}
