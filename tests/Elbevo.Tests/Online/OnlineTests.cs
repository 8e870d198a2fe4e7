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
using Elbevo.Game;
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
    /// clients wired as RootInstaller wires them, with the Steam stand-in signing in the named user. The tests run
    /// on the Unity stand-in's main thread, whose frames are stepped while waiting.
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
            // Matches last two seconds, so any match that is allocated ends soon after it starts.
            _server = ServerHost.Start(0, 0, "127.0.0.1", matchSeconds: 2);
        }

        /// <summary>
        /// AuthorizeMicroTxns is static and the purchase test sets it to true, so it is reset here
        /// to keep it from reaching later tests in the collection. Steam is then initialised again
        /// with both variables cleared.
        /// </summary>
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
        public void CoinPurchaseIsCreditedOnlyWhenSteamAuthorizesIt()
        {
            var flow = new SteamCurrencyPurchaseFlow(new CurrencyPurchaseApiClient(SignIn("Alice").Api));

            // With micro-transactions not authorised, the purchase completes but credits nothing.
            // Authorising the second purchase adds 500 coins: 5000 becomes 5500.
            var unpaid = Pump(flow.BuyTestProductAsync());
            SteamStandIn.AuthorizeMicroTxns = true;
            var paid = Pump(flow.BuyTestProductAsync());

            Assert.Equal(5000, unpaid.Balance);
            Assert.Equal(5500, paid.Balance);
        }

        [Fact]
        public void QuickPlayAloneIsAllocatedAMatchWithBots()
        {
            var api = SignIn("Alice").Api;
            var flow = new MatchmakingFlowService(new MatchmakingApiClient(api), new MatchApiClient(api));
            GameServerInfo server = null;
            string map = null, failed = null;
            // Allocation arrives through events rather than through StartAsync's result, so the
            // handlers store it in locals and PumpUntil waits until either event has fired.
            flow.OnGameAllocated += (info, mapName) => (server, map) = (info, mapName);
            flow.OnFailed += reason => failed = reason;

            Pump(flow.StartAsync(MatchmakingMode.QuickPlay));
            PumpUntil(() => server != null || failed != null);

            Assert.Null(failed);
            Assert.Equal("127.0.0.1", server.Ip);
            Assert.NotEqual(0, server.Port);
            Assert.NotEmpty(server.JoinTicket);
            // A quick-play match alone is expected on the first map in MapCatalog.Names.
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
            // At least three progress reports are gathered before cancelling. None may be Found,
            // because Alice is the only player in a queue that needs two.
            PumpUntil(() => progress.Count >= 3);
            Pump(flow.CancelAsync());

            Assert.All(progress, p => Assert.False(p.Found));
            Assert.False(flow.IsSearching);
            // A queue status of "None" from the server shows that the cancel removed Alice from
            // the queue, not only the local flow.
            Assert.Equal("None", Pump(queue.GetStatus()).State);

            // A cancel while the enqueue request is still out ends the search without an error.
            var enqueueing = flow.StartAsync(MatchmakingMode.Ranked1v1);
            // The cancel is sent before the enqueue task has been pumped. Pumping that task
            // afterwards must not throw, and the flow must end up not searching.
            Pump(flow.CancelAsync());
            Pump(enqueueing);
            Assert.False(flow.IsSearching);
        }

        [Fact]
        public void LobbyStartIsAllocatedOnce_NotAfterLeavingNorAgainOnLaterLobbyData()
        {
            var api = SignIn("Alice").Api;
            var lobby = new SteamLobbyService();
            var flow = new MatchFlowService(lobby, new MatchApiClient(api), new DiscordService(0));
            int started = 0, allocated = 0;
            flow.OnHostStarted += () => started++;
            flow.OnGameAllocated += _ => allocated++;
            Pump(flow.HostAsync("Limbo", 2));
            Pump(flow.StartAsync());
            // Leaving straight after the start means the first status request is still pending.
            // The two seconds of unscaled time that follow give it time to answer, and no
            // allocation may come from it.
            Pump(flow.LeaveAsync());            // left while the first status request is still out
            // Time.unscaledTime only advances as PumpUntil steps frames, so this deadline counts
            // engine time.
            var left = Time.unscaledTime + 2f;
            PumpUntil(() => Time.unscaledTime > left);
            Assert.Equal(0, allocated);

            Pump(flow.HostAsync("Limbo", 2));
            Pump(flow.StartAsync());
            PumpUntil(() => allocated > 0);

            // Changing member data after allocation must not start a second allocation. After
            // three more seconds, both hosts count as started but only one allocation has
            // happened: (2, 1).
            lobby.SetMemberData("team", "2");   // a member's data changes during the match
            var until = Time.unscaledTime + 3f;
            PumpUntil(() => Time.unscaledTime > until);

            Assert.Equal((2, 1), (started, allocated));
        }

        [Fact]
        public void JoiningAnUnknownMatchIsRefused()
        {
            var matches = new MatchApiClient(SignIn("Alice").Api);

            // A fresh random GUID names no match, so the server answers 404. Pump rethrows that as
            // an ApiException.
            var refused = Assert.Throws<ApiException>(() => Pump(matches.JoinMatch(Guid.NewGuid())));

            Assert.Equal(404, refused.StatusCode);
        }

        [Fact]
        public void AllocationFailsForAMapTheServerCannotBuild()
        {
            var matches = new MatchApiClient(SignIn("Alice").Api);
            // The server cannot build Atlantis. Starting the match therefore leaves it Failed,
            // with a reason that names the map and no IP address.
            var id = Pump(matches.CreateMatch("Atlantis", 2, 0, 5, true, 0));

            Pump(matches.StartMatch(id, new StartMatchDto()));
            var status = Pump(matches.GetStatus(id));

            Assert.Equal(MatchState.Failed, status.State);
            Assert.Contains("Atlantis", status.FailureReason);
            Assert.Null(status.Ip);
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

        /// <summary>
        /// Steam callbacks run on every check, in addition to the call RunUntil makes each frame.
        /// The limit is RunUntil's default of 20 seconds.
        /// </summary>
        private static void PumpUntil(Func<bool> done) => HostRun.RunUntil(() => { SteamAPI.RunCallbacks(); return done(); }, () => "timed out");

        private static T Pump<T>(Task<T> task)
        {
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, which lets Assert.Throws<ApiException> match it.
            PumpUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        private static void Pump(Task task)
        {
            PumpUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }
    }

    /// <summary>The lobby match job through the program itself (host's scenes, GameScene with NetworkedGameSession)
    /// against the server stand-in in this process, matches of two seconds.</summary>
    [Collection("Engine")]
    public class OnlineProgramTests : IDisposable
    {
        private readonly string _steamDir = Directory.CreateTempSubdirectory("elbevo-online").FullName;
        /// <summary>
        /// Matches last two seconds, so the program reaches its end screen within the 30-second
        /// waits used below.
        /// </summary>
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
            // The variables must be set before the program starts, because its Steam sign-in reads
            // them.
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", _steamDir);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", "Alice");
            HostRun.StartOnlineToMenu(Path.Combine(_steamDir, "data"), _server.Url);
            // The track is bought in the shop first so that it can be picked in the lobby's music
            // tab.
            HostRun.Click("navShopButton", 3f);
            HostRun.Click("Nachtschicht");
            HostRun.Click("Buy", 1f);
            HostRun.Click("navPlayButton", 3f);
            HostRun.Click("hostButton", 1f);
            HostRun.Click("confirmCreateLobbyButton");
            RunUntil("START");
            // Steam and Discord presence are captured while in the lobby and checked at the end,
            // after they have been replaced.
            var lobbyPresence = (SteamStandIn.RichPresence["gamestatus"], Discord.Sdk.Client.LastPresence.Details);
            HostRun.Click("slotTypeNext_1");   // a bot in the second slot
            HostRun.Click("lobbyTabMusic");
            HostRun.Click("Nachtschicht");     // picks the bought track and previews it

            HostRun.Click("startGameButton");
            // The game counts as started only once the HUD shows "Respawns" and Steam presence
            // reads InGame.
            RunUntil("Respawns", () => SteamStandIn.RichPresence["gamestatus"] == "InGame");
            // The clip is read from the AudioPlayer's child named "Music". It must be the bought
            // track, fully loaded.
            var music = UnityEngine.Object.FindFirstObjectByType<AudioPlayer>().transform.Cast<Transform>().First(t => t.name == "Music").GetComponent<AudioSource>().clip;
            var gamePresence = Discord.Sdk.Client.LastPresence.State;
            // This end-of-time text only appears once the two-second match has run out.
            RunUntil("Zeit abgelaufen");
            HostRun.Shows("Spieler 1 (du)");
            HostRun.Click("quitButton");
            // After quitting, the presence must return to the menu values, and the stats page must
            // count one game.
            RunUntil("PLAY");
            HostRun.Click("navStatsButton", 3f);
            RunUntil("Games");

            Assert.Equal(("Nachtschicht", AudioDataLoadState.Loaded), (music.name, music.loadState));
            Assert.Equal(("InLobby", "In Lobby"), lobbyPresence);
            Assert.Equal("Limbo • 1 Players", gamePresence);
            Assert.Equal("AtMainMenu", SteamStandIn.RichPresence["gamestatus"]);
            Assert.Equal("In Menu", Discord.Sdk.Client.LastPresence.Details);
            Assert.Contains("1\nGames", HostRun.Text);
        }

        /// <summary>
        /// The wait limit is 30 seconds instead of RunUntil's default of 20.
        /// </summary>
        private static void RunUntil(string text, Func<bool> done = null) => HostRun.RunUntil(text, done, 30);
    }
}
