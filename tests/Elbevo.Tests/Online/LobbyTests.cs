using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elbevo.Server;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Elbevo.Tests.Online
{
    /// <summary>The two-user lobby job: Alice runs the program in this process, Bob the built host as a child
    /// process (the Steam stand-in holds one user per process), both on the server stand-in in this process and on
    /// one shared Steam folder. Bob gets host commands on stdin and is asked to `show` until his output holds the text.</summary>
    [Collection("Engine")]
    public class LobbyTests : IDisposable
    {
        private readonly string _steamDir = Directory.CreateTempSubdirectory("elbevo-lobby").FullName;
        private readonly ServerHost _server = ServerHost.Start(0, 0, "127.0.0.1");
        private readonly StringBuilder _bobLog = new StringBuilder();
        private Process _bob;

        public void Dispose()
        {
            _bob?.Kill(true);
            _bob?.WaitForExit();
            _server.Dispose();
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", null);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", null);
            SteamAPI.Init();
            Directory.Delete(_steamDir, true);
        }

        [Fact]
        public void GuestListsJoinsChangesAndLeavesTheLobby_AndSeesItClosedWhenTheHostLeaves()
        {
            AliceHostsALobby();
            StartBob();
            Bob("click ACCEPT", "tutorial first");
            Bob("click NO", "Find lobby");

            Bob("click lobbyListButton", "Alice (1/4)");
            Bob("click Join", "Team 2\nBob");
            Bob("click selfTeamNext_1", "Team 3\nBob");
            AliceSees("Team 3\nBob");
            HostRun.Click("slotTypeNext_2");
            HostRun.Click("lobbyTabRules");
            HostRun.Click("matchDurationNextButton");
            Assert.True(Driver.Set("friendlyFireToggle", "false"));
            HostRun.Click("lobbyTabPlayers");
            const string rules = "Classic  ·  10 min  ·  Friendly fire off";
            AliceSees(rules);
            HostRun.Shows("Bot 1");
            Bob("", "Bot 1", rules);

            BobUntil("click leaveCurrentLobbyButton", screen => screen.Contains("Find lobby") && !screen.Contains("LOBBY"), "the menu");
            RunUntil(() => !HostRun.Text.Contains("Bob"), "Bob gone from Alice's lobby");
            Bob("click lobbyListButton", "Alice (1/3)");
            Bob("click Join", "Bob\nPlayer");
            AliceSees("Bob");
            HostRun.Click("leaveCurrentLobbyButton");
            Bob("", "Lobby closed\nThe host has left. The lobby was closed.\nOK");
        }

        [Fact]
        public void InvitedPlayerStartsIntoTheHostsLobby()
        {
            AliceHostsALobby();
            // What Steam starts an invited friend's game with; Alice's rich presence offers it.
            StartBob(SteamStandIn.RichPresence["connect"].Split(' '));
            Bob("click ACCEPT", "LOBBY", "Team 1\nAlice\nTeam 2\nBob");
            AliceSees("Team 1\nAlice\nTeam 2\nBob");
            lock (_bobLog) Assert.DoesNotContain("tutorial first", _bobLog.ToString());
        }

        private void AliceHostsALobby()
        {
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", _steamDir);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_USER", "Alice");
            HostRun.StartOnlineToMenu(Path.Combine(_steamDir, "alice"), _server.Url);
            HostRun.Click("hostButton", 1f);
            HostRun.Click("confirmCreateLobbyButton");
            AliceSees("START");
        }

        /// <summary>Starts Bob's program with the given arguments besides the backend's address and takes him through
        /// the splash to the EULA.</summary>
        private void StartBob(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                ArgumentList = { typeof(Elbevo.Host.Program).Assembly.Location, "--api-url", _server.Url },
                Environment =
                {
                    ["ELBEVO_STEAM_DIR"] = _steamDir,
                    ["ELBEVO_STEAM_USER"] = "Bob",
                    ["XDG_DATA_HOME"] = Path.Combine(_steamDir, "bob"),
                },
            };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            _bob = Process.Start(start);
            _bob.OutputDataReceived += (_, e) => { lock (_bobLog) _bobLog.Append(e.Data).Append('\n'); };
            _bob.ErrorDataReceived += (_, e) => { lock (_bobLog) _bobLog.Append(e.Data).Append('\n'); };
            _bob.BeginOutputReadLine();
            _bob.BeginErrorReadLine();
            _bob.StandardInput.AutoFlush = true;
            Bob("wait 0.3\npress <Keyboard>/space\nwait 0.1\nrelease <Keyboard>/space", "ACCEPT");
        }

        private void Bob(string commands, params string[] texts) =>
            BobUntil(commands, screen => texts.All(screen.Contains), string.Join("', '", texts));

        /// <summary>Sends Bob the commands, then has him show his screen every quarter second (Alice's frames run
        /// meanwhile) until the last screen he showed since holds.</summary>
        private void BobUntil(string commands, Func<string, bool> holds, string what)
        {
            int from;
            lock (_bobLog) from = _bobLog.Length;
            _bob.StandardInput.WriteLine(commands);
            var nextShow = DateTime.UtcNow;
            var since = "";
            HostRun.RunUntil(() =>
            {
                if (DateTime.UtcNow >= nextShow)
                {
                    _bob.StandardInput.WriteLine("show");
                    nextShow = DateTime.UtcNow.AddSeconds(0.25);
                }
                lock (_bobLog) since = _bobLog.ToString(from, _bobLog.Length - from);
                // A screen ends in an empty line (show prints text that ends in a line break).
                var screens = since.Split("\n\n");
                return screens.Length > 1 && holds(screens[^2]);
            }, () => $"Bob's screen after '{commands}' is not '{what}':\n{since}");
        }

        private static void AliceSees(string text) => HostRun.RunUntil(text);

        private static void RunUntil(Func<bool> done, string what) => HostRun.RunUntil(done, () => what);
    }
}
