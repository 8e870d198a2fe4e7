using System;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Nimmt ueber den PlayerInputManager das erste Geraet an, das eine Taste drueckt, solange
    /// Eingaben angenommen werden. Danach ist das Beitreten gesperrt, bis ReleasePlayer den
    /// Spieler wieder freigibt.
    /// </summary>
    public class InputHandler : IInputHandler
    {
        private PlayerInputManager _playerInputManager;

        public PlayerInput PlayerInput { get; private set; }

        public event Action OnInputConnected;

        public void SetPlayerInputManager(PlayerInputManager playerInputManager)
        {
            if (_playerInputManager) _playerInputManager.onPlayerJoined -= OnPlayerJoined;
            _playerInputManager = playerInputManager;
            _playerInputManager.onPlayerJoined += OnPlayerJoined;
        }

        public void SetAcceptInput(bool accept)
        {
            if (accept && !PlayerInput) _playerInputManager.EnableJoining();
            else _playerInputManager.DisableJoining();
        }

        /// <summary>
        /// Destroys the joined player, so its device is free again for the next join.
        /// </summary>
        public void ReleasePlayer()
        {
            if (PlayerInput) UnityEngine.Object.Destroy(PlayerInput.gameObject);
            PlayerInput = null;
        }

        private void OnPlayerJoined(PlayerInput playerInput)
        {
            if (PlayerInput) return;
            PlayerInput = playerInput;
            _playerInputManager.DisableJoining();
            Debug.Log($"[Input] Geraet verbunden: {playerInput.currentControlScheme}");
            OnInputConnected?.Invoke();
        }
    }
}
