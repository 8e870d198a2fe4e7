/*
 * Holds the offline session's in-memory player data: name, coin balance, owned skin names and
 * equipped skin parts. One instance is meant to be passed to several offline clients so that they
 * all see the same changes.
 */
using System.Collections.Generic;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// Lokaler, rein im Arbeitsspeicher lebender Stand des Offline-Modus: der
    /// Fake-Anmeldenutzer und seine Muenzen/Skins.
    /// </summary>
    public class OfflineState
    {
        public string PlayerName;
        public int Balance;
        /// <summary>
        /// The reference cannot be replaced, but the set's contents can change. It starts with
        /// "Prototype", so the offline shop's test skin counts as owned from the start.
        /// </summary>
        public readonly HashSet<string> OwnedSkins;
        public SkinDataDto CurrentSkin;

        public OfflineState()
        {
            PlayerName = "Offline";
            // The starting balance is 5000 coins.
            Balance = 5000;
            OwnedSkins = new HashSet<string> { "Hellmet", "Prototype" };
            CurrentSkin = new SkinDataDto
            {
                Helmet = "Hellmet",
                Face = "Hellmet",
                Body = "Hellmet",
                Legs = "Hellmet",
                Platform = "Hellmet",
                House = "Hellmet"
            };
        }
    }
}
