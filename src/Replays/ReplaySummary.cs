using System;

namespace Elbevo.Replays
{
    /// <summary>One row of the Replays tab.</summary>
    public class ReplaySummary
    {
        public bool complete;
        public byte winnerId;
        /// <summary>Each base's team in base-id order.</summary>
        public byte[] teams;
        public int localPlayerId;
        public string mapName;
        public int durationTicks;
        public string replayPath;

        public DateTime RecordedUtc { get; set; }
    }
}
