namespace Elbevo.Core.Networking.Types.Lobby
{
    /// <summary>One base's result at the end of a match.</summary>
    public struct PlayerScore
    {
        public byte _baseId;
        public int _kills;
        public int _deaths;
    }
}
