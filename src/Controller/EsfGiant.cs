/*
 * Quiets leftover forest keeper mouth audio and bite effects, and adjusts kidnapper fox, tulip
 * snake, giant kiwi, puma and gunkfish sounds through Harmony patches, each class applied only
 * when its Prepare returns true from Esf.Use. EsfGiant caches each giant's PlayAudioAnimationEvent
 * and exposes Mouth and StopChewing, which EsfGiantRescue reuses; that cache is the shared state,
 * and it is emptied whenever Esf.Reset fires. Calls that stop a voice or pick a clip inside
 * vanilla methods are replaced through EsfIL.Swap, while the other patches stop, clear or play
 * sources before or after the vanilla methods run. Exceptions in most patches go to Ctl.Warn
 * instead of propagating.
 */
namespace RENLELIO.Controller;

using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

[Absorbed]
[HarmonyPatch(typeof(ForestGiantAI))]
static class EsfGiant
{
    /// <summary>
    /// Holds one entry per giant: the component found on its animationContainer, or null. Entries
    /// stay until Esf.Reset clears them, which the static constructor wires up.
    /// </summary>
    static readonly Dictionary<ForestGiantAI, PlayAudioAnimationEvent> mouth = new();
    static bool Prepare() => Esf.Use("숲지기");
    static EsfGiant() => Esf.Reset += mouth.Clear;
    // The face audio lives on this animator child. Caching the lookup keeps
    // the per-frame cleanup cheap.
    public static PlayAudioAnimationEvent Mouth(ForestGiantAI g)
    {
        // A null result is stored as well, so a giant with no animationContainer or no component
        // is looked up only once, and later calls return the cached null.
        if (!mouth.TryGetValue(g, out var m)) mouth[g] = m = g.animationContainer != null
            ? g.animationContainer.GetComponent<PlayAudioAnimationEvent>() : null;
        return m;
    }
    // Stops the playing mouth clip (optionally clearing it) and its particle emission.
    public static void StopChewing(PlayAudioAnimationEvent m, bool clearClip)
    {
        if (m == null) return;
        var a = m.audioToPlay;
        // Only a source that is actually playing a clip is touched, so calling this every frame on
        // an idle mouth does nothing. With clearClip true, the clip is removed before Stop, which
        // leaves the source with no clip assigned.
        if (a != null && a.isPlaying && a.clip != null)
        {
            if (clearClip) a.clip = null;
            a.Stop();
        }
        // The particle is checked separately from the audio, so emission ends even when the audio
        // was already silent.
        if (m.particle != null && m.particle.isEmitting) m.particle.Stop();
    }
    [HarmonyPatch(nameof(ForestGiantAI.Update))]
    [HarmonyPostfix]
    static void UpdatePost(ForestGiantAI __instance)
    {
        // The cleanup runs only while the giant is stunned (timer above zero), dead, or in
        // behaviour state index 2. In any other state the postfix returns at once.
        if (__instance.stunNormalizedTimer <= 0f && !__instance.isEnemyDead
            && __instance.currentBehaviourStateIndex != 2) return;
        // This is called every frame while the condition holds. A mouth clip restarted by an
        // animation event is therefore cut again on the next Update, and its clip is cleared.
        try { StopChewing(Mouth(__instance), true); }
        catch (Exception e) { Ctl.Warn("esf giant update", e); }
    }
    // Vanilla StopKillAnimation calls CreatureVoice.Stop() when swallowing ends.
    // That call is replaced, so creature voice stays intact.
    [HarmonyPatch(nameof(ForestGiantAI.StopKillAnimation))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> StopKillIL(IEnumerable<CodeInstruction> ins)
        => NoVoiceStop(ins, "forest keeper stop kill");
    // The eat coroutine stops CreatureVoice the same way.
    [HarmonyPatch(nameof(ForestGiantAI.EatPlayerAnimation), MethodType.Enumerator)]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> EatIL(IEnumerable<CodeInstruction> ins)
        => NoVoiceStop(ins, "forest keeper eat");
    // Matches Stop calls whose receiver was just loaded from the CreatureVoice field.
    static IEnumerable<CodeInstruction> NoVoiceStop(IEnumerable<CodeInstruction> ins, string tag)
        => EsfIL.Swap(ins, tag, EsfIL.Stop,
            (l, i) => l[i - 1].LoadsField(EsfIL.CreatureVoice), AccessTools.Method(typeof(EsfIL), "NoStop"));
    // Fall sound on creatureSFX when AnimationEventA fires.
    [HarmonyPatch(nameof(ForestGiantAI.AnimationEventA))]
    [HarmonyPostfix]
    static void FallPost(ForestGiantAI __instance)
    {
        // The fall clip plays as a one-shot after vanilla AnimationEventA. It is skipped when
        // either the source or the clip is missing.
        if (__instance.creatureSFX != null && __instance.giantFall != null) __instance.creatureSFX.PlayOneShot(__instance.giantFall);
    }
}

[Absorbed]
[HarmonyPatch(typeof(PlayAudioAnimationEvent))]
static class EsfGiantMouth
{
    static bool Prepare() => Esf.Use("숲지기");
    /// <summary>
    /// A bite is recognised only by the name of audioClip2. Any PlayAudioAnimationEvent whose
    /// second clip has another name is left to vanilla.
    /// </summary>
    static bool IsBite(PlayAudioAnimationEvent p)
        => p.audioClip2 != null && p.audioClip2.name == "FGiantEatPlayerSFX";
    // True while the animating enemy still holds its player in the special animation.
    static bool StillHolding(PlayAudioAnimationEvent p)
    {
        var anim = p.GetComponent<EnemyAnimationEvent>();
        var s = anim != null ? anim.mainScript : null;
        // Both links must agree: the enemy's held player must point back at this same enemy
        // through inAnimationWithEnemy. A stale reference left after a release therefore counts as
        // not holding.
        return s != null && s.inSpecialAnimationWithPlayer != null
            && s.inSpecialAnimationWithPlayer.inAnimationWithEnemy == s;
    }
    [HarmonyPatch(nameof(PlayAudioAnimationEvent.PlayAudio2))]
    [HarmonyPrefix]
    static bool Bite(PlayAudioAnimationEvent __instance)
    {
        try
        {
            // Returning true lets vanilla PlayAudio2 run for every non-bite event.
            if (!IsBite(__instance)) return true;
            // For a bite, the clip plays as a one-shot on audioToPlay only while the player is
            // held. Vanilla PlayAudio2 is skipped in every bite case, even when nothing was
            // played. On an exception, vanilla runs.
            if (StillHolding(__instance) && __instance.audioToPlay != null)
                __instance.audioToPlay.PlayOneShot(__instance.audioClip2);
            return false;
        }
        catch (Exception e) { Ctl.Warn("esf giant bite", e); return true; }
    }
    // Bite blood only while a player is still held.
    [HarmonyPatch(nameof(PlayAudioAnimationEvent.PlayParticle))]
    [HarmonyPrefix]
    static bool Blood(PlayAudioAnimationEvent __instance)
    {
        // Returning false skips vanilla PlayParticle. That happens only for a bite while no player
        // is held; on an exception, vanilla runs.
        try { return !IsBite(__instance) || StillHolding(__instance); }
        catch (Exception e) { Ctl.Warn("esf giant blood", e); return true; }
    }
}

// A living held player released late in the Roar clip: stop the mouth
// audio without clearing its clip.
[Absorbed]
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.CancelSpecialAnimationWithPlayer))]
static class EsfGiantRescue
{
    static bool Prepare() => Esf.Use("숲지기");
    static void Prefix(EnemyAI __instance)
    {
        if (__instance is not ForestGiantAI g) return;
        try
        {
            // As a prefix, this reads inSpecialAnimationWithPlayer before vanilla
            // CancelSpecialAnimationWithPlayer runs.
            var target = __instance.inSpecialAnimationWithPlayer;
            // Dead players, and players linked to a different enemy, leave the mouth audio alone.
            if (target == null || target.inAnimationWithEnemy != g || target.isPlayerDead) return;
            var m = EsfGiant.Mouth(g);
            var a = m != null ? m.audioToPlay : null;
            // Example: a Roar clip playing at time 2.5 seconds passes the check and is stopped,
            // while one at 1.0 second keeps playing. StopChewing gets clearClip false, so the clip
            // stays assigned.
            if (a != null && a.isPlaying && a.clip != null && a.clip.name == "Roar" && a.time > 2.2f)
                EsfGiant.StopChewing(m, false);
        }
        catch (Exception e) { Ctl.Warn("esf giant rescue", e); }
    }
}

// Kidnapper fox: hit sound on tongue hit, snarl clip cleared when not
// dragging, spit particle stopped on death.
[Absorbed]
[HarmonyPatch(typeof(BushWolfEnemy))]
static class EsfFox
{
    static bool Prepare() => Esf.Use("납치범 여우");
    [HarmonyPatch("HitTongueLocalClient")]
    [HarmonyPostfix]
    static void TonguePost(BushWolfEnemy __instance)
    {
        // The hit clip plays on creatureVoice as a one-shot after vanilla HitTongueLocalClient,
        // only when both the source and the clip exist.
        if (__instance.creatureVoice != null && __instance.hitBushWolfSFX != null)
            __instance.creatureVoice.PlayOneShot(__instance.hitBushWolfSFX);
    }
    [HarmonyPatch(nameof(BushWolfEnemy.Update))]
    [HarmonyPostfix]
    static void UpdatePost(BushWolfEnemy __instance, bool ___dragging)
    {
        // Harmony fills ___dragging from the private dragging field by its triple-underscore name.
        var a = __instance.creatureVoice;
        // When the fox is not dragging, is dead or is stunned, a snarl still playing on
        // creatureVoice has its clip set to null, without a call to Stop.
        if (a != null && (!___dragging || __instance.isEnemyDead || __instance.stunNormalizedTimer > 0f))
            if (a.isPlaying && a.clip != null && a.clip == __instance.snarlSFX) a.clip = null;
        if (__instance.isEnemyDead && __instance.spitParticle != null && __instance.spitParticle.isEmitting)
            __instance.spitParticle.Stop();
    }
    // Only on death: clear the dragging flag before the reel is cancelled.
    [HarmonyPatch("CancelReelingPlayerIn")]
    [HarmonyPrefix]
    static void ReelPre(BushWolfEnemy __instance, ref bool ___dragging)
    {
        // The ref parameter lets this prefix write the private field before vanilla
        // CancelReelingPlayerIn runs. A living fox keeps its flag as it was.
        if (___dragging && __instance.isEnemyDead) ___dragging = false;
    }
    [HarmonyPatch(nameof(BushWolfEnemy.HitEnemy))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> HitIL(IEnumerable<CodeInstruction> ins)
    {
        // OneShot calls whose preceding instruction loads hitBushWolfSFX are redirected to
        // EsfIL.OneShotIfAlive.
        var f = AccessTools.Field(typeof(BushWolfEnemy), "hitBushWolfSFX");
        return EsfIL.Swap(ins, "kidnapper fox hit", EsfIL.OneShot,
            (l, i) => l[i - 1].LoadsField(f), AccessTools.Method(typeof(EsfIL), "OneShotIfAlive"), true);
    }
}

// Tulip snake: flapping audio cleanup, flap pitch reshuffle, hit-death
// sound, and chuckles limited to the first clips.
[Absorbed]
[HarmonyPatch(typeof(FlowerSnakeEnemy))]
static class EsfSnake
{
    static bool Prepare() => Esf.Use("튤립 뱀");
    [HarmonyPatch(nameof(FlowerSnakeEnemy.Update))]
    [HarmonyPostfix]
    static void UpdatePost(FlowerSnakeEnemy __instance, bool ___flapping)
    {
        var a = __instance.flappingAudio;
        if (a == null || !a.isPlaying) return;
        // A dead snake's source is stopped and muted, and the return skips the volume change
        // below.
        if (__instance.isEnemyDead) { a.Stop(); a.mute = true; return; }
        if (!Esf.SoundApi)
        {
            var clips = __instance.enemyType != null ? __instance.enemyType.audioClips : null;
            // The whole && chain is the ternary's condition. If the playing clip is clips[9], the
            // source stops while the snake clings to a player; for any other clip, it stops while
            // the snake is not clinging. An array of nine or fewer clips always takes the second
            // branch.
            if (clips != null && clips.Length > 9 && a.clip == clips[9]
                ? __instance.clingingToPlayer != null : __instance.clingingToPlayer == null) a.Stop();
        }
        // This is reached only for a source that was playing at the top. The volume is set to 0.85
        // on every frame the private flapping flag is true.
        if (___flapping) a.volume = 0.85f;
    }
    // Reshuffle the flap pitch on landing and on unclinging.
    [HarmonyPatch(nameof(FlowerSnakeEnemy.StopLeapOnLocalClient))]
    [HarmonyPostfix]
    static void LandPost(FlowerSnakeEnemy __instance, bool landOnGround)
    {
        // Only landings on the ground reshuffle the pitch, and a dead snake keeps its pitch.
        // Random.Range with floats gives a value from 0.8 to 1.2.
        if (landOnGround && !__instance.isEnemyDead && __instance.flappingAudio != null)
            __instance.flappingAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
    }
    [HarmonyPatch(nameof(FlowerSnakeEnemy.StopClingingOnLocalClient))]
    [HarmonyPostfix]
    static void UnclingPost(FlowerSnakeEnemy __instance)
    {
        if (!__instance.isEnemyDead && __instance.flappingAudio != null)
            __instance.flappingAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
    }
    // Hit-death sound only; skipped when the body is destroyed.
    [HarmonyPatch(nameof(FlowerSnakeEnemy.KillEnemy))]
    [HarmonyPostfix]
    static void KillPost(FlowerSnakeEnemy __instance, bool destroy)
    {
        // The sound plays only when the body remains, Esf.LethalHit refers to this snake, and
        // creatureSFX exists.
        if (destroy || Esf.LethalHit != __instance || __instance.creatureSFX == null) return;
        var clip = Esf.HitBody;
        // A null Esf.HitBody plays nothing.
        if (clip != null) __instance.creatureSFX.PlayOneShot(clip);
    }
    [HarmonyPatch(nameof(FlowerSnakeEnemy.MakeChuckleClientRpc))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> ChuckleIL(IEnumerable<CodeInstruction> ins)
        => EsfIL.Swap(ins, "tulip snake chuckle", EsfIL.RandomClip,
            (l, i) => l[i - 1].opcode == OpCodes.Ldc_I4_5,
            AccessTools.Method(typeof(EsfSnake), nameof(Chuckle)));
    // Clamp the chuckle clip range to the first clips.
    static int Chuckle(UnityEngine.AudioSource s, UnityEngine.AudioClip[] clips,
        bool randomize, float vol, int noiseId, int maxIndex)
        => RoundManager.PlayRandomClip(s, clips, randomize, vol, noiseId, Math.Min(maxIndex, 4));
}

// Giant kiwi: stop creatureSFX once dead.
[Absorbed]
[HarmonyPatch(typeof(GiantKiwiAI), "Update")]
static class EsfKiwi
{
    static bool Prepare() => Esf.Use("거대 딱따구리");
    static void Postfix(GiantKiwiAI __instance)
    {
        // The check runs on every Update, so anything creatureSFX starts after death is stopped on
        // the next frame.
        if (__instance.isEnemyDead && __instance.creatureSFX != null && __instance.creatureSFX.isPlaying)
            __instance.creatureSFX.Stop();
    }
}

// Puma: the creature voice stops when killed.
[Absorbed]
[HarmonyPatch(typeof(PumaAI), nameof(PumaAI.KillEnemy))]
static class EsfPuma
{
    static bool Prepare() => Esf.Use("페이오파");
    static void Prefix(PumaAI __instance)
    {
        // As a prefix, this stops the voice before vanilla KillEnemy runs.
        if (__instance.creatureVoice != null) __instance.creatureVoice.Stop();
    }
}

// Gunkfish: kill stops all three loops unless the body is destroyed.
[Absorbed]
[HarmonyPatch(typeof(StingrayAI), nameof(StingrayAI.KillEnemy))]
static class EsfGunk
{
    static bool Prepare() => Esf.Use("건크피시");
    static void Postfix(StingrayAI __instance, bool destroy)
    {
        // Nothing is silenced when destroy is true.
        if (!destroy) Esf.Silence(__instance.floppingAudio, __instance.slidingAudio, __instance.whiningAudio);
    }
}
