/*
 * Holds one match's state and the operations the rest of the simulation builds on. The constructor
 * derives everything from the match parameters in a fixed order: it fills the id pool, spawns the
 * towers, maps beacon tower indices to entity ids, then sets up the bases and their starting
 * hellmets, which each take ids from that pool. Clone and CopyFrom give a world its own entity
 * storage while sharing the fixed match data, so a copy can be simulated without touching its
 * source. Spawns append to the dense arrays. Despawns shift later entries down and clear
 * references held by other entities, but they do not return ids to the pool.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// The whole match state. Where it lives:
    /// - entities: _bases/_baseCount (base id = index + 1), _elbevo/_hellmetCount, _boxes/_boxCount,
    ///   _items/_itemCount, _projectiles/_projectileCount, _vehicles/_vehicleCount, _towers/_towerCount;
    ///   dense arrays, entries below the count are live, order is kept on despawn. BaseState holds two arrays.
    /// - match values: _tick, _houseGraceEndTick, _itemLifetimeTicks, _startElbevo, _winnerId, _endReason;
    ///   free entity ids: _freeIds/_freeIdCount (a stack, ids 1..255).
    /// - per-tick outputs, cleared by CopyFrom and at the start of each step: _spawnEvents, _despawnEvents,
    ///   _hitScanEvents, _meleeEvents, _gameEvents.
    /// - fixed for the match and shared by clones (never written after construction): _width, _height,
    ///   _heightMap, _visualHeightMap, _boxSpawner, _fieldBeaconTowerIds (tower entity ids), _fieldHomeOwners,
    ///   _teamOfBase, _botOfBase (both by base id), _friendlyFire, _spectator, _maxTicks, _weaponSet(Id),
    ///   the capacities and _aiMap.
    /// </summary>
    public partial class World
    {
        /// <summary>
        /// These are starting health values. Bases start with HouseHealth, and each tower gets
        /// BeaconHealth or TowerHealth depending on whether its index is listed as a beacon. Each
        /// hellmet gets HellmetHealth as both health and max health, and each vehicle gets
        /// VehicleHealth.
        /// </summary>
        public const short HouseHealth = 500;
        public const short HellmetHealth = 100;
        public const short TowerHealth = 150;
        public const short BeaconHealth = 120;
        public const short VehicleHealth = 200;
        /// <summary>
        /// This is the value each base's _respawnsLeft starts at.
        /// </summary>
        public const int Respawns = 5;
        /// <summary>
        /// Tick counts are written as a count times 64, so this is 320 ticks.
        /// </summary>
        public const int RespawnDelayTicks = 5 * 64;
        /// <summary>
        /// SpawnHellmet puts this on the owner base when a hellmet is spawned as a respawn, for
        /// example 3 * 64 = 192 ticks.
        /// </summary>
        public const int ProtectionTicks = 3 * 64;
        /// <summary>
        /// This is the starting value of _houseGraceEndTick, an absolute tick: 75 * 64 = 4800.
        /// </summary>
        public const int GraceTicks = 75 * 64;
        public const int DefaultItemLifetimeTicks = 30 * 64;

        public int _tick;
        public int _width;
        public int _height;
        /// <summary>
        /// Indexed [x, z]; GetMapHeight scales each byte by 0.125, so a stored 16 is a height of
        /// 2.0.
        /// </summary>
        public byte[,] _heightMap;
        /// <summary>
        /// Falls back to _heightMap when the parameters give no separate visual map.
        /// </summary>
        public byte[,] _visualHeightMap;

        public BaseState[] _bases;
        public int _baseCount;
        public HellmetState[] _elbevo;
        public int _hellmetCount;
        public BoxState[] _boxes;
        public int _boxCount;
        public ItemState[] _items;
        public int _itemCount;
        public ProjectileState[] _projectiles;
        public int _projectileCount;
        public VehicleState[] _vehicles;
        public int _vehicleCount;
        public TowerState[] _towers;
        public int _towerCount;

        public Vector2[] _boxSpawner;
        public byte[] _fieldBeaconTowerIds;
        public byte[] _fieldHomeOwners;
        public byte[] _teamOfBase;
        public bool[] _botOfBase;
        public bool _friendlyFire;
        public bool _spectator;
        /// <summary>
        /// The number of hellmets each base is given at construction, capped there by
        /// _maxElbevoPerPlayer.
        /// </summary>
        public byte _startElbevo;
        public int _maxTicks;
        public WeaponSet _weaponSet;
        public WeaponSetId _weaponSetId;
        /// <summary>
        /// Capped at BaseState.MaxHellmets, so it always fits a base's _hellmetIds array. It also
        /// sizes _elbevo.
        /// </summary>
        public int _maxElbevoPerPlayer;
        /// <summary>
        /// An absolute tick, not a duration.
        /// </summary>
        public int _houseGraceEndTick;
        public int _itemLifetimeTicks;

        public byte _winnerId;
        public EndGameReason _endReason;

        /// <summary>
        /// The top of the stack is _freeIds[_freeIdCount - 1]. Id 0 is never in the pool because it
        /// means "no entity".
        /// </summary>
        public byte[] _freeIds;
        public int _freeIdCount;

        public List<SpawnEvent> _spawnEvents = new List<SpawnEvent>();
        public List<DespawnEvent> _despawnEvents = new List<DespawnEvent>();
        public List<HitScanEvent> _hitScanEvents = new List<HitScanEvent>();
        public List<MeleeEvent> _meleeEvents = new List<MeleeEvent>();
        public List<GameEvent> _gameEvents = new List<GameEvent>();

        /// <summary>
        /// Stays null until BakeAiMap runs; copies take over the same reference.
        /// </summary>
        public AiMap _aiMap;

        /// <summary>
        /// Order matters here. The id pool must be filled before towers and hellmets take ids, the
        /// height map must be set before GetMapHeight runs, and the bases must exist before
        /// SpawnHellmet looks up its owner.
        /// </summary>
        public World(WorldParams p)
        {
            _width = p._width;
            _height = p._height;
            _heightMap = p._heightMap;
            _visualHeightMap = p._visualHeightMap ?? p._heightMap;
            _boxSpawner = p._boxSpawner ?? Array.Empty<Vector2>();
            _friendlyFire = p._friendlyFire;
            _spectator = p._spectator;
            _startElbevo = p._startElbevo;
            _maxTicks = p._maxTicks;
            _weaponSetId = p._weaponSet;
            _weaponSet = WeaponSets.GetOrStandard(p._weaponSet);
            _maxElbevoPerPlayer = Math.Min(p._maxElbevoPerPlayer, BaseState.MaxHellmets);
            _houseGraceEndTick = GraceTicks;
            _itemLifetimeTicks = DefaultItemLifetimeTicks;

            // Pushing 255 down to 1 leaves id 1 on top, so ids are handed out as 1, 2, 3 and so
            // on. Three towers therefore get ids 1 to 3, and hellmets continue from 4.
            _freeIds = new byte[255];
            for (int id = 255; id >= 1; id--) _freeIds[_freeIdCount++] = (byte)id;

            _baseCount = p._playerBasePositions.Length;
            _bases = new BaseState[_baseCount];
            // Both arrays are indexed by base id (1..count), so they need one extra entry; entry 0
            // keeps team 0 and not-a-bot.
            _teamOfBase = new byte[_baseCount + 1];
            _botOfBase = new bool[_baseCount + 1];
            // Math.Max keeps room for one base's hellmets even with no bases; 4 bases with 3
            // hellmets each gives 12 slots.
            _elbevo = new HellmetState[Math.Max(1, _baseCount) * _maxElbevoPerPlayer];
            _boxes = new BoxState[p._maxBoxes];
            _items = new ItemState[p._maxItems];
            _projectiles = new ProjectileState[p._maxProjectiles];
            _vehicles = new VehicleState[p._maxVehicles];

            var towerPositions = p._towerPositions ?? Array.Empty<ShortVector2>();
            // Sized exactly to the map's towers, so the tower array has no spare capacity.
            _towers = new TowerState[towerPositions.Length];
            var beaconIndices = p._fieldBeaconTowerIds ?? Array.Empty<byte>();
            for (int i = 0; i < towerPositions.Length; i++)
            {
                var at = towerPositions[i];
                // A ShortVector2's _y is used as the world Z coordinate. A tower has owner 0 when
                // the parameters give no owner for its index.
                _towers[_towerCount++] = new TowerState
                {
                    _id = GetFreeId(),
                    _position = new Vector3(at._x, GetMapHeight(at._x, at._y), at._y),
                    _ownerId = p._towerOwners != null && i < p._towerOwners.Length ? p._towerOwners[i] : (byte)0,
                    _health = Array.IndexOf(beaconIndices, (byte)i) >= 0 ? BeaconHealth : TowerHealth,
                };
            }

            // The map names beacons by tower index; IsBeacon takes the entity id.
            _fieldBeaconTowerIds = new byte[beaconIndices.Length];
            // Converts each beacon's tower index into that tower's entity id; an index past the
            // tower count becomes 0. With tower ids 1, 2, 3, beacon index 2 becomes id 3. An entry
            // of 0 is never found by IndexOf, so GetFieldOwner falls back to the home owner for
            // that field.
            for (int i = 0; i < beaconIndices.Length; i++)
                _fieldBeaconTowerIds[i] = beaconIndices[i] < _towerCount ? _towers[beaconIndices[i]]._id : (byte)0;
            // By default every field has home owner 0, so IsHomeField is false for all of them.
            _fieldHomeOwners = p._fieldHomeOwners ?? new byte[beaconIndices.Length];

            for (int i = 0; i < _baseCount; i++)
            {
                // Base ids start at 1, so GetBaseById reads index id - 1.
                byte id = (byte)(i + 1);
                var surface = p._playerBasePositions[i];
                // Without a team list, each base forms a team on its own; base 3 gets team 3.
                _teamOfBase[id] = p._baseTeams != null && i < p._baseTeams.Length ? p._baseTeams[i] : id;
                // In spectator mode, every base counts as a bot.
                _botOfBase[id] = _spectator || (p._botBases != null && i < p._botBases.Length && p._botBases[i]);
                // When no house position is given, the house stands on the construction surface.
                _bases[i] = new BaseState
                {
                    _id = id,
                    _constructionSurface = surface,
                    _baseHousePosition = p._playerBaseHousePositions != null && i < p._playerBaseHousePositions.Length
                        ? p._playerBaseHousePositions[i]
                        : surface,
                    _baseHealth = HouseHealth,
                    _hellmetIds = new byte[BaseState.MaxHellmets],
                    _slots = new byte[BaseState.SlotCount],
                    _activeHellmetIndex = -1,
                    _respawnsLeft = Respawns,
                };
            }

            // Each base gets min(_startElbevo, _maxElbevoPerPlayer) hellmets. Hellmet k of a base
            // is placed by HellmetSpawnPosition(i, k).
            for (int i = 0; i < _baseCount; i++)
                for (int k = 0; k < Math.Min((int)_startElbevo, _maxElbevoPerPlayer); k++)
                {
                    byte id = GetFreeId();
                    // A refused spawn pushes its id back on top of the pool, so the next GetFreeId
                    // hands out the same id again and no id is lost.
                    if (!SpawnHellmet(id, _bases[i]._id, HellmetSpawnPosition(i, k), false, false))
                        ReturnFreeId(id);
                }
        }

        /// <summary>
        /// True only when the map names at least one beacon.
        /// </summary>
        public bool HasCaptureFields => _fieldBeaconTowerIds.Length > 0;

        /// <summary>A full copy stamped with tick; the per-tick event lists start empty.</summary>
        public World Clone(int tick)
        {
            // MemberwiseClone copies references. Every mutable array and event list is therefore
            // replaced with fresh storage before CopyFrom fills it; otherwise the copy and the
            // original would write into the same entities. The fixed match data keeps pointing at
            // the shared arrays.
            var copy = (World)MemberwiseClone();
            copy._bases = new BaseState[_bases.Length];
            // Each base gets its own inner arrays because CopyFrom copies into the target's arrays
            // instead of taking the source's.
            for (int i = 0; i < _bases.Length; i++)
                copy._bases[i] = new BaseState { _hellmetIds = new byte[BaseState.MaxHellmets], _slots = new byte[BaseState.SlotCount] };
            copy._elbevo = new HellmetState[_elbevo.Length];
            copy._boxes = new BoxState[_boxes.Length];
            copy._items = new ItemState[_items.Length];
            copy._projectiles = new ProjectileState[_projectiles.Length];
            copy._vehicles = new VehicleState[_vehicles.Length];
            copy._towers = new TowerState[_towers.Length];
            copy._freeIds = new byte[_freeIds.Length];
            copy._spawnEvents = new List<SpawnEvent>();
            copy._despawnEvents = new List<DespawnEvent>();
            copy._hitScanEvents = new List<HitScanEvent>();
            copy._meleeEvents = new List<MeleeEvent>();
            copy._gameEvents = new List<GameEvent>();
            copy.CopyFrom(this, tick);
            return copy;
        }

        /// <summary>Copies source into this world's own storage and sets the tick; source may be this world.</summary>
        public void CopyFrom(World source, int tick)
        {
            // When the source is this world, only the tick is restamped and the event lists
            // cleared, so the world can be reused in place.
            if (source != this)
            {
                _width = source._width;
                _height = source._height;
                _heightMap = source._heightMap;
                _visualHeightMap = source._visualHeightMap;
                _boxSpawner = source._boxSpawner;
                _fieldBeaconTowerIds = source._fieldBeaconTowerIds;
                _fieldHomeOwners = source._fieldHomeOwners;
                _teamOfBase = source._teamOfBase;
                _botOfBase = source._botOfBase;
                _friendlyFire = source._friendlyFire;
                _spectator = source._spectator;
                _startElbevo = source._startElbevo;
                _maxTicks = source._maxTicks;
                _weaponSet = source._weaponSet;
                _weaponSetId = source._weaponSetId;
                _maxElbevoPerPlayer = source._maxElbevoPerPlayer;
                _houseGraceEndTick = source._houseGraceEndTick;
                _itemLifetimeTicks = source._itemLifetimeTicks;
                _winnerId = source._winnerId;
                _endReason = source._endReason;
                _aiMap = source._aiMap;

                _baseCount = source._baseCount;
                // Assigning the struct would also take the source's array references. The arrays
                // this world owns are saved first, the contents are copied into them, and then
                // they are put back. This requires _bases to be at least as long as the source's
                // base count, which Clone guarantees.
                for (int i = 0; i < _baseCount; i++)
                {
                    byte[] ids = _bases[i]._hellmetIds, slots = _bases[i]._slots;
                    _bases[i] = source._bases[i];
                    Array.Copy(source._bases[i]._hellmetIds, ids, ids.Length);
                    Array.Copy(source._bases[i]._slots, slots, slots.Length);
                    _bases[i]._hellmetIds = ids;
                    _bases[i]._slots = slots;
                }

                _hellmetCount = source._hellmetCount;
                // Only the live prefix is copied. Entries above the count may keep old data, but
                // every loop stops at the count.
                Array.Copy(source._elbevo, _elbevo, _hellmetCount);
                _boxCount = source._boxCount;
                Array.Copy(source._boxes, _boxes, _boxCount);
                _itemCount = source._itemCount;
                Array.Copy(source._items, _items, _itemCount);
                _projectileCount = source._projectileCount;
                Array.Copy(source._projectiles, _projectiles, _projectileCount);
                _vehicleCount = source._vehicleCount;
                Array.Copy(source._vehicles, _vehicles, _vehicleCount);
                _towerCount = source._towerCount;
                Array.Copy(source._towers, _towers, _towerCount);
                _freeIdCount = source._freeIdCount;
                // The pool is copied in stack order, so the copy hands out the same next ids as
                // its source.
                Array.Copy(source._freeIds, _freeIds, _freeIdCount);
            }

            _tick = tick;
            // Runs after the copy, so both a clone and a world reused in place start the tick with
            // empty event lists.
            ClearTickEvents();
        }

        internal void ClearTickEvents()
        {
            _spawnEvents.Clear();
            _despawnEvents.Clear();
            _hitScanEvents.Clear();
            _meleeEvents.Clear();
            _gameEvents.Clear();
        }

        // ---- ids ----

        /// <summary>0 when the pool is empty.</summary>
        public byte GetFreeId() => _freeIdCount > 0 ? _freeIds[--_freeIdCount] : (byte)0;

        /// <summary>
        /// A 0 and any id pushed while the pool is full are dropped. The caller must only return
        /// ids it took from the pool.
        /// </summary>
        public void ReturnFreeId(byte id)
        {
            if (id != 0 && _freeIdCount < _freeIds.Length) _freeIds[_freeIdCount++] = id;
        }

        // ---- lookups ----

        internal static int IndexOf<T>(T[] states, int count, byte id) where T : struct, IEntity
        {
            // Id 0 belongs to predicted, unconfirmed entities, so it never matches, even when such
            // entities exist.
            if (id == 0) return -1;
            for (int i = 0; i < count; i++)
                if (states[i]._id == id) return i;
            return -1;
        }

        /// <summary>Index in _elbevo, or -1 (always for id 0).</summary>
        public int GetHellmetById(byte id, ref HellmetState hellmet)
        {
            int index = IndexOf(_elbevo, _hellmetCount, id);
            // When nothing is found, the caller's hellmet is left unchanged, so callers must check
            // for -1.
            if (index >= 0) hellmet = _elbevo[index];
            return index;
        }

        public bool GetBaseById(byte id, ref BaseState baseState)
        {
            // Base ids run from 1 to _baseCount; 0 or anything larger is refused.
            if (id == 0 || id > _baseCount) return false;
            baseState = _bases[id - 1];
            return true;
        }

        /// <summary>Ground height in world units at any position; outside the map the edge cell counts.</summary>
        public float GetMapHeight(float x, float z)
        {
            // The position is floored, then clamped to the map. For example, x = -3.2 floors to -4
            // and clamps to cell 0, and x = _width + 5 clamps to _width - 1.
            int cx = Math.Clamp((int)MathF.Floor(x), 0, _width - 1);
            int cz = Math.Clamp((int)MathF.Floor(z), 0, _height - 1);
            return _heightMap[cx, cz] * 0.125f;
        }

        /// <summary>Inside the map and not under a standing house.</summary>
        public bool BoxCanBePlaced(int x, int z)
        {
            if (x < 0 || z < 0 || x >= _width || z >= _height) return false;
            // The cell's centre is tested against the houses; cell (3, 4) tests the point (3.5,
            // 4.5).
            return HouseAt(x + 0.5f, z + 0.5f) == 0;
        }

        /// <summary>A resting box other than ignoreBoxId in cell (x, z); boxId gets its id.</summary>
        public bool HasBoxAt(int x, int z, ref int boxId, byte ignoreBoxId)
        {
            for (int i = 0; i < _boxCount; i++)
            {
                ref var box = ref _boxes[i];
                // Boxes being carried or still falling are skipped, and the first match in array
                // order wins.
                if (box._id == ignoreBoxId || box._hellmetId != 0 || !box._isGrounded) continue;
                if ((int)MathF.Floor(box._position.X) == x && (int)MathF.Floor(box._position.Z) == z)
                {
                    boxId = box._id;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Ticks left, or int.MaxValue without a limit.</summary>
        public int GetRemainingTicks() => _maxTicks > 0 ? _maxTicks - _tick : int.MaxValue;

        /// <summary>
        /// The bounds check makes id 0 and ids past the last base non-bots instead of throwing.
        /// </summary>
        public bool IsBot(byte baseId) => baseId > 0 && baseId < _botOfBase.Length && _botOfBase[baseId];

        /// <summary>
        /// Excluding 0 keeps unmapped beacon entries, which are stored as 0, from matching.
        /// </summary>
        public bool IsBeacon(byte towerId) => towerId != 0 && Array.IndexOf(_fieldBeaconTowerIds, towerId) >= 0;

        /// <summary>
        /// field indexes _fieldHomeOwners directly and must be in range.
        /// </summary>
        public bool IsHomeField(int field) => _fieldHomeOwners[field] != 0;

        /// <summary>The beacon's owner once captured, before that the home owner (0 = none).</summary>
        public byte GetFieldOwner(int field)
        {
            // If the beacon tower no longer exists, or the beacon was never mapped, IndexOf gives
            // -1 and the home owner is used.
            int index = IndexOf(_towers, _towerCount, _fieldBeaconTowerIds[field]);
            byte owner = index >= 0 ? _towers[index]._ownerId : (byte)0;
            return owner != 0 ? owner : _fieldHomeOwners[field];
        }

        /// <summary>Base id whose standing house covers the point (4x4 around the house position), else 0.</summary>
        internal byte HouseAt(float x, float z)
        {
            for (int i = 0; i < _baseCount; i++)
            {
                if (!_bases[i].HasStandingHouse) continue;
                var h = _bases[i]._baseHousePosition;
                // The area is half-open, so a house at (10, 10) covers 8 ≤ x < 12 and 8 ≤ z < 12.
                // On overlap, the first base in order wins.
                if (x >= h._x - 2 && x < h._x + 2 && z >= h._y - 2 && z < h._y + 2) return _bases[i]._id;
            }
            return 0;
        }

        /// <summary>
        /// A base is always allied with itself. Team 0 means no team, so such a base has no other
        /// allies. Both ids index _teamOfBase and must be at most _baseCount.
        /// </summary>
        internal bool IsAlly(byte baseA, byte baseB) =>
            baseA == baseB || (_teamOfBase[baseA] != 0 && _teamOfBase[baseA] == _teamOfBase[baseB]);

        /// <summary>Where hellmet number k of base index i appears: in a row beside the platform, towards the map centre.</summary>
        internal Vector3 HellmetSpawnPosition(int baseIndex, int k)
        {
            var s = _bases[baseIndex]._constructionSurface;
            var toCentre = new Vector2(_width * 0.5f - s._x, _height * 0.5f - s._y);
            // A base exactly at the map centre has no direction, so +Y is used instead of
            // normalizing a zero vector.
            toCentre = toCentre.LengthSquared() > 0 ? Vector2.Normalize(toCentre) : Vector2.UnitY;
            var side = new Vector2(-toCentre.Y, toCentre.X);
            // The row starts 3 units toward the centre, and k % 4 shifts it sideways by -1.5,
            // -0.5, 0.5 or 1.5 times 1.2, which is -1.8 to 1.8. So hellmet k = 4 lands where k = 0
            // does. The clamp then keeps the point half a cell inside the map.
            var at = new Vector2(s._x, s._y) + toCentre * 3f + side * ((k % 4) - 1.5f) * 1.2f;
            at = Vector2.Clamp(at, new Vector2(0.5f), new Vector2(_width - 0.5f, _height - 0.5f));
            return new Vector3(at.X, GetMapHeight(at.X, at.Y), at.Y);
        }

        // ---- spawns (the id is handed out by the id provider) ----

        public bool SpawnItem(byte id, Vector3 position, ItemType type, Vector3 velocity)
        {
            // A full array refuses the spawn without touching the id; returning the id to the pool
            // is up to the caller.
            if (_itemCount >= _items.Length) return false;
            _items[_itemCount++] = new ItemState
                { _id = id, _position = position, _linearVelocity = velocity, _itemType = type, _spawnTick = _tick };
            return true;
        }

        public bool SpawnVehicle(byte id, Vector3 position, VehicleType type)
        {
            if (_vehicleCount >= _vehicles.Length) return false;
            _vehicles[_vehicleCount++] = new VehicleState
                { _id = id, _position = position, _vehicleType = type, _health = VehicleHealth };
            return true;
        }

        /// <summary>Refused when the base is unknown or full. A respawn gets spawn protection.</summary>
        public bool SpawnHellmet(byte id, byte playerId, Vector3 position, bool isSuper, bool isRespawn)
        {
            // The spawn is refused for base id 0, an unknown base, or a full hellmet array.
            if (playerId == 0 || playerId > _baseCount || _hellmetCount >= _elbevo.Length) return false;
            ref var owner = ref _bases[playerId - 1];
            if (owner._hellmetCount >= _maxElbevoPerPlayer) return false;

            // The yaw faces the map centre, computed as atan2(dx, dz), so yaw 0 faces +Z.
            var toCentre = new Vector2(_width * 0.5f - position.X, _height * 0.5f - position.Z);
            _elbevo[_hellmetCount++] = new HellmetState
            {
                _id = id,
                _baseId = playerId,
                _position = position,
                _yaw = MathF.Atan2(toCentre.X, toCentre.Y),
                _health = HellmetHealth,
                _maxHealth = HellmetHealth,
                _isSuper = isSuper,
            };
            owner._hellmetIds[owner._hellmetCount++] = id;
            // A base's first hellmet becomes its active one; later spawns leave the active index
            // alone.
            if (owner._activeHellmetIndex < 0) owner._activeHellmetIndex = owner._hellmetCount - 1;
            if (isRespawn)
            {
                owner._protectionTicks = ProtectionTicks;
                owner._protectedHellmetId = id;
            }
            return true;
        }

        public bool SpawnProjectile(byte id, Vector3 position, Vector3 velocity, ProjectileType type, PredictionId predictionId,
            byte playerId, bool ownerIsSuper, bool fromTower)
        {
            // The predictionId is stored with the projectile so ConfirmPredictedSpawns can match a
            // client-spawned projectile (id 0) to the server's one.
            if (_projectileCount >= _projectiles.Length) return false;
            _projectiles[_projectileCount++] = new ProjectileState
            {
                _id = id, _predictionId = predictionId, _position = position, _linearVelocity = velocity,
                _projectileType = type, _ownerId = playerId, _ownerIsSuper = ownerIsSuper, _fromTower = fromTower,
                _spawnTick = _tick,
            };
            return true;
        }

        /// <summary>A new box falls from where it is spawned.</summary>
        public bool SpawnBox(byte id, Vector3 position)
        {
            if (_boxCount >= _boxes.Length) return false;
            // A new box starts ungrounded with no carrier, which is why it falls; HasBoxAt ignores
            // it until it is grounded.
            _boxes[_boxCount++] = new BoxState { _id = id, _position = position };
            return true;
        }

        // ---- despawns ----

        private static bool RemoveAt<T>(T[] states, ref int count, int index)
        {
            // An IndexOf miss (-1) leaves the array alone. Otherwise the tail moves down one
            // place, keeping the order. For example, removing index 1 with count 5 moves 3
            // entries, and the freed last slot is reset to default.
            if (index < 0) return false;
            Array.Copy(states, index + 1, states, index, count - index - 1);
            states[--count] = default;
            return true;
        }

        /// <summary>
        /// The id is not returned to the pool here; ApplyDeltaSnapshot rebuilds the pool from the
        /// live ids.
        /// </summary>
        public bool DespawnItem(byte id) => RemoveAt(_items, ref _itemCount, IndexOf(_items, _itemCount, id));

        public bool DespawnProjectile(byte id) =>
            RemoveAt(_projectiles, ref _projectileCount, IndexOf(_projectiles, _projectileCount, id));

        /// <summary>
        /// _fieldBeaconTowerIds is left as it is; GetFieldOwner then falls back to the field's home
        /// owner.
        /// </summary>
        public bool DespawnTower(byte id) => RemoveAt(_towers, ref _towerCount, IndexOf(_towers, _towerCount, id));

        /// <summary>The driver stays where the vehicle was.</summary>
        public bool DespawnVehicle(byte id)
        {
            // References to the vehicle are cleared before the removal, so no hellmet points at a
            // removed id.
            for (int i = 0; i < _hellmetCount; i++)
                if (_elbevo[i]._vehicleId == id) _elbevo[i]._vehicleId = 0;
            return RemoveAt(_vehicles, ref _vehicleCount, IndexOf(_vehicles, _vehicleCount, id));
        }

        /// <summary>Frees the carrier and the build slot of the box.</summary>
        public bool DespawnBox(byte id)
        {
            int index = IndexOf(_boxes, _boxCount, id);
            if (index < 0) return false;
            // Clears every carrier reference and every base build slot that holds this box's id
            // before the box is removed.
            for (int i = 0; i < _hellmetCount; i++)
                if (_elbevo[i]._carryingBoxId == id) _elbevo[i]._carryingBoxId = 0;
            for (int b = 0; b < _baseCount; b++)
                for (int s = 0; s < BaseState.SlotCount; s++)
                    if (_bases[b]._slots[s] == id) _bases[b]._slots[s] = 0;
            return RemoveAt(_boxes, ref _boxCount, index);
        }

        /// <summary>Takes the hellmet off its base's list (the active index follows) and drops its box.</summary>
        public bool DespawnHellmet(byte id)
        {
            int index = IndexOf(_elbevo, _hellmetCount, id);
            if (index < 0) return false;
            var hellmet = _elbevo[index];

            // A carried box is released and made ungrounded with zero velocity, so it falls from
            // where it was.
            int box = IndexOf(_boxes, _boxCount, hellmet._carryingBoxId);
            if (box >= 0)
            {
                _boxes[box]._hellmetId = 0;
                _boxes[box]._isGrounded = false;
                _boxes[box]._linearVelocity = Vector3.Zero;
            }
            int vehicle = IndexOf(_vehicles, _vehicleCount, hellmet._vehicleId);
            if (vehicle >= 0) _vehicles[vehicle]._hellmetId = 0;

            if (hellmet._baseId >= 1 && hellmet._baseId <= _baseCount)
            {
                ref var owner = ref _bases[hellmet._baseId - 1];
                // Only the live part of the base's list is searched.
                int slot = Array.IndexOf(owner._hellmetIds, id, 0, owner._hellmetCount);
                if (slot >= 0)
                {
                    // The base's list is compacted in order, and the active index is kept on the
                    // same hellmet or its successor. With ids [4, 7, 9] and 9 active at index 2,
                    // removing 7 lowers the index to 1, still on 9. With 7 active at index 1,
                    // removing 7 leaves index 1, which is now 9. With 9 active, removing 9 lowers
                    // the index to 1.
                    Array.Copy(owner._hellmetIds, slot + 1, owner._hellmetIds, slot, owner._hellmetCount - slot - 1);
                    owner._hellmetIds[--owner._hellmetCount] = 0;
                    if (owner._hellmetCount == 0) owner._activeHellmetIndex = -1;
                    else if (slot < owner._activeHellmetIndex || owner._activeHellmetIndex >= owner._hellmetCount)
                        owner._activeHellmetIndex--;
                }
            }
            return RemoveAt(_elbevo, ref _hellmetCount, index);
        }
    }
}
