using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// Haelt die vom Server zugewiesene Server-Adresse zwischen Aufloesen und Join.
    /// </summary>
    public class ConnectionInfoProvider : IConnectionInfoProvider
    {
        private GameServerInfo _gameServerInfo;

        /// <summary>
        /// Null until SetGameServerInfo is called; each set replaces the previous value.
        /// </summary>
        public GameServerInfo GetGameServerInfo()
        {
            return _gameServerInfo;
        }

        public void SetGameServerInfo(GameServerInfo gameServerInfo)
        {
            _gameServerInfo = gameServerInfo;
        }
    }
}
