using System.IO;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.Networking.Types.Game
{
    /// <summary>
    /// Server to one client: the world of Tick, either full or as a delta against BaselineTick (a snapshot the
    /// client acknowledged), with the client's own latest TimeStamp echoed (0 = none yet). A delta payload stays
    /// undecoded until DecodeDelta gets the baseline.
    /// </summary>
    public class BroadcastGameStateMessage : INetworkMessage
    {
        public int Tick;
        public int BaselineTick = -1;
        public bool NeedsBaseline;
        public float TimeStamp;
        public ReconcileData GameState;

        private byte[] _payload;

        public MessageType Type => MessageType.SendGameState;

        public BroadcastGameStateMessage()
        {
        }

        /// <summary>Server side: baseline null (or baselineTick below 0) sends the full state.</summary>
        public BroadcastGameStateMessage(int tick, ReconcileData state, int baselineTick, ReconcileData baseline, float timeStamp)
        {
            Tick = tick;
            NeedsBaseline = baseline != null && baselineTick >= 0;
            BaselineTick = NeedsBaseline ? baselineTick : -1;
            TimeStamp = timeStamp;
            GameState = state;
            _payload = state.Encode(NeedsBaseline ? baseline : null);
        }

        public void DecodeDelta(ReconcileData baseline)
        {
            GameState = ReconcileData.Decode(_payload, baseline);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Tick);
            writer.Write(BaselineTick);
            writer.Write(NeedsBaseline);
            writer.Write(TimeStamp);
            writer.Write(_payload.Length);
            writer.Write(_payload);
        }

        public void Read(BinaryReader reader)
        {
            Tick = reader.ReadInt32();
            BaselineTick = reader.ReadInt32();
            NeedsBaseline = reader.ReadBoolean();
            TimeStamp = reader.ReadSingle();
            _payload = reader.ReadBytes(reader.ReadInt32());
            if (!NeedsBaseline)
            {
                GameState = ReconcileData.Decode(_payload, null);
            }
        }
    }
}
