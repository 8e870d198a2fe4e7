/*
 * Builds the ECS World for a match start from lobby settings. The map is looked up by name in
 * MapCatalog, asked for a tower layout for the given player count, and its data is copied into a
 * WorldParams for the World constructor. Per-player arrays (spawn points, base houses, teams, bot
 * flags) are trimmed to the first `players` entries. Null team or bot arrays stay null.
 */
using System;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Baut die ECS-Spielwelt für einen Spielstart aus dem Lobby-Zustand.
    /// </summary>
    public static class WorldFactory
    {
        /// <summary>
        /// `players` is only an upper bound for the per-player arrays. Take returns fewer entries,
        /// without padding, when the map or the caller's array has fewer. For example, players = 4
        /// with 3 spawn points yields 3 base positions.
        /// </summary>
        public static World Build(string mapName, int players, byte startElbevo, WeaponSetId weaponSet, int maxTicks, byte[] baseTeams = null, bool friendlyFire = true, bool[] botBases = null, bool spectator = false)
        {
            Debug.Log("Should build map: " + mapName  );
            MapData map;
            if (!MapCatalog.TryBuild(mapName, out map))
            {
                // An unknown name stops the build before any tower setup or World is created. The
                // exception carries "mapName" as the parameter name.
                throw new ArgumentException("Unbekannte Karte '" + mapName + "'.", "mapName");
            }

            ShortVector2[] towerPositions;
            byte[] towerOwners;
            byte[] fieldBeaconTowerIds;
            byte[] fieldHomeOwners;
            // The four tower arrays depend on the player count and are passed to WorldParams
            // unchanged, without the trimming applied to the per-player arrays.
            map.BuildTowerSetup(players, out towerPositions, out towerOwners, out fieldBeaconTowerIds, out fieldHomeOwners);

            // Überzählige Stellplätze weglassen (kleine Lobby), statt Leer-Slots ins
            // Spiel zu tragen.
            return new World(new WorldParams
            {
                _width = map.HeightMap.GetLength(0),
                _height = map.HeightMap.GetLength(1),
                _maxElbevoPerPlayer = BaseState.MaxHellmets,
                _maxBoxes = map.MaxBoxes,
                _maxItems = 50,
                _maxProjectiles = 20,
                _maxVehicles = 10,
                _playerBasePositions = map.SpawnPoints.Take(players).ToArray(),
                _playerBaseHousePositions = map.BaseHouses.Take(players).ToArray(),
                _startElbevo = startElbevo,
                _boxSpawner = map.BoxSpawner,
                _heightMap = map.HeightMap,
                _visualHeightMap = map.VisualHeightMap,
                _maxTicks = maxTicks,
                _weaponSet = weaponSet,
                _towerPositions = towerPositions,
                _towerOwners = towerOwners,
                _fieldBeaconTowerIds = fieldBeaconTowerIds,
                _fieldHomeOwners = fieldHomeOwners,
                _baseTeams = baseTeams != null ? baseTeams.Take(players).ToArray() : null,
                _friendlyFire = friendlyFire,
                _botBases = botBases != null ? botBases.Take(players).ToArray() : null,
                _spectator = spectator,
            });
        }
    }
}
