/*
 * Reads a replay file in the layout the recorder writes. The constructor checks the magic number
 * and format version, reads the app version, UTC recording time, local player id and the
 * length-prefixed GameInit message, then walks the tagged records that follow. Chunk records are
 * indexed by offset and skipped, and the first footer record sets WinnerId and Complete. ReadChunk
 * later reopens the file, reads one indexed chunk and decodes its frames in order, each against
 * the frame before it. The delta chain restarts at every chunk, so any chunk can be decoded
 * without reading the ones before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Replays
{
    /// <summary>
    /// Opens a replay file: the constructor reads the header, the chunk table and the footer and throws on a
    /// file that is not a replay. ReadChunk reads one chunk. No file handle is held between calls.
    /// </summary>
    public class ReplayReader
    {
        /// <summary>
        /// One decoded snapshot together with the tick it was recorded at.
        /// </summary>
        public struct Frame
        {
            public int Tick;
            public ReconcileData Data;
        }

        /// <summary>
        /// Table entry for one chunk: FirstTick and LastTick are the ticks of its first and last
        /// frame, Offset is the file position just after the record head and Length is the body
        /// size in bytes.
        /// </summary>
        public struct Chunk
        {
            public int FirstTick;
            public int LastTick;
            internal long Offset;
            internal int Length;
        }

        private readonly string _path;
        private readonly List<Chunk> _chunks = new List<Chunk>();

        public string AppVersion { get; }
        public DateTime RecordedUtc { get; }
        public byte LocalPlayerId { get; }
        public SendGameInitMessage Init { get; }
        public IReadOnlyList<Chunk> Chunks => _chunks;

        /// <summary>False for an aborted match (no footer).</summary>
        public bool Complete { get; }
        public byte WinnerId { get; }

        public ReplayReader(string path)
        {
            _path = path;
            // The file is opened only for the constructor and closed when it returns, so reading
            // chunks later needs the path kept in _path.
            using var file = File.OpenRead(path);
            using var reader = new BinaryReader(file);
            try
            {
                if (reader.ReadUInt32() != ReplayFormat.Magic) throw new InvalidDataException("Not a replay file");
                if (reader.ReadInt32() != ReplayFormat.Version) throw new InvalidDataException("Unknown replay format");
                AppVersion = reader.ReadString();
                RecordedUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                LocalPlayerId = reader.ReadByte();

                // ReadBytes returns a shorter array instead of throwing when the file ends early;
                // the GameInit read below then runs out of bytes and lands in the
                // EndOfStreamException handler.
                var initBytes = reader.ReadBytes(reader.ReadInt32());
                using (var initReader = new BinaryReader(new MemoryStream(initBytes)))
                {
                    if (initReader.ReadByte() != (byte)MessageType.SendGameInit) throw new InvalidDataException("No GameInit");
                    Init = new SendGameInitMessage();
                    Init.Read(initReader);
                }
            }
            catch (EndOfStreamException e)
            {
                // A header that runs out of bytes is reported as InvalidDataException, keeping the
                // original as the inner exception.
                throw new InvalidDataException("Replay header cut short", e);
            }

            // A record cut short (the game ended mid-write) ends the table; what came before stays playable.
            while (file.Length - file.Position >= 1)
            {
                var tag = reader.ReadByte();
                if (tag == ReplayFormat.ChunkTag)
                {
                    // The record head needs three ints (12 bytes) after the tag; fewer means the
                    // write stopped there.
                    if (file.Length - file.Position < 12) break;
                    var chunk = new Chunk { FirstTick = reader.ReadInt32(), LastTick = reader.ReadInt32(), Length = reader.ReadInt32() };
                    chunk.Offset = file.Position;
                    // Offset is taken before the body is skipped. Example: file length 1000,
                    // position 900 after the head, Length 150: 100 bytes remain, less than 150, so
                    // the scan stops and this chunk is not added.
                    if (chunk.Length <= 0 || file.Length - file.Position < chunk.Length) break;
                    file.Position += chunk.Length;
                    _chunks.Add(chunk);
                }
                else if (tag == ReplayFormat.FooterTag)
                {
                    // The footer needs the winner and reason bytes; anything the recorder writes
                    // after them is not read here.
                    if (file.Length - file.Position < 2) break;
                    WinnerId = reader.ReadByte();
                    reader.ReadByte(); // reason
                    Complete = true;
                    break;
                }
                else
                {
                    // An unknown tag rejects the whole file, unlike a cut-off record, which only
                    // ends the table.
                    throw new InvalidDataException("Unknown replay record " + tag);
                }
            }
        }

        /// <summary>
        /// index must lie within Chunks; every call opens the file again and reads only this
        /// chunk's bytes.
        /// </summary>
        public List<Frame> ReadChunk(int index)
        {
            var chunk = _chunks[index];
            var bytes = new byte[chunk.Length];
            using (var file = File.OpenRead(_path))
            {
                file.Position = chunk.Offset;
                // Throws if the file now holds fewer bytes than the table recorded.
                file.ReadExactly(bytes, 0, bytes.Length);
            }

            var frames = new List<Frame>();
            using var reader = new BinaryReader(new MemoryStream(bytes));
            // A null base for the first frame matches the recorder, which starts each chunk's
            // delta chain from null.
            ReconcileData previous = null;
            // Each frame is stored as tick, encoded length, then the encoded bytes; the loop runs
            // until the chunk body is used up.
            while (reader.BaseStream.Position < bytes.Length)
            {
                var tick = reader.ReadInt32();
                var data = ReconcileData.Decode(reader.ReadBytes(reader.ReadInt32()), previous);
                frames.Add(new Frame { Tick = tick, Data = data });
                previous = data;
            }

            return frames;
        }
    }
}
