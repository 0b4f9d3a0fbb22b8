/*
 * Holds the switches and shared helpers for the enemy and world sound fixes. Use first passes the
 * whole module through Ctl.Use, and on its first success binds every sub-block entry and the
 * global switches at once. After that, On answers for each sub-block from a cache, and until then
 * it returns false. The helpers lazily find or create audio objects the fixes share: the generic
 * hit clip, a silent clip, wood door clips and the SFX mixer group. ReplayHit plays a body hit
 * only for the enemy stored in LethalHit, and FireReset raises Reset so that holders of cached
 * lookups can drop them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using HarmonyLib;

namespace RENLELIO.Controller
{
    /// <summary>
    /// All state is static and set up through Use, and the ConfigEntry fields stay null until Use
    /// has succeeded once.
    /// </summary>
    static class Esf
    {
        // ------------------------------------------------------------- config
        public const string Key = "EnemySoundFixes";

        // Sub-block names double as config keys.
        public const string Bracken = "브래컨";
        public const string Hoard = "비축 벌레";
        public const string Flea = "올가미 벼룩";
        public const string Thumper = "썸퍼";
        public const string Dog = "눈 없는 개";
        public const string Giant = "숲지기";
        public const string Girl = "유령 소녀";
        public const string Nut = "호두까기 인형";
        public const string Masked = "가면 쓴 사람";
        public const string Butler = "집사";
        public const string Snake = "튤립 뱀";
        public const string Fox = "납치범 여우";
        public const string Maneater = "맨이터";
        public const string Kiwi = "거대 딱따구리";
        public const string Gunk = "건크피시";
        public const string Puma = "페이오파";
        public const string Cadaver = "카데바";
        public const string HitVoice = "공통 피격음";
        public const string Cruiser = "크루저";
        public const string Doors = "문";
        public const string Items = "아이템";
        public const string World = "환경음";
        public const string Player = "플레이어";
        public const string MineDoor = "광산 문 차폐";
        public const string EngineLoop = "크루저 엔진 루프";

        /// <summary>
        /// Descriptions for the sub-block entries; its keys are also the list that Use binds up
        /// front.
        /// </summary>
        static readonly Dictionary<string, string> Desc = new Dictionary<string, string>
        {
            { Bracken, "브래컨: 죽일 때 피격음이 끊기지 않게" },
            { Hoard, "비축 벌레: 죽음 소리 복구, 죽일 때 피격음 유지" },
            { Flea, "올가미 벼룩: 시체 비명·멈추지 않는 발소리·질식음 반복·비명 음높이 수정" },
            { Thumper, "썸퍼: 추격을 놓칠 때 목소리에서 나는 천둥 소리 제거" },
            { Dog, "눈 없는 개: 숨소리 겹침·끊김·음높이, 피격음 복구" },
            { Giant, "숲지기: 구출 시 기절음·사망음·씹는 소리·불 소리·피격음 수정" },
            { Girl, "유령 소녀: 순간이동 직후 목소리 도플러 왜곡 제거" },
            { Nut, "호두까기 인형: 죽은 뒤 행진 음악 반복 제거, 죽음 소리 복구" },
            { Masked, "가면 쓴 사람: 피격음 유지, 입구 문 소리를 양쪽에서" },
            { Butler, "집사: 말벌이 나온 뒤 시체 윙윙 소리 중지" },
            { Snake, "튤립 뱀: 죽은 뒤 소리 중지, 날갯짓 섞임 제거, 피격음 복구" },
            { Fox, "납치범 여우: 혀 끊김 비명·시체 비명·죽음 소리·으르렁 고착·침 수정" },
            { Maneater, "맨이터: 죽은 뒤 소리 중지, 새끼 딸깍 소리 제거, 피격음 유지" },
            { Kiwi, "거대 딱따구리: 죽은 뒤 코골이 중지, 사망 소리 거리감, 피격음 복구" },
            { Gunk, "건크피시: 죽은 뒤 소리 확실히 끔" },
            { Puma, "페이오파: 죽을 때 울음 겹침 제거" },
            { Cadaver, "카데바: 제초제 파괴 소리 복구, 출현 전 환풍구 소리 줄임, 죽은 뒤 소리 중지" },
            { HitVoice, "피격 목소리만 있는 적(페이오파·모드 적)의 피격음 복구" },
            { Cruiser, "크루저: 시동·엔진·타이어·경적·버튼·충돌 소리 수정" },
            { Doors, "문: 잠금 해제음 중복·뒤바뀐 개폐음·오두막 문·쓰레기통·찬장 소리 수정" },
            { Items, "아이템: 떨어짐·줍기 소리, 손전등 딸깍, 사다리 경고, 거리감 수정" },
            { World, "환경음: 낙뢰 목소리, 환풍구, 지뢰 원거리 폭음, 배경음 쿨타임·라이브러리 수정" },
            { Player, "플레이어: 낙하 피해음 복구, 근접 피격음 중복 제거" },
            { MineDoor, "광산 문이 자기 소리를 막지 않게 차폐 레이어 변경 (시야 판정에도 영향)" },
            { EngineLoop, "크루저 엔진 반복음이 이음매에서 딸깍거리지 않게 게임 엔진음으로 " +
                "매끄러운 반복 구간을 만들어 씀" },
        };

        /// <summary>
        /// Set by the first Use call that passes the module gate; until then On returns false.
        /// </summary>
        static bool master;
        /// <summary>
        /// Caches each sub-block's config value, which is read only once.
        /// </summary>
        static readonly Dictionary<string, bool> subs = new Dictionary<string, bool>();

        // Global switches.
        public static ConfigEntry<bool> MimicSteps;
        public static ConfigEntry<bool> DogYelp;
        public static ConfigEntry<bool> EclipseNoMusic;
        public static ConfigEntry<bool> WalkieChatter;
        public static ConfigEntry<EsfCruiserMute> OrbitMute;
        public static ConfigEntry<float> MusicDoppler;
        /// <summary>
        /// Records whether a plugin with the GUID tested in Use is loaded; it is checked only once.
        /// </summary>
        public static bool SoundApi;

        /// <summary>
        /// Use(null) answers for the module as a whole, and Use(sub) also requires that sub-block
        /// to be on.
        /// </summary>
        public static bool Use(string sub = null)
        {
            // Ctl.Use decides this once during patching. If the first call comes after patching,
            // it returns false and the whole module stays off.
            if (!Ctl.Use(Key, "EnemySoundFixes 흡수: 적·크루저·문·아이템 소리 수정 전체",
                Ctl.GuidEnemySound, Key))
                return false;
            if (!master)
            {
                master = true;
                // Create every entry up front, so each one shows in the config.
                foreach (var d in Desc.Keys) On(d);
                MimicSteps = Ctl.Bind($"{Key} 가면 발소리", true, "가면 쓴 사람의 발소리 크기·거리를 실제 직원과 같게");
                DogYelp = Ctl.Bind($"{Key} 개 사망 비명", true, "눈 없는 개가 죽을 때 기절 소리를 냄");
                EclipseNoMusic = Ctl.Bind($"{Key} 일식 음악 차단", true, "일식 날씨에는 아침·오후 배경 음악을 틀지 않음");
                WalkieChatter = Ctl.Bind($"{Key} 무전기 잡담", true, "근처 켜진 무전기로 누가 말하면 잡음 효과음 (잘린 원작 소리 복원)");
                OrbitMute = Ctl.Bind($"{Key} 크루저 궤도 음소거", EsfCruiserMute.KeepRadio,
                    "궤도에서 크루저 소리 끄기: Off / KeepRadio(라디오만 둠) / All");
                MusicDoppler = Ctl.Bind($"{Key} 음악 도플러", 0.333f,
                    "음악 소리의 도플러 음높이 왜곡 배율 (1 = 원래, 0 = 없음)");
                SoundApi = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("me.loaforc.soundapi");
            }
            return sub == null || On(sub);
        }

        /// <summary>
        /// Example: On(Thumper) returns false before Use has passed. Afterwards, the first call
        /// binds the entry with default true and the Desc text, or the name itself when Desc lacks
        /// it, and caches the value; later config edits are not seen.
        /// </summary>
        public static bool On(string sub)
        {
            if (!master) return false;
            bool v;
            if (!subs.TryGetValue(sub, out v))
            {
                string d;
                v = Ctl.Bind($"{Key} {sub}", true,
                    Desc.TryGetValue(sub, out d) ? d : sub).Value;
                subs[sub] = v;
            }
            return v;
        }

        // ---------------------------------------------------------- constants
        // Doppler level scale for music.
        public static float Doppler
            => MusicDoppler != null ? Mathf.Clamp01(MusicDoppler.Value) : 0.333f;

        // The game's generic damage clip, searched once by name; setting null
        // never clears it.
        static AudioClip hitBody;
        /// <summary>
        /// A single search runs at most once, and the first clip with exactly that name wins. When
        /// the search finds nothing, the getter returns null until a clip is assigned.
        /// </summary>
        public static AudioClip HitBody
        {
            get
            {
                if (hitBody == null && !hitBodySearched)
                {
                    hitBodySearched = true;
                    foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                        if (c != null && c.name == "HitEnemyBody") { hitBody = c; break; }
                }
                return hitBody;
            }
            set { if (value != null) hitBody = value; }
        }
        static bool hitBodySearched;

        static AudioClip empty;
        /// <summary>
        /// Holds 64 zero samples, mono, at 44100 Hz, which is about 1.5 ms of silence; the clip is
        /// created again whenever the cached one is null or destroyed.
        /// </summary>
        public static AudioClip Empty
        {
            get
            {
                if (empty == null)
                {
                    empty = AudioClip.Create("RENLELIO_EmptyClip", 64, 1, 44100, false);
                    empty.SetData(new float[64], 0);
                }
                return empty;
            }
        }

        // Wood door clips: the stored ones first ...
        public static AudioClip[] WoodOpen, WoodClose;
        public static AudioClip ButtonClip;
        /// <summary>
        /// The stored arrays are used only when both are non-empty. Otherwise both come from
        /// SoundManager, or stay as stored when SoundManager does not exist yet.
        /// </summary>
        public static void WoodDoor(out AudioClip[] open, out AudioClip[] close)
        {
            open = WoodOpen;
            close = WoodClose;
            var sm = SoundManager.Instance;
            // ... falling back to the sound manager's.
            if (open == null || open.Length == 0 || close == null || close.Length == 0)
            {
                if (sm != null) { open = sm.woodDoorOpenSFX; close = sm.woodDoorCloseSFX; }
            }
        }

        static AudioMixerGroup sfx;
        /// <summary>
        /// A miss is not cached, so every get searches again until the mixer has a group named
        /// exactly SFX. The setter only fills an empty slot and never replaces a group already
        /// found.
        /// </summary>
        public static AudioMixerGroup Sfx
        {
            get
            {
                if (sfx == null && SoundManager.Instance != null
                    && SoundManager.Instance.diageticMixer != null)
                {
                    foreach (var g in SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX"))
                    {
                        // Only the exact group name.
                        if (g != null && g.name == "SFX") { sfx = g; break; }
                    }
                }
                return sfx;
            }
            set { if (value != null && sfx == null) sfx = value; }
        }

        // Stop and mute every given source.
        public static void Silence(params AudioSource[] srcs)
        {
            // Null entries are skipped; muting as well as stopping keeps any later Play on the
            // source silent while it stays muted.
            foreach (var s in srcs)
            {
                if (s == null) continue;
                s.Stop();
                s.mute = true;
            }
        }

        // --------------------------------------------------- shared damage hook
        // On the hit marked in LethalHit, play the enemy's body hit clip, or
        // the fallback when it has none.
        public static EnemyAI LethalHit;
        /// <summary>
        /// Example: with LethalHit set to enemy e and destroy false, e's enemyType.hitBodySFX plays
        /// on creatureSFX, or the fallback if that clip is null. Any other enemy, a destroy call or
        /// a missing creatureSFX plays nothing. LethalHit is not cleared here.
        /// </summary>
        public static void ReplayHit(EnemyAI e, bool destroy, AudioClip fallback = null)
        {
            if (destroy || e == null || LethalHit != e || e.creatureSFX == null) return;
            AudioClip c = e.enemyType != null ? e.enemyType.hitBodySFX : null;
            if (c == null) c = fallback;
            if (c != null) e.creatureSFX.PlayOneShot(c);
        }

        // Raised so cached lookups drop.
        public static event Action Reset;
        /// <summary>
        /// A handler that throws stops the remaining handlers of this invocation, and the exception
        /// is logged through Ctl.Warn once per distinct message.
        /// </summary>
        public static void FireReset()
        {
            try { Reset?.Invoke(); }
            catch (Exception e) { Ctl.Warn("esf reset", e); }
        }
    }
}
