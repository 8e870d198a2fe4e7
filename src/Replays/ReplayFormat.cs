namespace Elbevo.Replays
{
    /// <summary>
    /// Replay file layout: header (magic, format version, app version, UTC recording time, local player id,
    /// the GameInit message), then records: 'C' chunks of frames (first tick, last tick, byte length, frames)
    /// and an optional 'F' footer (winner, reason, scores). Each chunk starts with a full frame; later frames
    /// are deltas against the frame before them, so every chunk decodes on its own.
    /// </summary>
    internal static class ReplayFormat
    {
        public const uint Magic = 0x52424C45; // "ELBR"
        public const int Version = 1;
        public const byte ChunkTag = (byte)'C';
        public const byte FooterTag = (byte)'F';
        public const string Extension = ".elbr";

        // About 5 seconds of ticks per chunk: the replay seek step.
        public const int ChunkTicks = 320;
    }
}
