/*
 * Runs a single-player match. The constructors turn menu options into per-slot bot flags, teams
 * and a tick limit. Begin fills the shared match player list, builds the world and simulation, and
 * raises WorldInitialized and then Started. After that the caller drives each tick with DoStep and
 * PostTick. DoStep steps the simulation through a LocalIdProvider and remembers the world;
 * PostTick publishes a snapshot of it and raises GameOver once a match result exists.
 */
using System;
using System.Collections.Generic;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Runs the match simulation on the local machine with no networking or consensus.
    /// </summary>
    public class LocalGameSession : IGameSession
    {
        public event Action<World, int> WorldInitialized;
        public event Action Started;
        public event Action<MatchResult> GameOver;
        public event Action<int, ReconcileData> SnapshotAvailable;

        /// <summary>Arg for maxTicks meaning "effectively unlimited".</summary>
        public const int UnlimitedTicks = -1;

        private readonly string _localPlayerName;
        private readonly WeaponSetId _weaponSet;
        private readonly bool[] _botBases;
        private readonly byte[] _baseTeams;
        private readonly bool _friendlyFire;
        private readonly int _maxTicks;
        private readonly bool _spectator;

        private Simulation _simulation;
        private World _lastWorld;
        private bool _matchOver;

        /// <summary>
        /// Dev entry point: opponentCount is clamped to 1–3 and friendly fire is on. Base teams are
        /// left null, so Begin gives each player its own team, and no local name is set.
        /// </summary>
        public LocalGameSession(string mapName, WeaponSetId weaponSet, int opponentCount = 1,
            bool botOpponents = true, bool spectator = false, int maxTicks = 0)
            : this(mapName, weaponSet, BuildDevBotBases(opponentCount, botOpponents), null, true, maxTicks, spectator)
        {
        }

        /// <summary>
        /// Campaign entry point: botTeams supplies one team per bot, up to three, and null means no
        /// bots. A team of 0 is replaced by a default in BuildBaseTeams.
        /// </summary>
        public LocalGameSession(string mapName, WeaponSetId weaponSet, byte hostTeam, IReadOnlyList<byte> botTeams,
            bool friendlyFire, int maxTicks, bool spectator = false, string localPlayerName = null,
            byte startElbevo = 2)
            : this(mapName, weaponSet, BuildBotBases(botTeams?.Count ?? 0), BuildBaseTeams(hostTeam, botTeams),
                friendlyFire, maxTicks, spectator)
        {
            _localPlayerName = localPlayerName;
            _startElbevo = startElbevo;
        }

        /// <summary>
        /// The dev constructor never assigns this, so it keeps 2; the campaign constructor
        /// overwrites it after chaining.
        /// </summary>
        private readonly byte _startElbevo = 2;

        public IIdProvider IdProvider { get; private set; }
        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }
        public string MusicId { get; set; } = string.Empty;

        private LocalGameSession(string mapName, WeaponSetId weaponSet, bool[] botBases, byte[] baseTeams,
            bool friendlyFire, int maxTicks, bool spectator)
        {
            MapName = mapName;
            _weaponSet = weaponSet;
            _botBases = botBases;
            _baseTeams = baseTeams;
            _friendlyFire = friendlyFire;
            _maxTicks = ResolveMaxTicks(maxTicks);
            _spectator = spectator;
        }

        /// <summary>0 = the default limit; a negative value means no tick limit at all.</summary>
        private static int ResolveMaxTicks(int maxTicks)
        {
            // Example: -1 (UnlimitedTicks) gives 0, 0 gives 19200, and 500 stays 500.
            if (maxTicks < 0) return 0;
            return maxTicks > 0 ? maxTicks : 19200;
        }

        /// Base slots for the dev path: host plus the given number of AI opponents.
        private static bool[] BuildDevBotBases(int opponentCount, bool botOpponents)
        {
            // Even 0 opponents yields one, and 5 is clamped to 3, giving 4 slots with the host at
            // slot 0. When botOpponents is false, the extra slots are human slots.
            int bases = Mathf.Clamp(opponentCount, 1, 3) + 1;
            var isBot = new bool[bases];
            for (int i = 1; i < bases; i++)
            {
                isBot[i] = botOpponents;
            }

            return isBot;
        }

        /// Base slots for a solo campaign mission: host plus the given number of AI opponents.
        private static bool[] BuildBotBases(int botCount)
        {
            int bases = Mathf.Clamp(botCount, 0, 3) + 1;
            var isBot = new bool[bases];
            for (int i = 1; i < bases; i++)
            {
                isBot[i] = true;
            }

            return isBot;
        }

        /// Team per base slot: the host's team first, then each bot's.
        private static byte[] BuildBaseTeams(byte hostTeam, IReadOnlyList<byte> botTeams)
        {
            // Uses the same clamp as BuildBotBases, so both arrays have one entry per base; any
            // bots past the third are ignored.
            int bases = Mathf.Clamp(botTeams?.Count ?? 0, 0, 3) + 1;
            var teams = new byte[bases];
            teams[0] = hostTeam != 0 ? hostTeam : (byte)1;
            for (int i = 1; i < bases; i++)
            {
                byte team = botTeams[i - 1];
                // A bot with team 0 falls back to its slot number plus one, e.g. slot 2 gets team
                // 3, which is the same default Begin uses when there is no team array.
                teams[i] = team != 0 ? team : (byte)(i + 1);
            }

            return teams;
        }

        public void Begin()
        {
            // The host is slot 0 and player ids are the slot plus one, which makes the local
            // player id 1.
            LocalPlayerId = 1;

            int players = _botBases.Length;
            Game.MatchData.Instance.PlayerData = new List<PlayerData>(players);
            int botNumber = 0;
            for (var i = 0; i < players; i++)
            {
                // A spectator turns every slot into a bot, the host's included, so in that case
                // the bot names count across all slots.
                bool isBot = _spectator || _botBases[i];
                if (isBot) botNumber++;
                var player = new PlayerData
                {
                    Id = i + 1,
                    Name = isBot
                        ? $"Bot {botNumber}"
                        : (i == 0 && !string.IsNullOrWhiteSpace(_localPlayerName)
                            ? _localPlayerName
                            : $"Player {i + 1}"),
                    IsReady = true,
                    Team = _baseTeams != null ? _baseTeams[i] : (byte)(i + 1),
                    IsBot = isBot
                };
                if (!isBot)
                {
                    // Only human players take the equipped loadout, so every human slot, not just
                    // the host's, shows the same equipped items.
                    player.HelmetName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.Helmet);
                    player.FaceName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.Face);
                    player.BodyName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.Body);
                    player.LegsName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.Legs);
                    player.PlatformName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.Platform);
                    player.HouseName = Services.LoadoutData.GetEquippedItemId(Services.LoadoutSlot.House);
                }

                Game.MatchData.Instance.PlayerData.Add(player);
            }

            var world = WorldFactory.Build(MapName, players, _startElbevo, _weaponSet, _maxTicks,
                _baseTeams, _friendlyFire, _botBases, _spectator);
            // The AI map is baked before WorldInitialized is raised, so listeners receive a world
            // that is ready for bots.
            world.BakeAiMap();
            IdProvider = new LocalIdProvider();
            _simulation = new Simulation(Debug.Log, false, 64);

            WorldInitialized?.Invoke(world, LocalPlayerId);
            Started?.Invoke();
        }

        public void NotifyLoaded()
        {
            // Nothing to wait for: the world is already running.
        }

        public void DoStep(World world, Intent input)
        {
            SimulationStep.Run(_simulation, IdProvider, LocalPlayerId, world, input, null);
            // Kept for PostTick, which reads the snapshot and the match result from the last
            // stepped world.
            _lastWorld = world;
        }

        public void PreTick(int tick)
        {
            // No network to poll and no consensus window.
        }

        public World FlushFinalState()
        {
            return null; // No consensus to flush in single-player
        }

        public void PostTick(int tick)
        {
            // Until a step has run there is no world to report, and once GameOver has fired no
            // more snapshots are sent.
            if (_matchOver || _lastWorld == null) return;

            // The snapshot goes out before the result check, so the tick that ends the match still
            // produces one.
            SnapshotAvailable?.Invoke(tick, _lastWorld.CreateSnapshot());

            if (!_lastWorld.TryGetMatchResult(out byte winner, out Elbevo.Core.Networking.Types.Lobby.EndGameReason reason)) return;
            // Set before raising GameOver, so the event fires only once even though PostTick keeps
            // being called.
            _matchOver = true;
            Debug.Log($"Game over (local, winner: {winner}, reason: {reason})");
            GameOver?.Invoke(new MatchResult(winner, reason, _lastWorld.BuildScores()));
        }
    }

    /// <summary>
    /// Resolution of a solo round: the player's outcome plus per-player scores.
    /// </summary>
    public readonly struct MatchResult
    {
        public MatchResult(byte winnerId, EndGameReason reason, PlayerScore[] scores)
        {
            WinnerId = winnerId;
            Reason = reason;
            // A null score array becomes an empty one, so readers of Scores need no null check.
            Scores = scores ?? Array.Empty<PlayerScore>();
        }

        /// <summary>0 means a draw.</summary>
        public byte WinnerId { get; }
        public EndGameReason Reason { get; }
        public PlayerScore[] Scores { get; }
        public bool IsDraw => WinnerId == 0;
    }
}
