/*
 * Checks World construction and copying without running the simulation. Every shipped map must
 * build for its player counts, the catalog must hide Tutorial yet still load it, and unknown maps
 * must throw. Clone and CopyFrom must share no arrays, and LocalIdProvider must reuse freed ids.
 * Build fixes the remaining WorldFactory arguments, so each test varies only the map and the
 * player count.
 */
using System;
using System.Linq;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Networking;
using Elbevo.Networking.Sessions;
using Xunit;

namespace Elbevo.Tests.Core.ECS
{
    public class WorldTests
    {
        private static World Build(string map, int players) =>
            WorldFactory.Build(map, players, 2, WeaponSetId.Classic, 19200);

        [Theory]
        [InlineData("Limbo", 2)]
        [InlineData("Limbo", 3)]
        [InlineData("Limbo", 4)]
        [InlineData("Dunes", 2)]
        [InlineData("Dunes", 3)]
        [InlineData("Dunes", 4)]
        [InlineData("Tutorial", 2)]
        public void BuildsEveryShippedMapForItsPlayers(string map, int players)
        {
            var world = Build(map, players);

            // There are two hellmets per player; for example, Dunes with 3 players gives 3 bases
            // and 6 hellmets.
            Assert.Equal(players, world._baseCount);
            Assert.Equal(players * 2, world._hellmetCount);
            foreach (var b in world._bases)
            {
                var hellmet = new HellmetState();
                // A non-negative result means the active hellmet id was found, and that hellmet
                // must point back to this base.
                Assert.True(world.GetHellmetById(b._hellmetIds[b._activeHellmetIndex], ref hellmet) >= 0);
                Assert.Equal(b._id, hellmet._baseId);
            }
            Assert.All(world._fieldBeaconTowerIds, id => Assert.True(world.IsBeacon(id)));
        }

        [Fact]
        public void CatalogListsTheListedMapsAndStillLoadsTheHiddenTutorial()
        {
            // Names is sorted before comparing, so the test does not depend on catalog order.
            // Tutorial is absent from it, yet it still builds below.
            Assert.Equal(new[] { "Dunes", "Limbo" }, MapCatalog.Names.OrderBy(n => n).ToArray());
            Assert.Equal(2, Build("Tutorial", 2)._baseCount);
        }

        [Fact]
        public void UnknownMapFailsWithTheMapName()
        {
            var error = Assert.Throws<ArgumentException>(() => Build("Nowhere", 2));
            // ParamName ties the failure to the mapName argument, not just to the exception type.
            Assert.Equal("mapName", error.ParamName);
        }

        [Fact]
        public void CloneAndCopyFromKeepWorldsApart()
        {
            var world = Build("Limbo", 2);
            // Clone(-1) gives tick -1. Writes into the clone's nested slot, hellmet-id and
            // position data must not reach the original, which shows these arrays are not shared.
            var clone = world.Clone(-1);
            clone._bases[0]._slots[0] = 99;
            clone._bases[0]._hellmetIds[0] = 77;
            clone._elbevo[0]._position = new Vector3(1, 2, 3);
            Assert.Equal(-1, clone._tick);
            Assert.Equal(0, world._bases[0]._slots[0]);
            Assert.NotEqual(77, world._bases[0]._hellmetIds[0]);

            world._gameEvents.Add(default);
            // CopyFrom(world, 5) sets tick 5 and overwrites the clone from world, so slot 0 goes
            // back to 0 and positions match. The event the world just got is not carried over, and
            // the later write to world's slot 1 stays out of the clone.
            clone.CopyFrom(world, 5);
            world._bases[0]._slots[1] = 42;
            Assert.Equal(5, clone._tick);
            Assert.Equal(0, clone._bases[0]._slots[0]);
            Assert.Equal(0, clone._bases[0]._slots[1]);
            Assert.Equal(world._elbevo[0]._position, clone._elbevo[0]._position);
            Assert.Empty(clone._gameEvents);
        }

        [Fact]
        public void IdOfADespawnedEntityIsHandedOutAgain()
        {
            var world = Build("Limbo", 2);
            var ids = new LocalIdProvider();
            world._spawnEvents.Add(new ItemSpawnEvent { Position = new Vector3(20, 0, 20), Type = ItemType.Ammo });
            ids.ProcessSpawnsAndDespawns(world);
            byte first = world._items[0]._id;

            // The despawn and the spawn are processed in one call, and the freed id must not go to
            // the box spawned in that same call.
            world._despawnEvents.Add(new ItemDespawnEvent { EntityId = first });
            world._spawnEvents.Add(new BoxSpawnEvent { Position = new Vector3(20, 4, 20) });
            ids.ProcessSpawnsAndDespawns(world);
            Assert.Equal(0, world._itemCount);
            Assert.NotEqual(first, world._boxes[0]._id);

            // On the next call the freed id comes back, this time to the second box.
            world._spawnEvents.Add(new BoxSpawnEvent { Position = new Vector3(22, 4, 20) });
            ids.ProcessSpawnsAndDespawns(world);
            Assert.Equal(first, world._boxes[1]._id);
        }
    }
}
