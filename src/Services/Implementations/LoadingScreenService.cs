/*
 * Keeps the loading screen's map, players, track and status even while no view is attached, and
 * pushes each change to the view only while the screen is visible. A view registered later through
 * SetView receives the full state at once, so Show may be called before the view exists. Show
 * starts from cleared state, and the setters update single parts. Hide fades out but keeps the
 * values until the next Show.
 */
using System.Collections.Generic;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Hält den Zustand des Ladebildschirms und gibt ihn an die registrierte View weiter.
    /// </summary>
    public class LoadingScreenService : ILoadingScreen
    {
        private ILoadingScreenView _view;
        private string _mapName;
        private List<LoadingScreenPlayer> _players = new List<LoadingScreenPlayer>();
        private string _trackTitle;
        private string _trackComposer;
        private string _statusText = string.Empty;
        private float _progress;

        /// <inheritdoc />
        public bool IsVisible { get; private set; }

        public void SetView(ILoadingScreenView view)
        {
            _view = view;

            // Replays everything only if Show already ran, so a late view still shows the current
            // screen.
            if (_view != null && IsVisible)
                ApplyAll();
        }

        /// <inheritdoc />
        public void Show()
        {
            // State resets only on the step from hidden to visible; calling Show again while
            // visible keeps map, players and progress.
            if (!IsVisible)
            {
                _mapName = null;
                _trackTitle = null;
                _trackComposer = null;
                _players = new List<LoadingScreenPlayer>();
                _statusText = string.Empty;
                _progress = 0f;
            }

            IsVisible = true;

            // IsVisible is already true at this point, so a view registered afterwards picks up
            // the screen through SetView.
            if (_view == null)
            {
                Debug.LogWarning("LoadingScreen: keine View registriert (LoadingScreenController fehlt in der Boot-Szene?), der Ladebildschirm bleibt unsichtbar.");
                return;
            }

            ApplyAll();
        }

        /// <inheritdoc />
        public void SetMap(string mapName)
        {
            _mapName = mapName;
            if (IsVisible)
                _view?.ApplyMap(mapName);
        }

        /// <inheritdoc />
        public void SetPlayers(IReadOnlyList<LoadingScreenPlayer> players)
        {
            // A copy is stored, so later changes to the caller's list do not reach the screen;
            // null becomes an empty list.
            _players = players != null ? new List<LoadingScreenPlayer>(players) : new List<LoadingScreenPlayer>();
            if (IsVisible)
                _view?.ApplyPlayers(_players);
        }

        /// <inheritdoc />
        public void SetTrack(string title, string composer)
        {
            _trackTitle = title;
            _trackComposer = composer;
            if (IsVisible)
                _view?.ApplyTrack(title, composer);
        }

        /// <inheritdoc />
        public void SetStatus(string text, float progress)
        {
            // Null text becomes empty. With progress at 0.6, a call with 0.4 keeps 0.6 and a call
            // with 1.5 stores 1; only Show resets it to 0.
            _statusText = text ?? string.Empty;
            // Fortschritt läuft nie zurück
            _progress = Mathf.Max(_progress, Mathf.Clamp01(progress));

            if (IsVisible)
                _view?.ApplyStatus(_statusText, _progress);
        }

        /// <inheritdoc />
        public void Hide()
        {
            if (!IsVisible)
                return;

            IsVisible = false;
            _view?.FadeOut();
        }

        private void ApplyAll()
        {
            // Requires a non-null view, which both callers check; Display runs before the Apply
            // calls.
            _view.Display();
            _view.ApplyMap(_mapName);
            _view.ApplyPlayers(_players);
            _view.ApplyTrack(_trackTitle, _trackComposer);
            _view.ApplyStatus(_statusText, _progress);
        }
    }
}
