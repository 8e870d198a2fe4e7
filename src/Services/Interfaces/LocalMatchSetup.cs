using System.Collections.Generic;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Übergabe für ein lokales Match vom Hauptmenü zur Map-Szene.
    /// OfflineMatchFlow lädt die Map-Szene und der Booter fragt dann den ILocalMatchSetup.
    /// </summary>
    public class LocalMatchSetup
    {
        public string MapName { get; set; } = string.Empty;
        public int MatchDurationMinutes { get; set; } = 5;
        public byte WeaponSet { get; set; } = 0;
        public bool FriendlyFire { get; set; } = true;
        public byte HostTeam { get; set; } = 1;
        public string PlayerName { get; set; } = string.Empty;
        public int StartElbevo { get; set; } = 2;
        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check. An empty list
        /// means no bot teams.
        /// </summary>
        public List<byte> BotTeams { get; set; } = new List<byte>();
        public string MusicId { get; set; } = string.Empty;
    }
}
