// Stand-in for the Unity Input System package (UnityEngine.InputSystem): keyboard and mouse
// devices whose keys a test or driver sets, input actions bound to control paths such as
// "<Keyboard>/x" that read those keys, action assets, PlayerInput and the display-string helpers.
// Only what src/ calls, plus stand-in driver members marked as such. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>A key or button. Its state is set by a test or driver through Set.</summary>
    public class ButtonControl
    {
        bool now;
        int at = int.MinValue;
        public bool isPressed => Time.frameCount >= at ? now : !now;
        public bool wasPressedThisFrame => now && at == Time.frameCount;
        public bool wasReleasedThisFrame => !now && at == Time.frameCount;

        /// <summary>Stand-in driver: presses or releases the control. As real input arrives between
        /// frames, the change shows from the next frame (the next Engine.Step) on; enabled actions
        /// bound to the control raise performed on a press at once.</summary>
        public void Set(bool down)
        {
            if (down == now) return;
            now = down; at = Time.frameCount + 1;
            if (down) foreach (var a in InputAction.live.ToList()) if (a.controls.Contains(this)) a.Perform(1f);
        }
    }

    /// <summary>Stand-in base of Keyboard and Mouse: controls are made on first use, by path name.</summary>
    public abstract class InputDevice
    {
        readonly Dictionary<string, ButtonControl> map = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Stand-in: the control at a path below the device, e.g. "x", "leftArrow", "scroll/up".</summary>
        public ButtonControl Control(string path) => map.TryGetValue(path, out var c) ? c : map[path] = new ButtonControl();
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl this[Key key] => Control(PathOf(key));
        public ButtonControl eKey => this[Key.E];
        public ButtonControl mKey => this[Key.M];
        internal static string PathOf(Key key)
        {
            var s = key.ToString();
            return s.StartsWith("Digit") ? s.Substring(5) : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string groups { get; set; }
        public string effectivePath => path;
        public bool isComposite => false;
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
        internal bool Matches(InputBinding mask)
            => string.IsNullOrEmpty(mask.groups) || (groups ?? "").Split(';').Contains(mask.groups, StringComparer.OrdinalIgnoreCase);
    }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        /// <summary>"&lt;Keyboard&gt;/leftArrow" reads "Left Arrow [Keyboard]", or "Left Arrow" without the device.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var m = Regex.Match(path, @"^<([^>]+)>/?(.*)$");
            string device = m.Success ? m.Groups[1].Value : null, rest = m.Success ? m.Groups[2].Value : path;
            string text = string.Join(" ", rest.Split('/').Where(s => s.Length > 0)
                .Select(s => Regex.Replace(char.ToUpperInvariant(s[0]) + s.Substring(1), "(?<=[a-z0-9])(?=[A-Z])", " ")));
            return device == null || (options & HumanReadableStringOptions.OmitDevice) != 0 ? text : $"{text} [{device}]";
        }

        internal static ButtonControl Resolve(string path)
        {
            var m = Regex.Match(path ?? "", @"^<([^>]+)>/(.+)$");
            if (!m.Success) return null;
            InputDevice d = m.Groups[1].Value.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : m.Groups[1].Value.Equals("Mouse", StringComparison.OrdinalIgnoreCase) ? Mouse.current : (InputDevice)null;
            return d?.Control(m.Groups[2].Value);
        }
    }

    public class InputAction
    {
        internal static readonly List<InputAction> live = new List<InputAction>();
        readonly List<InputBinding> list = new List<InputBinding>();

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => list;
        public IReadOnlyList<ButtonControl> controls => list.Select(b => InputControlPath.Resolve(b.effectivePath)).Where(c => c != null).Distinct().ToList();
        public event Action<CallbackContext> performed;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        /// <summary>Stand-in setup: adds a binding to a control path, in the given ';'-separated groups.</summary>
        public void AddBinding(string path, string groups = null) => list.Add(new InputBinding { path = path, groups = groups });

        public void Enable() { if (!enabled) { enabled = true; live.Add(this); } }
        public void Disable() { enabled = false; live.Remove(this); }

        public bool IsPressed() => enabled && controls.Any(c => c.isPressed);
        public bool WasPressedThisFrame() => enabled && controls.Any(c => c.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => enabled && controls.Any(c => c.wasReleasedThisFrame);
        public T ReadValue<T>() => typeof(T) == typeof(float) ? (T)(object)(IsPressed() ? 1f : 0f) : default;

        public string GetBindingDisplayString() => GetBindingDisplayString(default(InputBinding));
        /// <summary>The bound keys of the bindings that match the mask, joined by " | "; "" when none is bound.</summary>
        public string GetBindingDisplayString(InputBinding bindingMask)
            => string.Join(" | ", list.Where(b => b.Matches(bindingMask) && !string.IsNullOrEmpty(b.effectivePath))
                .Select(b => InputControlPath.ToHumanReadableString(b.effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice)));

        /// <summary>Stand-in driver: raises performed with the given value, if the action is enabled.</summary>
        public void Perform(float value = 1f) { if (enabled) performed?.Invoke(new CallbackContext(value)); }

        public struct CallbackContext
        {
            readonly float value;
            /// <summary>Stand-in: a context for a performed action with the given value.</summary>
            public CallbackContext(float value, bool performed = true) { this.value = value; this.performed = performed; }
            public bool performed { get; }
            public T ReadValue<T>() => typeof(T) == typeof(float) ? (T)(object)value : default;
        }
    }

    public class InputActionAsset
    {
        readonly List<InputAction> list = new List<InputAction>();
        /// <summary>Stand-in setup: adds an action to the asset and returns it.</summary>
        public InputAction AddAction(InputAction action) { list.Add(action); return action; }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => list.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
               ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}'") : null);
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; } = new InputActionAsset();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}
