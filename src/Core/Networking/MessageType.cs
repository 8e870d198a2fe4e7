/*
 * These are the packet type codes. Numbering starts at 1 and each later member is one more, so
 * inserting a member renumbers every member after it.
 */
namespace Elbevo.Core.Networking
{
    /// <summary>First byte of every packet.</summary>
    public enum MessageType : byte
    {
        SendHello = 1,
        SendPlayerJoined,
        SendPlayerLeft,
        SendGameInit,
        Go,
        EndGame,
        SendGameState,
        StartGame,
        NotifyIsReady,
        Replicate,
    }
}
