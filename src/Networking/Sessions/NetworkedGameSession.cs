/*
 * Runs the client side of a networked match. Begin registers handlers for server messages and
 * connects; GameInit builds the world and the Simulation that DoStep needs, so DoStep must not run
 * before GameInit. Incoming state snapshots are decoded against a 256-slot history, then queued
 * rather than applied. The tick loop calls PreTick, which runs Reconcile to apply the newest
 * queued snapshot and re-simulate on divergence, and PostTick, which sends recent inputs. Both
 * work on the caller-supplied world and input rings, indexed by tick modulo their length.
 */
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Game;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    public class NetworkedGameSession : IGameSession
    {
        private readonly NetworkManager _networkManager;
        private readonly IConnectionInfoProvider _connectionInfoProvider;
        private readonly TickDriver _tickDriver;
        /// <summary>
        /// Ring of worlds. A tick's world sits in slot tick % Length, so a slot is reused every
        /// Length ticks.
        /// </summary>
        private readonly World[] _stateData;
        /// <summary>
        /// Ring of inputs indexed like _stateData. A slot holds a given tick only if its _tick
        /// equals that tick.
        /// </summary>
        private readonly Intent[] _inputData;
        private readonly WorldRenderer _worldRenderer;

        public IIdProvider IdProvider { get; private set; }
        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }

        /// <summary>Musik-Id aus der GameInit; leer = Default.</summary>
        public string MusicId { get; private set; } = string.Empty;
        public event System.Action<World, int> WorldInitialized;
        public event System.Action Started;
        public event System.Action<MatchResult> GameOver;
        public event System.Action<int, ReconcileData> SnapshotAvailable;
        public event System.Action HelloReceived;

        /// <summary>
        /// Breite des Snapshot-Rings, gegen den eintreffende Delta-Snapshots aufgeloest werden.
        /// </summary>
        private const int ReceivedSnapshotHistory = 256;

        /// <summary>
        /// Wie viele aktuelle Eingaben jeder Sendevorgang mitschickt, damit verlorene Pakete nachgeholt werden.
        /// </summary>
        private const int InputRedundancyTicks = 10;

        /// <summary>
        /// Snapshots newer than the last reconciled tick wait here until Reconcile takes them at
        /// the start of a later tick.
        /// </summary>
        private readonly List<BroadcastGameStateMessage> _unreconciledSnapshots = new List<BroadcastGameStateMessage>();
        private int _id = -1;
        /// <summary>
        /// Starts at -1 so that the first snapshot, with tick 0 or higher, passes the check in
        /// HandleBroadcastGameState.
        /// </summary>
        private int _lastReconciledServerTick = -1;
        private readonly ReconcileData[] _receivedSnapshots = new ReconcileData[ReceivedSnapshotHistory];
        /// <summary>
        /// Records which tick each snapshot slot holds, with -1 meaning empty. Without it, a
        /// baseline of 300 (slot 44) could wrongly match a stored tick 44.
        /// </summary>
        private readonly int[] _receivedSnapshotTicks = Enumerable.Repeat(-1, ReceivedSnapshotHistory).ToArray();
        /// <summary>
        /// Sent to the server with every input packet as the newest tick received.
        /// </summary>
        private int _latestReceivedTick = -1;
        private Simulation _simulation;
        /// <summary>
        /// Makes GameOver fire at most once.
        /// </summary>
        private bool _matchOver;
        /// <summary>
        /// Reset on each GameInit, so NotifyLoaded sends readiness once per init.
        /// </summary>
        private bool _readySent;

        // Diagnose: Haeufigkeit und Ursache harter Resims, regelmaessig auf der Konsole
        private int _resimCount;
        private int _resimTickTotal;
        /// <summary>
        /// Starts at 0, so the first resim is logged at once.
        /// </summary>
        private float _nextResimReportAt;
        private readonly Dictionary<DivergenceReason, int> _resimReasons = new Dictionary<DivergenceReason, int>();

        public NetworkedGameSession(
            NetworkManager networkManager,
            IConnectionInfoProvider connectionInfoProvider,
            TickDriver tickDriver,
            World[] stateData,
            Intent[] inputData,
            WorldRenderer worldRenderer)
        {
            _networkManager = networkManager;
            _connectionInfoProvider = connectionInfoProvider;
            _tickDriver = tickDriver;
            _stateData = stateData;
            _inputData = inputData;
            _worldRenderer = worldRenderer;
        }

        public void Begin()
        {
            // All handlers are registered before Connect is called below.
            _networkManager.Register<SendHelloMessage>(MessageType.SendHello, HandleHelloMessage);
            _networkManager.Register<SendPlayerJoinedMessage>(MessageType.SendPlayerJoined, HandlePlayerJoinedMessage);
            _networkManager.Register<SendPlayerLeftMessage>(MessageType.SendPlayerLeft, HandlePlayerLeftMessage);
            _networkManager.Register<SendGameInitMessage>(MessageType.SendGameInit, HandleGameInitMessage);
            _networkManager.Register<GoMessage>(MessageType.Go, HandleGoMessage);
            _networkManager.Register<EndGameMessage>(MessageType.EndGame, HandleEndGameMessage);
            _networkManager.Register<BroadcastGameStateMessage>(MessageType.SendGameState, HandleBroadcastGameState);

            var con = _connectionInfoProvider.GetGameServerInfo();
            _networkManager.Connect(con.Ip, con.Port, con.JoinTicket);
        }

        private void HandleHelloMessage(int id, SendHelloMessage message)
        {
            // Replaces the player list with a copy of the lobby list; join and leave messages then
            // change it in place.
            MatchData.Instance.PlayerData = new List<PlayerData>(message.LobbyData.Players);
            // Only _id is set here; LocalPlayerId stays unset until GameInit.
            _id = message.Id;
            IdProvider = new NetworkIdProvider();
            Debug.Log("Hello Handled " + _id);
            HelloReceived?.Invoke();
        }

        private void HandlePlayerJoinedMessage(int id, SendPlayerJoinedMessage message)
        {
            // Appended without a check, so a repeated join message adds a duplicate entry.
            MatchData.Instance.PlayerData.Add(message.PlayerData);
        }

        private void HandlePlayerLeftMessage(int id, SendPlayerLeftMessage message)
        {
            // Removes every entry with that id; an unknown id changes nothing.
            MatchData.Instance.PlayerData.RemoveAll(n => n.Id == message.Id);
        }

        private void HandleGameInitMessage(int id, SendGameInitMessage message)
        {
            _id = message.Id;
            LocalPlayerId = _id;
            IdProvider = new NetworkIdProvider();
            // Replaces the list built from Hello and join/leave messages with the players listed
            // in the init message.
            MatchData.Instance.PlayerData = message.PlayerData.Select(n => new PlayerData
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
                IsBot = n._isBot
            }).ToList();
            MapName = message.MapName;
            MusicId = message.MusicId ?? string.Empty;

            // The team and bot arrays follow the order of message.PlayerData, as does the player
            // count.
            var world = WorldFactory.Build(message.MapName, message.PlayerData.Length, message.StartElbevo,
                message.WeaponSet, message.MaxTicks,
                message.PlayerData.Select(n => n._team).ToArray(), message.FriendlyFire,
                message.PlayerData.Select(n => n._isBot).ToArray());

            // DoStep and Resim use this instance, so stepping needs a prior GameInit.
            _simulation = new Simulation(Debug.Log);

            // Bereitschaft wird erst gemeldet, wenn der Client geladen hat (NotifyLoaded).
            _readySent = false;
            WorldInitialized?.Invoke(world, LocalPlayerId);
        }

        /// <summary>
        /// Meldet dem Server einmalig Bereitschaft, sobald der Level geladen ist.
        /// </summary>
        public void NotifyLoaded()
        {
            // Repeated calls send nothing more until the next GameInit resets the flag.
            if (_readySent) return;
            _readySent = true;
            _networkManager.SendToServer(new NotifyIsReadyMessage());
        }

        private void HandleGoMessage(int id, GoMessage message)
        {
            UnityEngine.Debug.Log("Go received");
            Started?.Invoke();
        }

        private void HandleEndGameMessage(int id, EndGameMessage message)
        {
            // A second end message is ignored.
            if (_matchOver) return;
            _matchOver = true;
            Debug.Log($"Game over received (winner: {message.WinnerId}, reason: {message.Reason})");
            GameOver?.Invoke(new MatchResult(message.WinnerId, message.Reason, message.Scores));
        }

        private void HandleBroadcastGameState(int id, BroadcastGameStateMessage message)
        {
            // Delta-Snapshots werden gegen ihre Basis aus dem Ring dekodiert.
            if (message.NeedsBaseline)
            {
                // Example: baseline tick 513 gives slot 513 % 256 = 1.
                var slot = message.BaselineTick % ReceivedSnapshotHistory;
                // The negative check comes first, so a negative slot is never used as an index.
                if (message.BaselineTick < 0 || _receivedSnapshotTicks[slot] != message.BaselineTick)
                {
                    return; // die Basis kam nie an — den Snapshot greift der naechste ab, statt zu raten
                }

                try
                {
                    // The stored baseline state for that slot is passed to DecodeDelta.
                    message.DecodeDelta(_receivedSnapshots[slot]);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"Delta-Snapshot {message.Tick} gegen {message.BaselineTick} nicht lesbar: {e.Message}");
                    // An unreadable delta is neither stored nor queued, so it can never serve as a
                    // baseline.
                    return;
                }
            }

            // Late snapshots are stored as well. Tick 260 overwrites slot 4, which may hold tick
            // 4.
            var ownSlot = message.Tick % ReceivedSnapshotHistory;
            _receivedSnapshots[ownSlot] = message.GameState;
            _receivedSnapshotTicks[ownSlot] = message.Tick;
            // Only a tick newer than any seen before raises SnapshotAvailable; out-of-order older
            // ones are stored silently.
            if (message.Tick > _latestReceivedTick)
            {
                _latestReceivedTick = message.Tick;
                SnapshotAvailable?.Invoke(message.Tick, message.GameState); // neuer Server-Stand — auch für Zuschauer
            }

            // Older or already reconciled snapshots stay usable as delta baselines but are not
            // queued.
            if (message.Tick <= _lastReconciledServerTick) return;

            // Ohne Zeitstempel wird die Zeitbasis nicht nachgefuehrt.
            if (message.TimeStamp != 0)
            {
                var tickBefore = _tickDriver.CurrentTick;
                // DriftTick gets the server tick and the local time minus the message timestamp.
                _tickDriver.DriftTick(message.Tick, Time.timeSinceLevelLoad - message.TimeStamp);

                // Hat TickDriver Ticks uebersprungen, werden sie aus dem letzten Zustand aufgefuellt.
                if (_tickDriver.CurrentTick > tickBefore)
                {
                    // Ticks from tickBefore up to the new current tick had no world computed, so
                    // they are filled.
                    FillSkippedTicks(tickBefore, _tickDriver.CurrentTick);
                }
            }
            // Queue order does not matter; Reconcile and FlushFinalState pick the highest tick.
            _unreconciledSnapshots.Add(message);

            // NICHT hier resimmen: Reconcile laeuft zu Beginn des naechsten Ticks (PreTick), bevor simuliert wird.
        }

        /// <summary>
        /// Fuellt die Ticks, die TickDriver uebersprungen hat, mit Kopien des letzten Zustands.
        /// </summary>
        private void FillSkippedTicks(int firstSkipped, int nextTick)
        {
            // Adding Length keeps the index non-negative when firstSkipped is 0.
            var previous = _stateData[(firstSkipped - 1 + _stateData.Length) % _stateData.Length];
            // Caps the fill at Length-1 ticks so no slot is written twice. Example: Length 64,
            // skip from 10 to 100 fills 37..99, seeded from slot 9.
            for (var tick = System.Math.Max(firstSkipped, nextTick - (_stateData.Length - 1)); tick < nextTick; tick++)
            {
                var current = _stateData[tick % _stateData.Length];
                // Each copy is stamped with its own tick, and the next tick copies from it.
                current.CopyFrom(previous, tick);
                previous = current;
            }
        }

        public void DoStep(World world, Intent input)
        {
            // The order of the step lives in SimulationStep.Run; here it never gets an event
            // source.
            SimulationStep.Run(_simulation, IdProvider, LocalPlayerId, world, input);
        }

        /// <summary>Wird vom Tick-Loop aufgerufen: vor Simulation (Bestaetigungen einspielen), nach Simulation (Input senden).</summary>
        public void PreTick(int tick)
        {
            // Reconcile has to run before this tick's simulation, because it may re-simulate the
            // ticks below it.
            Reconcile(tick);
        }

        public void PostTick(int tick)
        {
            SendInputToServer(tick);
        }

        /// <summary>
        /// Schickt die Eingaben der letzten InputRedundancyTicks Ticks mit, damit verlorene Pakete nachgeholt
        /// werden, zusammen mit dem Zeitstempel und dem zuletzt empfangenen Server-Tick.
        /// </summary>
        private void SendInputToServer(int tick)
        {
            var inputs = new List<Intent>(InputRedundancyTicks);
            for (var i = 0; i < InputRedundancyTicks; i++)
            {
                // Example: tick 50 samples ticks 41..50, oldest first.
                var sampledTick = tick - (InputRedundancyTicks - 1 - i);
                // Adding Length keeps early ticks valid: tick 3 samples -6, which wraps into the
                // ring, provided Length is at least 10.
                var input = _inputData[(sampledTick + _inputData.Length) % _inputData.Length];
                // Rejects slots never written (negative) or holding a tick from another lap of the
                // ring.
                if (input._tick >= 0 && input._tick <= tick && input._tick > tick - InputRedundancyTicks)
                {
                    inputs.Add(input);
                }
            }

            // Sends the local time and the newest received server tick along with the inputs.
            _networkManager.SendToServer(new ReplicateData(inputs, Time.timeSinceLevelLoad, _latestReceivedTick));
        }

        private void Resim(int tick)
        {
            // Adding Length covers tick 0, whose predecessor wraps to the last slot.
            var lastWorld = _stateData[((tick - 1) + _stateData.Length) % _stateData.Length];
            var currentWorld = _stateData[(tick + _stateData.Length) % _stateData.Length];

            // The world is rebuilt from the previous tick and stepped again, so each resim depends
            // on the one before.
            currentWorld.CopyFrom(lastWorld, tick);
            DoStep(currentWorld, GetResimInput(tick));
        }

        /// <summary>
        /// Eingabe für die Wiederholung eines Schritts: die des Ticks selbst, sonst die letzte bekannte ohne
        /// einmalige Aktionen, sonst eine leere.
        /// </summary>
        private Intent GetResimInput(int tick)
        {
            // The slot may hold another lap's tick, so _tick is compared below.
            var input = _inputData[tick % _inputData.Length];
            if (input._tick == tick)
            {
                return input;
            }

            // Looks back at most Length-1 ticks and never below tick 0. WithoutOneShots keeps
            // one-time actions from repeating.
            for (var behind = 1; behind < _inputData.Length && tick - behind >= 0; behind++)
            {
                var earlier = _inputData[(tick - behind) % _inputData.Length];
                if (earlier._tick == tick - behind)
                {
                    return earlier.WithoutOneShots();
                }
            }

            // With no input found, an empty intent stamped with this tick is used.
            return new Intent { _tick = tick };
        }

        private void ReportResim(DivergenceReason reason, int tickSpan)
        {
            _resimCount++;
            _resimTickTotal += tickSpan;
            // TryGetValue leaves count at 0 for a reason not seen before.
            _resimReasons.TryGetValue(reason, out var count);
            _resimReasons[reason] = count + 1;

            // Counts always grow and are never reset; the log runs at most once every 5 seconds
            // and shows totals.
            if (Time.timeSinceLevelLoad < _nextResimReportAt) return;
            _nextResimReportAt = Time.timeSinceLevelLoad + 5f;

            var breakdown = string.Join(", ", _resimReasons.OrderByDescending(n => n.Value).Select(n => $"{n.Key}={n.Value}"));
            // The average is ticks per resim, e.g. 3 resims over 12 ticks gives 4.0. The count is
            // at least 1 here.
            Debug.Log($"[Netcode] Resims: {_resimCount} (im Schnitt {(float)_resimTickTotal / _resimCount:0.0} Ticks) | " +
                      $"{breakdown} | harte Zeitspruenge: {_tickDriver.HardResyncCount} | " +
                      $"Aufhol-Bremse: {_tickDriver.CatchUpOverflowCount}x, {_tickDriver.DroppedCatchUpTicks} Ticks verworfen");
        }

        private void Reconcile(int clientTick)
        {
            // Only snapshots strictly older than clientTick qualify; one for clientTick or later
            // stays queued.
            var readySnapshots = _unreconciledSnapshots.Where(n => n.Tick < clientTick).ToList();
            if (!readySnapshots.Any()) return;
            // Only the newest ready snapshot is applied; older ready ones are dropped at the end.
            var serverSnapshot = readySnapshots.OrderBy(n => n.Tick).Last();

            var serverTick = serverSnapshot.Tick;
            var data = serverSnapshot.GameState;
            _lastReconciledServerTick = serverTick;

            // The client's own world for the server tick, compared against the server data.
            var serverWorld = _stateData[serverTick % _stateData.Length];
            serverWorld.ConfirmPredictedSpawns(data); // EntityIds bewusst auf dem Client gewaehlt → Erwartete als bestaetigt markieren (keine Waise)

            // Vom Server ausgelöste (statistik-/audiowirksame) Ereignisse der Tick-Spanne ausführen.
            _worldRenderer.ExecuteOtherEvents(data, LocalPlayerId);

            // Die Felder des eigenen Spielers bleiben auf den Client-Werten.
            serverWorld.ApplyUnpredicted(data, (byte)LocalPlayerId);

            DivergenceReason reason = default;
            // IsDifferent fills in reason when it reports a divergence.
            if (serverWorld.IsDifferent(data, ref reason))
            {
                // Example: server 100, client 105 logs a span of 5 and re-simulates 101..104.
                ReportResim(reason, clientTick - serverTick);
                // The snapshot is written into the server tick's world before re-simulating from
                // it.
                serverWorld.ApplyDeltaSnapshot(data);

                // clientTick ist der noch zu simulierende Tick — ihn simuliert der Scheduler erst danach
                // mit der frisch vorhandenen Eingabe, also zaehlt er hier nicht mit.
                for (var iter = serverTick + 1; iter < clientTick; iter++)
                {
                    Resim(iter);
                }
            }

            // Unbestaetigte Ticks: unpredicted-Felder der letzten Bestaetigung uebernehmen statt
            // sich auf den lokalen Schaetzwert zu verlassen. O(1) pro Tick — keine volle Kopie.
            for (var iter = serverTick + 1; iter < clientTick; iter++)
            {
                // Runs whether or not a resim happened, so even unchanged predictions take the
                // confirmed values.
                _stateData[iter % _stateData.Length].ApplyUnpredicted(data, (byte)LocalPlayerId);
            }

            // Newer queued snapshots stay for a later tick.
            _unreconciledSnapshots.RemoveAll(s => s.Tick <= serverTick);
        }

        /// <summary>
        /// Spielt die neueste noch nicht eingespielte Server-Bestätigung ein und gibt die Welt dieses Ticks
        /// zurück; ohne ausstehende Bestätigung null.
        /// </summary>
        public World FlushFinalState()
        {
            // With nothing queued, returns null.
            if (!_unreconciledSnapshots.Any()) return null;

            // Applied directly, with no divergence check and no resim of later ticks.
            var latest = _unreconciledSnapshots.OrderBy(n => n.Tick).Last();
            var serverTick = latest.Tick;
            var data = latest.GameState;

            var world = _stateData[serverTick % _stateData.Length];
            world.ConfirmPredictedSpawns(data);
            world.ApplyDeltaSnapshot(data);

            // Every queued snapshot is dropped, including any older than the one applied.
            _unreconciledSnapshots.Clear();
            return world;
        }
    }
}
