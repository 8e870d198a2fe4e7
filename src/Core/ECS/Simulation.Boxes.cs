/*
 * Runs the box and item rules of a tick. On spawn ticks, spawners queue boxes. A hellmet picks up
 * a free box and throws it, then FlyBoxes steps each loose airborne box with StepFlight until Land
 * slots it, merges it or rests it on its cell. DestroyBox ignores ids already queued for removal,
 * and a finished build order is cashed in for a reward. Items expire or go to the first touching
 * hellmet they help. Entities are created and removed only through spawn and despawn events.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS
{
    /// <summary>Boxes (spawners, carrying, throwing, merging, build orders, rewards) and items.</summary>
    public partial class Simulation
    {
        private const int BoxSpawnIntervalTicks = 96;
        /// <summary>
        /// A spawner skips its turn while this many or more boxes outside bases lie within 3 units
        /// of it.
        /// </summary>
        private const int BoxesPerSpawner = 5;
        private const float PickupRange = 1.1f;

        /// <summary>
        /// Takes the box in range when nobody carries it and no base slot holds it. The box becomes
        /// airborne at the carry point, and the link is kept on both sides.
        /// </summary>
        private static void PickUpBox(World world, ref HellmetState h)
        {
            int index = World.IndexOf(world._boxes, world._boxCount, h._boxInRangeId);
            if (index < 0) return;
            ref var box = ref world._boxes[index];
            if (box._hellmetId != 0 || box._baseId != 0) return;
            box._hellmetId = h._id;
            box._isGrounded = false;
            box._linearVelocity = Vector3.Zero;
            box._position = CarryPosition(h);
            h._carryingBoxId = box._id;
        }

        /// <summary>The throw of BoxThrowPreview: from the carry point, own horizontal velocity + 7 forward + 8 up.</summary>
        private static void ThrowBox(World world, ref HellmetState h)
        {
            int index = World.IndexOf(world._boxes, world._boxCount, h._carryingBoxId);
            // The carry link is cleared before the lookup, so a hellmet whose box has gone is
            // freed anyway.
            h._carryingBoxId = 0;
            if (index < 0) return;
            ref var box = ref world._boxes[index];
            // _isGrounded is still false from the pick-up, so FlyBoxes steps the freed box from
            // the next update.
            box._hellmetId = 0;
            box._position = CarryPosition(h);
            box._linearVelocity = Flat(h._linearVelocity) + Forward(h._yaw) * 7f + Vector3.UnitY * 8f;
        }

        /// <summary>
        /// One tick of the preview's flight for every loose box in the air. Returns where it comes down and whether
        /// it stopped early (bounced off a surface or hit another box).
        /// </summary>
        internal static bool StepFlight(World world, ref Vector3 position, ref Vector3 velocity, byte self, float dt,
            out int cellX, out int cellZ, out int stopperBoxId)
        {
            stopperBoxId = 0;
            float groundAtStart = world.GetMapHeight(position.X, position.Z);
            // Not rising, with its centre less than half a unit above the ground: the box lands on
            // its current cell without moving.
            if (velocity.Y <= 0f && position.Y - 0.5f < groundAtStart)
            {
                cellX = (int)MathF.Floor(position.X);
                cellZ = (int)MathF.Floor(position.Z);
                return true;
            }
            var before = position;
            position += velocity * dt;
            // Gravity pulls harder while falling (40) than while rising (25). The velocity changes
            // after the move, so this step used the old velocity.
            velocity.Y -= (velocity.Y < 0f ? 40f : 25f) * dt;
            float ground = world.GetMapHeight(position.X, position.Z);
            cellX = (int)MathF.Floor(position.X);
            cellZ = (int)MathF.Floor(position.Z);
            // Reaching rest height, with 1e-06 of slack, over a cell where BoxCanBePlaced says no
            // counts as a bounce.
            if (ground + 0.5f + 1e-06f >= position.Y && !world.BoxCanBePlaced(cellX, cellZ))
            {
                // Bounced: it comes to rest on the cell it came from.
                cellX = Math.Clamp((int)MathF.Floor(before.X), 0, world._width - 1);
                cellZ = Math.Clamp((int)MathF.Floor(before.Z), 0, world._height - 1);
                return true;
            }
            int other = 0;
            // A box hit needs three things: the box is falling, it is no higher than 1.5 above the
            // ground where the step began, and HasBoxAt reports a box on the new cell, writing its
            // id into other. Otherwise the flight goes on and false is returned.
            if (!(velocity.Y < 0f && position.Y <= groundAtStart + 1.5f && world.HasBoxAt(cellX, cellZ, ref other, self)))
                return false;
            stopperBoxId = other;
            return true;
        }

        /// <summary>
        /// Only boxes that are neither grounded nor carried move, one StepFlight of _dt each. Land
        /// sets _isGrounded, so each flight ends at its first landing.
        /// </summary>
        private void FlyBoxes(World world)
        {
            for (int i = 0; i < world._boxCount; i++)
            {
                ref var box = ref world._boxes[i];
                if (box._isGrounded || box._hellmetId != 0) continue;
                if (StepFlight(world, ref box._position, ref box._linearVelocity, box._id, _dt, out int x, out int z, out int other))
                    Land(world, i, x, z, (byte)other);
            }
        }

        /// <summary>Onto an open slot of a build platform, into the box it hit (merge), or onto the cell.</summary>
        private void Land(World world, int index, int x, int z, byte otherId)
        {
            ref var box = ref world._boxes[index];
            box._linearVelocity = Vector3.Zero;
            box._isGrounded = true;
            x = Math.Clamp(x, 0, world._width - 1);
            z = Math.Clamp(z, 0, world._height - 1);

            int baseIndex = PlatformAt(world, x, z);
            // With no platform here or no open slot, slot stays null and the box goes on to the
            // merge and cell cases.
            int? slot = baseIndex >= 0 ? world._bases[baseIndex].GetPlacementSlot() : null;
            if (slot.HasValue)
            {
                ref var b = ref world._bases[baseIndex];
                b._slots[slot.Value] = box._id;
                box._baseId = b._id;
                box._position = SlotPosition(world, b, slot.Value);
                return;
            }

            int other = World.IndexOf(world._boxes, world._boxCount, otherId);
            // Merging needs the struck box to be outside a base and not already queued for
            // despawn, so nothing merges into a box that is going away.
            if (other >= 0 && world._boxes[other]._baseId == 0 && !IsPendingBoxDespawn(world, otherId))
            {
                ref var target = ref world._boxes[other];
                // The target grows one axis per merge, X then Z then Y, so three merges make a
                // 2x2x2 box. The landing box's own size is not added, and a box landing on a full
                // one is stacked one unit above it.
                if (!(target._sizeX && target._sizeZ && target._sizeY))
                {
                    if (!target._sizeX) target._sizeX = true;
                    else if (!target._sizeZ) target._sizeZ = true;
                    else target._sizeY = true;
                    world._gameEvents.Add(new GameEvent
                        { _type = GameEventType.BoxCombined, _position = target._position, _vector = BoxSize(target) });
                    // The landing box is removed through a despawn request while the target keeps
                    // its id and position.
                    world._despawnEvents.Add(new BoxDespawnEvent { EntityId = box._id });
                    return;
                }
                box._position = target._position + Vector3.UnitY;
                return;
            }
            // Rests on the cell centre, half a unit above the height there: cell (3, 7) gives x
            // 3.5 and z 7.5.
            box._position = new Vector3(x + 0.5f, world.GetMapHeight(x + 0.5f, z + 0.5f) + 0.5f, z + 0.5f);
        }

        internal static Vector3 BoxSize(in BoxState box) =>
            new Vector3(box._sizeX ? 2 : 1, box._sizeY ? 2 : 1, box._sizeZ ? 2 : 1);

        /// <summary>Index of the base whose intact platform (2x2 cells around the surface point) holds the cell, or -1.</summary>
        internal static int PlatformAt(World world, int x, int z)
        {
            for (int i = 0; i < world._baseCount; i++)
            {
                var s = world._bases[i]._constructionSurface;
                // A surface point (10, 6) covers cells x 9..10 and z 5..6. Bases are checked in
                // array order, and the first match wins.
                if (!world._bases[i]._constructionSurfaceDestroyed && x >= s._x - 1 && x <= s._x && z >= s._y - 1 && z <= s._y)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Slots 0-3 stand on the four floor offsets, and higher slots reuse them (slot % 4) one
        /// unit up, so slot 5 sits above slot 1.
        /// </summary>
        private static Vector3 SlotPosition(World world, in BaseState b, int slot)
        {
            var offset = BaseState.GetFloorCellOffset(slot % 4);
            float x = b._constructionSurface._x + offset.X, z = b._constructionSurface._y + offset.Y;
            return new Vector3(x, world.GetMapHeight(x, z) + (slot < 4 ? 0.5f : 1.5f), z);
        }

        /// <summary>
        /// Scans this tick's despawn requests so a box already on its way out is neither destroyed
        /// twice nor merged into.
        /// </summary>
        private static bool IsPendingBoxDespawn(World world, byte id) =>
            world._despawnEvents.Exists(e => e is BoxDespawnEvent && e.EntityId == id);

        /// <summary>Destroys a box once: the event (with its size) and the despawn.</summary>
        private static void DestroyBox(World world, byte id, GameEventType how, byte ownerBase)
        {
            int index = World.IndexOf(world._boxes, world._boxCount, id);
            if (index < 0 || IsPendingBoxDespawn(world, id)) return;
            var box = world._boxes[index];
            world._gameEvents.Add(new GameEvent { _ownerId = ownerBase, _type = how, _position = box._position, _vector = BoxSize(box) });
            world._despawnEvents.Add(new BoxDespawnEvent { EntityId = id });
        }

        /// <summary>
        /// Destroy near the own platform with a finished order cashes it in (boxes gone, reward, order back to
        /// None); otherwise it smashes the box in range.
        /// </summary>
        private void DestroyOrCashIn(World world, ref HellmetState h)
        {
            ref var b = ref world._bases[h._baseId - 1];
            // Lifting the surface point to the hellmet's height leaves only horizontal distance:
            // surface (10, 6) and a hellmet at x 12, z 9 are about 3.6 apart, inside the 4-unit
            // reach.
            var surface = new Vector3(b._constructionSurface._x, h._position.Y, b._constructionSurface._y);
            if (!b._constructionSurfaceDestroyed && b.OrderComplete() && Flat(surface - h._position).Length() <= 4f)
            {
                for (int s = 0; s < BaseState.SlotCount; s++)
                    if (b._slots[s] != 0) DestroyBox(world, b._slots[s], GameEventType.BoxDestroyed, b._id);
                GiveReward(world, h._baseId - 1, b._boxOrderType);
                b._boxOrderType = BoxBuildType.None;
                return;
            }
            if (h._boxInRangeId != 0) DestroyBox(world, h._boxInRangeId, GameEventType.BoxDestroyed, h._baseId);
        }

        /// <summary>
        /// Fetches the reward for the order from the weapon set and queues it as spawn requests
        /// around the platform centre, one unit above the ground there.
        /// </summary>
        private static void GiveReward(World world, int baseIndex, BoxBuildType order)
        {
            ref var b = ref world._bases[baseIndex];
            var reward = world._weaponSet.GetReward(order);
            var s = b._constructionSurface;
            var centre = new Vector3(s._x, world.GetMapHeight(s._x, s._y) + 1f, s._y);
            switch (reward.Kind)
            {
                case BoxRewardKind.Either:
                    // The rare item is chosen when Hash(tick, base id) % 4 is 0; otherwise the
                    // common item is given.
                    SpawnItem(world, centre, Hash(world._tick, b._id) % 4 == 0 ? reward.RareItem : reward.Item);
                    break;
                case BoxRewardKind.Hellmet:
                    // A hellmet is given only while the base is below _maxElbevoPerPlayer; at the
                    // cap the plain item is given instead.
                    if (b._hellmetCount < world._maxElbevoPerPlayer)
                        world._spawnEvents.Add(new HellmetSpawnEvent
                        {
                            PlayerId = b._id, Position = world.HellmetSpawnPosition(baseIndex, b._hellmetCount),
                            IsSuperHellmet = reward.IsSuperHellmet,
                        });
                    else SpawnItem(world, centre, reward.Item);
                    break;
                case BoxRewardKind.Vehicle:
                    // Placed past hellmet spawn point 1 by half its offset from the centre: spawn
                    // x 20 and centre x 16 give x 22. It is then kept 1.5 units inside the map and
                    // set on the ground.
                    var at = world.HellmetSpawnPosition(baseIndex, 1) + (world.HellmetSpawnPosition(baseIndex, 1) - centre) * 0.5f;
                    at.X = Math.Clamp(at.X, 1.5f, world._width - 1.5f);
                    at.Z = Math.Clamp(at.Z, 1.5f, world._height - 1.5f);
                    world._spawnEvents.Add(new VehicleSpawnEvent
                        { Position = new Vector3(at.X, world.GetMapHeight(at.X, at.Z), at.Z), Type = reward.Vehicle });
                    break;
                default:
                    SpawnItem(world, centre, reward.Item);
                    break;
            }
        }

        private static void SpawnItem(World world, Vector3 at, ItemType type) =>
            world._spawnEvents.Add(new ItemSpawnEvent { Position = at, Type = type, LinearVelocity = Vector3.UnitY * 3f });

        /// <summary>Each spawner drops a box from above now and then, while few lie around it and the world has room.</summary>
        private static void SpawnBoxes(World world)
        {
            if (world._tick % BoxSpawnIntervalTicks != 0) return;
            int room = world._boxes.Length - world._boxCount;
            for (int i = 0; i < world._boxSpawner.Length && room > 0; i++)
            {
                var at = world._boxSpawner[i];
                int near = 0;
                for (int b = 0; b < world._boxCount; b++)
                    if (world._boxes[b]._baseId == 0 && Vector2.Distance(new Vector2(world._boxes[b]._position.X, world._boxes[b]._position.Z), at) < 3f)
                        near++;
                if (near >= BoxesPerSpawner) continue;
                // pick 0..8 selects a cell of the 3x3 block around the spawner: pick 7 gives x
                // offset 7 % 3 - 1 = 0 and z offset 7 / 3 - 1 = 1, and +0.5 centres it.
                uint pick = Hash(world._tick, i) % 9;
                float x = at.X + (int)(pick % 3) - 1 + 0.5f, z = at.Y + (int)(pick / 3) - 1 + 0.5f;
                world._spawnEvents.Add(new BoxSpawnEvent { Position = new Vector3(x, world.GetMapHeight(x, z) + 4f, z) });
                room--;
            }
        }

        /// <summary>Items expire after their lifetime (when there is one) and are taken on contact when useful.</summary>
        private static void UpdateItems(World world)
        {
            for (int i = 0; i < world._itemCount; i++)
            {
                ref var item = ref world._items[i];
                // A lifetime of 0 or less keeps items forever; an item from tick 100 with lifetime
                // 600 expires at tick 700.
                if (world._itemLifetimeTicks > 0 && world._tick >= item._spawnTick + world._itemLifetimeTicks)
                {
                    world._despawnEvents.Add(new ItemDespawnEvent { EntityId = item._id });
                    continue;
                }
                for (int h = 0; h < world._hellmetCount; h++)
                {
                    ref var e = ref world._elbevo[h];
                    // Dead hellmets and those in vehicles can't take items. Contact means within
                    // PickupRange horizontally and 2 units vertically, and the break below stops
                    // at the first taker.
                    if (e._health <= 0 || e._vehicleId != 0 || Flat(e._position - item._position).Length() > PickupRange ||
                        MathF.Abs(e._position.Y - item._position.Y) > 2f || !TakeItem(ref e, item._itemType)) continue;
                    world._despawnEvents.Add(new ItemDespawnEvent { EntityId = item._id });
                    break;
                }
            }
        }

        internal static WeaponType WeaponOf(ItemType item)
        {
            switch (item)
            {
                case ItemType.Pistole: return WeaponType.GunShot;
                case ItemType.Minigun: return WeaponType.Rifle;
                case ItemType.Bazooka: return WeaponType.Bazooka;
                case ItemType.Mortar: return WeaponType.Mortar;
                case ItemType.Shotgun: return WeaponType.Shotgun;
                case ItemType.Granade: return WeaponType.Granade;
                default: return WeaponType.None;
            }
        }

        /// <summary>Applies the item; false when it would do nothing (ammo without a weapon, health when full).</summary>
        private static bool TakeItem(ref HellmetState h, ItemType item)
        {
            var weapon = WeaponOf(item);
            if (weapon != WeaponType.None)
            {
                // The same weapon adds a starting load; another weapon replaces weapon and ammo.
                // Holding Rifle with 5 ammo, a Minigun gives 45 and a Shotgun gives 8.
                h._ammo = h._weaponType == weapon ? h._ammo + Weapon(weapon).ammo : Weapon(weapon).ammo;
                h._weaponType = weapon;
                return true;
            }
            switch (item)
            {
                case ItemType.Ammo:
                    if (h._weaponType == WeaponType.None) return false;
                    h._ammo += Weapon(h._weaponType).ammo;
                    return true;
                case ItemType.HealthKit:
                    if (h._health >= h._maxHealth) return false;
                    h._health = (short)Math.Min(h._maxHealth, h._health + 50);
                    return true;
                case ItemType.BigHeart:
                    h._isSuper = true;
                    h._health = h._maxHealth;
                    return true;
                default:
                    return false;
            }
        }
    }
}
