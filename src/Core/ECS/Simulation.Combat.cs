/*
 * Turns weapon use into damage. Fire picks melee, a projectile spawn request, or a hitscan shot
 * that HitScan and Trace march through the world; UpdateProjectiles bursts projectiles into
 * Explode. Every hit ends in one of the four Damage methods, which share the MayHurt team rule and
 * report deaths and removals as game events and despawn requests. Towers shoot rockets, and
 * vehicles are entered, driven and fired, crushing what they roll over. Base ids are 1-based
 * indexes into world._bases, and attacker base 0 has no side.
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
    /// <summary>Weapons, damage, deaths, towers and vehicles.</summary>
    public partial class Simulation
    {
        private const float MeleeRange = 1.8f;
        private const float TowerRange = 14f;
        private const int TowerCooldownTicks = 128;
        /// <summary>
        /// Multiplier for super owners on weapons, the vehicle gun and explosions; results are
        /// truncated, so 15 becomes 22.
        /// </summary>
        private const float SuperDamage = 1.5f;
        private const int MaxPelletsPerTick = 32;

        /// <summary>Damage, range, cooldown, pellets and starting ammo per weapon; projectiles use their own damage.</summary>
        private static (int damage, float range, int cooldown, int pellets, int ammo) Weapon(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.GunShot: return (15, 22f, 20, 1, 20);
                case WeaponType.Rifle: return (9, 26f, 8, 1, 40);
                case WeaponType.Shotgun: return (7, 12f, 48, 6, 8);
                case WeaponType.Bazooka: return (0, 24f, 64, 1, 4);
                case WeaponType.Mortar: return (0, 12f, 96, 1, 4);
                case WeaponType.Granade: return (0, 7f, 48, 1, 4);
                // Any other type, None included, is the bare-hand hit: 20 damage at MeleeRange, no
                // pellets, no ammo.
                default: return (20, MeleeRange, 32, 0, 0);
            }
        }

        internal static float WeaponRange(WeaponType type) => Weapon(type).range;

        /// <summary>
        /// Fires only once the cooldown is over and the pellet budget allows. Every shot except
        /// melee uses one ammo, and at 0 ammo the hellmet is back to bare hands.
        /// </summary>
        private void Fire(World world, ref HellmetState h)
        {
            var w = Weapon(h._weaponType);
            if (h._cooldownTicks > 0 || !TracersLeft(world, w.pellets)) return;
            h._cooldownTicks = w.cooldown;
            float scale = h._isSuper ? SuperDamage : 1f;
            var forward = Forward(h._yaw);
            var muzzle = h._position + Vector3.UnitY + forward * 0.5f;

            switch (h._weaponType)
            {
                case WeaponType.None:
                    world._meleeEvents.Add(new MeleeEvent { _ownerId = h._baseId, _hellmetId = h._id });
                    Melee(world, h, (int)(w.damage * scale), forward);
                    return;
                case WeaponType.Bazooka:
                    Launch(world, h, muzzle, forward * 22f, ProjectileType.Rockets);
                    break;
                case WeaponType.Mortar:
                    Launch(world, h, muzzle, forward * 13f + Vector3.UnitY * 10f, ProjectileType.Mortar);
                    break;
                case WeaponType.Granade:
                    Launch(world, h, muzzle, forward * 10f + Vector3.UnitY * 6f, ProjectileType.Granades);
                    break;
                default:
                    // Hitscan weapons. Damage is scaled, then truncated, so a super GunShot pellet
                    // deals (int)(15 × 1.5) = 22.
                    world._hitScanEvents.Add(HitScan(world, h._baseId, h._id, 0, muzzle, forward, w.range,
                        (int)(w.damage * scale), w.pellets));
                    break;
            }
            if (--h._ammo <= 0)
            {
                h._ammo = 0;
                h._weaponType = WeaponType.None;
            }
        }

        /// <summary>The views draw each pellet with one of 64 pooled tracers, so a tick holds at most 32 pellets.</summary>
        private static bool TracersLeft(World world, int pellets)
        {
            int used = 0;
            // An event counts at least one pellet: a shotgun shot (6) and two rifle shots (1 each)
            // use 8, leaving 24.
            foreach (var e in world._hitScanEvents) used += Math.Max((byte)1, e._pelletCount);
            return used + pellets <= MaxPelletsPerTick;
        }

        /// <summary>
        /// Projectile weapons become spawn requests owned by the shooter's base, with the super
        /// flag kept for Explode.
        /// </summary>
        private static void Launch(World world, in HellmetState h, Vector3 from, Vector3 velocity, ProjectileType type)
        {
            world._spawnEvents.Add(new ProjectileSpawnEvent
            {
                Position = from, LinearVelocity = velocity, Type = type, PlayerId = h._baseId, OwnerIsSuper = h._isSuper,
            });
        }

        /// <summary>
        /// Hits all near a point 1.2 ahead: hellmets on foot within 1 horizontally and under 1.5
        /// vertically, the house there, towers within 1.5 and vehicles within 1.8. One swing can
        /// damage several.
        /// </summary>
        private void Melee(World world, in HellmetState h, int damage, Vector3 forward)
        {
            var reach = h._position + forward * 1.2f;
            for (int i = 0; i < world._hellmetCount; i++)
            {
                ref var t = ref world._elbevo[i];
                if (t._id == h._id || t._health <= 0 || t._vehicleId != 0) continue;
                if (Flat(t._position - reach).Length() <= 1f && MathF.Abs(t._position.Y - h._position.Y) < 1.5f)
                    DamageHellmet(world, i, damage, h._baseId, forward);
            }
            byte house = world.HouseAt(reach.X, reach.Z);
            if (house != 0) DamageHouse(world, house, damage, h._baseId);
            for (int i = 0; i < world._towerCount; i++)
                if (Flat(world._towers[i]._position - reach).Length() <= 1.5f) DamageTower(world, i, damage, h._baseId);
            for (int i = 0; i < world._vehicleCount; i++)
                if (Flat(world._vehicles[i]._position - reach).Length() <= 1.8f) DamageVehicle(world, i, damage, h._baseId);
        }

        /// <summary>
        /// Marches the shot through the world and damages what it hits first; pellets spread around the aim.
        /// The event carries the centre pellet's length.
        /// </summary>
        private HitScanEvent HitScan(World world, byte ownerBase, byte shooterId, byte vehicleId, Vector3 origin,
            Vector3 direction, float range, int damage, int pellets)
        {
            var e = new HitScanEvent
            {
                _ownerId = ownerBase, _origin = origin, _direction = direction, _length = range,
                _pelletCount = (byte)Math.Max(1, pellets), _sourceVehicleId = vehicleId,
            };
            for (int p = 0; p < Math.Max(1, pellets); p++)
            {
                // Pellets fan out 0.08 rad apart, symmetric about the aim: 6 pellets turn by -0.2,
                // -0.12, -0.04, 0.04, 0.12 and 0.2.
                float spread = pellets > 1 ? (p - (pellets - 1) * 0.5f) * 0.08f : 0f;
                var dir = Vector3.Transform(direction, Quaternion.CreateFromAxisAngle(Vector3.UnitY, spread));
                var (length, hitHellmet, hitAny) = Trace(world, ownerBase, shooterId, vehicleId, origin, dir, range, damage);
                // Length and surface flag come from pellet 0, then are overwritten by pellet
                // pellets / 2 (pellet 3 of 6). Any pellet can set _isHit.
                if (p == 0 || (pellets > 1 && p == pellets / 2))
                {
                    e._length = length;
                    e._isHit |= hitAny;
                    e._isSurfaceHit = hitAny && !hitHellmet;
                }
                else e._isHit |= hitAny;
            }
            return e;
        }

        /// <summary>
        /// Steps the ray 0.25 at a time and stops at the first thing found. It checks hellmets,
        /// then vehicles, towers, houses and the ground, so only that target is damaged. Leaving
        /// the map or running out of range is a miss.
        /// </summary>
        private (float length, bool hellmet, bool any) Trace(World world, byte ownerBase, byte shooterId, byte vehicleId,
            Vector3 origin, Vector3 dir, float range, int damage)
        {
            for (float t = 0f; t <= range; t += 0.25f)
            {
                var p = origin + dir * t;
                if (p.X < 0 || p.Z < 0 || p.X >= world._width || p.Z >= world._height) return (t, false, false);
                for (int i = 0; i < world._hellmetCount; i++)
                {
                    ref var h = ref world._elbevo[i];
                    // The shooter and hellmets in vehicles are skipped; a hellmet is hit within
                    // 0.5 horizontally, from its feet to 2 above.
                    if (h._id == shooterId || h._health <= 0 || h._vehicleId != 0) continue;
                    if (p.Y >= h._position.Y && p.Y <= h._position.Y + 2f && Flat(p - h._position).Length() <= 0.5f)
                    {
                        DamageHellmet(world, i, damage, ownerBase, dir);
                        return (t, true, true);
                    }
                }
                for (int i = 0; i < world._vehicleCount; i++)
                {
                    ref var v = ref world._vehicles[i];
                    // The firing vehicle is skipped by id; others are hit within 1.5 horizontally
                    // at any height up to 2 above their position.
                    if (v._id == vehicleId || p.Y > v._position.Y + 2f || Flat(p - v._position).Length() > 1.5f) continue;
                    DamageVehicle(world, i, damage, ownerBase);
                    return (t, false, true);
                }
                for (int i = 0; i < world._towerCount; i++)
                {
                    ref var tower = ref world._towers[i];
                    if (p.Y > tower._position.Y + 3f || Flat(p - tower._position).Length() > 1f) continue;
                    DamageTower(world, i, damage, ownerBase);
                    return (t, false, true);
                }
                byte house = world.HouseAt(p.X, p.Z);
                // Houses stop shots up to 2 units above the ground at that point.
                if (house != 0 && p.Y < world.GetMapHeight(p.X, p.Z) + 2f)
                {
                    DamageHouse(world, house, damage, ownerBase);
                    return (t, false, true);
                }
                if (p.Y < world.GetMapHeight(p.X, p.Z)) return (t, false, true);
            }
            return (range, false, false);
        }

        /// <summary>
        /// Damage is allowed with friendly fire on, when either side is base 0, or between bases
        /// that are not allies.
        /// </summary>
        private bool MayHurt(World world, byte attackerBase, byte victimBase) =>
            world._friendlyFire || attackerBase == 0 || victimBase == 0 || !world.IsAlly(attackerBase, victimBase);

        /// <summary>
        /// Applies a hit unless MayHurt or base protection blocks it. It floors health at 0,
        /// overwrites the push along the hit direction and remembers the attacker's base. A hit
        /// reaching 0 records the death.
        /// </summary>
        internal void DamageHellmet(World world, int index, int damage, byte attackerBase, Vector3 direction)
        {
            ref var h = ref world._elbevo[index];
            // Taken before any check, so the hellmet's _baseId must be a valid 1-based base id.
            ref var owner = ref world._bases[h._baseId - 1];
            if (h._health <= 0 || !MayHurt(world, attackerBase, h._baseId)) return;
            if (owner._protectionTicks > 0 && owner._protectedHellmetId == h._id) return;
            h._health = (short)Math.Max(0, h._health - damage);
            h._externalVelocity = Flat(direction) * 4f;
            h._lastHitBaseId = attackerBase;
            if (h._health > 0) return;

            // A death: the event, the score, the despawn, and the respawn clock when it was the last one.
            world._gameEvents.Add(new GameEvent
            {
                _ownerId = attackerBase != 0 ? attackerBase : h._baseId, _type = GameEventType.HellmetDied,
                _position = h._position, _vector = Flat(direction),
            });
            // Kills are counted only against non-allies; the victim's base always gets the death.
            if (attackerBase != 0 && !world.IsAlly(attackerBase, h._baseId)) world._bases[attackerBase - 1]._kills++;
            owner._deaths++;
            world._despawnEvents.Add(new HellmetDespawnEvent { EntityId = h._id });
            if (AliveHellmets(world, h._baseId) == 0) owner._respawnTicks = World.RespawnDelayTicks;
        }

        /// <summary>Houses take no damage before the grace period ends; a fallen house takes its platform with it.</summary>
        private void DamageHouse(World world, byte baseId, int damage, byte attackerBase)
        {
            ref var b = ref world._bases[baseId - 1];
            if (!b.HasStandingHouse || world._tick < world._houseGraceEndTick) return;
            // A base can never hurt its own house, even with friendly fire on.
            if (attackerBase == baseId || !MayHurt(world, attackerBase, baseId)) return;
            b._baseHealth = (short)Math.Max(0, b._baseHealth - damage);
            if (b._baseHealth > 0) return;
            // Only at 0 health: the platform is lost, the order is cancelled, and slotted boxes
            // are destroyed, credited to this base.
            b._constructionSurfaceDestroyed = true;
            b._boxOrderType = BoxBuildType.None;
            for (int s = 0; s < BaseState.SlotCount; s++)
                if (b._slots[s] != 0) DestroyBox(world, b._slots[s], GameEventType.BoxDestroyed, b._id);
        }

        /// <summary>A beacon at zero health changes to the attacker's side; a defence tower falls.</summary>
        private void DamageTower(World world, int index, int damage, byte attackerBase)
        {
            ref var t = ref world._towers[index];
            // Towers at 0 take nothing more, and owners can't damage their own tower.
            if (t._health <= 0 || attackerBase == t._ownerId || !MayHurt(world, attackerBase, t._ownerId)) return;
            t._health = (short)Math.Max(0, t._health - damage);
            if (t._health > 0) return;
            // Only a beacon zeroed by an attacker with a base changes side, refilled to
            // BeaconHealth. Other towers, and beacons zeroed by base 0, are despawned.
            if (world.IsBeacon(t._id) && attackerBase != 0)
            {
                t._ownerId = attackerBase;
                t._health = World.BeaconHealth;
            }
            else world._despawnEvents.Add(new TowerDespawnEvent { EntityId = t._id });
        }

        /// <summary>
        /// The vehicle counts as its driver's base, or base 0 when nobody drives, which MayHurt
        /// lets anyone damage. At 0 health it is queued for despawn once.
        /// </summary>
        private void DamageVehicle(World world, int index, int damage, byte attackerBase)
        {
            ref var v = ref world._vehicles[index];
            var driver = new HellmetState();
            byte side = world.GetHellmetById(v._hellmetId, ref driver) >= 0 ? driver._baseId : (byte)0;
            if (v._health <= 0 || !MayHurt(world, attackerBase, side)) return;
            v._health = (short)Math.Max(0, v._health - damage);
            if (v._health <= 0) world._despawnEvents.Add(new VehicleDespawnEvent { EntityId = v._id });
        }

        /// <summary>
        /// Tower rockets deal 25 within 1.8. Otherwise rockets deal 45 within 2.5, mortar 40 within
        /// 3, and other types 35 within 2.5. A super owner lifts 45 to 67.
        /// </summary>
        private void Explode(World world, Vector3 at, ProjectileState p)
        {
            (float radius, int damage) = p._fromTower ? (1.8f, 25)
                : p._projectileType == ProjectileType.Rockets ? (2.5f, 45)
                : p._projectileType == ProjectileType.Mortar ? (3f, 40) : (2.5f, 35);
            if (p._ownerIsSuper) damage = (int)(damage * SuperDamage);
            for (int i = 0; i < world._hellmetCount; i++)
            {
                ref var h = ref world._elbevo[i];
                var centre = h._position + Vector3.UnitY;
                // Distance is measured to a point one unit above the feet. Hellmets in vehicles
                // are skipped, and the push points from the blast to that point.
                if (h._vehicleId == 0 && Vector3.Distance(centre, at) <= radius)
                    DamageHellmet(world, i, damage, p._ownerId, centre - at);
            }
            // Towers (measured horizontally) and vehicles get 1 and 1.5 of extra reach on top of
            // the radius.
            for (int i = 0; i < world._towerCount; i++)
                if (Flat(world._towers[i]._position - at).Length() <= radius + 1f) DamageTower(world, i, damage, p._ownerId);
            for (int i = 0; i < world._vehicleCount; i++)
                if (Vector3.Distance(world._vehicles[i]._position, at) <= radius + 1.5f) DamageVehicle(world, i, damage, p._ownerId);
            for (int i = 0; i < world._baseCount; i++)
            {
                var house = world._bases[i]._baseHousePosition;
                // A house counts by the nearest point of a square reaching 2 units each way, at
                // the blast's height: house (10, 10) and a blast at x 14 are 2 apart, inside a
                // rocket's 2.5.
                var near = new Vector3(Math.Clamp(at.X, house._x - 2, house._x + 2), at.Y, Math.Clamp(at.Z, house._y - 2, house._y + 2));
                if (Vector3.Distance(near, at) <= radius) DamageHouse(world, world._bases[i]._id, damage, p._ownerId);
            }
        }

        /// <summary>A projectile bursts on ground, on a hellmet, house, tower or vehicle, outside the map or after 4 s.</summary>
        private void UpdateProjectiles(World world)
        {
            for (int i = 0; i < world._projectileCount; i++)
            {
                var p = world._projectiles[i];
                var at = p._position;
                // Older than 256 ticks, off the map, at or under the ground, or over a house cell:
                // the projectile bursts with no target check.
                bool burst = world._tick - p._spawnTick > 256 || at.X < 0 || at.Z < 0 || at.X >= world._width ||
                             at.Z >= world._height || at.Y <= world.GetMapHeight(at.X, at.Z) || world.HouseAt(at.X, at.Z) != 0;
                for (int h = 0; h < world._hellmetCount && !burst; h++)
                {
                    ref var t = ref world._elbevo[h];
                    // It also bursts within 1 unit of a point above the feet of any living hellmet
                    // of another base, allies included.
                    burst = t._baseId != p._ownerId && t._health > 0 && Vector3.Distance(t._position + Vector3.UnitY, at) <= 1f;
                }
                // Towers of other owners stop it within 1 unit horizontally, up to 3 above their
                // base.
                for (int t = 0; t < world._towerCount && !burst; t++)
                    burst = world._towers[t]._ownerId != p._ownerId && Flat(world._towers[t]._position - at).Length() <= 1f &&
                            at.Y <= world._towers[t]._position.Y + 3f;
                for (int v = 0; v < world._vehicleCount && !burst; v++)
                    burst = Vector3.Distance(world._vehicles[v]._position, at) <= 1.5f;
                if (!burst) continue;
                Explode(world, at, p);
                world._despawnEvents.Add(new ProjectileDespawnEvent { EntityId = p._id });
            }
        }

        /// <summary>Owned towers and beacons shoot a rocket at the nearest enemy hellmet in range every 2 s.</summary>
        private void FireTowers(World world)
        {
            for (int i = 0; i < world._towerCount; i++)
            {
                ref var t = ref world._towers[i];
                // Unowned or destroyed towers never fire; others wait TowerCooldownTicks since
                // their last shot.
                if (t._ownerId == 0 || t._health <= 0 || world._tick - t._lastFireTick < TowerCooldownTicks) continue;
                var top = t._position + Vector3.UnitY * 3f;
                int target = -1;
                // Starting at TowerRange keeps only hellmets closer than 14 horizontally; on a tie
                // the earlier one stays.
                float best = TowerRange;
                for (int h = 0; h < world._hellmetCount; h++)
                {
                    ref var e = ref world._elbevo[h];
                    if (e._health <= 0 || world.IsAlly(t._ownerId, e._baseId)) continue;
                    float d = Flat(e._position - t._position).Length();
                    if (d < best) { best = d; target = h; }
                }
                if (target < 0) continue;
                t._lastFireTick = world._tick;
                // Aimed from 3 units above the tower to one unit above the target's feet; the
                // rocket starts 1.2 along that line at speed 18.
                var aim = Vector3.Normalize(world._elbevo[target]._position + Vector3.UnitY - top);
                world._spawnEvents.Add(new ProjectileSpawnEvent
                {
                    Position = top + aim * 1.2f, LinearVelocity = aim * 18f, Type = ProjectileType.Rockets,
                    PlayerId = t._ownerId, FromTower = true,
                });
            }
        }

        // ---- vehicles ----

        private static void EnterVehicle(World world, ref HellmetState h)
        {
            // Takes the first empty vehicle within 2.5 units horizontally, linking both ways and
            // stopping the hellmet; with none in reach nothing changes.
            for (int i = 0; i < world._vehicleCount; i++)
            {
                ref var v = ref world._vehicles[i];
                if (v._hellmetId != 0 || Flat(v._position - h._position).Length() > 2.5f) continue;
                v._hellmetId = h._id;
                h._vehicleId = v._id;
                h._linearVelocity = Vector3.Zero;
                return;
            }
        }

        /// <summary>Throttle and steering from the raw stick, turret from vehicleTop or the aim, Action leaves.</summary>
        private void ControlVehicle(World world, ref HellmetState h, Intent intent)
        {
            int index = World.IndexOf(world._vehicles, world._vehicleCount, h._vehicleId);
            if (index < 0) { h._vehicleId = 0; return; }
            ref var v = ref world._vehicles[index];
            if (intent._action)
            {
                v._hellmetId = 0;
                v._throttle = v._steering = 0f;
                h._vehicleId = 0;
                // Leaving sets the hellmet 2.2 units to the hull's side, using its bottom rotation
                // in degrees, on the ground there.
                float yaw = v._rotationBottom * MathF.PI / 180f;
                var side = new Vector3(MathF.Cos(yaw), 0f, -MathF.Sin(yaw)) * 2.2f;
                h._position = v._position + side;
                h._position.Y = world.GetMapHeight(h._position.X, h._position.Z);
                return;
            }
            v._throttle = Math.Clamp(intent._move.Y, -1f, 1f);
            v._steering = Math.Clamp(intent._move.X, -1f, 1f);
            if (intent._look.LengthSquared() > 1e-6f)
                v._rotationTop.X = MathF.Atan2(intent._look.X, intent._look.Y) * 180f / MathF.PI - v._rotationBottom;
            // The vehicleTop stick then turns the turret at up to 120 and tilts it at up to 60 per
            // unit of _dt, with the tilt kept within -10..30.
            v._rotationTop.X += intent._vehicleTop.X * 120f * _dt;
            v._rotationTop.Y = Math.Clamp(v._rotationTop.Y + intent._vehicleTop.Y * 60f * _dt, -10f, 30f);
            // The gun fires once per 48 ticks and needs one slot of the tick's pellet budget.
            if (!intent._fire || v._cooldownTicks > 0 || !TracersLeft(world, 1)) return;
            v._cooldownTicks = 48;
            float aim = (v._rotationBottom + v._rotationTop.X) * MathF.PI / 180f;
            var dir = Forward(aim);
            // Shot from 1.8 up and 2 ahead along the turret heading, range 30, damage 35 (52 if
            // super); the vehicle id keeps it off its own vehicle.
            world._hitScanEvents.Add(HitScan(world, h._baseId, h._id, v._id, v._position + Vector3.UnitY * 1.8f + dir * 2f,
                dir, 30f, h._isSuper ? (int)(35 * SuperDamage) : 35, 1));
        }

        /// <summary>
        /// At full input a driven vehicle turns 90 and moves 6 per unit of _dt. A step leaving the
        /// 1-unit border, rising more than StepHeight or entering a house cell is dropped, keeping
        /// the turn.
        /// </summary>
        private void DriveVehicle(World world, ref VehicleState v)
        {
            if (v._hellmetId == 0) return;
            v._rotationBottom = (v._rotationBottom + v._steering * 90f * _dt) % 360f;
            var step = Forward(v._rotationBottom * MathF.PI / 180f) * (v._throttle * 6f * _dt);
            var next = v._position + step;
            if (next.X < 1f || next.Z < 1f || next.X > world._width - 1f || next.Z > world._height - 1f) return;
            if (world.GetMapHeight(next.X, next.Z) > v._position.Y + StepHeight || world.HouseAt(next.X, next.Z) != 0) return;
            v._position = new Vector3(next.X, world.GetMapHeight(next.X, next.Z), next.Z);
        }

        /// <summary>A moving tank kills enemy hellmets on foot and crushes loose boxes it drives over.</summary>
        private void CrushUnderVehicles(World world)
        {
            for (int i = 0; i < world._vehicleCount; i++)
            {
                var v = world._vehicles[i];
                if (v._hellmetId == 0 || MathF.Abs(v._throttle) < 0.1f) continue;
                var driver = new HellmetState();
                if (world.GetHellmetById(v._hellmetId, ref driver) < 0) continue;
                for (int h = 0; h < world._hellmetCount; h++)
                {
                    ref var e = ref world._elbevo[h];
                    // Living hellmets on foot within 1.4 horizontally are crushed if MayHurt
                    // allows; only throttle of at least 0.1 either way crushes.
                    if (e._vehicleId != 0 || e._health <= 0 || Flat(e._position - v._position).Length() > 1.4f) continue;
                    if (!MayHurt(world, driver._baseId, e._baseId)) continue;
                    e._isCrushed = true;
                    // Damage equal to the remaining health kills unless protection blocks it;
                    // _isCrushed is set before the call.
                    DamageHellmet(world, h, e._health, driver._baseId, Forward(v._rotationBottom * MathF.PI / 180f));
                }
                for (int b = 0; b < world._boxCount; b++)
                {
                    var box = world._boxes[b];
                    // Only grounded boxes that are neither carried nor slotted and lie within 1.2
                    // are crushed, credited to the driver's base.
                    if (box._hellmetId == 0 && box._baseId == 0 && box._isGrounded && Flat(box._position - v._position).Length() <= 1.2f)
                        DestroyBox(world, box._id, GameEventType.BoxCrushed, driver._baseId);
                }
            }
        }
    }
}
