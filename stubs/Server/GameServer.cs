// Stand-in for the game's dedicated match server (no source counterpart): one match on its own LiteNetLib port,
// driven by the project's own Core simulation, messages and codecs. Order as NetworkedGameSession expects it:
// Hello (+ PlayerJoined/PlayerLeft) while players connect, GameInit once all expected players are in, Go once
// all are ready, then a snapshot per tick to each client against its acknowledged tick, and EndGame with scores.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Networking.Sessions;

namespace Elbevo.Server
{
    public sealed class GameServer : ITickEventSource, IDisposable
    {
        public const int TickRate = 64;
        private const int Ring = 256;
        private const double StartAfterFirstSeconds = 20;
        private const double AbandonSeconds = 60;
        private const double GoTimeoutSeconds = 60;
        private const double LingerSeconds = 2;

        /// <summary>One base: a human with its join ticket, or a bot (Ticket null).</summary>
        public sealed class Slot
        {
            public string Ticket;
            public PlayerData Data;
            public int Connection = -1;
            public bool Ready;
            public float TimeStamp;
            public int Ack = -1;
            public readonly Intent[] Inputs = Enumerable.Repeat(new Intent { _tick = -1 }, Ring).ToArray();
            public bool IsHuman => Ticket != null;
        }

        public sealed class Result
        {
            public byte WinnerId;
            public EndGameReason Reason;
            public PlayerScore[] Scores;
            public int Ticks;
            /// <summary>Humans not connected at the end (left or never came).</summary>
            public HashSet<string> LeftTickets;
        }

        private enum Phase { Waiting, Loading, Running, Over }

        private readonly NetworkManager _net = new NetworkManager(new LiteNetTransport());
        private readonly List<Slot> _slots;
        private readonly List<Slot> _humans;
        private readonly World _world;
        private readonly Elbevo.Core.ECS.Simulation _simulation = new Elbevo.Core.ECS.Simulation(Console.WriteLine, false, TickRate);
        private readonly ServerIdProvider _ids = new ServerIdProvider();
        private readonly ReconcileData[] _history = new ReconcileData[Ring];
        private readonly int[] _historyTicks = Enumerable.Repeat(-1, Ring).ToArray();
        private readonly SendGameInitMessage _init;
        private readonly Action<Result> _onEnd;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Thread _thread;
        private volatile bool _stop;
        private Phase _phase;
        private double _phaseSince;
        private double _firstConnectAt = -1;
        private int _tick;

        public int Port { get; }

        /// <summary>Builds the world (an unknown map throws) and listens; port 0 picks one, a busy port throws.
        /// onEnd gets the result, or null when nobody came.</summary>
        public GameServer(string address, int port, string mapName, WeaponSetId weaponSet, int maxTicks, bool friendlyFire,
            byte startElbevo, string musicId, List<Slot> slots, Action<Result> onEnd)
        {
            _slots = slots;
            _humans = slots.Where(s => s.IsHuman).ToList();
            _onEnd = onEnd;
            _world = WorldFactory.Build(mapName, slots.Count, startElbevo, weaponSet, maxTicks,
                slots.Select(s => s.Data.Team).ToArray(), friendlyFire, slots.Select(s => !s.IsHuman).ToArray());
            _world.BakeAiMap();

            var init = slots.Select(s => new InitPlayerData
            {
                _id = (byte)s.Data.Id, _team = s.Data.Team, _isBot = s.Data.IsBot, _playerName = s.Data.Name,
                _helmetName = s.Data.HelmetName, _faceName = s.Data.FaceName, _bodyName = s.Data.BodyName,
                _legsName = s.Data.LegsName, _platformName = s.Data.PlatformName, _houseName = s.Data.HouseName,
            }).ToArray();
            _init = new SendGameInitMessage(mapName, init, startElbevo, 0, weaponSet, maxTicks, friendlyFire, musicId);

            _net.OnClientConnected += OnConnected;
            _net.OnClientDisconnected += OnDisconnected;
            _net.Register<StartGameMessage>(MessageType.StartGame, (id, _) => { if (SlotOf(id) != null && _phase == Phase.Waiting) SendGameInit(); });
            _net.Register<NotifyIsReadyMessage>(MessageType.NotifyIsReady, OnReady);
            _net.Register<ReplicateData>(MessageType.Replicate, OnInput);

            Port = _net.Listen(address, port, key =>
            {
                if (_phase == Phase.Waiting && _humans.Any(h => h.Ticket == key && h.Connection < 0)) return true;
                Log($"refused a connection (join ticket '{key}')");
                return false;
            });
            if (Port == 0)
            {
                _net.Disconnect();
                throw new InvalidOperationException($"Der Spielserver-Port {port} ist belegt.");
            }

            Log($"match on {mapName}: {string.Join(", ", slots.Select(s => $"{s.Data.Id}:{s.Data.Name}/{s.Data.Team}"))}");
            _thread = new Thread(Run) { IsBackground = true, Name = "GameServer " + Port };
            _thread.Start();
        }

        public void Dispose() => _stop = true;

        private double Now => _clock.Elapsed.TotalSeconds;

        private void Run()
        {
            while (!_stop)
            {
                _net.Poll();
                Update();
                Thread.Sleep(1);
            }
            _net.Disconnect();
        }

        private void Update()
        {
            var elapsed = Now - _phaseSince;
            switch (_phase)
            {
                case Phase.Waiting:
                    if (_firstConnectAt < 0 && elapsed > AbandonSeconds)
                    {
                        Log("nobody connected");
                        Over(null);
                    }
                    else if (_firstConnectAt >= 0 && Now - _firstConnectAt > StartAfterFirstSeconds)
                    {
                        SendGameInit();
                    }
                    break;
                case Phase.Loading:
                    if (elapsed > GoTimeoutSeconds) SendGo();
                    break;
                case Phase.Running:
                    // Catch up at most a few ticks per pass.
                    var due = (int)(elapsed * TickRate) + 1;
                    for (var n = 0; n < 8 && _tick < due && _phase == Phase.Running; n++) Step();
                    break;
                case Phase.Over:
                    if (elapsed > LingerSeconds) _stop = true;
                    break;
            }
        }

        private void OnConnected(int connection)
        {
            var key = _net.GetConnectionKey(connection);
            var slot = _humans.FirstOrDefault(h => h.Ticket == key && h.Connection < 0);
            if (slot == null) return;
            slot.Connection = connection;
            if (_firstConnectAt < 0) _firstConnectAt = Now;
            Log($"{slot.Data.Name} connected");

            var hello = new SendHelloMessage { Id = slot.Data.Id };
            hello.LobbyData.Players.AddRange(_slots.Where(s => !s.IsHuman || s.Connection >= 0).Select(s => s.Data));
            _net.Send(connection, hello);
            foreach (var other in _humans.Where(h => h != slot && h.Connection >= 0))
                _net.Send(other.Connection, new SendPlayerJoinedMessage { PlayerData = slot.Data });

            if (_humans.All(h => h.Connection >= 0)) SendGameInit();
        }

        private void OnDisconnected(int connection)
        {
            var slot = SlotOf(connection);
            if (slot == null) return;
            slot.Connection = -1;
            Log($"{slot.Data.Name} disconnected");
            if (_phase == Phase.Waiting)
            {
                foreach (var other in _humans.Where(h => h.Connection >= 0))
                    _net.Send(other.Connection, new SendPlayerLeftMessage { Id = slot.Data.Id });
                if (_humans.All(h => h.Connection < 0)) _firstConnectAt = -1;
            }
            else if (_phase != Phase.Over && _humans.All(h => h.Connection < 0))
            {
                End(0, EndGameReason.HostDisconnected);
            }
            else if (_phase == Phase.Loading && _humans.Where(h => h.Connection >= 0).All(h => h.Ready))
            {
                SendGo();
            }
        }

        private void SendGameInit()
        {
            if (_phase != Phase.Waiting) return;
            SetPhase(Phase.Loading);
            foreach (var human in _humans.Where(h => h.Connection >= 0))
            {
                _net.Send(human.Connection, new SendGameInitMessage(_init.MapName, _init.PlayerData, _init.StartElbevo,
                    (byte)human.Data.Id, _init.WeaponSet, _init.MaxTicks, _init.FriendlyFire, _init.MusicId));
            }
            Log("GameInit sent");
        }

        private void OnReady(int connection, NotifyIsReadyMessage message)
        {
            var slot = SlotOf(connection);
            if (slot == null) return;
            slot.Ready = true;
            if (_phase == Phase.Loading && _humans.Where(h => h.Connection >= 0).All(h => h.Ready)) SendGo();
        }

        private void SendGo()
        {
            SetPhase(Phase.Running);
            foreach (var human in _humans.Where(h => h.Connection >= 0)) _net.Send(human.Connection, new GoMessage());
            Log("Go");
        }

        private void OnInput(int connection, ReplicateData message)
        {
            var slot = SlotOf(connection);
            if (slot == null) return;
            slot.TimeStamp = message.TimeStamp;
            slot.Ack = Math.Max(slot.Ack, message.LatestReceivedTick);
            // Inputs for ticks already simulated come too late and are dropped.
            foreach (var input in message.Inputs)
                if (input._tick >= _tick && input._tick < _tick + Ring) slot.Inputs[input._tick % Ring] = input;
        }

        private void Step()
        {
            var tick = _tick;
            _world.CopyFrom(_world, tick);
            var first = _humans[0];
            // The first human goes through Decide in SimulationStep; the others in ApplyEvents below.
            SimulationStep.Run(_simulation, _ids, first.Data.Id, _world, InputOf(first, tick), this);

            var snapshot = _world.CreateSnapshot();
            _history[tick % Ring] = snapshot;
            _historyTicks[tick % Ring] = tick;
            foreach (var human in _humans.Where(h => h.Connection >= 0))
            {
                var ack = human.Ack;
                var baseline = ack >= 0 && ack < tick && tick - ack < Ring && _historyTicks[ack % Ring] == ack ? _history[ack % Ring] : null;
                _net.Send(human.Connection, new BroadcastGameStateMessage(tick, snapshot, ack, baseline, human.TimeStamp));
            }
            _tick++;

            if (_world.TryGetMatchResult(out var winner, out var reason)) End(winner, reason);
        }

        void ITickEventSource.ApplyEvents(World world)
        {
            foreach (var human in _humans.Skip(1))
                _simulation.Decide(world, (byte)human.Data.Id, InputOf(human, world._tick));
        }

        /// <summary>The tick's own input, else the nearest earlier one without one-shots, else none (as the client resims).</summary>
        private static Intent InputOf(Slot slot, int tick)
        {
            var input = slot.Inputs[tick % Ring];
            if (input._tick == tick) return input;
            for (var behind = 1; behind < Ring && tick - behind >= 0; behind++)
            {
                var earlier = slot.Inputs[(tick - behind) % Ring];
                if (earlier._tick == tick - behind) return earlier.WithoutOneShots();
            }
            return new Intent { _tick = tick };
        }

        private void End(byte winner, EndGameReason reason)
        {
            // Recorded before the players hear of it, so the stats are there when they ask.
            var end = new EndGameMessage { WinnerId = winner, Reason = reason, Scores = _world.BuildScores() };
            Over(new Result
            {
                WinnerId = winner, Reason = reason, Scores = end.Scores, Ticks = _tick,
                LeftTickets = new HashSet<string>(_humans.Where(h => h.Connection < 0).Select(h => h.Ticket)),
            });
            foreach (var human in _humans.Where(h => h.Connection >= 0)) _net.Send(human.Connection, end);
            Log($"EndGame winner {winner} ({reason}) after {_tick} ticks");
        }

        private void Over(Result result)
        {
            SetPhase(Phase.Over);
            _onEnd(result);
        }

        private void SetPhase(Phase phase)
        {
            _phase = phase;
            _phaseSince = Now;
        }

        private Slot SlotOf(int connection) => _humans.FirstOrDefault(h => h.Connection == connection);

        private void Log(string text) => Console.WriteLine($"[game {Port}] {text}");

        /// <summary>Real ids for every spawn (as LocalIdProvider), and projectile PredictionIds exactly as the
        /// clients' NetworkIdProvider makes them, so a client's predicted projectile is taken over.</summary>
        private sealed class ServerIdProvider : IIdProvider
        {
            private readonly Elbevo.Networking.LocalIdProvider _local = new Elbevo.Networking.LocalIdProvider();
            private readonly byte[] _perOwner = new byte[256];

            public void ProcessSpawnsAndDespawns(World world)
            {
                Array.Clear(_perOwner, 0, _perOwner.Length);
                foreach (var spawn in world._spawnEvents.OfType<ProjectileSpawnEvent>())
                {
                    var prediction = spawn.PlayerId is byte owner
                        ? new PredictionId { _tick = world._tick, _predictionId = ++_perOwner[owner], _ownerId = owner }
                        : new PredictionId { _tick = world._tick };
                    var id = world.GetFreeId();
                    if (id == 0) continue;
                    if (!world.SpawnProjectile(id, spawn.Position, spawn.LinearVelocity, spawn.Type, prediction,
                            spawn.PlayerId.GetValueOrDefault(), spawn.OwnerIsSuper, spawn.FromTower))
                        world.ReturnFreeId(id);
                }
                world._spawnEvents.RemoveAll(e => e is ProjectileSpawnEvent);
                _local.ProcessSpawnsAndDespawns(world);
            }
        }
    }
}
