using System.Collections.Generic;
using System.IO;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Game
{
    /// <summary>
    /// Client to server every tick: the latest inputs (redundant, so lost packets are made up), the client's
    /// clock for the server to echo, and the newest snapshot tick the client holds (the delta baseline).
    /// </summary>
    public class ReplicateData : INetworkMessage
    {
        public List<Intent> Inputs { get; private set; }
        public float TimeStamp { get; private set; }
        public int LatestReceivedTick { get; private set; }

        public MessageType Type => MessageType.Replicate;

        public ReplicateData()
        {
        }

        public ReplicateData(List<Intent> inputs, float timeStamp, int latestReceivedTick)
        {
            Inputs = inputs;
            TimeStamp = timeStamp;
            LatestReceivedTick = latestReceivedTick;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(TimeStamp);
            writer.Write(LatestReceivedTick);
            BinaryFields.WriteArray(writer, Inputs.ToArray());
        }

        public void Read(BinaryReader reader)
        {
            TimeStamp = reader.ReadSingle();
            LatestReceivedTick = reader.ReadInt32();
            Inputs = new List<Intent>(BinaryFields.ReadArray<Intent>(reader));
        }
    }
}
