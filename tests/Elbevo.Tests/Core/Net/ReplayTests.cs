/*
 * Checks the replay path end to end: a bots-only local match is recorded into a private temporary
 * folder, listed by ReplayLibrary and replayed through ReplaySession to the same encoded final
 * state. A second test writes damaged copies of a recording and checks which ones open and which
 * ones are listed. Each instance points the static ReplayLibrary.Folder at its own folder in the
 * constructor, then resets it and deletes the folder in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Game;
using Elbevo.Networking.Sessions;
using Elbevo.Replays;
using UnityEngine;
using Xunit;

namespace Elbevo.Tests.Core.Net
{
    public class ReplayTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps every test's folder separate, so ReplayLibrary.List
        /// sees only that test's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "elbevo-replays-" + Guid.NewGuid().ToString("N"));

        public ReplayTests()
        {
            ReplayLibrary.Folder = _folder;
            // The WorldInitialized handler in RecordLocalMatch reads
            // MatchData.Instance.PlayerData, so an instance must exist. An existing one is kept.
            if (MatchData.Instance == null) MatchData.Instance = new GameObject("MatchData").AddComponent<MatchData>();
        }

        public void Dispose()
        {
            ReplayLibrary.Folder = null;
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Worlds are compared as the bytes of a full snapshot encoded against no baseline.
        /// </summary>
        private static byte[] State(World world) => world.CreateSnapshot().Encode(null);

        // A bots-only local match run tick by tick as GameSessionController runs it, recorded as it records.
        private static World RecordLocalMatch(int maxTicks)
        {
            var session = new LocalGameSession("Limbo", WeaponSetId.Classic, 1, true, true, maxTicks);
            var recorder = new ReplayRecorder();
            World live = null;
            var over = false;
            session.WorldInitialized += (world, playerId) =>
            {
                // The loop below steps this clone, and the final state is read from it. The loop
                // needs the handler to have run first, or live is still null at the first
                // CopyFrom.
                live = world.Clone(-1);
                var players = MatchData.Instance.PlayerData
                    .Select(p => new InitPlayerData { _id = (byte)p.Id, _team = p.Team, _isBot = p.IsBot, _playerName = p.Name }).ToArray();
                // The init message is built from the fresh world and the session, so the recording
                // carries what playback needs to rebuild the same start.
                recorder.Start(new SendGameInitMessage(session.MapName, players, world._startElbevo, (byte)playerId,
                    world._weaponSetId, world._maxTicks, world._friendlyFire, session.MusicId), (byte)playerId);
            };
            session.SnapshotAvailable += recorder.Record;
            session.GameOver += result =>
            {
                over = true;
                recorder.Finish(result.WinnerId, result.Reason, result.Scores);
            };
            session.Begin();

            // There is no tick bound here: the loop ends only once the GameOver handler sets over,
            // which also finishes the recording.
            for (var tick = 0; !over; tick++)
            {
                session.PreTick(tick);
                // Each tick copies the world onto itself with the new tick number before stepping.
                // Playback below uses the same order, so both worlds advance alike.
                live.CopyFrom(live, tick);
                session.DoStep(live, new Intent { _tick = tick });
                session.PostTick(tick);
            }

            recorder.Dispose();
            return live;
        }

        [Fact]
        public void RecordedLocalMatch_IsListed_AndPlaysBackToTheSameFinalState()
        {
            var final = RecordLocalMatch(700);

            var summary = Assert.Single(ReplayLibrary.List());
            Assert.True(summary.complete);
            Assert.Equal("Limbo", summary.mapName);
            // The listed duration must match the recorder's last tick, for example 700 if the
            // clock ran out.
            Assert.Equal(final._tick, summary.durationTicks);
            Assert.Equal(new byte[] { 1, 2 }, summary.teams);

            var replay = new ReplaySession(new ReplayReader(summary.replayPath));
            World shown = null;
            replay.WorldInitialized += (world, playerId) => shown = world.Clone(-1);
            replay.Begin();
            for (var tick = 0; !replay.IsAtEnd; tick++)
            {
                shown.CopyFrom(shown, tick);
                replay.DoStep(shown, default);
            }

            Assert.Equal(final._tick, shown._tick);
            // Equal tick and equal snapshot bytes show that playback rebuilt every field the
            // snapshot encodes, not just the clock.
            Assert.Equal(State(final), State(shown));
        }

        [Fact]
        public void EmptyAndCorruptFiles_AreRefused_WhileACutShortRecordingOpensAsAborted()
        {
            RecordLocalMatch(700);
            var complete = Directory.GetFiles(_folder).Single();
            var bytes = File.ReadAllBytes(complete);
            // Dropping the last 40 bytes must, by the asserts below, cost exactly one chunk and
            // the completion mark, but still leave a readable file.
            File.WriteAllBytes(Path.Combine(_folder, "cut.elbr"), bytes.AsSpan(0, bytes.Length - 40).ToArray());
            File.WriteAllBytes(Path.Combine(_folder, "empty.elbr"), Array.Empty<byte>());
            File.WriteAllText(Path.Combine(_folder, "corrupt.elbr"), "not a replay at all");

            Assert.ThrowsAny<Exception>(() => new ReplayReader(Path.Combine(_folder, "empty.elbr")));
            Assert.ThrowsAny<Exception>(() => new ReplayReader(Path.Combine(_folder, "corrupt.elbr")));
            var cut = new ReplayReader(Path.Combine(_folder, "cut.elbr"));
            Assert.False(cut.Complete);
            Assert.Equal(new ReplayReader(complete).Chunks.Count - 1, cut.Chunks.Count);

            var listed = ReplayLibrary.List().Select(s => Path.GetFileName(s.replayPath)).OrderBy(n => n).ToArray();
            // The cut file is still listed, while the empty and corrupt ones are left out.
            Assert.Equal(new[] { "cut.elbr", Path.GetFileName(complete) }.OrderBy(n => n), listed);
        }
    }
}
