/*
 * Per-base setup sent in SendGameInitMessage. BinaryFields writes these fields in declaration
 * order, so reordering them changes the wire and replay format, and null strings arrive as empty.
 */
namespace Elbevo.Core.Networking.Types.Lobby
{
    /// <summary>One base of a GameInit, in base-id order.</summary>
    public struct InitPlayerData
    {
        public byte _id;
        public byte _team;
        public bool _isBot;
        public string _playerName;
        public string _helmetName;
        public string _faceName;
        public string _bodyName;
        public string _legsName;
        public string _platformName;
        public string _houseName;
    }
}
