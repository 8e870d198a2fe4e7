/*
 * Connects the injected input, audio and API services to scene objects when this object wakes,
 * applies saved settings, opens the main menu and then turns on input. The API client is stopped
 * when the object is destroyed.
 */
using Elbevo.Game;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Elbevo.Services
{
    public class Bootstrap : MonoBehaviour
    {
        [Inject] private IInputHandler _inputHandler;
        [Inject] private IGameApiClient _gameApiClient;
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private PlayerInputManager playerInputManager;
        [SerializeField] private AudioPlayer audioPlayer;

        void Awake()
        {
            _inputHandler.SetPlayerInputManager(playerInputManager);
            _audioManager.SetAudioPlayer(audioPlayer);
            GameSettings.ApplyAll(_audioManager);

            // The main menu loads only when this scene is the active one, and additively, so this
            // scene stays loaded.
            if (SceneManager.GetActiveScene() == gameObject.scene)
                SceneManager.LoadScene("MainMenu", LoadSceneMode.Additive);

            _inputHandler.SetAcceptInput(true);
        }

        private void OnDestroy()
        {
            _gameApiClient.Stop();
        }
    }
}
