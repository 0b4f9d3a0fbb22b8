/*
 * Borrows sound clips from the game's HUDManager and Terminal by field name through reflection,
 * and plays them on the HUD's UI audio source. Clips are resolved on the first Play after the HUD
 * exists, and each has a fallback field.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RENLELIO.Gift;

/// <summary>
/// 게임 안의 효과음을 빌려 쓴다. 한 줄로 재생한다:
/// RENLELIO.Gift.Sfx.Play(() => RENLELIO.Gift.Sfx.Open);
/// </summary>
public static class Sfx
{
    public static AudioClip Open, Close, Click, Confirm;
    static bool loaded;

    /// <summary>
    /// Returns the first named field that holds a clip, or the first element of a non-empty clip
    /// array; a missing field or a null object gives null.
    /// </summary>
    private static AudioClip Get(object o, params string[] names)
    {
        if (o == null) return null;
        foreach (var n in names)
        {
            var f = AccessTools.Field(o.GetType(), n);
            if (f == null) continue;
            var v = f.GetValue(o);
            if (v is AudioClip c) return c;
            if (v is AudioClip[] arr && arr.Length > 0) return arr[0];
        }
        return null;
    }

    private static void Load()
    {
        var hud = HUDManager.Instance;
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (hud == null) return; // 씬에 따라 비어 있음 — false로 굳히지 않는다
        loaded = true;
        Open    = Get(hud, "globalNotificationSFX", "displayCollectedScrapSFX") ?? Get(term, "enterTerminalSFX");
        Close   = Get(term, "leaveTerminalSFX") ?? Get(hud, "displayCollectedScrapSFXSmall");
        Click   = Get(term, "keyboardClips") ?? Get(hud, "scanSFX");
        // Confirm is null only when Click is null too.
        Confirm = Get(hud, "levelIncreaseSFX", "reachedQuotaSFX") ?? Click;
        Plugin.Log.LogInfo("Sfx open=" + Open?.name + " close=" + Close?.name + " click=" + Click?.name + " confirm=" + Confirm?.name);
    }

    /// <summary>
    /// Passing a Func delays reading the clip until Load has run; exceptions are swallowed, and a
    /// missing clip or audio source plays nothing.
    /// </summary>
    public static void Play(Func<AudioClip> f)
    {
        try
        {
            if (!loaded) Load();
            var clip = f();
            var src = HUDManager.Instance?.UIAudio;
            if (src != null && clip != null) src.PlayOneShot(clip, 0.8f);
        }
        catch { }
    }
}
