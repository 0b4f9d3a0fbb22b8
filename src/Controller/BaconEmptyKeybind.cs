/*
 * Prefix on SettingsOption.SetBindingToCurrentSetting that steps in only for keybind options whose
 * action is missing or resolves to no controls. For those it writes a readable binding path, or an
 * empty string, into currentlyUsedKeyText and skips the stock method. All other options run the
 * stock method.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine.InputSystem;

namespace RENLELIO.Controller;

// SettingsOption.SetBindingToCurrentSetting takes the first word of the action's binding text, which
// throws when the action has no bound controls, and the exception stops the settings refresh. For such
// an action show the first usable binding path in readable form, or nothing.
[Absorbed]
[HarmonyPatch(typeof(SettingsOption), "SetBindingToCurrentSetting")]
internal static class BaconEmptyKeybind
{
    private static bool Prepare() => Bacon.Sub("BaconFixer 빈 키 바인딩",
        "연결 안 된 장치에 묶인 키 때문에 설정 새로고침이 멈추는 문제 수정");

    private static bool Prefix(SettingsOption __instance)
    {
        try
        {
            if (__instance.optionType != SettingsOptionType.Keybind) return true;
            var action = __instance.rebindableAction != null ? __instance.rebindableAction.action : null;
            // An action with at least one resolved control takes the stock path unchanged.
            if (action != null && action.controls.Count > 0) return true;
            var text = "";
            // Composite parents and bindings with no effective path are passed over; the first
            // remaining binding wins and is shown without its device part.
            if (action != null)
                foreach (var b in action.bindings)
                    if (!b.isComposite && !string.IsNullOrEmpty(b.effectivePath))
                    {
                        text = InputControlPath.ToHumanReadableString(b.effectivePath,
                            InputControlPath.HumanReadableStringOptions.OmitDevice);
                        break;
                    }
            // When no binding is found, the text is cleared rather than left over from an earlier
            // refresh; the stock method is skipped either way.
            if (__instance.currentlyUsedKeyText != null) __instance.currentlyUsedKeyText.text = text;
            return false;
        }
        catch (Exception e) { Bacon.Warn("empty keybind", e); return true; }
    }
}
