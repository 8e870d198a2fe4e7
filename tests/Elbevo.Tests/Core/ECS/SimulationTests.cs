/*
 * Runs single ticks and whole matches against worlds built from the shipped maps, then checks
 * match endings, damage rules and the box-to-weapon flow by reading and writing World fields
 * directly. Match owns one World, advances it one tick per Step with one Intent, and can run it
 * until TryGetMatchResult reports an outcome. Tests edit fields between steps to stage a
 * situation, so the order of setup, Step and assertion is what each test depends on.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Networking;
using Elbevo.Networking.Sessions;
using Xunit;

namespace Elbevo.Tests.Core.ECS
{
    public class SimulationTests
    {
        /// <summary>A match set up as LocalGameSession.Begin does, stepped as GameSessionController.OnTick does.</summary>
        private sealed class Match
        {
            public readonly World World;
            private readonly Simulation _simulation = new Simulation(null, false, 64);
            /// <summary>
            /// Kept for the whole match rather than per step, so ids freed by despawns in one step
            /// can be handed out in a later one.
            /// </summary>
            private readonly LocalIdProvider _ids = new LocalIdProvider();

            public Match(string map, int players, int maxTicks = 19200, bool[] bots = null, bool spectator = false,
                byte[] teams = null, bool friendlyFire = true)
            {
                World = WorldFactory.Build(map, players, 2, WeaponSetId.Classic, maxTicks, teams, friendlyFire,
                    bots ?? new bool[players], spectator);
                World.BakeAiMap();
            }

            public void Step(Intent input = default)
            {
                // Copying the world onto itself with _tick + 1 is what moves it to the next tick
                // before the simulation runs, so after Run the world's _tick is the tick just
                // simulated.
                World.CopyFrom(World, World._tick + 1);
                input._tick = World._tick;
                SimulationStep.Run(_simulation, _ids, 1, World, input);
            }

            public EndGameReason RunToEnd(out byte winner)
            {
                // Starting at -1 makes the first Step simulate tick 0. For example, with maxTicks
                // 3 the ticks run are 0, 1 and 2, which leaves _tick at 2.
                World._tick = -1;
                while (!World.TryGetMatchResult(out winner, out var reason))
                {
                    // Guards against a match that never ends: 19200 is the default maxTicks, so a
                    // run past it without a result fails here instead of looping forever.
                    Assert.True(World._tick < 19200, "the match does not end");
                    Step();
                    if (reason != EndGameReason.None) return reason;
                }
                // The reason declared in the loop condition is out of scope here, so the result is
                // read again for the caller.
                World.TryGetMatchResult(out winner, out var result);
                return result;
            }

            /// <summary>
            /// Base ids start at 1, so base n is _bases[n - 1]. The method returns the index in
            /// _elbevo of that base's active hellmet, which tests use to edit that hellmet's state.
            /// </summary>
            public int Active(byte baseId)
            {
                var b = World._bases[baseId - 1];
                var h = new HellmetState();
                return World.GetHellmetById(b._hellmetIds[b._activeHellmetIndex], ref h);
            }
        }

        [Theory]
        [InlineData("Limbo")]
        [InlineData("Dunes")]
        public void BotsOnlyMatchEndsByItself(string map)
        {
            var match = new Match(map, 4, spectator: true);
            var reason = match.RunToEnd(out _);

            // A timeout passes only if the match really used the whole budget, that is, its final
            // tick is 19199 or later.
            Assert.True(reason != EndGameReason.Timeout || match.World._tick + 1 >= 19200);
            // Whatever the outcome, there is one score entry per player.
            Assert.Equal(4, match.World.BuildScores().Length);
        }

        [Fact]
        public void IdleHumanBaseIsEliminatedAndTheBotsWin()
        {
            // Base 1 is a human that never gets any input and base 2 is a bot, which must
            // eliminate it.
            var match = new Match("Limbo", 2, bots: new[] { false, true });

            Assert.Equal(EndGameReason.LastTeamStanding, match.RunToEnd(out byte winner));
            Assert.Equal(2, winner);
            Assert.True(match.World._bases[0]._isOut);
        }

        [Fact]
        public void BasesOutOnTheSameTickDrawAndTheResultStays()
        {
            var match = new Match("Limbo", 2);
            var world = match.World;
            // Setting every house to zero health and despawning all hellmets puts both bases out
            // on the same tick. The despawn loop relies on index 0 holding a live hellmet whenever
            // _hellmetCount is above zero.
            for (int i = 0; i < world._baseCount; i++) world._bases[i]._baseHealth = 0;
            while (world._hellmetCount > 0) world.DespawnHellmet(world._elbevo[0]._id);

            // Stepping twice checks that the draw is still reported on the tick after it is
            // reached.
            match.Step();
            match.Step();

            Assert.True(world.TryGetMatchResult(out byte winner, out var reason));
            Assert.Equal(EndGameReason.MutualElimination, reason);
            // Base ids start at 1, so a winner of 0 names no base.
            Assert.Equal(0, winner);
        }

        [Fact]
        public void TimeoutGoesToTheBaseWithMostKills()
        {
            var match = new Match("Limbo", 3, maxTicks: 3);
            // Base 2 leads on kills, 2 to 1, over base 3, so the timeout after three ticks goes to
            // base 2.
            match.World._bases[1]._kills = 2;
            match.World._bases[2]._kills = 1;

            Assert.Equal(EndGameReason.Timeout, match.RunToEnd(out byte winner));
            Assert.Equal(2, winner);
            Assert.Equal(2, match.World._tick);
        }

        [Fact]
        public void HouseTakesNoDamageUntilTheGracePeriodEnds()
        {
            var match = new Match("Limbo", 2);
            var world = match.World;
            // Base 1's active hellmet gets a rifle and ammo at (55.5, 0, 44) and fires along +X.
            // The second assertion on _bases[1] shows that these shots reach base 2's house.
            int shooter = match.Active(1);
            world._elbevo[shooter]._weaponType = WeaponType.Rifle;
            world._elbevo[shooter]._ammo = 40;
            world._elbevo[shooter]._position = new Vector3(55.5f, 0f, 44f);

            // Sixteen ticks of fire inside the grace period must leave base 2 at full HouseHealth.
            for (int i = 0; i < 16; i++) match.Step(new Intent { _fire = true, _look = Vector2.UnitX });
            Assert.Equal(World.HouseHealth, world._bases[1]._baseHealth);

            // Jumping the tick straight to _houseGraceEndTick skips the wait, and the same sixteen
            // ticks of fire must now lower the house's health.
            world._tick = world._houseGraceEndTick;
            for (int i = 0; i < 16; i++) match.Step(new Intent { _fire = true, _look = Vector2.UnitX });
            Assert.True(world._bases[1]._baseHealth < World.HouseHealth);
        }

        [Fact]
        public void FriendlyFireOffSparesAllies()
        {
            // Both players are on team 1 and friendly fire is off.
            var match = new Match("Limbo", 2, teams: new byte[] { 1, 1 }, friendlyFire: false);
            var world = match.World;
            int shooter = match.Active(1), ally = match.Active(2);
            world._elbevo[shooter]._weaponType = WeaponType.Rifle;
            world._elbevo[shooter]._ammo = 40;
            // The ally stands 3 units along +X from the shooter, in the line of fire.
            world._elbevo[shooter]._position = new Vector3(30f, 0f, 34f);
            world._elbevo[ally]._position = new Vector3(33f, 0f, 34f);

            match.Step(new Intent { _fire = true, _look = Vector2.UnitX });

            // The hitscan registers a hit, yet the ally keeps full HellmetHealth, so only the
            // damage is dropped.
            Assert.True(world._hitScanEvents[0]._isHit);
            Assert.Equal(World.HellmetHealth, world._elbevo[ally]._health);
        }

        [Fact]
        public void ThrownBoxFillsTheOrderAndDestroyCashesInAWeapon()
        {
            var match = new Match("Tutorial", 2);
            var world = match.World;
            world.DespawnHellmet(world._bases[0]._hellmetIds[1]);
            int index = match.Active(1);
            // The hellmet is placed next to the box spawned at (15.5, 0.5, 16.5).
            world._elbevo[index]._position = new Vector3(15.6f, 0f, 16f);
            world.SpawnBox(world.GetFreeId(), new Vector3(15.5f, 0.5f, 16.5f));
            // A Box build order is placed and three idle ticks pass. The first carry intent,
            // looking along -X, must leave the hellmet carrying the box, and the second releases
            // it.
            match.Step(new Intent { _switchTask = true, _buildOrder = BoxBuildType.Box });
            for (int i = 0; i < 3; i++) match.Step();
            match.Step(new Intent { _carry = true, _look = -Vector2.UnitX });
            Assert.NotEqual(0, world._elbevo[index]._carryingBoxId);

            match.Step(new Intent { _carry = true, _look = -Vector2.UnitX });
            // The 128-tick cap keeps the wait finite; if slot 0 never fills, the assertion after
            // the loop fails.
            for (int i = 0; i < 128 && world._bases[0]._slots[0] == 0; i++) match.Step();
            Assert.NotEqual(0, world._bases[0]._slots[0]);

            // After the move to (12.5, 0, 16), a destroy intent must clear the order, leave no
            // boxes and produce a Rifle1 item.
            world._elbevo[index]._position = new Vector3(12.5f, 0f, 16f);
            match.Step(new Intent { _destroy = true });
            Assert.Equal(BoxBuildType.None, world._bases[0]._boxOrderType);
            Assert.Equal(0, world._boxCount);
            Assert.Equal(ItemType.Rifle1, world._items[0]._itemType);
        }
    }
}
