// Stand-in for the LethalCompanyInputUtils library: a small working replacement of LcInputActions,
// which makes an InputAction for each [InputAction] property and for each binding built in
// CreateInputActions, in one asset where FindAction finds them by id. Also a plugin, as the real
// library is, so that Gift's hard dependency on it is met. Written from the callers in src/.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.7")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
        void Awake() => Logger.LogInfo("LethalCompanyInputUtils loaded");
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        public string Name { get; set; }
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
    }

    public class LcInputActions
    {
        internal const string Kbm = "KeyboardAndMouse", Pad = "Gamepad";
        public InputActionAsset Asset { get; } = new InputActionAsset();

        protected LcInputActions() : this(null) { }
        /// <summary>
        /// The plugin argument is ignored in this stub; the real library uses the plugin to
        /// identify the action map and to keep the user's rebinds between runs.
        /// </summary>
        protected LcInputActions(BepInPlugin plugin)
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = p.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || p.PropertyType != typeof(InputAction)) continue;
                var action = Add(p.Name, InputActionType.Button, attr.KbmPath, null);
                p.SetValue(this, action);
            }
            CreateInputActions(new InputActionMapBuilder(this));
        }

        public virtual void CreateInputActions(in InputActionMapBuilder builder) { }

        internal InputAction Add(string id, InputActionType type, string kbmPath, string gamepadPath)
        {
            var action = new InputAction(id, type);
            action.AddBinding(kbmPath ?? "", Kbm);
            if (gamepadPath != null) action.AddBinding(gamepadPath, Pad);
            Asset.AddAction(action).Enable();
            return action;
        }
    }

    public class InputActionMapBuilder
    {
        readonly LcInputActions owner;
        internal InputActionMapBuilder(LcInputActions owner) { this.owner = owner; }
        public InputActionBindingBuilder NewActionBinding() => new InputActionBindingBuilder(owner);
    }

    public class InputActionBindingBuilder
    {
        readonly LcInputActions owner;
        string id, kbm, pad;
        InputActionType type = InputActionType.Button;
        internal InputActionBindingBuilder(LcInputActions owner) { this.owner = owner; }
        public InputActionBindingBuilder WithActionId(string actionId) { id = actionId; return this; }
        public InputActionBindingBuilder WithActionType(InputActionType actionType) { type = actionType; return this; }
        /// <summary>
        /// The binding name is dropped in this stub; the real builder keeps it as the label shown
        /// when the user rebinds the key.
        /// </summary>
        public InputActionBindingBuilder WithBindingName(string bindingName) => this;
        public InputActionBindingBuilder WithKbmPath(string kbmPath) { kbm = kbmPath; return this; }
        public InputActionBindingBuilder WithGamepadPath(string gamepadPath) { pad = gamepadPath; return this; }
        public InputAction Finish() => owner.Add(id, type, kbm, pad);
    }
}
