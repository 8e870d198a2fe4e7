using System.IO;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Networking;
using Elbevo.Networking.Sessions;
using Xunit;

namespace Elbevo.Tests.Core.Net
{
    public class SnapshotTests
    {
        private readonly Elbevo.Core.ECS.Simulation _simulation = new Elbevo.Core.ECS.Simulation(_ => { }, false);
        private readonly LocalIdProvider _ids = new LocalIdProvider();

        // Two bot bases on a shipped map, so the world changes on its own.
        private static World NewWorld()
        {
            var world = WorldFactory.Build("Limbo", 2, 2, WeaponSetId.Classic, 0, null, true, new[] { true, true });
            world.BakeAiMap();
            return world;
        }

        private void Step(World world, int ticks)
        {
            for (var i = 0; i < ticks; i++)
            {
                var tick = world._tick + 1;
                world.CopyFrom(world, tick);
                SimulationStep.Run(_simulation, _ids, 1, world, new Intent { _tick = tick });
            }
        }

        // The way a snapshot travels: server message, bytes, client message.
        private static BroadcastGameStateMessage Transmit(World server, int baselineTick, ReconcileData baseline)
        {
            var bytes = NetworkManager.Encode(new BroadcastGameStateMessage(server._tick, server.CreateSnapshot(), baselineTick, baseline, 0f));
            var received = new BroadcastGameStateMessage();
            received.Read(new BinaryReader(new MemoryStream(bytes, 1, bytes.Length - 1)));
            return received;
        }

        private static byte[] State(World world) => world.CreateSnapshot().Encode(null);

        [Fact]
        public void FullSnapshot_AppliedToAWorldFromTheSameStart_EqualsTheSource()
        {
            var server = NewWorld();
            var client = NewWorld();
            Step(server, 300);

            client.ApplyDeltaSnapshot(Transmit(server, -1, null).GameState);

            Assert.Equal(State(server), State(client));
        }

        [Fact]
        public void Delta_AgainstTheAcknowledgedTick_EqualsTheSource_EvenAfterAMissedAck()
        {
            var server = NewWorld();
            var client = NewWorld();
            Step(server, 100);
            var history = server.CreateSnapshot(); // the server's own record of what it sent for tick 100
            var acked = Transmit(server, -1, null).GameState;

            // The snapshot of tick 150 never arrives, so the ack stays at 100 and tick 200 is encoded against it.
            Step(server, 100);
            var delta = Transmit(server, 100, history);
            Assert.True(delta.NeedsBaseline);
            var baselineBytes = acked.Encode(null);
            delta.DecodeDelta(acked);
            client.ApplyDeltaSnapshot(delta.GameState);

            Assert.Equal(State(server), State(client));
            Assert.Equal(baselineBytes, acked.Encode(null)); // the baseline stays usable for later deltas
        }

        [Fact]
        public void Reconcile_IgnoresUnpredictedFields_FindsAndRepairsTheRest()
        {
            var server = NewWorld();
            Step(server, 200);
            var client = server.Clone(server._tick);

            // A projectile the client predicted (id 0) and the server confirmed with its own id.
            var predicted = new PredictionId { _tick = server._tick, _predictionId = 1, _ownerId = 1 };
            Assert.True(server.SpawnProjectile(200, Vector3.One, Vector3.UnitX, ProjectileType.Rockets, predicted, 1, false, false));
            Assert.True(client.SpawnProjectile(0, Vector3.One, Vector3.UnitX, ProjectileType.Rockets, predicted, 1, false, false));
            // Base 2's hellmets move on the server only: not predicted by this client.
            client._elbevo[IndexOfBase(client, 2)]._position += Vector3.UnitX;
            var data = server.CreateSnapshot();

            client.ConfirmPredictedSpawns(data);
            client.ApplyUnpredicted(data, 1);
            var reason = DivergenceReason.None;
            Assert.False(client.IsDifferent(data, ref reason));

            // The local player's active hellmet is predicted: a difference there is a divergence.
            BaseState local = default;
            client.GetBaseById(1, ref local);
            HellmetState active = default;
            client._elbevo[client.GetHellmetById(local._hellmetIds[local._activeHellmetIndex], ref active)]._health -= 10;
            client.ApplyUnpredicted(data, 1);
            Assert.True(client.IsDifferent(data, ref reason));
            Assert.Equal(DivergenceReason.Hellmets, reason);

            client.ApplyDeltaSnapshot(data);
            Assert.False(client.IsDifferent(data, ref reason));
        }

        private static int IndexOfBase(World world, byte baseId)
        {
            for (var i = 0; i < world._hellmetCount; i++)
                if (world._elbevo[i]._baseId == baseId) return i;
            return -1;
        }
    }
}
