/*
 * Stands in for the presence service when offline: all three publish methods accept their
 * arguments and do nothing.
 */
using Elbevo.Services.Interfaces;

namespace Elbevo.Services.Implementations.Offline
{
    /// <inheritdoc cref="IDiscordService"/> -- sendet keinerlei Presence.
    public class OfflineDiscordService : IDiscordService
    {
        public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers) { }
        public void PublishMenuStatus() { }
        public void PublishIngameStatus(string mapName, int membersCount) { }
    }
}
