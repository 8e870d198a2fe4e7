using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Server;
using Elbevo.Services;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Implementations;
using Elbevo.Services.Implementations.Local;
using Elbevo.Services.Implementations.Steam;
using Elbevo.Services.Models.GameApi;
using Steamworks;
using UnityEngine;
using Xunit;
using InitPlayerData = Elbevo.Services.Models.GameApi.InitPlayerData;

namespace Elbevo.Tests.Online
{
    /// <summary>
    /// The online jobs against the server stand-in (stubs/Server) in this process, through the program's own
    /// clients wired as RootInstaller wires them, with the Steam stand-in signing in the named user. Matches
    /// last two seconds. The tests run on the Unity stand-in's main thread, whose frames are stepped while waiting.
    /// </summary>
    [Collection("Engine")]
    public class OnlineTests : IDisposable
    {
        private readonly string _steamDir = Directory.CreateTempSubdirectory("elbevo-online").FullName;
        private readonly ServerHost _server;

        public OnlineTests()
        {
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", _steamDir);
            Driver.Start(typeof(UnityMainThread).Assembly);
            _server = ServerHost.Start(0, 0, "127.0.0.1", matchSeconds: 2);
        }

        public void Dispose()
        {
            _server.Dispose();
            SteamStandIn.AuthorizeMicroTxns = false;
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", null);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", null);
            SteamAPI.Init();
            Directory.Delete(_steamDir, true);
        }

        [Fact]
        public void SignInLoadsThePlayerDataOfTheSteamUser()
        {
            var (platform, api) = SignIn("Alice");
            var game = new GameApiClient(platform, api);
            var connected = false;
            InitPlayerData data = null;
            game.OnConnectedToServices += () => connected = true;
            game.OnPlayerDataLoaded += d => data = d;

            Pump(game.Init());
            Pump(game.GetInitPlayerData());
            PumpUntil(() => data != null);

            Assert.True(connected);
            Assert.Equal("Alice", data.PlayerName);
            Assert.Equal("Alice", Pump(platform.GetProfile()).Name);
            Assert.Equal(5000, data.Balance);
            Assert.Equal(new[] { "Hellmet" }, data.AvailableSkins);
            Assert.Equal(MapCatalog.Names, data.AvailableMaps.Select(m => m.Name));
        }

        [Fact]
        public void LoadoutKeepsOwnedSkinsOnly()
        {
            var (platform, api) = SignIn("Alice");
            var shop = new ShopApiClient(api);
            Pump(shop.Purchase(Pump(shop.GetOffer()).Items.Single(i => i.SkinName == "Prototype").Id));

            var saved = Pump(new GameApiClient(platform, api).SetSkin(new SkinDataDto { Helmet = "Prototype", Face = "Golden", Body = "" }));

            Assert.Equal("Prototype", saved.Helmet);
            Assert.Equal("Hellmet", saved.Face);
            Assert.Equal("Hellmet", saved.Body);
        }

        [Fact]
        public void ShopSellsUntilTheCoinsRunShort()
        {
            var shop = new ShopApiClient(SignIn("Alice").Api);
            var offer = Pump(shop.GetOffer());
            var skin = offer.Items.Single(i => !i.IsMusic);
            var music = offer.Items.Single(i => i.IsMusic);

            var bought = Pump(shop.Purchase(skin.Id));
            var refused = Assert.Throws<ApiException>(() => Pump(shop.Purchase(music.Id)));
            var after = Pump(shop.GetOffer());

            Assert.Equal(offer.Balance - skin.Price, bought.Balance);
            Assert.True(music.Price > bought.Balance);
            Assert.Equal(409, refused.StatusCode);
            Assert.Equal(bought.Balance, after.Balance);
            Assert.Equal(new[] { true, false }, after.Items.Select(i => i.Owned));
        }

        [Fact]
        public void CoinPurchaseIsCreditedOnlyWhenSteamAuthorizesIt()
        {
            var flow = new SteamCurrencyPurchaseFlow(new CurrencyPurchaseApiClient(SignIn("Alice").Api));

            var unpaid = Pump(flow.BuyTestProductAsync());
            SteamStandIn.AuthorizeMicroTxns = true;
            var paid = Pump(flow.BuyTestProductAsync());

            Assert.Equal(5000, unpaid.Balance);
            Assert.Equal(5500, paid.Balance);
        }

        [Fact]
        public void LobbyMatchStartsOnAGameServerThatBothPlayersPlayToTheEnd()
        {
            var host = new MatchApiClient(SignIn("Alice").Api);
            var guest = new MatchApiClient(SignIn("Bob").Api);
            var id = Pump(host.CreateMatch("Dunes", 3, 0, 5, true, 0));
            Pump(guest.JoinMatch(id));
            Pump(guest.SetTeam(id, 1));
            var members = Pump(host.GetStatus(id)).Players.Select(p => p.SteamId.Value).ToList();

            Pump(host.StartMatch(id, new StartMatchDto { BotTeams = new List<byte> { 3 }, LobbyMembers = members }));
            var hostStatus = Pump(host.GetStatus(id));
            var guestStatus = Pump(guest.GetStatus(id));
            using var alice = new GameClient(ServerOf(hostStatus));
            using var bob = new GameClient(ServerOf(guestStatus));
            PumpNetwork(() => alice.End != null && bob.End != null, alice, bob);

            Assert.Equal(MatchState.Ready, guestStatus.State);
            Assert.Equal(new[] { "Alice", "Bob" }, guestStatus.Players.Select(p => p.PlayerName));
            Assert.NotEqual(hostStatus.JoinTicket, guestStatus.JoinTicket);
            Assert.Equal(new byte[] { 1, 2 }, new[] { alice.Init.Id, bob.Init.Id });
            Assert.Equal(new byte[] { 1, 1, 3 }, bob.Init.PlayerData.Select(p => p._team));
            Assert.Equal(new[] { false, false, true }, bob.Init.PlayerData.Select(p => p._isBot));
            Assert.True(alice.Go && bob.Go);
            Assert.Equal(3, bob.End.Scores.Length);
        }

        [Fact]
        public void FinishedMatchEndsWithScoresAndReachesTheStats()
        {
            var (platform, api) = SignIn("Alice");
            var matches = new MatchApiClient(api);
            var id = Pump(matches.CreateMatch("Dunes", 2, 0, 5, true, 0));
            Pump(matches.StartMatch(id, new StartMatchDto { BotTeams = new List<byte> { 2 } }));
            var status = Pump(matches.GetStatus(id));

            using var client = new GameClient(ServerOf(status));
            PumpNetwork(() => client.End != null, client);
            var stats = new StatsApiClient(api);
            var profile = Pump(stats.GetMyProfile());
            var recent = Pump(stats.GetRecentMatches(profile.PlayerId, 20));

            Assert.Equal(1, client.Hello.Id);
            Assert.Equal("Dunes", client.Init.MapName);
            Assert.Equal(2 * 64, client.Init.MaxTicks);
            Assert.True(client.Go);
            // Snapshots came as deltas against the ticks this client acknowledged.
            Assert.True(client.Deltas > 0);
            Assert.Equal(EndGameReason.Timeout, client.End.Reason);
            Assert.Equal(1, profile.Overall.Games);
            var match = Assert.Single(recent);
            Assert.Equal(id, match.MatchId);
            Assert.Equal(2, match.DurationSeconds);
            Assert.False(match.LeftEarly);
        }

        [Fact]
        public void QuickPlayAloneIsAllocatedAMatchWithBots()
        {
            var api = SignIn("Alice").Api;
            var flow = new MatchmakingFlowService(new MatchmakingApiClient(api), new MatchApiClient(api));
            GameServerInfo server = null;
            string map = null, failed = null;
            flow.OnGameAllocated += (info, mapName) => (server, map) = (info, mapName);
            flow.OnFailed += reason => failed = reason;

            Pump(flow.StartAsync(MatchmakingMode.QuickPlay));
            PumpUntil(() => server != null || failed != null);

            Assert.Null(failed);
            Assert.Equal("127.0.0.1", server.Ip);
            Assert.NotEqual(0, server.Port);
            Assert.NotEmpty(server.JoinTicket);
            Assert.Equal(MapCatalog.Names.First(), map);
        }

        [Fact]
        public void RankedNeedsTwoPlayersAndCancelLeavesTheQueue()
        {
            var api = SignIn("Alice").Api;
            var queue = new MatchmakingApiClient(api);
            var flow = new MatchmakingFlowService(queue, new MatchApiClient(api));
            var progress = new List<MatchmakingProgress>();
            flow.OnProgress += progress.Add;

            Pump(flow.StartAsync(MatchmakingMode.Ranked1v1));
            PumpUntil(() => progress.Count >= 3);
            Pump(flow.CancelAsync());

            Assert.All(progress, p => Assert.False(p.Found));
            Assert.False(flow.IsSearching);
            Assert.Equal("None", Pump(queue.GetStatus()).State);
        }

        [Fact]
        public void RankedPairsTwoSearchingPlayersAndRatesTheirMatch()
        {
            var apis = new[] { SignIn("Alice").Api, SignIn("Bob").Api };
            var servers = new GameServerInfo[2];
            for (var i = 0; i < 2; i++)
            {
                var n = i;
                var flow = new MatchmakingFlowService(new MatchmakingApiClient(apis[n]), new MatchApiClient(apis[n]));
                flow.OnGameAllocated += (info, _) => servers[n] = info;
                Pump(flow.StartAsync(MatchmakingMode.Ranked1v1));
            }
            PumpUntil(() => servers.All(s => s != null));
            using var alice = new GameClient(servers[0]);
            using var bob = new GameClient(servers[1]);
            PumpNetwork(() => alice.End != null && bob.End != null, alice, bob);
            var stats = new StatsApiClient(apis[1]);
            var profile = Pump(stats.GetMyProfile());

            Assert.Equal(servers[0].Port, servers[1].Port);
            Assert.Equal(2, bob.Init.PlayerData.Length);
            var rating = Assert.Single(profile.Ratings);
            Assert.Equal(1, rating.Games);
            Assert.Equal("provisional", rating.Pool);
            var match = Assert.Single(Pump(stats.GetRecentMatches(profile.PlayerId, 20)));
            Assert.Equal("Ranked1v1", match.Queue);
            Assert.Equal(0, match.RatingChange);
        }

        [Fact]
        public void JoiningAnUnknownMatchIsRefused()
        {
            var matches = new MatchApiClient(SignIn("Alice").Api);

            var refused = Assert.Throws<ApiException>(() => Pump(matches.JoinMatch(Guid.NewGuid())));

            Assert.Equal(404, refused.StatusCode);
        }

        [Fact]
        public void AllocationFailsForAMapTheServerCannotBuild()
        {
            var matches = new MatchApiClient(SignIn("Alice").Api);
            var id = Pump(matches.CreateMatch("Atlantis", 2, 0, 5, true, 0));

            Pump(matches.StartMatch(id, new StartMatchDto()));
            var status = Pump(matches.GetStatus(id));

            Assert.Equal(MatchState.Failed, status.State);
            Assert.Contains("Atlantis", status.FailureReason);
            Assert.Null(status.Ip);
        }

        [Fact]
        public void DroppedConnectionEndsTheMatchAsLeftEarly()
        {
            var (platform, api) = SignIn("Alice");
            var matches = new MatchApiClient(api);
            var id = Pump(matches.CreateMatch("Dunes", 2, 0, 5, true, 0));
            Pump(matches.StartMatch(id, new StartMatchDto { BotTeams = new List<byte> { 2 } }));
            var client = new GameClient(ServerOf(Pump(matches.GetStatus(id))));
            PumpNetwork(() => client.Snapshots > 0, client);

            client.Dispose();
            var stats = new StatsApiClient(api);
            var me = Pump(stats.GetMyProfile()).PlayerId;
            List<MatchSummaryDto> recent = null;
            PumpUntil(() => (recent = Pump(stats.GetRecentMatches(me, 20))).Count > 0);

            var match = Assert.Single(recent);
            Assert.True(match.LeftEarly);
            Assert.Equal("Loss", match.Outcome);
            Assert.Equal(nameof(EndGameReason.HostDisconnected), match.EndReason);
        }

        // ---- helpers ----

        /// <summary>Signs the Steam stand-in in as name and gives the clients of that user.</summary>
        private (PlatformAuthClient Platform, ApiClient Api) SignIn(string name)
        {
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", name);
            SteamAPI.Init();
            var platform = new PlatformAuthClient(_server.Url);
            Pump(platform.GetAccessTokenAsync());
            return (platform, new ApiClient(_server.Url, platform));
        }

        private static void PumpUntil(Func<bool> done, double seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Driver.Step();
                // SteamManager's per-frame call; its object does not outlive a Driver.Start (Engine.Reset keeps the old one alive).
                SteamAPI.RunCallbacks();
                Thread.Sleep(5);
            }
        }

        private static T Pump<T>(Task<T> task)
        {
            PumpUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        private static void Pump(Task task)
        {
            PumpUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        private static GameServerInfo ServerOf(MatchStatusDto status) =>
            new GameServerInfo { Ip = status.Ip, Port = status.Port ?? 0, JoinTicket = status.JoinTicket };

        private static void PumpNetwork(Func<bool> done, params GameClient[] clients)
        {
            PumpUntil(() =>
            {
                foreach (var client in clients) client.Net.Poll();
                return done();
            });
        }

        /// <summary>The wire side of NetworkedGameSession: reports ready on GameInit, decodes deltas against the
        /// snapshots it holds and acknowledges the newest in its input message.</summary>
        private sealed class GameClient : IDisposable
        {
            public readonly NetworkManager Net = new NetworkManager(new LiteNetTransport());
            public SendHelloMessage Hello;
            public SendGameInitMessage Init;
            public bool Go;
            public EndGameMessage End;
            public int Snapshots, Deltas;
            private readonly Dictionary<int, ReconcileData> _received = new Dictionary<int, ReconcileData>();
            private int _latest = -1;

            public GameClient(GameServerInfo server)
            {
                Net.Register<SendHelloMessage>(MessageType.SendHello, (_, m) => Hello = m);
                Net.Register<SendGameInitMessage>(MessageType.SendGameInit, (_, m) =>
                {
                    Init = m;
                    Net.SendToServer(new NotifyIsReadyMessage());
                });
                Net.Register<GoMessage>(MessageType.Go, (_, _) => Go = true);
                Net.Register<BroadcastGameStateMessage>(MessageType.SendGameState, OnState);
                Net.Register<EndGameMessage>(MessageType.EndGame, (_, m) => End = m);
                Net.Connect(server.Ip, server.Port, server.JoinTicket);
            }

            private void OnState(int sender, BroadcastGameStateMessage message)
            {
                if (message.NeedsBaseline)
                {
                    if (!_received.TryGetValue(message.BaselineTick, out var baseline)) return;
                    message.DecodeDelta(baseline);
                    Deltas++;
                }
                Snapshots++;
                _received[message.Tick] = message.GameState;
                _latest = Math.Max(_latest, message.Tick);
                Net.SendToServer(new ReplicateData(new List<Intent> { new Intent { _tick = _latest + 2 } }, 1f, _latest));
            }

            public void Dispose() => Net.Disconnect();
        }
    }

    /// <summary>The lobby match job through the program itself (host's scenes, GameScene with NetworkedGameSession)
    /// against the server stand-in in this process, matches of two seconds.</summary>
    [Collection("Engine")]
    public class OnlineProgramTests : IDisposable
    {
        private readonly string _steamDir = Directory.CreateTempSubdirectory("elbevo-online").FullName;
        private readonly ServerHost _server = ServerHost.Start(0, 0, "127.0.0.1", matchSeconds: 2);

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", null);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", null);
            Directory.Delete(_steamDir, true);
        }

        [Fact]
        public void LobbyMatchThroughTheProgram_PublishesPresence_PlaysToTheEndScreen_AndReachesTheStats()
        {
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", _steamDir);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", "Alice");
            HostRun.Start(Path.Combine(_steamDir, "data"), "--api-url", _server.Url);
            HostRun.Key();
            HostRun.Click("ACCEPT");
            RunUntil("tutorial first");
            HostRun.Click("NO", 3f);
            HostRun.Click("hostButton", 1f);
            HostRun.Click("confirmCreateLobbyButton");
            RunUntil("START");
            var lobbyPresence = (SteamStandIn.RichPresence["gamestatus"], Discord.Sdk.Client.LastPresence.Details);
            HostRun.Click("slotTypeNext_1");   // a bot in the second slot

            HostRun.Click("startGameButton");
            RunUntil("Respawns", () => SteamStandIn.RichPresence["gamestatus"] == "InGame");
            var gamePresence = Discord.Sdk.Client.LastPresence.State;
            RunUntil("Zeit abgelaufen");
            HostRun.Shows("Spieler 1 (du)");
            HostRun.Click("quitButton");
            RunUntil("PLAY");
            HostRun.Click("navStatsButton", 3f);
            RunUntil("Games");

            Assert.Equal(("InLobby", "In Lobby"), lobbyPresence);
            Assert.Equal("Limbo • 1 Players", gamePresence);
            Assert.Equal("AtMainMenu", SteamStandIn.RichPresence["gamestatus"]);
            Assert.Equal("In Menu", Discord.Sdk.Client.LastPresence.Details);
            Assert.Contains("1\nGames", HostRun.Text);
        }

        /// <summary>Runs the program's frames in real time (the game server runs in real time) until the text
        /// shows and done holds, at most 30 s.</summary>
        private static void RunUntil(string text, Func<bool> done = null)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var last = 0.0;
            while (!(HostRun.Text.Contains(text) && (done == null || done())) && clock.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(10);
                var now = clock.Elapsed.TotalSeconds;
                Driver.Step((float)Math.Min(now - last, 0.05));
                SteamAPI.RunCallbacks();   // as in PumpUntil
                last = now;
            }
            HostRun.Shows(text);
        }
    }
}
