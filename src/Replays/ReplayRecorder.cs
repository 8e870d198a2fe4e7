/*
 * Streams a match into a replay file. Start writes the header: magic, version, app version, UTC
 * ticks, local player id and the length-prefixed encoded GameInit. Record buffers frames in
 * memory, each encoded against the previous frame of the same chunk. Once a frame's tick is
 * ChunkTicks or more past the chunk's first tick, the buffered chunk is appended as tag, first
 * tick, last tick, length and body, and flushed. Finish appends the last chunk and a footer and
 * then closes the file. Dispose closes it without a footer and deletes it if no chunk was ever
 * written.
 */
using System;
using System.IO;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using UnityEngine;

namespace Elbevo.Replays
{
    /// <summary>
    /// Writes a match's snapshots to a file in the replay folder. Record and Finish without Start do nothing;
    /// a second Start closes the first file. A recording without any frame leaves no file.
    /// </summary>
    public class ReplayRecorder : IDisposable
    {
        private FileStream _file;
        private string _path;
        /// <summary>
        /// Set once a chunk reaches the file; Dispose deletes the file while it is still false.
        /// </summary>
        private bool _anyChunk;

        private MemoryStream _chunk;
        private BinaryWriter _chunkWriter;
        private int _chunkFirstTick;
        private int _chunkLastTick;
        private ReconcileData _previous;

        public void Start(SendGameInitMessage init, byte localPlayerId)
        {
            // Ends any earlier recording first, which may delete its file if it holds no chunk.
            Dispose();

            Directory.CreateDirectory(ReplayLibrary.Folder);
            var recorded = DateTime.UtcNow;
            // The millisecond timestamp keeps two recordings started in the same second apart, and
            // the map name follows it.
            _path = Path.Combine(ReplayLibrary.Folder,
                recorded.ToString("yyyyMMdd-HHmmss-fff") + "-" + init.MapName + ReplayFormat.Extension);
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write);

            var writer = new BinaryWriter(_file);
            writer.Write(ReplayFormat.Magic);
            writer.Write(ReplayFormat.Version);
            writer.Write(Application.version ?? string.Empty);
            writer.Write(recorded.Ticks);
            writer.Write(localPlayerId);
            var initBytes = NetworkManager.Encode(init);
            writer.Write(initBytes.Length);
            writer.Write(initBytes);
            writer.Flush();
            _anyChunk = false;
        }

        public void Record(int tick, ReconcileData data)
        {
            if (_file == null) return;

            // Compares tick distance, not frame count: with a chunk started at tick 40, the first
            // frame at tick 40 + ChunkTicks or later closes it, even if ticks were skipped.
            if (_chunk != null && tick - _chunkFirstTick >= ReplayFormat.ChunkTicks)
            {
                FlushChunk();
            }

            if (_chunk == null)
            {
                _chunk = new MemoryStream();
                _chunkWriter = new BinaryWriter(_chunk);
                _chunkFirstTick = tick;
                // Resetting the delta base makes the chunk's first frame encode against null, so
                // the reader can decode it on its own.
                _previous = null;
            }

            var bytes = data.Encode(_previous);
            _chunkWriter.Write(tick);
            _chunkWriter.Write(bytes.Length);
            _chunkWriter.Write(bytes);
            _chunkLastTick = tick;
            _previous = data;
        }

        public void Finish(byte winnerId, EndGameReason reason, PlayerScore[] scores)
        {
            if (_file == null) return;

            // A match with no frames still gets a footer here, but Dispose then deletes the file
            // because no chunk was written.
            FlushChunk();
            var writer = new BinaryWriter(_file);
            writer.Write(ReplayFormat.FooterTag);
            writer.Write(winnerId);
            writer.Write((byte)reason);
            BinaryFields.WriteArray(writer, scores);
            writer.Flush();
            Dispose();
        }

        /// <summary>
        /// Closing through Dispose alone leaves no footer, so the reader reports the file as not
        /// complete.
        /// </summary>
        public void Dispose()
        {
            if (_file == null) return;

            FlushChunk();
            _file.Dispose();
            _file = null;
            if (!_anyChunk)
            {
                File.Delete(_path);
            }
        }

        private void FlushChunk()
        {
            if (_chunk == null) return;

            _chunkWriter.Flush();
            var writer = new BinaryWriter(_file);
            writer.Write(ReplayFormat.ChunkTag);
            writer.Write(_chunkFirstTick);
            writer.Write(_chunkLastTick);
            writer.Write((int)_chunk.Length);
            // GetBuffer avoids a copy, but its array can be longer than the data, so only the
            // first Length bytes are written.
            writer.Write(_chunk.GetBuffer(), 0, (int)_chunk.Length);
            writer.Flush();
            // Each finished chunk is pushed to the file right away, so a match that stops later
            // still leaves every chunk written so far.
            _file.Flush();
            _anyChunk = true;

            _chunk = null;
            _chunkWriter = null;
            _previous = null;
        }
    }
}
