// Stand-in for Unity's IMGUI, screen, UI and TextMeshPro.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Enums, styles, content, skin and event here only hold values. GUI does not render: it
    /// records each draw call in frame lists. The engine's GUI hooks reset GUI state when a frame
    /// starts and publish that frame's list when it ends.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }
    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { normal = new GUIStyleState { textColor = other.normal.textColor }; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; }
        public static GUIStyle none => new GUIStyle();
    }
    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new GUIContent();
    }
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
        public static Event current { get; set; } = new Event();
    }

    // Records what each frame draws (Drawn, LastFrame) and answers a button as clicked when a test or driver
    // named its text (Click: exact or contained) or a point inside it (ClickAt: first enabled button drawn there).
    public static class GUI
    {
        public static List<(Rect rect, string text, string kind)> Drawn = new List<(Rect rect, string text, string kind)>();
        public static List<(Rect rect, string text, string kind)> LastFrame = new List<(Rect rect, string text, string kind)>();
        class Pending { public string text; public Vector2? at; public bool seen; }
        static readonly List<Pending> clicks = new List<Pending>();
        static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        static bool inFrame;
        static GUISkin skinObj;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => skinObj ??= new GUISkin(); set => skinObj = value; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() { Engine.guiBegin += BeginFrame; Engine.guiEnd += EndFrame; }
        internal static void BeginFrame()
        {
            if (inFrame) return;
            inFrame = true;
            Drawn = new List<(Rect rect, string text, string kind)>();
            offsets.Clear();
            color = Color.white; enabled = true; matrix = Matrix4x4.identity;
            Event.current = new Event();
        }
        internal static void EndFrame()
        {
            if (!inFrame) return;
            inFrame = false;
            LastFrame = Drawn;
            clicks.RemoveAll(c => c.seen || c.at != null);
        }
        public static void Click(string text) => clicks.Add(new Pending { text = text ?? "" });
        public static void ClickAt(Vector2 point) => clicks.Add(new Pending { at = point });

        static Rect Place(Rect r) { var o = offsets.Count > 0 ? offsets.Peek() : default; return new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }
        static Rect Record(Rect r, string text, string kind) { r = Place(r); Drawn.Add((r, text ?? "", kind)); return r; }
        static bool Press(Rect position, string text)
        {
            var r = Record(position, text, "button");
            text ??= "";
            foreach (var c in clicks)
            {
                bool hit = c.at is Vector2 p ? r.Contains(p) : c.text.Length > 0 && (text == c.text || text.Contains(c.text));
                if (!hit) continue;
                c.seen = true;
                if (enabled) { clicks.Remove(c); return true; }
            }
            return false;
        }

        public static void Label(Rect position, string text) => Record(position, text, "label");
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "label");
        public static bool Button(Rect position, string text) => Press(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, content?.text);
        public static void DrawTexture(Rect position, Texture image) => Record(position, image?.name, "texture");
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record(position, image?.name, "texture");
        /// <summary>
        /// Returns scrollPosition unchanged and only shifts later rects by the view's placed corner
        /// minus the scroll. Unity's BeginScrollView also draws scrollbars, clips the contents and
        /// returns the position as the user scrolls it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var p = Place(position);
            offsets.Push(new Vector2(p.x - scrollPosition.x, p.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView() { if (offsets.Count > 0) offsets.Pop(); }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Empty body. Unity rotates GUI.matrix about the pivot here, so later controls draw
        /// rotated.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
