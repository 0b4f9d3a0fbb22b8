/*
 * Adds a "High" entry at the top of the game-resolution dropdown and keeps its state in the static
 * force flag, which the patches below share. Every game entry moves one index down, so a dropdown
 * index is pixelRes + 1 unless the flag is set. The flag is read from the save file when the
 * dropdown shows, when prefs load and when changes are discarded. It is written when prefs are
 * saved and cleared when settings are reset. While it is set, SetPixelResolution is replaced by a
 * resize of the gameplay render texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RENLELIO.Controller
{
    [AbsorbedAttribute]
    [HarmonyPatch]
    static class BF_HighRes
    {
        /// <summary>
        /// Save-file key under which the force flag is stored in "LCGeneralSaveData".
        /// </summary>
        const string Key = "LHKC_BF_ForceMaxQuality";
        static bool force;

        /// <summary>
        /// Harmony calls Prepare before patching, and a false result skips every patch in this
        /// class.
        /// </summary>
        static bool Prepare() => BF.Ready() && !BF.NoResolution && BF.F("HighResOption");

        static bool Load()
        {
            // If Key is absent, the value under the second key is the default, and if that is also
            // absent the default is false; any read exception counts as not forced.
            try { return ES3.Load(Key, "LCGeneralSaveData", ES3.Load("ButteryFixes_ForceMaxQuality", "LCGeneralSaveData", false)); }
            catch { return false; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SettingsOption), nameof(SettingsOption.OnEnable))]
        static void Show(SettingsOption __instance)
        {
            if (__instance.optionType != SettingsOptionType.GameResolutionDropdown) return;
            TMP_Dropdown dd = __instance.GetComponentInChildren<TMP_Dropdown>();
            if (dd == null) return;

            // Without this check, each time the option is enabled another "High" entry would be
            // added.
            if (!dd.options.Any(o => o.text == "High"))
            {
                // The options are rebuilt as a copy with "High" inserted at index 0, so the game's
                // entries keep their order one index later.
                List<TMP_Dropdown.OptionData> opts = new List<TMP_Dropdown.OptionData>(dd.options);
                opts.Insert(0, new TMP_Dropdown.OptionData("High"));
                dd.ClearOptions();
                dd.AddOptions(opts);
            }

            force = Load();
            // For example, pixelRes 2 selects index 3, and a set flag selects index 0; the
            // without-notify call avoids firing the value-changed path back into SetOption.
            dd.SetValueWithoutNotify(force ? 0 : IngamePlayerSettings.Instance.settings.pixelRes + 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SettingsOption), nameof(SettingsOption.SetValueToMatchSettings))]
        static bool Match(SettingsOption __instance)
        {
            if (__instance.optionType != SettingsOptionType.GameResolutionDropdown) return true;
            TMP_Dropdown dd = __instance.GetComponentInChildren<TMP_Dropdown>();
            if (dd == null) return true;

            int val = force ? 0 : IngamePlayerSettings.Instance.settings.pixelRes + 1;
            // The bounds check skips the selection when the index would fall outside the list, for
            // example when "High" was never added.
            if (val < dd.options.Count) dd.SetValueWithoutNotify(val);
            // Returning false skips the original, which would select the unshifted index.
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.SetPixelResolution))]
        static bool Res(IngamePlayerSettings __instance)
        {
            if (!force) return true;
            __instance.unsavedSettings.pixelRes = 0;     // pref stays truthful

            RenderTexture rt = __instance.playerGameplayScreenTex;
            // A created RenderTexture must be released before its width and height can change.
            rt.Release();
            // The terminal's high-res texture sets the size when one exists; otherwise a fixed
            // size is used.
            RenderTexture hr = BF.Terminal != null ? BF.Terminal.playerScreenTexHighRes : null;
            rt.width  = hr != null ? hr.width  : 970;
            rt.height = hr != null ? hr.height : 580;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.LoadSettingsFromPrefs))]
        static void LoadPrefs() { force = Load(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.SaveSettingsToPrefs))]
        static void SavePrefs() => ES3.Save(Key, force, "LCGeneralSaveData");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.SetOption))]
        static bool Option(IngamePlayerSettings __instance, SettingsOptionType optionType, int value)
        {
            if (optionType != SettingsOptionType.GameResolutionDropdown) return true;

            if (GameNetworkManager.Instance != null)
                __instance.SettingsAudio.PlayOneShot(GameNetworkManager.Instance.buttonTuneSFX);
            // The non-applied notice is looked up by name through AccessTools and shown just as a
            // normal settings change would show it.
            NotApplied?.Invoke(__instance, true);

            // For example, value 0 sets force and pixelRes 0, and value 3 clears force and gives
            // pixelRes 2.
            force = value == 0;
            P.SetPixelRes(__instance, force ? 0 : value - 1);
            // Skipping the original keeps the game from reading the shifted index as a pixelRes.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.ResetSettingsToDefault))]
        static void Reset() => force = false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.DiscardChangedSettings))]
        static void Discard() => force = Load();

        static readonly Action<IngamePlayerSettings, bool> NotApplied =
            AccessTools.MethodDelegate<Action<IngamePlayerSettings, bool>>(
                AccessTools.Method(typeof(IngamePlayerSettings), "SetChangesNotAppliedTextVisible"));
    }
}
