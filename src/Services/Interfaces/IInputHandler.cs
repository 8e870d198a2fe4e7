using System;
using UnityEngine.InputSystem;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Nimmt das erste Eingabegeraet als Spieler an und gibt dessen PlayerInput heraus.
    /// </summary>
    public interface IInputHandler
    {
        PlayerInput PlayerInput { get; }
        event Action OnInputConnected;
        void SetPlayerInputManager(PlayerInputManager playerInputManager);
        void SetAcceptInput(bool accept);
        void ReleasePlayer();
    }
}
