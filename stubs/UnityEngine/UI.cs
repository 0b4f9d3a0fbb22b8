// Stand-in for Unity's RectTransform, Canvas and the UnityEngine.UI and EventSystems packages.

namespace UnityEngine
{
    // Adding one replaces the object's plain Transform, keeping its parent, children and local values.
    public class RectTransform : Transform
    {
        /// <summary>
        /// Layout values here are independent stored properties; in Unity, setting offsetMin or
        /// offsetMax also changes sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => new Vector2(localPosition.x, localPosition.y); set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Size comes from sizeDelta alone, whereas Unity also adds the parent's size times the
        /// anchor spread when anchorMin and anchorMax differ.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        internal override void Attach(GameObject g)
        {
            var old = g.transform;
            base.Attach(g);
            if (old == null || old is RectTransform) return;
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children = old.children;
            foreach (var c in children) c.parentT = this;
            g.components.Remove(old); g.components.Remove(this); g.components.Insert(0, this);
            g.SetTransform(this);
            old.destroyed = true; Engine.live.Remove(old);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }
    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// Empty here; in Unity this makes the object the EventSystem's current selection.
        /// </summary>
        public void Select() { }
    }
    public class Button : Selectable { }
    public class Image : MonoBehaviour { }
    public class RawImage : MonoBehaviour { }
    public class AspectRatioFitter : MonoBehaviour { public float aspectRatio { get; set; } = 1f; }
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        void Awake() { current = this; }
        public void SetSelectedGameObject(GameObject selected) { }
    }
}
