using System;
using System.Collections.Generic;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// Snapshots: what the server sends, the recorder stores and the client reconciles against. A snapshot holds
    /// the live entities, the changing match values and this tick's events; the fixed match data comes from
    /// the world the snapshot is applied to.
    /// </summary>
    public partial class World
    {
        public ReconcileData CreateSnapshot()
        {
            var bases = new BaseState[_baseCount];
            for (int i = 0; i < _baseCount; i++)
            {
                bases[i] = _bases[i];
                bases[i]._hellmetIds = (byte[])_bases[i]._hellmetIds.Clone();
                bases[i]._slots = (byte[])_bases[i]._slots.Clone();
            }

            return new ReconcileData
            {
                _tick = _tick,
                _houseGraceEndTick = _houseGraceEndTick,
                _itemLifetimeTicks = _itemLifetimeTicks,
                _winnerId = _winnerId,
                _endReason = _endReason,
                _bases = bases,
                _elbevo = _elbevo.AsSpan(0, _hellmetCount).ToArray(),
                _boxes = _boxes.AsSpan(0, _boxCount).ToArray(),
                _items = _items.AsSpan(0, _itemCount).ToArray(),
                _projectiles = _projectiles.AsSpan(0, _projectileCount).ToArray(),
                _vehicles = _vehicles.AsSpan(0, _vehicleCount).ToArray(),
                _towers = _towers.AsSpan(0, _towerCount).ToArray(),
                _hitScanEvents = new List<HitScanEvent>(_hitScanEvents),
                _meleeEvents = new List<MeleeEvent>(_meleeEvents),
                _gameEvents = new List<GameEvent>(_gameEvents),
            };
        }

        /// <summary>Overwrites this world with the (already resolved) snapshot, its events included.</summary>
        public void ApplyDeltaSnapshot(ReconcileData data)
        {
            _tick = data._tick;
            _houseGraceEndTick = data._houseGraceEndTick;
            _itemLifetimeTicks = data._itemLifetimeTicks;
            _winnerId = data._winnerId;
            _endReason = data._endReason;

            _baseCount = data._bases.Length;
            for (int i = 0; i < _baseCount; i++) CopyBase(data._bases[i], ref _bases[i]);
            _hellmetCount = CopyEntities(data._elbevo, _elbevo);
            _boxCount = CopyEntities(data._boxes, _boxes);
            _itemCount = CopyEntities(data._items, _items);
            _projectileCount = CopyEntities(data._projectiles, _projectiles);
            _vehicleCount = CopyEntities(data._vehicles, _vehicles);
            _towerCount = CopyEntities(data._towers, _towers);

            ClearTickEvents();
            _hitScanEvents.AddRange(data._hitScanEvents);
            _meleeEvents.AddRange(data._meleeEvents);
            if (data._gameEvents != null) _gameEvents.AddRange(data._gameEvents);

            // Every entity id no entity holds is free again, lowest first (base ids are not pool ids).
            var used = new bool[256];
            MarkIds(_elbevo, _hellmetCount, used);
            MarkIds(_boxes, _boxCount, used);
            MarkIds(_items, _itemCount, used);
            MarkIds(_projectiles, _projectileCount, used);
            MarkIds(_vehicles, _vehicleCount, used);
            MarkIds(_towers, _towerCount, used);
            _freeIdCount = 0;
            for (int id = 255; id >= 1; id--)
                if (!used[id]) _freeIds[_freeIdCount++] = (byte)id;
        }

        /// <summary>
        /// Gives predicted projectiles (id 0) the server id of the snapshot projectile with the same prediction id.
        /// Only projectiles are spawned ahead on the client.
        /// </summary>
        public void ConfirmPredictedSpawns(ReconcileData data)
        {
            for (int i = 0; i < _projectileCount; i++)
            {
                if (_projectiles[i]._id != 0) continue;
                foreach (var confirmed in data._projectiles)
                {
                    if (confirmed._id != 0 && confirmed._predictionId == _projectiles[i]._predictionId)
                    {
                        _projectiles[i]._id = confirmed._id;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes over what the client does not simulate: the other bases, every hellmet but the local player's
        /// active one (other players', bots' and the local squad's AI-driven ones) and the match result. The
        /// local base and its active hellmet keep the client values.
        /// </summary>
        public void ApplyUnpredicted(ReconcileData data, byte localPlayerId)
        {
            _winnerId = data._winnerId;
            _endReason = data._endReason;

            byte activeId = 0;
            for (int i = 0; i < _baseCount && i < data._bases.Length; i++)
            {
                if (_bases[i]._id == localPlayerId)
                {
                    if (_bases[i]._activeHellmetIndex >= 0) activeId = _bases[i]._hellmetIds[_bases[i]._activeHellmetIndex];
                }
                else if (data._bases[i]._id == _bases[i]._id)
                {
                    CopyBase(data._bases[i], ref _bases[i]);
                }
            }

            foreach (var hellmet in data._elbevo)
            {
                if (hellmet._id == activeId) continue;
                int index = IndexOf(_elbevo, _hellmetCount, hellmet._id);
                if (index >= 0) _elbevo[index] = hellmet;
            }
        }

        /// <summary>True when the snapshot differs from this world; reason names the first part that differs.</summary>
        public bool IsDifferent(ReconcileData data, ref DivergenceReason reason)
        {
            if (_houseGraceEndTick != data._houseGraceEndTick || _itemLifetimeTicks != data._itemLifetimeTicks
                || _winnerId != data._winnerId || _endReason != data._endReason)
                reason = DivergenceReason.Match;
            else if (Differs(_bases, _baseCount, data._bases)) reason = DivergenceReason.Bases;
            else if (Differs(_elbevo, _hellmetCount, data._elbevo)) reason = DivergenceReason.Hellmets;
            else if (Differs(_boxes, _boxCount, data._boxes)) reason = DivergenceReason.Boxes;
            else if (Differs(_items, _itemCount, data._items)) reason = DivergenceReason.Items;
            else if (Differs(_projectiles, _projectileCount, data._projectiles)) reason = DivergenceReason.Projectiles;
            else if (Differs(_vehicles, _vehicleCount, data._vehicles)) reason = DivergenceReason.Vehicles;
            else if (Differs(_towers, _towerCount, data._towers)) reason = DivergenceReason.Towers;
            else return false;
            return true;
        }

        private static void CopyBase(BaseState source, ref BaseState target)
        {
            byte[] ids = target._hellmetIds, slots = target._slots;
            target = source;
            Array.Copy(source._hellmetIds, ids, ids.Length);
            Array.Copy(source._slots, slots, slots.Length);
            target._hellmetIds = ids;
            target._slots = slots;
        }

        private static int CopyEntities<T>(T[] source, T[] target)
        {
            Array.Copy(source, target, source.Length);
            return source.Length;
        }

        private static void MarkIds<T>(T[] states, int count, bool[] used) where T : struct, IEntity
        {
            for (int i = 0; i < count; i++) used[states[i]._id] = true;
        }

        private static bool Differs<T>(T[] states, int count, T[] snapshot) where T : struct, IEntity
        {
            if (count != snapshot.Length) return true;
            for (int i = 0; i < count; i++)
            {
                if (!ReconcileData.EntityBytes(states[i]).AsSpan().SequenceEqual(ReconcileData.EntityBytes(snapshot[i])))
                    return true;
            }
            return false;
        }
    }
}
