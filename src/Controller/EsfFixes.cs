/*
 * Harmony patches that change game audio, each class switched on or off by its own Prepare check
 * on Esf.Use. The vehicle part builds a loop clip once per source engine clip, caches it, and puts
 * it on both the shop prefabs and each vehicle as it wakes. The enemy parts hook kill, hit, start,
 * update and teleport methods to stop leftover sources, play death or hit clips, or fill in
 * missing clips. Static caches in EsfMasked and EsfDog are cleared through Esf.Reset. Dog pitch
 * entries are written by the kill-player RPC prefix, consumed by the Update postfix, and dropped
 * on kill or in SubtractFromPowerLevel. Almost every hook catches its own exceptions and reports
 * them through Warn, so a failure does not reach the game method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using static RENLELIO.Controller.Ctl;

namespace RENLELIO.Controller;

/// <summary>
/// Builds and caches loop versions of the two engine clips, which are recognised by name alone.
/// </summary>
internal static class EsfEngineLoop
{
    /// <summary>
    /// Maps each source clip to its built loop. An entry whose loop Unity has destroyed compares
    /// equal to null, so Swap builds the loop again.
    /// </summary>
    private static readonly Dictionary<AudioClip, AudioClip> made = new Dictionary<AudioClip, AudioClip>();
    /// <summary>
    /// Source clips whose build failed for a lasting reason, so Swap does not retry them on every
    /// call.
    /// </summary>
    private static readonly HashSet<AudioClip> failed = new HashSet<AudioClip>();

    public static bool IsVanilla(AudioClip c) => c != null && (c.name == "Cruiser_EngineRun" || c.name == "Cruiser_EngineRun2");

    /// <summary>
    /// Returns the cached or newly built loop for a matching clip, and otherwise returns the input
    /// unchanged. A null input comes back as null.
    /// </summary>
    public static AudioClip Swap(AudioClip c)
    {
        if (!IsVanilla(c)) return c;
        if (made.TryGetValue(c, out AudioClip hit) && hit != null) return hit;
        if (failed.Contains(c)) return c;
        AudioClip v = null;
        try
        {
            v = Build(c);
            if (v != null) made[c] = v;
        }
        catch (Exception e)
        {
            failed.Add(c);
            Warn("esf engine loop", e);
        }
        return v != null ? v : c;
    }

    // Cross-correlates the window just before the loop start with every candidate end near the tail, then crossfades the join.
    private static AudioClip Build(AudioClip src)
    {
        if (src.loadType != AudioClipLoadType.DecompressOnLoad) { failed.Add(src); Plugin.Log.LogWarning("controller EnemySoundFixes: " + src.name + " is " + src.loadType + ", samples not readable - vanilla engine loop kept"); return null; }
        if (src.loadState != AudioDataLoadState.Loaded) src.LoadAudioData();
        // If loading did not finish synchronously, returns without marking the clip as failed, so
        // a later Swap call tries again.
        if (src.loadState != AudioDataLoadState.Loaded) return null;
        int ch = src.channels, total = src.samples, sr = src.frequency;
        // At 44100 Hz these give head = 5292, win = 1323 and tail = 26460 frames.
        int head = (int)(0.12f * sr), win = (int)(0.03f * sr), tail = (int)(0.6f * sr);
        // The length check ensures that the search range lies entirely after the loop start plus
        // one head and one window, so every index used later stays inside the clip.
        if (ch <= 0 || total < head * 3 + win + tail) { failed.Add(src); return null; }
        float[] all = new float[total * ch];
        if (!src.GetData(all, 0)) { failed.Add(src); Plugin.Log.LogWarning("controller EnemySoundFixes: GetData failed for " + src.name + " - vanilla engine loop kept"); return null; }
        float[] mono = new float[total];
        // Prefix sums of squared mono samples, so sq[b] - sq[a] is the energy of frames a to b-1
        // without a rescan.
        double[] sq = new double[total + 1];
        for (int i = 0; i < total; i++)
        {
            float s = 0f;
            int at = i * ch;
            for (int k = 0; k < ch; k++) s += all[at + k];
            s /= ch; mono[i] = s;
            sq[i + 1] = sq[i] + (double)s * s;
        }
        // The loop starts at frame head. The reference window is the win frames just before it,
        // with its mean removed.
        int e = head;
        float[] refw = new float[win];
        double mean = 0;
        for (int i = 0; i < win; i++) mean += mono[e - win + i];
        mean /= win;
        double nr = 0;
        for (int i = 0; i < win; i++) { refw[i] = (float)(mono[e - win + i] - mean); nr += refw[i] * refw[i]; }
        nr = Math.Sqrt(nr) + 1e-9;
        // Pearson correlation between the window that ends at cm and the reference window. Because
        // refw has zero mean, num is the covariance and den is win times the candidate's variance.
        // The result lies in the range -1 to 1.
        double Score(int cm)
        {
            int st = cm - win;
            double num = 0, sa = 0;
            for (int i = 0; i < win; i++) { num += mono[st + i] * refw[i]; sa += mono[st + i]; }
            double den = sq[cm] - sq[st] - sa * sa / win;
            return num / ((Math.Sqrt(Math.Max(den, 0)) + 1e-9) * nr);
        }
        // Because of the earlier length check, total - tail is always the larger term. At 44100
        // Hz, candidate ends run from total - 26460 to total.
        int lo = Math.Max(e + head + win, total - tail), hi = total;
        // The best score starts at -2, below any possible correlation, so the first candidate
        // always replaces it.
        double best = -2; int bc = hi;
        // A coarse pass checks every fourth end. The next line then checks each single frame
        // within 4 of the winner.
        for (int cm = lo; cm <= hi; cm += 4) { double s = Score(cm); if (s > best) { best = s; bc = cm; } }
        for (int cm = Math.Max(lo, bc - 4), he = Math.Min(hi, bc + 4); cm <= he; cm++) { double s = Score(cm); if (s > best) { best = s; bc = cm; } }
        // The loop covers source frames e to bc - 1. Since bc is at least total - tail, n is at
        // least 2 * head + win.
        int n = bc - e;
        float[] outv = new float[n * ch];
        Array.Copy(all, e * ch, outv, 0, n * ch);
        // Over the last head frames, the original material fades out while source frames 0 to
        // head-1 fade in. The final output frame is therefore almost source frame head-1, and the
        // wrap then continues at source frame head, which is output frame 0. For i = 0, t = 0.5 /
        // head, which is nearly all original material.
        for (int i = 0; i < head; i++)
        {
            float t = (i + 0.5f) / head;
            int d = (n - head + i) * ch, c = (bc - head + i) * ch, h = i * ch;
            for (int k = 0; k < ch; k++) outv[d + k] = all[c + k] * (1f - t) + all[h + k] * t;
        }
        AudioClip loop = AudioClip.Create("RENLELIO_" + src.name + "_Loop", n, ch, sr, false);
        loop.SetData(outv, 0);
        // Keeps Resources.UnloadUnusedAssets from freeing the generated clip while the cache still
        // points at it.
        loop.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        Plugin.Log.LogInfo("controller EnemySoundFixes: " + src.name + " " + (total / (float)sr).ToString("0.000") + "s -> seamless loop " + (n / (float)sr).ToString("0.000") + "s (match " + best.ToString("0.00") + ")");
        return loop;
    }

    /// <summary>
    /// Replaces the clip fields and the clips already assigned to both engine sources, so a prefab
    /// and a live instance end up with the same loop.
    /// </summary>
    public static void Apply(VehicleController v)
    {
        if (v == null) return;
        v.engineRun = Swap(v.engineRun);
        v.engineRun2 = Swap(v.engineRun2);
        if (v.engineAudio1 != null) v.engineAudio1.clip = Swap(v.engineAudio1.clip);
        if (v.engineAudio2 != null) v.engineAudio2.clip = Swap(v.engineAudio2.clip);
    }
}

// Drops when v55cruiser is installed.
[Absorbed]
[HarmonyPatch]
internal static class EsfCruiserEngineLoop
{
    /// <summary>
    /// Returning false here makes Harmony skip every patch in the class.
    /// </summary>
    private static bool Prepare()
    {
        if (!Esf.Use("크루저 엔진 루프")) return false;
        if (Chainloader.PluginInfos.ContainsKey("scandal.v55cruiser"))
        {
            Plugin.Log.LogInfo("controller EnemySoundFixes: v55 cruiser installed, engine loop skipped");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Converts the vehicle prefabs as soon as the terminal wakes, so vehicles spawned from them
    /// already carry the loop.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Awake"), HarmonyPostfix]
    private static void TerminalAwake(Terminal __instance)
    {
        try
        {
            if (__instance.buyableVehicles == null) return;
            foreach (BuyableVehicle b in __instance.buyableVehicles)
                if (b != null && b.vehiclePrefab != null)
                    EsfEngineLoop.Apply(b.vehiclePrefab.GetComponent<VehicleController>());
        }
        catch (Exception e) { Warn("esf engine loop shop", e); }
    }

    /// <summary>
    /// As a prefix, this runs before VehicleController.Awake, so Awake sees the swapped clips.
    /// </summary>
    [HarmonyPatch(typeof(VehicleController), "Awake"), HarmonyPrefix]
    private static void VehicleAwake(VehicleController __instance)
    {
        try { EsfEngineLoop.Apply(__instance); } catch (Exception e) { Warn("esf engine loop", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class EsfCruiserShop
{
    private static bool Prepare() { return Esf.Use("크루저"); }

    /// <summary>
    /// Gives the secondary prefab's AudioSource linear rolloff, but only for the vehicle whose
    /// display name is exactly "Cruiser".
    /// </summary>
    private static void Postfix(Terminal __instance)
    {
        try
        {
            if (__instance.buyableVehicles == null) return;
            foreach (BuyableVehicle b in __instance.buyableVehicles)
            {
                if (b == null || b.vehicleDisplayName != "Cruiser" || b.secondaryPrefab == null) continue;
                AudioSource src = b.secondaryPrefab.GetComponent<AudioSource>();
                if (src != null) src.rolloffMode = AudioRolloffMode.Linear;
            }
        }
        catch (Exception e) { Warn("esf cruiser shop", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(FlowermanAI), "KillEnemy")]
internal static class EsfBrackenKill
{
    private static bool Prepare() { return Esf.Use("브래컨"); }
    /// <summary>
    /// Hands the kill to Esf.ReplayHit, together with the destroy flag.
    /// </summary>
    private static void Postfix(FlowermanAI __instance, bool destroy) { try { Esf.ReplayHit(__instance, destroy); } catch (Exception e) { Warn("esf bracken", e); } }
}

[Absorbed]
[HarmonyPatch(typeof(HoarderBugAI), "KillEnemy")]
internal static class EsfHoardKill
{
    private static bool Prepare() { return Esf.Use("비축 벌레"); }

    private static void Postfix(HoarderBugAI __instance, bool destroy)
    {
        try
        {
            Esf.ReplayHit(__instance, destroy);
            // The death clip plays only on a non-destroy kill that leaves the bug dead. The enemy
            // type's deathSFX is used first and dieSFX is the fallback.
            if (destroy || !__instance.isEnemyDead || __instance.creatureVoice == null) return;
            AudioClip dc = __instance.enemyType != null ? __instance.enemyType.deathSFX : null;
            if (dc == null) dc = __instance.dieSFX;
            if (dc != null) __instance.creatureVoice.PlayOneShot(dc);
        }
        catch (Exception e) { Warn("esf hoarder", e); }
    }
}

[Absorbed]
[HarmonyPatch]
internal static class EsfFleaShriek
{
    /// <summary>
    /// Handle to the private shriekClips field. The transpiler uses it to find the call sites to
    /// rewrite.
    /// </summary>
    private static readonly FieldInfo Shriek = AccessTools.Field(typeof(CentipedeAI), "shriekClips");
    private static bool Prepare() { return Esf.Use("올가미 벼룩"); }
    /// <summary>
    /// Both coroutines are patched through their compiler-built MoveNext methods, because their
    /// bodies run there.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(CentipedeAI), "delayedShriek")); yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(CentipedeAI), "fallFromCeiling")); }
    /// <summary>
    /// Gives EsfIL.Swap the EsfIL.RandomClip calls that have a shriekClips load within the 8
    /// instructions before them, as chosen by EsfIL.Before, to be replaced with RandomClipIfAlive.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) { return EsfIL.Swap(ins, "snare flea shriek " + __originalMethod?.DeclaringType?.Name, EsfIL.RandomClip, (l, i) => EsfIL.Before(l, i, 8, (CodeInstruction c) => c.LoadsField(Shriek)), AccessTools.Method(typeof(EsfIL), nameof(EsfIL.RandomClipIfAlive))); }
}

[Absorbed]
[HarmonyPatch(typeof(CentipedeAI))]
internal static class EsfFlea
{
    private static bool Prepare() { return Esf.Use("올가미 벼룩"); }

    /// <summary>
    /// True only when creatureSFX currently holds the SFXClip of behaviour state index 2. This
    /// needs at least three states.
    /// </summary>
    private static bool IsWalkClip(CentipedeAI f)
    {
        EnemyBehaviourState[] s = f.enemyBehaviourStates;
        return s != null && s.Length > 2 && s[2] != null && s[2].SFXClip != null && f.creatureSFX != null && f.creatureSFX.clip == s[2].SFXClip;
    }

    // Stops the state-2 loop while it still carries that state's own clip, unless the flea is alive in state 2.
    [HarmonyPatch("Update"), HarmonyPrefix]
    private static void UpdatePre(CentipedeAI __instance)
    {
        try
        {
            AudioSource s = __instance.creatureSFX;
            if (s == null || !s.isPlaying || ((!__instance.isEnemyDead && __instance.currentBehaviourStateIndex == 2) || !IsWalkClip(__instance))) return;
            s.Stop();
            // After the clip is cleared, IsWalkClip is false, so this check stops firing until
            // that clip is assigned again.
            s.clip = null;
        }
        catch (Exception e) { Warn("esf flea update", e); }
    }

    /// <summary>
    /// On any hit, the state-2 clip is stopped no matter which state the flea is in.
    /// </summary>
    [HarmonyPatch("HitEnemy"), HarmonyPrefix]
    private static void HitPre(CentipedeAI __instance)
    {
        try
        {
            if (__instance.creatureSFX != null && __instance.creatureSFX.isPlaying && IsWalkClip(__instance))
            {
                __instance.creatureSFX.Stop();
                __instance.creatureSFX.clip = null;
            }
        }
        catch (Exception e) { Warn("esf flea hit", e); }
    }

    [HarmonyPatch("KillEnemy"), HarmonyPostfix]
    private static void KillPost(CentipedeAI __instance)
    {
        // Only the assigned clip is cleared here. A clip that is already playing is left alone.
        if (__instance.creatureSFX != null) __instance.creatureSFX.clip = null;
    }

    [HarmonyPatch("StopClingingToPlayer"), HarmonyPostfix]
    private static void UnclingPost(CentipedeAI __instance)
    {
        if (__instance.clingingToPlayer2DAudio != null) __instance.clingingToPlayer2DAudio.Stop();
    }
}

[Absorbed]
[HarmonyPatch(typeof(EnemyAI), "PlayAudioOfCurrentState")]
internal static class EsfFleaPitch
{
    private static bool Prepare() { return Esf.Use("올가미 벼룩"); }
    /// <summary>
    /// After a snare flea in state 1 starts its state audio, any voice pitch above 1 is lowered to
    /// 1. Lower pitches stay as they are.
    /// </summary>
    private static void Postfix(EnemyAI __instance) { if (__instance is CentipedeAI && __instance.currentBehaviourStateIndex == 1 && __instance.creatureVoice != null && __instance.creatureVoice.pitch > 1f) __instance.creatureVoice.pitch = 1f; }
}

[Absorbed]
[HarmonyPatch(typeof(NutcrackerEnemyAI), "KillEnemy")]
internal static class EsfNutKill
{
    private static bool Prepare() { return Esf.Use("호두까기 인형"); }
    private static void Postfix(NutcrackerEnemyAI __instance, bool destroy)
    {
        try
        {
            AudioSource v = __instance.creatureVoice;
            if (destroy || !__instance.isEnemyDead || v == null) return;
            // Looping, the current clip and the pitch are reset before the one-shot. PlayOneShot
            // follows the source's pitch, so a changed pitch would alter the death clip too.
            v.loop = false;
            v.clip = null;
            v.pitch = 1f;
            AudioClip dc = __instance.enemyType != null ? __instance.enemyType.deathSFX : null;
            if (dc != null) v.PlayOneShot(dc);
        }
        catch (Exception e) { Warn("esf nutcracker", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(MaskedPlayerEnemy))]
internal static class EsfMasked
{
    private static bool Prepare() { return Esf.Use("가면 쓴 사람"); }

    [HarmonyPatch("KillEnemy"), HarmonyPostfix]
    private static void KillPost(MaskedPlayerEnemy __instance, bool destroy)
    {
        try { Esf.ReplayHit(__instance, destroy); }
        catch (Exception e) { Warn("esf masked kill", e); }
    }

    // Cached main entrance, cleared on reset.
    private static EntranceTeleport main;
    /// <summary>
    /// The static constructor runs before first use, so the cached entrance is always cleared on
    /// Esf.Reset.
    /// </summary>
    static EsfMasked() { Esf.Reset += () => main = null; }

    // Copies the local player's footstep source settings onto the masked enemy's.
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void StartPost(MaskedPlayerEnemy __instance)
    {
        try
        {
            // A missing config entry counts the same as the option being off.
            if (Esf.MimicSteps == null || !Esf.MimicSteps.Value) return;
            PlayerControllerB gc = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            AudioSource my = gc != null ? gc.movementAudio : null;
            AudioSource dst = __instance.movementAudio;
            if (my == null || dst == null) return;
            dst.transform.localPosition = new Vector3(0f, 0.278f, 0f);
            dst.volume = my.volume;
            dst.dopplerLevel = my.dopplerLevel;
            dst.spread = my.spread;
            // The rolloff mode is set to Custom so that the custom rolloff curve copied below
            // actually takes effect.
            dst.rolloffMode = AudioRolloffMode.Custom;
            // Copies every curve type that the enum defines, so the masked enemy's falloff matches
            // the local player's.
            foreach (AudioSourceCurveType t in Enum.GetValues(typeof(AudioSourceCurveType)))
                dst.SetCustomCurve(t, my.GetCustomCurve(t));
        }
        catch (Exception e) { Warn("esf masked steps", e); }
    }

    [HarmonyPatch("TeleportMaskedEnemy"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> TeleportIL(IEnumerable<CodeInstruction> ins)
    {
        // The first rewrite sends OneShot calls whose clip argument comes from an array element
        // (ldelem.ref) to NoOneShot. The second rewrite sends every TransmitOneShotAudio call to
        // NoTransmit.
        ins = EsfIL.Swap(ins, "masked teleport door", EsfIL.OneShot, (x, i) => x[i - 1].opcode == System.Reflection.Emit.OpCodes.Ldelem_Ref, AccessTools.Method(typeof(EsfIL), nameof(EsfIL.NoOneShot)));
        return EsfIL.Swap(ins, "masked teleport walkie", AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio)), (x, i) => true, AccessTools.Method(typeof(EsfIL), nameof(EsfIL.NoTransmit)));
    }

    [HarmonyPatch("TeleportMaskedEnemy"), HarmonyPostfix]
    private static void TeleportPost()
    {
        try
        {
            // The search for the entrance with entranceId 0 runs only while the cache is empty. A
            // destroyed entrance compares equal to null, so it is found again after a scene
            // change.
            if (main == null)
                foreach (EntranceTeleport d in UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
                    if (d.entranceId == 0) { main = d; break; }
            // Plays the door sound through the main entrance only when both of its teleport points
            // have audio sources.
            if (main != null && main.exitScript != null && main.entrancePointAudio != null && main.exitScript.entrancePointAudio != null)
                main.PlayAudioAtTeleportPositions();
        }
        catch (Exception e) { Warn("esf masked door", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(ButlerEnemyAI), "Update")]
internal static class EsfButler
{
    private static bool Prepare() { return Esf.Use("집사"); }

    // Stops the buzzing ambience of a dead butler once the pop has finished.
    private static void Postfix(ButlerEnemyAI __instance)
    {
        AudioSource s = __instance.buzzingAmbience;
        // Each check costs little and comes before the animator lookup, so a living butler or a
        // silent source returns at once every frame.
        if (!__instance.isEnemyDead || s == null || !s.isPlaying || __instance.creatureAnimator == null) return;
        try { if (__instance.creatureAnimator.GetBool("popFinish")) s.Stop(); }
        catch (Exception e) { Warn("esf butler", e); }
    }
}

[Absorbed]
[HarmonyPatch(typeof(CaveDwellerAI), "KillEnemy")]
internal static class EsfManeaterKill
{
    private static bool Prepare() { return Esf.Use("맨이터"); }
    private static void Postfix(CaveDwellerAI __instance, bool destroy)
    {
        try
        {
            if (destroy || !__instance.isEnemyDead) return;
            // Only the enemy recorded in Esf.LethalHit has its creatureSFX stopped before the hit
            // is replayed.
            if (Esf.LethalHit == __instance && __instance.creatureSFX != null) __instance.creatureSFX.Stop();
            Esf.ReplayHit(__instance, destroy);
            // The clicking, walking and scream sources are passed to Esf.Silence after the kill.
            Esf.Silence(__instance.clickingAudio1, __instance.clickingAudio2, __instance.walkingAudio, __instance.screamAudio, __instance.screamAudioNonDiagetic);
        }
        catch (Exception e) { Warn("esf maneater", e); }
    }
}

[Absorbed]
[HarmonyPatch]
internal static class EsfCadaver
{
    private static MoldSpreadManager mold;
    private static bool Prepare() { return Esf.Use("카데바"); }

    // Borrows the destroy clip from the mold spread manager when the growth's own source has none.
    [HarmonyPatch(typeof(CadaverGrowthAI), "Start"), HarmonyPostfix]
    private static void GrowthStart(CadaverGrowthAI __instance)
    {
        try
        {
            // Acts only when the growth has a destroy source but no clip on it.
            if (__instance.destroyAudio == null || __instance.destroyAudio.clip != null) return;
            // The manager is looked up once and then reused. A destroyed manager compares equal to
            // null, which causes a new lookup.
            if (mold == null) mold = UnityEngine.Object.FindAnyObjectByType<MoldSpreadManager>();
            if (mold != null && mold.destroyAudio != null) __instance.destroyAudio.clip = mold.destroyAudio.clip;
        }
        catch (Exception e) { Warn("esf cadaver growth", e); }
    }

    [HarmonyPatch(typeof(CadaverBloomAI), "KillEnemy"), HarmonyPostfix]
    private static void BloomKill(CadaverBloomAI __instance, bool destroy)
    {
        // On a destroying kill nothing is changed. Otherwise the clip is cleared and the breathing
        // and burst sources are passed to Esf.Silence.
        if (destroy) return;
        if (__instance.creatureSFX != null) __instance.creatureSFX.clip = null;
        Esf.Silence(__instance.breathingSFX, __instance.burstSource);
    }
}

[Absorbed]
[HarmonyPatch(typeof(MouthDogAI))]
internal static class EsfDog
{
    private static bool Prepare() { return Esf.Use("눈 없는 개"); }

    // Pitch to restore after a kill, and the time from which it may be restored.
    private static readonly Dictionary<MouthDogAI, (float Back, float Until)> pending = new Dictionary<MouthDogAI, (float Back, float Until)>();
    /// <summary>
    /// Esf.Reset clears every saved pitch, for all dogs.
    /// </summary>
    static EsfDog() { Esf.Reset += pending.Clear; }
    public static void Forget(MouthDogAI d) { pending.Remove(d); }

    [HarmonyPatch("KillEnemy"), HarmonyPostfix]
    private static void KillPost(MouthDogAI __instance, bool destroy)
    {
        try
        {
            // A kill always discards the dog's saved pitch, so a dead dog never has its pitch
            // restored.
            Esf.ReplayHit(__instance, destroy, Esf.HitBody);
            pending.Remove(__instance);
            if (destroy || __instance.creatureVoice == null) return;
            AudioClip dc = __instance.enemyType != null ? __instance.enemyType.stunSFX : null;
            // With the yelp option on and a stunSFX available, the stun clip plays once. Otherwise
            // the voice is muted. This matters because UpdatePost stops restarting the voice once
            // the dog is dead.
            if (Esf.DogYelp != null && Esf.DogYelp.Value && dc != null)
                __instance.creatureVoice.PlayOneShot(dc);
            else __instance.creatureVoice.mute = true;
        }
        catch (Exception e) { Warn("esf dog kill", e); }
    }

    // Seeded per-dog pitch: 20% draw from 0.6-1.3, otherwise 0.9-1.1.
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void StartPost(MouthDogAI __instance)
    {
        try
        {
            if (__instance.creatureVoice == null || StartOfRound.Instance == null) return;
            // The ulong product wraps on overflow, and the cast keeps its low 32 bits. The same
            // map seed and network object id therefore give the same pitch on every client.
            System.Random rnd = new System.Random(StartOfRound.Instance.randomMapSeed ^ (int)(__instance.NetworkObjectId * 2654435761UL));
            // For example, a first draw of 0.1 (below 0.2) and a second of 0.5 give 0.6 + 0.35 =
            // 0.95. A first draw of 0.7 and a second of 0.5 give 0.9 + 0.1 = 1.0.
            __instance.creatureVoice.pitch = rnd.NextDouble() < 0.2 ? 0.6f + 0.7f * (float)rnd.NextDouble() : 0.9f + 0.2f * (float)rnd.NextDouble();
        }
        catch (Exception e) { Warn("esf dog pitch", e); }
    }

    /// <summary>
    /// Saves the current pitch, with a restore time 5.01 s later. The ContainsKey check keeps the
    /// first saved pitch when the RPC arrives again.
    /// </summary>
    [HarmonyPatch("KillPlayerClientRpc"), HarmonyPrefix]
    private static void KillPlayerPre(MouthDogAI __instance) { if (__instance.creatureVoice != null && !pending.ContainsKey(__instance)) pending[__instance] = (__instance.creatureVoice.pitch, Time.timeSinceLevelLoad + 5.01f); }

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void UpdatePost(MouthDogAI __instance, bool ___inKillAnimation)
    {
        AudioSource v = __instance.creatureVoice;
        if (__instance.isEnemyDead || v == null) return;
        // The pitch is restored only after the restore time has passed and the kill animation has
        // ended. The Count check skips the dictionary lookup when nothing is pending.
        if (pending.Count > 0 && !___inKillAnimation && pending.TryGetValue(__instance, out var q) && Time.timeSinceLevelLoad >= q.Until) { pending.Remove(__instance); v.pitch = q.Back; }
        // Restarts the voice on any frame where a living dog's voice is not playing.
        if (!v.isPlaying) v.Play();
    }

    [HarmonyPatch("enterChaseMode", MethodType.Enumerator), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ChaseIL(IEnumerable<CodeInstruction> ins)
    {
        FieldInfo f = AccessTools.Field(typeof(MouthDogAI), "breathingSFX");
        // Within the chase coroutine, OneShot calls whose previous instruction loads breathingSFX
        // are replaced with NoOneShot.
        return EsfIL.Swap(ins, "eyeless dog breathing", EsfIL.OneShot, (l, i) => l[i - 1].LoadsField(f), AccessTools.Method(typeof(EsfIL), nameof(EsfIL.NoOneShot)));
    }
}

[Absorbed]
[HarmonyPatch(typeof(EnemyAI), "SubtractFromPowerLevel")]
internal static class EsfDogCleanup
{
    private static bool Prepare() { return Esf.Use("눈 없는 개"); }
    /// <summary>
    /// Removes the dog's saved pitch entry whenever SubtractFromPowerLevel runs for a dog.
    /// </summary>
    private static void Postfix(EnemyAI __instance) { if (__instance is MouthDogAI m) EsfDog.Forget(m); }
}
