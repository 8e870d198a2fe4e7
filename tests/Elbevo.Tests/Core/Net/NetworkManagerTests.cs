/*
 * Connects two network managers over the loopback address and checks that every message type
 * arrives with its fields intact. It also checks that a connection key the server rejects ends in
 * a disconnect on the client. Each test pumps both managers together until its condition holds,
 * under a ten-second limit, and disconnects both in a finally block so that a failed wait still
 * closes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Xunit;

namespace Elbevo.Tests.Core.Net
{
    public class NetworkManagerTests
    {
        /// <summary>
        /// Polls every given manager in turn with 5 ms sleeps between rounds until done returns
        /// true, and fails after ten seconds so a lost message cannot hang the run.
        /// </summary>
        private static void PollUntil(Func<bool> done, params NetworkManager[] managers)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                foreach (var manager in managers) manager.Poll();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// A snapshot that carries only its tick, with each entity array empty rather than null.
        /// </summary>
        private static ReconcileData EmptySnapshot(int tick) => new ReconcileData
        {
            _tick = tick, _bases = new BaseState[0], _elbevo = new HellmetState[0], _boxes = new BoxState[0], _items = new ItemState[0],
            _projectiles = new ProjectileState[0], _vehicles = new VehicleState[0], _towers = new TowerState[0],
        };

        [Fact]
        public void ClientAndServer_ExchangeEveryMessageType()
        {
            var server = new NetworkManager(new LiteNetTransport());
            var client = new NetworkManager(new LiteNetTransport());
            var got = new Dictionary<MessageType, object>();
            // Each handler stores the last message of its type in got, keyed by type, so the count
            // of keys shows how many distinct types have arrived.
            void On<T>(NetworkManager m, MessageType type) where T : INetworkMessage, new() =>
                m.Register<T>(type, (sender, message) => got[type] = message);

            // The server registers the three client-to-server types and the client registers the
            // seven server-to-client ones, ten in all.
            On<StartGameMessage>(server, MessageType.StartGame);
            On<NotifyIsReadyMessage>(server, MessageType.NotifyIsReady);
            On<ReplicateData>(server, MessageType.Replicate);
            On<SendHelloMessage>(client, MessageType.SendHello);
            On<SendPlayerJoinedMessage>(client, MessageType.SendPlayerJoined);
            On<SendPlayerLeftMessage>(client, MessageType.SendPlayerLeft);
            On<SendGameInitMessage>(client, MessageType.SendGameInit);
            On<GoMessage>(client, MessageType.Go);
            On<EndGameMessage>(client, MessageType.EndGame);
            On<BroadcastGameStateMessage>(client, MessageType.SendGameState);

            var peer = -1;
            server.OnClientConnected += id => peer = id;
            // Port 0 lets the operating system pick a free port, and Listen returns the port it
            // got. The key check admits only the connection key "ticket".
            var port = server.Listen("127.0.0.1", 0, key => key == "ticket");
            try
            {
                client.Connect("127.0.0.1", port, "ticket");
                // peer stays -1 until OnClientConnected reports the client's id.
                PollUntil(() => peer >= 0, server, client);
                // The server remembers the key each connection came with.
                Assert.Equal("ticket", server.GetConnectionKey(peer));

                var player = new PlayerData { Id = 2, Name = "Ada", Team = 1, HelmetName = "cap" };
                server.Send(peer, new SendHelloMessage { Id = 7, LobbyData = new LobbyData { Players = { player } } });
                server.Send(peer, new SendPlayerJoinedMessage { PlayerData = player });
                server.Send(peer, new SendPlayerLeftMessage { Id = 2 });
                // These are positional arguments: the assertion on init below expects 3 to come
                // back as StartElbevo, 1 as Id, 19200 as MaxTicks and true as FriendlyFire.
                server.Send(peer, new SendGameInitMessage("Limbo",
                    new[] { new InitPlayerData { _id = 1, _team = 1, _playerName = "Ada" }, new InitPlayerData { _id = 2, _team = 2, _isBot = true } },
                    3, 1, WeaponSetId.Classic, 19200, true, null));
                server.Send(peer, new GoMessage());
                // From these arguments the assertion below expects Tick 40, NeedsBaseline false
                // and TimeStamp 1.5.
                server.Send(peer, new BroadcastGameStateMessage(40, EmptySnapshot(40), -1, null, 1.5f));
                server.Send(peer, new EndGameMessage { WinnerId = 1, Reason = EndGameReason.Timeout, Scores = new[] { new PlayerScore { _baseId = 1, _kills = 4, _deaths = 1 } } });
                client.SendToServer(new StartGameMessage());
                client.SendToServer(new NotifyIsReadyMessage());
                client.SendToServer(new ReplicateData(new List<Intent> { new Intent { _tick = 39 }, new Intent { _tick = 40 } }, 2.25f, 40));

                // Ten keys means every type arrived at least once, because repeats of a type do
                // not raise the count.
                PollUntil(() => got.Count == 10, server, client);
            }
            finally
            {
                client.Disconnect();
                server.Disconnect();
            }

            Assert.Equal("Ada", Assert.IsType<SendHelloMessage>(got[MessageType.SendHello]).LobbyData.Players[0].Name);
            Assert.Equal(7, ((SendHelloMessage)got[MessageType.SendHello]).Id);
            Assert.Equal("cap", ((SendPlayerJoinedMessage)got[MessageType.SendPlayerJoined]).PlayerData.HelmetName);
            Assert.Equal(2, ((SendPlayerLeftMessage)got[MessageType.SendPlayerLeft]).Id);
            var init = (SendGameInitMessage)got[MessageType.SendGameInit];
            Assert.Equal(("Limbo", 2, (byte)3, (byte)1, 19200, true), (init.MapName, init.PlayerData.Length, init.StartElbevo, init.Id, init.MaxTicks, init.FriendlyFire));
            Assert.True(init.PlayerData[1]._isBot);
            var state = (BroadcastGameStateMessage)got[MessageType.SendGameState];
            Assert.Equal((40, false, 1.5f, 40), (state.Tick, state.NeedsBaseline, state.TimeStamp, state.GameState._tick));
            var end = (EndGameMessage)got[MessageType.EndGame];
            Assert.Equal((1, EndGameReason.Timeout, 4), (end.WinnerId, end.Reason, end.Scores[0]._kills));
            var input = (ReplicateData)got[MessageType.Replicate];
            // Inputs[1] having tick 40 also shows that the list kept its order through the trip.
            Assert.Equal((2.25f, 40, 40), (input.TimeStamp, input.LatestReceivedTick, input.Inputs[1]._tick));
            Assert.IsType<GoMessage>(got[MessageType.Go]);
        }

        [Fact]
        public void Connect_WithAWrongTicket_RaisesDisconnected()
        {
            var server = new NetworkManager(new LiteNetTransport());
            var client = new NetworkManager(new LiteNetTransport());
            var disconnected = false;
            // The wait ends only when the client itself reports the disconnect.
            client.OnClientDisconnected += id => disconnected = true;
            var port = server.Listen("127.0.0.1", 0, key => key == "ticket");
            try
            {
                // The server admits only "ticket", so this connection with "forged" must be
                // refused.
                client.Connect("127.0.0.1", port, "forged");
                PollUntil(() => disconnected, server, client);
            }
            finally
            {
                client.Disconnect();
                server.Disconnect();
            }
        }
    }
}
