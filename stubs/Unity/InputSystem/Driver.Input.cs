// Driver part for the Input System stand-in: the host and tests feed device state by binding path
// ("<Keyboard>/space", "<Mouse>/leftButton", "<Mouse>/position", "<Gamepad>/buttonSouth", "<Gamepad>/leftStick").
// Changes show in the next frame's input update (Driver.BeforeUpdate), with wasPressedThisFrame etc. set there.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Driver
    {
        // Hooks the input update into the frame loop as soon as the driver is first used.
        private static readonly bool s_inputHooked = HookInput();

        private static bool HookInput()
        {
            InputRuntime.EnsureInit();
            return true;
        }

        /// <summary>Presses a button (value 1); a stick direction ("<Gamepad>/leftStick/up") pushes the stick fully.</summary>
        public static void Press(string controlPath) => SetValue(controlPath, 1f);

        /// <summary>Releases a button or stick direction (value 0).</summary>
        public static void Release(string controlPath) => SetValue(controlPath, 0f);

        /// <summary>Sets a button/trigger value (x) or a vector control (x, y): sticks, dpad, mouse position/delta/scroll.</summary>
        public static void SetValue(string controlPath, float x, float y = 0f)
        {
            InputControl control = FindControl(controlPath);
            InputDevice device = control._device;
            switch (control)
            {
                case ButtonControl button when button._stick != null:
                    button._stick.SetPart(button, x);
                    break;
                case ButtonControl button:
                    button.Set(x);
                    break;
                case Vector2Control vector:
                    vector.Set(new Vector2(x, y));
                    break;
            }
            device.lastUpdateTime = InputRuntime.Stamp();
            if (control._name != "position" && (x != 0f || y != 0f)) device._acted = true;
            InputRuntime.MakeCurrent(device);
        }

        /// <summary>Adds a device by layout: "Keyboard", "Mouse", "Gamepad" or "DualShockGamepad"; it becomes current.</summary>
        public static InputDevice AddDevice(string layout)
        {
            InputRuntime.EnsureInit();
            return InputRuntime.CreateDevice(layout);
        }

        /// <summary>Removes a device (e.g. unplugging the pad).</summary>

        /// <summary>Back to a fresh keyboard and mouse with no players and no enabled actions (between tests).</summary>
        public static void ResetInput() => InputRuntime.Reset();

        private static InputControl FindControl(string controlPath)
        {
            InputRuntime.EnsureInit();
            int close = controlPath.IndexOf('>');
            if (!controlPath.StartsWith("<") || close < 0 || close + 2 > controlPath.Length)
                throw new ArgumentException($"Control path must look like '<Device>/control': '{controlPath}'");
            string layout = controlPath.Substring(1, close - 1);
            InputDevice device = null;
            for (int i = InputRuntime.Devices.Count - 1; i >= 0 && device == null; i--)
            {
                if (InputRuntime.Devices[i].IsLayout(layout)) device = InputRuntime.Devices[i];
            }
            // A pad appears when it is first used, like plugging it in.
            device ??= InputRuntime.CreateDevice(layout);
            return device.Find(controlPath.Substring(close + 2))
                ?? throw new ArgumentException($"No control '{controlPath}'");
        }
    }
}
