/*
 * The loading screen as a service and a view. The service's Show, SetMap, SetPlayers, SetTrack and
 * SetStatus pair with the view's Display and Apply methods, and Hide pairs with FadeOut. Each
 * player row is a LoadingScreenPlayer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Ein Spieler auf dem Ladebildschirm.
    /// </summary>
    public struct LoadingScreenPlayer
    {
        /// <summary>
        /// Id of the player's base.
        /// </summary>
        public byte BaseId { get; set; }
        public string Name { get; set; }
        public byte Team { get; set; }
        /// <summary>
        /// IsBot and IsLocal let the view mark bot players and the local player apart from the
        /// rest.
        /// </summary>
        public bool IsBot { get; set; }
        public bool IsLocal { get; set; }
        public Color Color { get; set; }
    }

    public interface ILoadingScreen
    {
        bool IsVisible { get; }
        void SetView(ILoadingScreenView view);
        void Show();
        void SetMap(string mapName);
        void SetPlayers(IReadOnlyList<LoadingScreenPlayer> players);
        void SetTrack(string title, string composer);
        /// <summary>
        /// Sets a status text together with a float progress value.
        /// </summary>
        void SetStatus(string text, float progress);
        void Hide();
    }

    public interface ILoadingScreenView
    {
        void Display();
        void ApplyMap(string mapName);
        void ApplyPlayers(IReadOnlyList<LoadingScreenPlayer> players);
        void ApplyTrack(string title, string composer);
        void ApplyStatus(string text, float progress);
        /// <summary>
        /// The view's counterpart to Hide.
        /// </summary>
        void FadeOut();
    }
}
