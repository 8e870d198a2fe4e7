/*
 * Advances a match world by one tick through methods that the caller runs in a fixed order:
 * Decide, then BuildSensors, then System, then Simulate. Decide remembers the last world and tick
 * it saw. The first call for a tick clears the tick's events, applies that caller's input and sets
 * an intent for every other hellmet. Later calls for the same tick only apply their own player's
 * input. All positions and velocities are scaled by the fixed step _dt. Rules that spawn or end
 * the match run only when client prediction is off.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;

namespace Elbevo.Core.ECS
{
    /// <summary>
    /// The match rules. One step (SimulationStep): Decide (input and bots) → BuildSensors → System (rules that
    /// spawn, despawn or score) → id provider → Simulate (motion). Every event that needs an id is raised before
    /// the id provider runs. With clientPrediction (the networked client) bots, deaths, respawns and the match end
    /// are left to the server.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// Horizontal speed in units per second, applied as a velocity that Simulate multiplies by
        /// _dt.
        /// </summary>
        private const float HellmetSpeed = 5f;
        private const float JumpSpeed = 8f;
        private const float Gravity = 25f;
        /// <summary>
        /// The highest rise in ground a walking hellmet can climb in one move; CanEnter uses it.
        /// </summary>
        private const float StepHeight = 0.55f;
        /// <summary>
        /// Pickup radius, compared squared against flat distance in BuildSensors.
        /// </summary>
        private const float BoxRange = 1.6f;

        private readonly Action<string> _log;
        private readonly bool _clientPrediction;
        private readonly float _dt;
        /// <summary>
        /// Together with _decidedTick, detects whether Decide has already run for this world and
        /// tick.
        /// </summary>
        private World _decidedWorld;
        private int _decidedTick;

        public Simulation(Action<string> log, bool clientPrediction = true, int tickRate = 64)
        {
            _log = log;
            _clientPrediction = clientPrediction;
            // One tick's duration in seconds; the default 64 gives 0.015625.
            _dt = 1f / tickRate;
        }

        /// <summary>
        /// Applies the intent to the local base's active hellmet (or its vehicle) and lets the bots decide for every
        /// other hellmet they drive. A second call for the same world and tick (another player) applies only its input.
        /// </summary>
        public void Decide(World world, byte localPlayerId, Intent input)
        {
            // A different world instance or a new tick makes this the first call, which alone
            // clears events and runs the loop below.
            bool first = _decidedWorld != world || _decidedTick != world._tick;
            _decidedWorld = world;
            _decidedTick = world._tick;
            if (first) world.ClearTickEvents();

            BaseState local = default;
            byte activeId = 0;
            // Only a non-spectator human base with an active hellmet applies input; activeId stays
            // 0 otherwise.
            if (!world._spectator && world.GetBaseById(localPlayerId, ref local) && !world.IsBot(localPlayerId) && local._activeHellmetIndex >= 0)
            {
                activeId = local._hellmetIds[local._activeHellmetIndex];
                HellmetState active = default;
                // GetHellmetById yields an index; ApplyIntent returns at once for a negative one.
                ApplyIntent(world, world.GetHellmetById(activeId, ref active), input, true);
            }

            // Later calls stop here, so bots think and idle hellmets are stopped once per tick.
            if (!first) return;
            for (int i = 0; i < world._hellmetCount; i++)
            {
                ref var h = ref world._elbevo[i];
                if (h._id == activeId) continue;
                // On the server, bot-driven hellmets get a bot intent. Otherwise a hellmet outside
                // a vehicle loses its horizontal speed but keeps Y, so it still falls. A later
                // Decide call for that hellmet's player sets its velocity again.
                if (!_clientPrediction && IsAiDriven(world, h))
                    ApplyIntent(world, i, Bots.Think(world, i, _dt), false);
                else if (h._vehicleId == 0)
                    h._linearVelocity = new Vector3(0f, h._linearVelocity.Y, 0f);
            }
        }

        /// <summary>Bot bases drive all their hellmets; a player's base only the ones not under control.</summary>
        private static bool IsAiDriven(World world, in HellmetState h)
        {
            if (world.IsBot(h._baseId)) return true;
            // Base ids are 1-based positions in _bases.
            ref var owner = ref world._bases[h._baseId - 1];
            return owner._activeHellmetIndex < 0 || owner._hellmetIds[owner._activeHellmetIndex] != h._id;
        }

        /// <summary>Per-tick values not carried in snapshots: the box each hellmet would pick up.</summary>
        public void BuildSensors(World world)
        {
            for (int i = 0; i < world._hellmetCount; i++)
            {
                ref var h = ref world._elbevo[i];
                // Cleared every tick, so a hellmet that is skipped below reports no box.
                h._boxInRangeId = 0;
                if (h._carryingBoxId != 0 || h._vehicleId != 0 || h._health <= 0) continue;
                float best = BoxRange * BoxRange;
                for (int b = 0; b < world._boxCount; b++)
                {
                    ref var box = ref world._boxes[b];
                    // Only grounded boxes that no hellmet holds and no base owns can be picked up.
                    if (box._hellmetId != 0 || box._baseId != 0 || !box._isGrounded) continue;
                    // Boxes more than 2 units above or below the feet are ignored; the box's Y is
                    // lowered by 0.5 first.
                    if (MathF.Abs(box._position.Y - 0.5f - h._position.Y) > 2f) continue;
                    float d = Flat(box._position - h._position).LengthSquared();
                    // Keeps the nearest box. Because of `<=`, a later box at an equal distance
                    // wins. A box 1.2 away gives d = 1.44, which is within 2.56.
                    if (d <= best)
                    {
                        best = d;
                        h._boxInRangeId = box._id;
                    }
                }
            }
        }

        /// <summary>The rules of one tick that raise events: timers, boxes, items, projectiles, towers, bases, match end.</summary>
        public void System(World world)
        {
            for (int i = 0; i < world._baseCount; i++)
                if (world._bases[i]._protectionTicks > 0) world._bases[i]._protectionTicks--;
            for (int i = 0; i < world._hellmetCount; i++)
                if (world._elbevo[i]._cooldownTicks > 0) world._elbevo[i]._cooldownTicks--;
            for (int i = 0; i < world._vehicleCount; i++)
                if (world._vehicles[i]._cooldownTicks > 0) world._vehicles[i]._cooldownTicks--;

            FlyBoxes(world);
            SpawnBoxes(world);
            UpdateItems(world);
            UpdateProjectiles(world);
            FireTowers(world);
            CrushUnderVehicles(world);
            // Under client prediction, respawns and the match end are left to the server.
            if (_clientPrediction) return;
            UpdateBases(world);
            DecideMatchEnd(world);
        }

        /// <summary>Motion: hellmets (with carried boxes), vehicles, projectiles and items.</summary>
        public void Simulate(World world)
        {
            // Vehicles move first, so a rider's MoveHellmet copies the vehicle's new position from
            // this same tick.
            for (int i = 0; i < world._vehicleCount; i++) DriveVehicle(world, ref world._vehicles[i]);
            for (int i = 0; i < world._hellmetCount; i++) MoveHellmet(world, ref world._elbevo[i]);
            for (int i = 0; i < world._projectileCount; i++)
            {
                ref var p = ref world._projectiles[i];
                // Rockets fly straight; other projectiles arc under gravity.
                if (p._projectileType != ProjectileType.Rockets) p._linearVelocity.Y -= Gravity * _dt;
                p._position += p._linearVelocity * _dt;
            }
            for (int i = 0; i < world._itemCount; i++)
            {
                ref var item = ref world._items[i];
                float ground = world.GetMapHeight(item._position.X, item._position.Z);
                // Items resting on the ground with zero velocity are skipped. A thrown item falls
                // until it lands and then stops dead.
                if (item._position.Y <= ground && item._linearVelocity == Vector3.Zero) continue;
                item._linearVelocity.Y -= Gravity * _dt;
                item._position += item._linearVelocity * _dt;
                if (item._position.Y <= ground)
                {
                    item._position.Y = ground;
                    item._linearVelocity = Vector3.Zero;
                }
            }
        }

        // ---- intents ----

        private void ApplyIntent(World world, int index, Intent intent, bool player)
        {
            if (index < 0) return;
            ref var h = ref world._elbevo[index];
            if (h._health <= 0) return;
            // Reaches the owner through the 1-based base id.
            ref var owner = ref world._bases[h._baseId - 1];

            // A base whose construction surface is destroyed keeps its current build order.
            if (intent._switchTask && !owner._constructionSurfaceDestroyed) owner._boxOrderType = intent._buildOrder;
            if (player && intent._switchHellmet && owner._hellmetCount > 1)
                owner._activeHellmetIndex = (owner._activeHellmetIndex + 1) % owner._hellmetCount;

            // In a vehicle, ControlVehicle takes all input and the on-foot actions below are
            // skipped.
            if (h._vehicleId != 0)
            {
                ControlVehicle(world, ref h, intent);
                return;
            }

            // Clamps stick input to length 1, so a (1,1) input becomes about (0.707,0.707) and
            // diagonal speed stays at 5.
            var move = intent._move.LengthSquared() > 1f ? Vector2.Normalize(intent._move) : intent._move;
            h._linearVelocity = new Vector3(move.X * HellmetSpeed, h._linearVelocity.Y, move.Y * HellmetSpeed);
            // Atan2(X, Y) makes yaw 0 face +Z, matching Forward. Aim wins over the move direction,
            // and a near-zero input keeps the old yaw.
            if (intent._look.LengthSquared() > 1e-6f) h._yaw = MathF.Atan2(intent._look.X, intent._look.Y);
            else if (move.LengthSquared() > 1e-4f) h._yaw = MathF.Atan2(move.X, move.Y);
            if (intent._jump && IsGrounded(world, h)) h._linearVelocity.Y = JumpSpeed;

            // Carry toggles: throwing if holding a box, otherwise picking one up.
            if (intent._carry)
            {
                if (h._carryingBoxId != 0) ThrowBox(world, ref h);
                else PickUpBox(world, ref h);
            }
            if (intent._fire && h._carryingBoxId == 0) Fire(world, ref h);
            if (intent._destroy) DestroyOrCashIn(world, ref h);
            if (intent._action && h._carryingBoxId == 0) EnterVehicle(world, ref h);
        }

        /// <summary>
        /// Allows 0.05 above the ground so small landing errors still count as grounded.
        /// </summary>
        private static bool IsGrounded(World world, in HellmetState h) =>
            h._position.Y <= world.GetMapHeight(h._position.X, h._position.Z) + 0.05f;

        private void MoveHellmet(World world, ref HellmetState h)
        {
            // A rider only follows its vehicle; if the vehicle is not found, the rider stays where
            // it is.
            if (h._vehicleId != 0)
            {
                int v = World.IndexOf(world._vehicles, world._vehicleCount, h._vehicleId);
                if (v >= 0) h._position = world._vehicles[v]._position;
                return;
            }
            if (h._health <= 0) return;

            var step = (h._linearVelocity + h._externalVelocity) * _dt;
            // Knockback decays by 15% per tick and is zeroed once its length drops below 0.1.
            h._externalVelocity *= 0.85f;
            if (h._externalVelocity.LengthSquared() < 0.01f) h._externalVelocity = Vector3.Zero;

            // Each axis on its own, so a hellmet slides along walls; too high a step or a standing house blocks.
            if (CanEnter(world, h._position.X + step.X, h._position.Z, h._position.Y)) h._position.X += step.X;
            if (CanEnter(world, h._position.X, h._position.Z + step.Z, h._position.Y)) h._position.Z += step.Z;
            // Keeps the hellmet 0.3 inside the map edges.
            h._position.X = Math.Clamp(h._position.X, 0.3f, world._width - 0.3f);
            h._position.Z = Math.Clamp(h._position.Z, 0.3f, world._height - 0.3f);

            // Ground is sampled after the horizontal move, so landing uses the new cell's height.
            float ground = world.GetMapHeight(h._position.X, h._position.Z);
            h._linearVelocity.Y -= Gravity * _dt;
            h._position.Y += h._linearVelocity.Y * _dt;
            if (h._position.Y <= ground)
            {
                h._position.Y = ground;
                h._linearVelocity.Y = 0f;
            }

            int box = World.IndexOf(world._boxes, world._boxCount, h._carryingBoxId);
            // Keeps a carried box at the release point each tick.
            if (box >= 0) world._boxes[box]._position = CarryPosition(h);
        }

        /// <summary>
        /// Blocks a target whose ground is more than StepHeight above the feet or that holds a
        /// house.
        /// </summary>
        private static bool CanEnter(World world, float x, float z, float feet) =>
            world.GetMapHeight(x, z) <= feet + StepHeight && world.HouseAt(x, z) == 0;

        /// <summary>
        /// Yaw 0 gives (0,0,1); yaw π/2 gives (1,0,0).
        /// </summary>
        private static Vector3 Forward(float yaw) => new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));

        private static Vector3 Flat(Vector3 v) => new Vector3(v.X, 0f, v.Z);

        /// <summary>Release point of a throw: 1.5 above the feet, one unit ahead (as BoxThrowPreview).</summary>
        private static Vector3 CarryPosition(in HellmetState h) => h._position + Vector3.UnitY * 1.5f + Forward(h._yaw);

        // ---- bases and the match end ----

        private void UpdateBases(World world)
        {
            for (int i = 0; i < world._baseCount; i++)
            {
                ref var b = ref world._bases[i];
                // Only bases with no living hellmet and not already out are considered.
                if (b._isOut || AliveHellmets(world, b._id) > 0) continue;
                // Without a standing house or spare respawns the base is out for good, and its
                // active hellmet index is cleared.
                if (!b.HasStandingHouse || b._respawnsLeft <= 0)
                {
                    b._isOut = true;
                    b._activeHellmetIndex = -1;
                    continue;
                }
                // Counts down once per tick and spawns when the count reaches 0. From 3, the spawn
                // comes on the third tick. From 0 or less, it comes at once.
                if (--b._respawnTicks > 0) continue;
                b._respawnTicks = 0;
                b._respawnsLeft--;
                // The id provider runs later in the same step and turns this event into the new
                // hellmet.
                world._spawnEvents.Add(new HellmetSpawnEvent
                    { PlayerId = b._id, Position = world.HellmetSpawnPosition(i, 0), IsRespawn = true });
            }
        }

        /// <summary>
        /// Counts a base's hellmets with positive health.
        /// </summary>
        internal static int AliveHellmets(World world, byte baseId)
        {
            int alive = 0;
            for (int i = 0; i < world._hellmetCount; i++)
                if (world._elbevo[i]._baseId == baseId && world._elbevo[i]._health > 0) alive++;
            return alive;
        }

        /// <summary>
        /// Last team standing (only when at least two teams started), all out at once = draw, and at the tick limit
        /// the most kills win (a tie is a draw). Once set the result never changes.
        /// </summary>
        private void DecideMatchEnd(World world)
        {
            // A decided result is never overwritten.
            if (world._endReason != EndGameReason.None) return;
            byte firstAlive = 0;
            bool oneTeam = true;
            int teams = 0;
            // A base counts as a new team only if no earlier base is its ally. Bases 1 and 2
            // allied with base 3 alone gives 2 teams.
            for (int i = 0; i < world._baseCount; i++)
            {
                byte id = world._bases[i]._id;
                bool newTeam = true;
                for (int j = 0; j < i; j++)
                    if (world.IsAlly(world._bases[j]._id, id)) newTeam = false;
                if (newTeam) teams++;
                if (world._bases[i]._isOut) continue;
                if (firstAlive == 0) firstAlive = id;
                else if (!world.IsAlly(firstAlive, id)) oneTeam = false;
            }

            // Every base out in the same tick is a draw with winner 0.
            if (firstAlive == 0 && world._baseCount > 0)
                End(world, 0, EndGameReason.MutualElimination);
            else if (teams > 1 && oneTeam)
                End(world, firstAlive, EndGameReason.LastTeamStanding);
            else if (world._maxTicks > 0 && world._tick + 1 >= world._maxTicks)
            {
                byte best = 0;
                int most = -1;
                for (int i = 0; i < world._baseCount; i++)
                {
                    // A tie with the current maximum clears the winner, and a later higher count
                    // sets it again. Kills 3, 3, 5 give the third base; kills 3, 5, 5 give 0.
                    if (world._bases[i]._kills > most) { most = world._bases[i]._kills; best = world._bases[i]._id; }
                    else if (world._bases[i]._kills == most) best = 0;
                }
                End(world, best, EndGameReason.Timeout);
            }
        }

        private void End(World world, byte winner, EndGameReason reason)
        {
            // The winner is 0 for a draw.
            world._winnerId = winner;
            world._endReason = reason;
            _log?.Invoke($"Match decided at tick {world._tick}: {reason}, winner {winner}");
        }

        /// <summary>A number from the tick and a salt, for choices that must come out the same on every machine.</summary>
        internal static uint Hash(int tick, int salt)
        {
            // Mixes tick and salt with multiplies and xor-shifts. Overflow wraps in the default
            // unchecked context, so the result depends only on the inputs.
            uint x = (uint)tick * 2654435761u ^ (uint)salt * 40503u;
            x ^= x >> 15;
            x *= 2246822519u;
            return x ^ (x >> 13);
        }
    }
}
