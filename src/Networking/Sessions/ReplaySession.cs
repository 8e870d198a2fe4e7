using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Game;
using Elbevo.Replays;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Spielt ein Replay ab: die Weltzustände kommen nicht vom Server, sondern aus der Aufzeichnung.
    /// </summary>
    public class ReplaySession : IGameSession
    {
        private readonly ReplayReader _reader;

        // Baut die Sensoren für die eingespielten Zustände.
        private readonly Elbevo.Core.ECS.Simulation _sensors = new Elbevo.Core.ECS.Simulation(UnityEngine.Debug.Log, false);

        private List<ReplayReader.Frame> _frames;
        private int _chunkIndex = -1;
        private int _frameIndex;

        // Tick des zuletzt eingespielten Frames, damit derselbe Frame nicht doppelt eingespielt wird.
        private int _appliedTick = int.MinValue;

        public ReplaySession(ReplayReader reader)
        {
            _reader = reader;
        }

        public IIdProvider IdProvider { get; private set; }
        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }

        /// <summary>Musik-Id aus der GameInit des Originals; leer = Default.</summary>
        public string MusicId { get; private set; } = string.Empty;

        /// <summary>Erster Tick der Aufzeichnung — der Anfang des ersten Abschnitts.</summary>
        public int FirstTick { get; private set; }

        /// <summary>Letzter Tick der Aufzeichnung — das Ende des letzten Abschnitts.</summary>
        public int LastTick { get; private set; }

        /// <summary>Der Tick, an dem die Wiedergabe steht.</summary>
        public int CursorTick { get; private set; }

        /// <summary>Die Wiedergabe ist über den letzten Tick hinaus.</summary>
        public bool IsAtEnd => CursorTick > LastTick;

        /// <summary>Die geöffnete Datei.</summary>
        public ReplayReader Reader => _reader;

        public event Action<World, int> WorldInitialized;
        public event Action Started;

        // Das Replay kennt keinen Server, der Ergebnisse oder Snapshots schickt.
        public event Action<MatchResult> GameOver { add { } remove { } }
        public event Action<int, ReconcileData> SnapshotAvailable { add { } remove { } }

        public void Begin()
        {
            var init = _reader.Init;
            MatchData.Instance.PlayerData = init.PlayerData.Select(n => new PlayerData
            {
                Id = n._id,
                BodyName = n._bodyName,
                FaceName = n._faceName,
                HelmetName = n._helmetName,
                LegsName = n._legsName,
                PlatformName = n._platformName,
                HouseName = n._houseName,
                Name = n._playerName,
                Team = n._team,
                IsBot = n._isBot,
                // Im Replay wartet niemand auf Bereitschaft.
                IsReady = true
            }).ToList();
            MapName = init.MapName;
            MusicId = init.MusicId ?? string.Empty;

            // Player ids are expected from 1 to the player count. Any other recorded id falls back
            // to player 1.
            LocalPlayerId = _reader.LocalPlayerId >= 1 && _reader.LocalPlayerId <= init.PlayerData.Length
                ? _reader.LocalPlayerId
                : 1;

            // The first tick comes from the chunk list; the last tick needs the last chunk to be
            // read. Begin needs at least one chunk and a non-empty last chunk.
            var firstChunk = _reader.Chunks[0];
            var lastChunk = _reader.ReadChunk(_reader.Chunks.Count - 1);
            FirstTick = firstChunk.FirstTick;
            LastTick = lastChunk[lastChunk.Count - 1].Tick;
            CursorTick = FirstTick;

            var world = WorldFactory.Build(init.MapName, init.PlayerData.Length, init.StartElbevo,
                init.WeaponSet, init.MaxTicks,
                init.PlayerData.Select(n => n._team).ToArray(), init.FriendlyFire,
                init.PlayerData.Select(n => n._isBot).ToArray());

            // Ids werden lokal vergeben, es gibt keinen Server.
            IdProvider = new LocalIdProvider();

            WorldInitialized?.Invoke(world, LocalPlayerId);
            // Started follows at once, since no server sends a Go.
            Started?.Invoke();
        }

        public void NotifyLoaded()
        {
            // Es gibt keinen Server, der auf Bereitschaft wartete.
        }

        public void DoStep(World world, Intent input)
        {
            // Past the end, neither the world nor its tick changes.
            if (IsAtEnd) return;

            var frame = FindFrame(CursorTick);
            // Frames can be sparser than ticks. Between frames the last applied state stays.
            // _appliedTick keeps the same frame from being applied again on every step.
            if (frame != null && frame.Value.Tick != _appliedTick)
            {
                // Den aufgezeichneten Zustand einspielen und die Sensoren darauf aufbauen.
                world.ApplyDeltaSnapshot(frame.Value.Data);
                _sensors.BuildSensors(world);
                _appliedTick = frame.Value.Tick;
            }

            // The world gets the cursor tick before the cursor advances.
            world._tick = CursorTick;
            CursorTick++;
        }

        /// <summary>
        /// Springt an einen Tick innerhalb der Aufzeichnung.
        /// </summary>
        public void Seek(int tick)
        {
            // Clamping to LastTick leaves IsAtEnd false, so playback continues after a seek.
            CursorTick = Math.Clamp(tick, FirstTick, LastTick);

            // Der Frame der neuen Stelle muss neu eingespielt werden.
            _appliedTick = int.MinValue;
        }

        public void PreTick(int tick) { }
        public void PostTick(int tick) { }
        public World FlushFinalState() { return null; }

        /// <summary>
        /// Der aufgezeichnete Frame mit dem größten Tick nicht über dem gesuchten; gelesen wird nur der
        /// Abschnitt, in dem er liegt. Vor dem ersten Frame gibt es keinen.
        /// </summary>
        private ReplayReader.Frame? FindFrame(int tick)
        {
            var chunks = _reader.Chunks;
            var index = 0;
            // Picks the last chunk whose FirstTick is not after tick, scanning from chunk 0 on
            // every call. A tick before all chunks stays on chunk 0.
            while (index + 1 < chunks.Count && chunks[index + 1].FirstTick <= tick)
            {
                index++;
            }

            // A chunk is read only when the search moves to a different one.
            if (index != _chunkIndex)
            {
                _frames = _reader.ReadChunk(index);
                _chunkIndex = index;
                _frameIndex = 0;
            }

            if (_frames == null || _frames.Count == 0 || _frames[0].Tick > tick)
            {
                return null;
            }

            // Nach einem Rücksprung beginnt die Suche im Abschnitt wieder beim ersten Frame.
            if (_frameIndex >= _frames.Count || _frames[_frameIndex].Tick > tick)
            {
                _frameIndex = 0;
            }

            // Scans forward from the last position, so steady playback advances a frame or so per
            // call. With frames at 10, 20 and 30, tick 25 returns the frame at 20.
            while (_frameIndex + 1 < _frames.Count && _frames[_frameIndex + 1].Tick <= tick)
            {
                _frameIndex++;
            }

            return _frames[_frameIndex];
        }
    }
}
