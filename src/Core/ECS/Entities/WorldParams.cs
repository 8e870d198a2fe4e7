/*
 * Plain data holder with public fields for a world's size, entity caps, base, house, tower and box
 * spawner positions, height maps, tick limit, weapon set and per-base owner, team and bot flags;
 * it has no behaviour of its own.
 */
using System.Numerics;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>Everything a new world is built from (see WorldFactory).</summary>
    public class WorldParams
    {
        public int _width;
        public int _height;
        public int _maxElbevoPerPlayer;
        public int _maxBoxes;
        public int _maxItems;
        public int _maxProjectiles;
        public int _maxVehicles;
        /// <summary>
        /// Cell coordinates, whose _y is the world z axis.
        /// </summary>
        public ShortVector2[] _playerBasePositions;
        public ShortVector2[] _playerBaseHousePositions;
        public ShortVector2[] _towerPositions;
        public byte _startElbevo;
        public Vector2[] _boxSpawner;
        public byte[,] _heightMap;
        public byte[,] _visualHeightMap;
        public int _maxTicks;
        public WeaponSetId _weaponSet;
        public byte[] _towerOwners;
        public byte[] _fieldBeaconTowerIds;
        public byte[] _fieldHomeOwners;
        public byte[] _baseTeams;
        public bool _friendlyFire;
        public bool[] _botBases;
        public bool _spectator;
    }
}
