/*
 * Why a match ended. EndGameMessage sends it as one byte.
 */
namespace Elbevo.Core.Networking.Types.Lobby
{
    public enum EndGameReason : byte
    {
        None,
        LastTeamStanding,
        Timeout,
        MutualElimination,
        HostDisconnected,
    }
}
