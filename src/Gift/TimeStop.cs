/*
 * Freezes enemies and traps for a few seconds when an active card is used, and draws the card
 * slots, the freeze overlay and a snap sound. TimeStopRunner calls Tick every frame. Tick reads
 * the three slot keys and passes a press to Use. A time stop goes through Request to the host, and
 * HostFreeze broadcasts it so each receiver runs Begin. Begin saves enemy speeds in frozen and
 * disabled traps in off. Tick then notices when Until has passed and calls End to restore them.
 * Harmony patches block player damage while the freeze is on and reset the daily flags when a
 * level is generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;


namespace RENLELIO.Gift;
public static class TimeStop
{
    /// <summary>
    /// MReq carries a client's freeze request to the host; MGo is the host's broadcast that makes
    /// each receiver call Begin.
    /// </summary>
    const string MReq = "RENLELIO_FreezeReq", MGo = "RENLELIO_Freeze";
    public const int MaxActives = 3;
    /// <summary>
    /// Holds each frozen enemy's agent and animator speeds from before the freeze so End can
    /// restore them.
    /// </summary>
    static readonly Dictionary<EnemyAI, (float spd, float anim)> frozen = new();
    /// <summary>
    /// Records only the traps that Begin switched off, so End does not turn on ones that were
    /// already disabled.
    /// </summary>
    static readonly List<Behaviour> off = new();
    /// <summary>
    /// These use realtime seconds, so time scale does not affect them. For example, a 3 s freeze
    /// started at 100 gives Until 103.
    /// </summary>
    public static float Until, StartedAt, Length;
    public static bool UsedToday, BeaconUsedToday;

    // 액티브 카드 (시간정지·원격·양자도약) — 최대 3장, 슬롯 X/C/V
    public static List<Card> Actives =>
        Plugin.Owned.Where(c => c.Fx == "timestop" || c.Fx == "quantum" || c.Fx == "remote").Distinct().Take(MaxActives).ToList();
    public static int ActiveCount => Actives.Count;

    /// <summary>
    /// The MReq handler acts only on the host, so a request reaching a client is ignored; MGo runs
    /// Begin wherever it arrives.
    /// </summary>
    public static void RegisterNet(CustomMessagingManager cm)
    {
        cm.RegisterNamedMessageHandler(MReq, (s, r) =>
        {
            r.ReadValueSafe(out float sec);
            if (Plugin.IsHost)
                HostFreeze(sec, true);
        });
        cm.RegisterNamedMessageHandler(MGo, (s, r) =>
        {
            // Reads must match the writer's order in HostFreeze: seconds first, then the snap
            // flag.
            r.ReadValueSafe(out float sec);
            r.ReadValueSafe(out bool snap);
            Begin(sec, snap);
        });
    }
    /// <summary>
    /// A client sends its request to client id 0, the server in Netcode; this path always asks for
    /// the snap effect.
    /// </summary>
    public static void Request(float sec)
    {
        if (Plugin.IsHost)
            HostFreeze(sec, true);
        else
            Net.Send(MReq, 0, w => w.WriteValueSafe(sec));
    }
    public static void HostFreeze(float sec, bool snap)
    {
        // A null target is passed for the broadcast. Begin is called directly only when this
        // instance is not a client, so a client instance, host included, starts the freeze from
        // the MGo handler.
        Net.Send(MGo, default(ulong?), w => { w.WriteValueSafe(sec); w.WriteValueSafe(snap); });
        if (!NetworkManager.Singleton.IsClient)
            Begin(sec, snap);
    }
    static void Begin(float sec, bool snap)
    {
        // A second Begin resets the timer, so the freeze can be extended or shortened.
        Length = sec;
        StartedAt = Time.realtimeSinceStartup;
        Until = StartedAt + sec;
        if (snap) Fx.Snap();
        // 적 동결: 이동·전투 AI·애니 정지
        foreach (var e in Object.FindObjectsOfType<EnemyAI>())
        {
            // Already-frozen enemies are skipped so a repeat Begin cannot overwrite their saved
            // speeds with the zeros set earlier.
            if (e == null || e.isEnemyDead || frozen.ContainsKey(e)) continue;
            var a = e.creatureAnimator;
            // Saves 0 when there is no agent and 1 when there is no animator.
            frozen[e] = (e.agent != null ? e.agent.speed : 0f, a != null ? a.speed : 1f);
            // Agent stop and speed changes are only made on a NavMesh, because Unity rejects
            // isStopped on an agent that is not placed on one.
            if (e.agent != null && e.agent.isOnNavMesh)
            {
                e.agent.speed = 0f;
                e.agent.velocity = Vector3.zero;
                e.agent.isStopped = true;
            }
            if (a != null) a.speed = 0f;
            // Disabling the EnemyAI component stops its per-frame AI updates.
            e.enabled = false;
        }
        // 투사체·함정도 정지
        foreach (var t in Object.FindObjectsOfType<Turret>()) if (t.enabled) { t.enabled = false; off.Add(t); }
        foreach (var m in Object.FindObjectsOfType<Landmine>()) if (m.enabled) { m.enabled = false; off.Add(m); }
        foreach (var s in Object.FindObjectsOfType<SpikeRoofTrap>()) if (s.enabled) { s.enabled = false; off.Add(s); }
    }
    static void End()
    {
        // Enemies destroyed during the freeze compare equal to null and are skipped.
        foreach (var kv in frozen)
        {
            var e = kv.Key;
            if (e == null) continue;
            e.enabled = true;
            if (e.agent != null && e.agent.isOnNavMesh)
            {
                e.agent.isStopped = false;
                e.agent.speed = kv.Value.spd;
            }
            if (e.creatureAnimator != null) e.creatureAnimator.speed = kv.Value.anim;
        }
        // Clearing both collections lets the next Begin record fresh values.
        frozen.Clear();
        foreach (var b in off) if (b != null) b.enabled = true;
        off.Clear();
        // Plays the ring effect backwards to mark the release.
        Fx.Release();
    }
    /// <summary>
    /// Until starts at 0, so nothing is frozen until Begin runs.
    /// </summary>
    public static bool Frozen => Until > Time.realtimeSinceStartup;

    /// <summary>
    /// Remembers the previous Tick's state so End runs once, on the first frame after Until passes.
    /// </summary>
    static bool wasFrozen;
    public static void Tick()
    {
        bool f = Frozen;
        if (f)
        {
            // 시간 정지 중: 적이 자체 AI로 다시 움직이는 스파이크 방지
            foreach (var kv in frozen)
            {
                var e = kv.Key;
                if (e != null && e.agent != null && e.agent.isOnNavMesh)
                    e.agent.velocity = Vector3.zero;
            }
        }
        if (wasFrozen && !f) End();
        wasFrozen = f;

        if (ActiveKeys.I == null) return;
        var pc = GameNetworkManager.Instance?.localPlayerController;
        // Slot keys are ignored while the player is dead, at the terminal, typing, in a menu, or
        // while a vote offer is open.
        if (pc == null || pc.isPlayerDead || pc.inTerminalMenu || pc.isTypingChat || pc.quickMenuManager.isMenuOpen || Vote.Offer != null) return;
        var inputs = new[] { ActiveKeys.I.Active1, ActiveKeys.I.Active2, ActiveKeys.I.Active3 };
        var owned = Actives;
        // Slot i fires owned[i]; a key with no card in its slot does nothing.
        for (int i = 0; i < owned.Count && i < MaxActives; i++)
            if (inputs[i] != null && inputs[i].WasPressedThisFrame())
                Use(owned[i]);
    }
    static void Use(Card c)
    {
        if (c.Fx == "timestop")
        {
            // A refused use only plays a click. The flag is set before the request, so each day
            // allows one 3 s freeze.
            if (UsedToday || Frozen || !StartOfRound.Instance.shipHasLanded) { Sfx.Play(() => Sfx.Click); return; }
            UsedToday = true;
            Request(3f);
        }
        else if (c.Fx == "remote")
        {
            if (StartOfRound.Instance.shipHasLanded) NewCards3.UseRemote();
            else Sfx.Play(() => Sfx.Click);
        }
        else if (c.Fx == "quantum")
        {
            var pc = GameNetworkManager.Instance?.localPlayerController;
            if (pc != null && StartOfRound.Instance.shipHasLanded) NewCards3.UseQuantum(pc);
        }
    }
    /// <summary>
    /// Called by TS_NewDay after each level finishes generating.
    /// </summary>
    public static void NewDay() { UsedToday = false; BeaconUsedToday = false; }

    // 슬롯 X/C/V — per-slot Active1/2/3, 액티브 카드 최대 3장 + 반딧불 쿨다운
    public static void Gui()
    {
        var pc = GameNetworkManager.Instance?.localPlayerController;
        // The freeze overlay and ring are drawn even when the slot HUD is hidden.
        if (pc == null || pc.isPlayerDead) { Fx.Gui(); return; }
        Fx.Gui();
        var owned = Actives;
        bool ff = Plugin.Has(c => c.Fireflies);
        if (owned.Count == 0 && !ff) return;
        // Slot size is 5% of screen height, kept between 40 and 60 px. For example, 1080 px gives
        // 54 and 720 px gives 40.
        float s = Mathf.Clamp(Screen.height * 0.05f, 40f, 60f);
        float gap = 8f, left = 18f, top = Screen.height - s - 16f;
        var key = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
        var num = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        var nm = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperLeft, wordWrap = true };
        // 각 카드 입력의 현재 표시 문자열(리바인딩 반영)
        string[] lbl = { Bind(ActiveKeys.I?.Active1, "X"), Bind(ActiveKeys.I?.Active2, "C"), Bind(ActiveKeys.I?.Active3, "V") };
        for (int i = 0; i < owned.Count; i++)
        {
            var c = owned[i];
            Rect r = new Rect(left + i * (s + gap), top, s, s);
            Box(r, new Color(0.03f, 0.06f, 0.1f, 0.85f));
            Frame(r, VoteUI.RarityColor[(int)c.Rarity], 2);
            nm.normal.textColor = Color.white;
            GUI.Label(new Rect(r.x + 3, r.y + 2, s - 6, s - 6), Loc.T(c.Name), nm);
            // Time stop shows 1/1 or 0/1; other cards show QuantumUses out of 8, and remote
            // replaces this below.
            int uses = c.Fx == "timestop" ? (UsedToday ? 0 : 1) : NewCards3.QuantumUses;
            int cap = c.Fx == "timestop" ? 1 : 8;
            string cnt = $"{uses}/{cap}";
            if (c.Fx == "remote")
            {
                // The wait rounds up: 2.3 s left shows "3s" with the slot dimmed; at zero or below
                // it shows "OK".
                int wait = Mathf.CeilToInt(NewCards3.RemoteReadyAt - Time.time);
                uses = wait <= 0 ? 1 : 0;            // 대기 중이면 CD로 어둡게, 끝나면 다시 켜짐
                cnt = wait > 0 ? wait + "s" : "OK";
            }
            if (uses <= 0)
                Box(r, new Color(0, 0, 0, 0.6f));
            num.normal.textColor = uses <= 0 ? new Color(1, .5f, .5f) : new Color(0.8f, 0.95f, 1f);
            num.fontSize = 14;
            GUI.Label(new Rect(r.x, r.y + s * 0.3f, s, s * 0.5f), cnt, num);
            key.normal.textColor = new Color(1f, 0.85f, 0.4f);
            GUI.Label(new Rect(r.x, r.y, s - 4, s - 2), lbl[i], key);
        }
        if (ff && Time.time < Fireflies.NextUse)
        {
            // 반딧불 쿨다운 표시 (X/C/V로는 사용 불가)
            Rect r = new Rect(left + owned.Count * (s + gap), top + s * 0.35f, s * 1.6f, s * 0.65f);
            Box(r, new Color(0.03f, 0.06f, 0.1f, 0.75f));
            num.normal.textColor = new Color(0.75f, 1f, 0.55f);
            num.fontSize = 13;
            GUI.Label(r, Loc.T("반딧불") + " " + Mathf.CeilToInt(Fireflies.NextUse - Time.time) + "s", num);
        }
    }
    // 슬롯 라벨: 액션의 바인딩 표시 텍스트(리바인딩 반영), 없으면 기본
    static string Bind(InputAction a, string def)
    {
        // Falls back to the default letter on a null action, an empty display string or any
        // exception.
        try { var s = a?.GetBindingDisplayString(); return string.IsNullOrEmpty(s) ? def : s; }
        catch { return def; }
    }
    /// <summary>
    /// Restores GUI.color afterwards so the tint does not leak into later drawing.
    /// </summary>
    static void Box(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o; }
    /// <summary>
    /// Draws four strips of thickness t along the inner edges of r.
    /// </summary>
    static void Frame(Rect r, Color c, float t)
    {
        Box(new Rect(r.x, r.y, r.width, t), c);
        Box(new Rect(r.x, r.yMax - t, r.width, t), c);
        Box(new Rect(r.x, r.y, t, r.height), c);
        Box(new Rect(r.xMax - t, r.y, t, r.height), c);
    }
}
// GUITick 없이 정지 상태 검사 + 키 감지
public class TimeStopRunner : MonoBehaviour
{
    /// <summary>
    /// Exceptions are swallowed silently, so a failing frame is skipped without any log.
    /// </summary>
    void Update() { try { TimeStop.Tick(); } catch { } }
    void OnGUI() { try { TimeStop.Gui(); } catch { } }
}
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
static class TS_NewDay { static void Postfix() => TimeStop.NewDay(); }

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
static class TS_NoDamage { static bool Prefix() => !TimeStop.Frozen; }

/**<summary>Time stop snap sound and screen effects.</summary>*/
internal static class Fx
{
    static AudioClip snap;
    static AudioSource src;
    static Texture2D ring;

    /// <summary>
    /// Builds the clip and a persistent 2D audio source on first use, then starts the ring growing
    /// outward.
    /// </summary>
    public static void Snap()
    {
        if (snap == null) snap = MakeSnap();
        if (src == null)
        {
            var go = new GameObject("RENLELIO_SnapAudio");
            Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.volume = 0.9f;
        }
        src.PlayOneShot(snap);
        waveAt = Time.realtimeSinceStartup;
        reverse = false;
    }
    public static void Release() { waveAt = Time.realtimeSinceStartup; reverse = true; }

    // 임베드 WAV(snap.wav)를 로드해 2.2s 버퍼에 에코·콤 울림을 입힘.
    static AudioClip MakeSnap()
    {
        // 2.2 s at 44100 Hz gives a buffer of 97020 samples.
        int rate = 44100, total = (int)(rate * 2.2f);
        var wav = new float[total];
        using (var st = typeof(Fx).Assembly.GetManifestResourceStream("snap.wav"))
        {
            // Needs a resource named snap.wav. From byte 44 on, it reads little-endian 16-bit mono
            // samples scaled to -1..1; samples past the file's end stay zero.
            var data = new byte[st.Length]; st.Read(data, 0, data.Length);
            for (int i = 44, n = 0; i + 1 < data.Length && n < total; i += 2, n++)
                wav[n] = System.BitConverter.ToInt16(data, i) / 32768f;
        }
        // 하이패스(클릭 성분 강조)
        var hp = new float[total];
        // hp[i] = wav[i] - 0.92*wav[i-1] keeps the sharp click.
        for (int i = 1; i < total; i++) hp[i] = wav[i] - wav[i - 1] * 0.92f;
        // 울림: 약 130ms 간격 에코 누적
        var echo = (float[])wav.Clone();
        // The gap is 5733 samples. Echo e adds hp delayed by e*gap with gain 0.62*0.72^(e-1): 0.62
        // for the first echo and about 0.446 for the second.
        int gap = (int)(rate * 0.13f);
        for (int e = 1; e <= 9; e++)
        {
            int off = gap * e; float mul = 0.62f * Mathf.Pow(0.72f, e - 1);
            for (int i = 0; i + off < total; i++) echo[i + off] += hp[i] * mul;
        }
        // 워터 콤(좁은 딜레이 다수 + 감쇠로 공간감)
        var cdel = new[] { 1913, 2971, 4211 };
        var cdec = new[] { 0.25f, 0.2f, 0.15f };
        var comb = (float[])echo.Clone();
        for (int ci = 0; ci < cdel.Length; ci++)
            for (int k = 1; k <= 8; k++)
            {
                // Each tap reads from echo, not comb, so there is no feedback. For a delay of
                // 1913, k=1 gives gain 0.375 and k=2 gives about 0.094.
                int off = cdel[ci] * k; float mul = Mathf.Pow(cdec[ci], k) * 1.5f;
                for (int i = 0; i + off < total; i++) comb[i + off] += echo[i] * mul;
            }
        echo = comb;
        float peak = echo.Max(v => Mathf.Abs(v));
        // Scales the result so the loudest sample is 0.95.
        for (int i = 0; i < total; i++) echo[i] = echo[i] / peak * 0.95f;
        var clip = AudioClip.Create("RENLELIO_Snap", total, 1, rate, false);
        clip.SetData(echo, 0);
        return clip;
    }
    static Texture2D Ring()
    {
        if (ring != null) return ring;
        int n = 256;
        ring = new Texture2D(n, n, TextureFormat.RGBA32, false);
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // u and v run from -1 to 1, so d is 1 at the middle of each texture edge.
                float u = (x - n / 2f) / (n / 2f), v = (y - n / 2f) / (n / 2f);
                float d = Mathf.Sqrt(u * u + v * v);
                // 바깥 얇은 밴드 + 안쪽 흐릿한 밴드
                float a = Mathf.Exp(-Mathf.Pow((d - 0.9f) / 0.05f, 2)) + 0.35f * Mathf.Exp(-Mathf.Pow((d - 0.8f) / 0.08f, 2));
                ring.SetPixel(x, y, new Color(0.85f, 0.95f, 1f, Mathf.Clamp01(a)));
            }
        ring.Apply();
        return ring;
    }
    /// <summary>
    /// Starting at -10 keeps t above 1, so no wave is drawn before the first snap.
    /// </summary>
    static float waveAt = -10;
    static bool reverse;
    public static void Gui()
    {
        float now = Time.realtimeSinceStartup;
        // 시간 정지 중 화면 회색조 오버레이
        if (TimeStop.Frozen)
        {
            var oc0 = GUI.color;
            GUI.color = new Color(0.55f, 0.58f, 0.62f, 0.28f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oc0;
        }
        // 스냅 웨이브 + 링
        const float SNAPWAVE = 0.7f;
        // t goes from 0 to 1 over 0.7 s after Snap or Release; outside that range no ring is
        // drawn.
        float t = (now - waveAt) / SNAPWAVE;
        if (t < 0 || t > 1f)
            return;
        float k = reverse ? 1 - t : t;
        float diag = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
        // Size goes from 5% to 115% of the screen diagonal. On 1920x1080, with a diagonal of about
        // 2203, k=0.5 gives about 1322 px. Reverse makes the ring shrink.
        float size = Mathf.Lerp(0.05f, 1.15f, k) * diag;
        var r = new Rect(Screen.width / 2f - size / 2, Screen.height / 2f - size / 2, size, size);
        var oc = GUI.color;
        GUI.color = new Color(1, 1, 1, (1f - t) * 0.85f);
        GUI.DrawTexture(r, Ring());
        // 안쪽 희미한 한 겹 더
        float s2 = size * 0.85f;
        // The inner ring is 85% of the size at under half the outer ring's alpha, and both fade
        // with t in either direction.
        GUI.color = new Color(1, 1, 1, (1f - t) * 0.4f);
        GUI.DrawTexture(new Rect(Screen.width / 2f - s2 / 2, Screen.height / 2f - s2 / 2, s2, s2), Ring());
        GUI.color = oc;
    }
}
