/*
 * Registers rebindable button actions for the cruiser with LethalCompanyInputUtils and gives
 * lookups by action ID. Ensure first binds one keyboard-path config entry per definition, then
 * creates the single instance, so CreateInputActions can read those entries when building
 * bindings. Every action takes its gamepad path straight from the definition. The indexer caches
 * action lookups. Down, Pressed and Released return false for unknown IDs, and Show gives the
 * keyboard binding text, or "-" when there is none.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace RENLELIO.Controller
{
    // 차량 키 액션(LethalCompanyInputUtils / Unity Input System)
    public class VehicleKeys : LcInputActions
    {
        /// <summary>
        /// Stays null until Ensure succeeds and is set back to null if creation throws.
        /// </summary>
        internal static VehicleKeys I;
        /// <summary>
        /// Id is the action ID, En the binding name, Ko the label used in config keys and
        /// descriptions, Kbm and Pad the default keyboard and gamepad paths; an empty path means no
        /// default.
        /// </summary>
        internal struct Def { public string Id, En, Ko, Kbm, Pad; }

        internal static readonly Def[] Defs = new[]
        {
            new Def { Id = "VehGas",     En = "Gas pedal",           Ko = "가속 페달",  Kbm = "",                    Pad = "<Gamepad>/rightTrigger" },
            new Def { Id = "VehBrake",   En = "Brake",               Ko = "브레이크",   Kbm = "<Keyboard>/space",    Pad = "<Gamepad>/leftTrigger" },
            new Def { Id = "VehTurbo",   En = "Jump/Boost",          Ko = "점프·부스트", Kbm = "<Keyboard>/b",       Pad = "<Gamepad>/buttonNorth" },
            new Def { Id = "VehJump",    En = "Jump (keep boosts)",  Ko = "점프만",      Kbm = "",                    Pad = "" },
            new Def { Id = "VehForward", En = "Drive forward",       Ko = "전진",       Kbm = "<Keyboard>/w",        Pad = "<Gamepad>/leftStick/up" },
            new Def { Id = "VehBackward", En = "Drive backward",     Ko = "후진",       Kbm = "<Keyboard>/s",        Pad = "<Gamepad>/leftStick/down" },
            new Def { Id = "VehGearUp",  En = "Shift gear forward",  Ko = "기어 올림",  Kbm = "<Mouse>/scroll/up",   Pad = "<Gamepad>/leftShoulder" },
            new Def { Id = "VehGearDown",  En = "Shift gear backward",  Ko = "기어 내림",   Kbm = "<Mouse>/scroll/down",  Pad = "<Gamepad>/rightShoulder" },
            new Def { Id = "VehCenter",  En = "Center steering wheel", Ko = "핸들 중앙",  Kbm = "",                    Pad = "" },
            new Def { Id = "VehLights",  En = "Headlights",          Ko = "전조등",     Kbm = "<Keyboard>/l",        Pad = "" },
            new Def { Id = "VehHorn",    En = "Horn",                Ko = "경적",       Kbm = "<Keyboard>/h",        Pad = "" },
            new Def { Id = "VehWipers",  En = "Wipers",              Ko = "와이퍼",      Kbm = "",                    Pad = "" },
            new Def { Id = "VehMagnet",  En = "Ship magnet",         Ko = "함선 자석",    Kbm = "",                    Pad = "" },
        };

        /// <summary>
        /// Static and filled only for missing IDs, so a retry after a failed Ensure does not bind
        /// the same entry twice.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<string>> kbm = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Private, so instances come only from Ensure, which passes ControllerPlugin's BepInPlugin
        /// attribute.
        /// </summary>
        private VehicleKeys(BepInPlugin plugin) : base(plugin) { }

        // 기본 키 설정
        public static bool Ensure()
        {
            // Once the instance exists, further calls return true without rebinding anything.
            if (I != null) return true;
            try
            {
                foreach (Def d in Defs)
                    if (!kbm.ContainsKey(d.Id)) kbm[d.Id] = Ctl.Bind("BetterVehicleControls 키 " + d.Ko, d.Kbm, "차량 " + d.Ko + " 기본 키 (예: <Keyboard>/b, 비우면 없음). 게임 키 설정에서 바꾼 값이 우선");
                I = new VehicleKeys(typeof(ControllerPlugin).GetCustomAttribute<BepInPlugin>());
                return true;
            }
            catch (System.Exception e) { Ctl.Warn("vehicle keys", e); I = null; return false; }
        }

        public override void CreateInputActions(in InputActionMapBuilder builder)
        {
            foreach (Def d in Defs)
            {
                // The config value wins over the definition default; it is trimmed and null
                // becomes empty. Pad always comes from the definition.
                string path = kbm.TryGetValue(d.Id, out ConfigEntry<string> cfg) ? (cfg.Value ?? "").Trim() : d.Kbm;
                builder.NewActionBinding()
                    .WithActionId(d.Id)
                    .WithActionType(InputActionType.Button)
                    .WithBindingName("Cruiser: " + d.En)
                    .WithKbmPath(path)
                    .WithGamepadPath(d.Pad)
                    .Finish();
            }
        }

        /// <summary>
        /// Also caches null for IDs that FindAction could not resolve, so a missing action is not
        /// searched for again.
        /// </summary>
        readonly Dictionary<string, InputAction> acts = new Dictionary<string, InputAction>();

        public InputAction this[string id]
        {
            get
            {
                if (!acts.TryGetValue(id, out InputAction a)) acts[id] = a = Asset.FindAction(id, false);
                return a;
            }
        }

        /// <summary>
        /// All three input checks return false when no action is found.
        /// </summary>
        public bool Down(string id) { InputAction a = this[id]; return a != null && a.IsPressed(); }
        public bool Pressed(string id) { InputAction a = this[id]; return a != null && a.WasPressedThisFrame(); }
        public bool Released(string id) { InputAction a = this[id]; return a != null && a.WasReleasedThisFrame(); }

        public string Show(string id)
        {
            try
            {
                InputAction a = this[id];
                if (a == null) return "-";
                // Only bindings in the KeyboardAndMouse group are shown; an empty or "Not-Bound"
                // result becomes "-", and any exception gives "?".
                string s = a.GetBindingDisplayString(InputBinding.MaskByGroup("KeyboardAndMouse"));
                return string.IsNullOrEmpty(s) || s.Contains("Not-Bound") ? "-" : s;
            }
            catch { return "?"; }
        }
    }
}
