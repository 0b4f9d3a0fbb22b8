/*
 * Thin wrappers over Unity's GUI.Label and GUI.Button that pass every text through Loc.T before
 * drawing.
 */
using UnityEngine;

namespace RENLELIO.Gift;

internal static class LG
{
    public static void Label(Rect r, string t) => GUI.Label(r, Loc.T(t));
    public static void Label(Rect r, string t, GUIStyle s) => GUI.Label(r, Loc.T(t), s);
    public static bool Button(Rect r, string t) => GUI.Button(r, Loc.T(t));
    public static bool Button(Rect r, string t, GUIStyle s) => GUI.Button(r, Loc.T(t), s);
}
