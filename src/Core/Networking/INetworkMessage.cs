using System.IO;

namespace Elbevo.Core.Networking
{
    /// <summary>A message that knows its type and writes and reads its own payload.</summary>
    public interface INetworkMessage
    {
        MessageType Type { get; }
        void Write(BinaryWriter writer);
        void Read(BinaryReader reader);
    }
}
