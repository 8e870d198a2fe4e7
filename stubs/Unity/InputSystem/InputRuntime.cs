// Stand-in for the Input System's update: device list, `.current`, binding path lookup, and the per-frame
// update (frame edges, joining, control scheme switch, actions, then the UI input) run from Driver.BeforeUpdate.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.DualShock;

namespace UnityEngine.InputSystem
{
    internal static class InputRuntime
    {
        private static bool s_init;
        // Most recently added or used device last.
        internal static readonly List<InputDevice> Devices = new();
        internal static readonly List<InputActionMap> EnabledMaps = new();
        internal static int UpdateCount;
        private static float s_stampTime;
        private static int s_stampSeq;

        // Time of a device change: the clock plus a tiny sequence, so later changes in one frame still sort later.
        internal static double Stamp()
        {
            float now = Time.realtimeSinceStartup;
            if (now != s_stampTime) { s_stampTime = now; s_stampSeq = 0; }
            return now + ++s_stampSeq * 1e-7;
        }

        internal static void EnsureInit()
        {
            if (s_init) return;
            s_init = true;
            Driver.BeforeUpdate += Update;
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
        }

        internal static T Current<T>() where T : InputDevice
        {
            EnsureInit();
            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                if (Devices[i] is T device) return device;
            }
            return null;
        }

        internal static InputDevice AddDevice(InputDevice device)
        {
            device.lastUpdateTime = Stamp();
            Devices.Add(device);
            return device;
        }

        internal static InputDevice CreateDevice(string layout) => layout switch
        {
            "Keyboard" => AddDevice(new Keyboard()),
            "Mouse" or "Pointer" => AddDevice(new Mouse()),
            "Gamepad" => AddDevice(new Gamepad()),
            "DualShockGamepad" => AddDevice(new DualShockGamepad()),
            _ => throw new ArgumentException($"Unknown device layout '{layout}'"),
        };

        internal static void MakeCurrent(InputDevice device)
        {
            Devices.Remove(device);
            Devices.Add(device);
        }

        // Controls named by a binding path "<Layout>/control", on the allowed devices (null: all).
        internal static IEnumerable<InputControl> Resolve(string path, List<InputDevice> allowed)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') yield break;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length) yield break;
            string layout = path.Substring(1, close - 1);
            string control = path.Substring(close + 2);
            foreach (InputDevice device in Devices)
            {
                if (allowed != null && !allowed.Contains(device)) continue;
                if (!device.IsLayout(layout)) continue;
                InputControl found = device.Find(control);
                if (found != null) yield return found;
            }
        }

        private static void Update()
        {
            UpdateCount++;
            foreach (InputDevice device in Devices) device.Commit();

            PlayerInputManager manager = PlayerInputManager.instance;
            // In this stub, joining always happens when an unpaired device presses any button, and
            // at most one player joins per update. Unity's manager can also be set to other join
            // behaviours, such as joining only through a join action.
            if (manager && manager.isActiveAndEnabled && manager.joiningEnabled)
            {
                foreach (InputDevice device in Devices.ToArray())
                {
                    if (!IsPaired(device) && PressedButton(device))
                    {
                        manager.JoinPlayer(pairWithDevice: device);
                        break;
                    }
                }
            }

            // A single player follows the device the user acts on (Unity's automatic scheme switch).
            if (PlayerInput.all.Count == 1)
            {
                PlayerInput player = PlayerInput.all[0];
                foreach (InputDevice device in Devices)
                {
                    if (device._actedThisFrame && !IsPaired(device))
                    {
                        player.Pair(device);
                        break;
                    }
                }
            }

            foreach (InputActionMap map in EnabledMaps.ToArray())
            {
                if (!map.enabled) continue;
                foreach (InputAction action in map.actions) action.Update();
            }
            UIInput.Update();
        }

        private static bool IsPaired(InputDevice device)
        {
            foreach (PlayerInput player in PlayerInput.all)
            {
                foreach (InputDevice paired in player.devices)
                {
                    if (paired == device) return true;
                }
            }
            return false;
        }

        private static bool PressedButton(InputDevice device)
        {
            foreach (InputControl control in device.Controls)
            {
                if (control.PressedThisFrame) return true;
            }
            return false;
        }

        // Forgets players, enabled actions and devices (a fresh engine start); a new keyboard and mouse remain.
        internal static void Reset()
        {
            PlayerInput.ForgetAll();
            PlayerInputManager.Forget();
            foreach (InputActionMap map in EnabledMaps.ToArray()) map.Forget();
            EnabledMaps.Clear();
            Devices.Clear();
            UpdateCount = 0;
            if (s_init)
            {
                AddDevice(new Keyboard());
                AddDevice(new Mouse());
            }
        }
    }
}
