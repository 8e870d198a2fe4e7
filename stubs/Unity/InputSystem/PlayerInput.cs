// Stand-in for Unity Input System PlayerInput and PlayerInputManager.
// A player uses the actions asset assigned to it (the prefab's reference), restricted to its paired
// devices; the scheme is "Keyboard&Mouse" or "Gamepad". The manager joins a player when an unpaired device
// presses a button while joining is enabled.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        internal const string KeyboardMouseScheme = "Keyboard&Mouse";
        internal const string GamepadScheme = "Gamepad";

        private static readonly List<PlayerInput> s_all = new();
        private List<InputDevice> _devices = new();

        public static IReadOnlyList<PlayerInput> all => s_all;

        public InputActionAsset actions { get; set; }
        public string defaultActionMap { get; set; } = "Player";
        public string currentControlScheme { get; private set; }
        public InputActionMap currentActionMap { get; private set; }
        public IReadOnlyList<InputDevice> devices => _devices;

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            currentActionMap?.Disable();
            currentActionMap = actions?.FindActionMap(mapNameOrId);
            currentActionMap?.Enable();
        }

        internal static void ForgetAll() => s_all.Clear();

        private void Awake()
        {
            // A clone must not share its pairing with the original.
            _devices = new List<InputDevice>();
        }

        private void OnEnable()
        {
            InputRuntime.EnsureInit();
            if (actions != null) actions._devices = _devices;
            // Like Unity, a player that was not joined with a device takes the first scheme's devices.
            if (_devices.Count == 0) Pair(Keyboard.current);
            s_all.Add(this);
            if (!string.IsNullOrEmpty(defaultActionMap)) SwitchCurrentActionMap(defaultActionMap);
        }

        private void OnDisable()
        {
            s_all.Remove(this);
            actions?.Disable();
            currentActionMap = null;
            PlayerInputManager manager = PlayerInputManager.instance;
            if (manager) manager.PlayerLeft(this);
        }

        // Pairs the devices of the scheme that `device` belongs to; with no device, the scheme's current devices.
        internal void Pair(InputDevice device, string scheme = null)
        {
            scheme ??= device is Gamepad ? GamepadScheme : KeyboardMouseScheme;
            _devices.Clear();
            if (scheme == GamepadScheme)
            {
                InputDevice pad = device as Gamepad ?? Gamepad.current;
                if (pad != null) _devices.Add(pad);
            }
            else
            {
                if (Keyboard.current != null) _devices.Add(Keyboard.current);
                if (Mouse.current != null) _devices.Add(Mouse.current);
            }
            currentControlScheme = scheme;
        }
    }

    public class PlayerInputManager : MonoBehaviour
    {
        public static PlayerInputManager instance { get; private set; }

        public GameObject playerPrefab { get; set; }
        public bool joiningEnabled { get; private set; } = true;

        public event Action<PlayerInput> onPlayerJoined;
        public event Action<PlayerInput> onPlayerLeft;

        public void EnableJoining() => joiningEnabled = true;
        public void DisableJoining() => joiningEnabled = false;

        public PlayerInput JoinPlayer(int playerIndex = -1, int splitScreenIndex = -1, string controlScheme = null, InputDevice pairWithDevice = null)
        {
            GameObject player = playerPrefab ? Instantiate(playerPrefab) : new GameObject("PlayerInput");
            PlayerInput input = player.GetComponent<PlayerInput>();
            if (!input) input = player.AddComponent<PlayerInput>();
            input.Pair(pairWithDevice ?? Keyboard.current, controlScheme);
            onPlayerJoined?.Invoke(input);
            return input;
        }

        internal void PlayerLeft(PlayerInput player) => onPlayerLeft?.Invoke(player);

        internal static void Forget() => instance = null;

        private void OnEnable()
        {
            InputRuntime.EnsureInit();
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
