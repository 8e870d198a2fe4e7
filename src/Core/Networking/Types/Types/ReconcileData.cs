/*
 * Turns a snapshot into bytes and back: five match fields, then the seven entity arrays in a fixed
 * order, then the three event lists. Encode and Decode must walk the same field order. A delta
 * frame reads back only with the exact baseline it was written against, because unchanged entities
 * are copied out of that baseline by id. EntityBytes gives the byte form that WriteEntities
 * compares to decide whether an entity matches its baseline copy. Decode throws
 * InvalidDataException on a negative or oversized count, an unknown baseline id or leftover bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.Networking.Types.Types
{
    /// <summary>
    /// One world snapshot (World.CreateSnapshot): the replicated entities in compact arrays, the changing match
    /// fields and the events of the ticks it covers. Shared by the session, the renderer and the recorder, so it
    /// is not changed after it was made or decoded.
    /// </summary>
    public class ReconcileData
    {
        /// <summary>
        /// These are written first, in declaration order from _tick to _endReason; _endReason goes
        /// out as one byte.
        /// </summary>
        public int _tick;
        public int _houseGraceEndTick;
        public int _itemLifetimeTicks;
        public byte _winnerId;
        public EndGameReason _endReason;

        /// <summary>
        /// Each array goes out as a count and then, per entity, a flag followed by either the id or
        /// the full state. None may be null when encoding, since WriteEntities reads Length.
        /// </summary>
        public BaseState[] _bases;
        public HellmetState[] _elbevo;
        public BoxState[] _boxes;
        public ItemState[] _items;
        public ProjectileState[] _projectiles;
        public VehicleState[] _vehicles;
        public TowerState[] _towers;

        /// <summary>
        /// A new instance starts with empty lists and Decode replaces all three. Encode calls
        /// ToArray on the first two without a null check, while _gameEvents may be null.
        /// </summary>
        public List<HitScanEvent> _hitScanEvents = new List<HitScanEvent>();
        public List<MeleeEvent> _meleeEvents = new List<MeleeEvent>();
        public List<GameEvent> _gameEvents = new List<GameEvent>();

        /// <summary>
        /// Binary form. With a baseline, an entity equal to the baseline's entity of the same id is sent as its id
        /// only; events are always sent in full.
        /// </summary>
        public byte[] Encode(ReconcileData baseline)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(_tick);
            writer.Write(_houseGraceEndTick);
            writer.Write(_itemLifetimeTicks);
            writer.Write(_winnerId);
            writer.Write((byte)_endReason);
            // With no baseline, baseline?._bases is null and every entity is written in full, so
            // the frame decodes without any baseline.
            WriteEntities(writer, _bases, baseline?._bases);
            WriteEntities(writer, _elbevo, baseline?._elbevo);
            WriteEntities(writer, _boxes, baseline?._boxes);
            WriteEntities(writer, _items, baseline?._items);
            WriteEntities(writer, _projectiles, baseline?._projectiles);
            WriteEntities(writer, _vehicles, baseline?._vehicles);
            WriteEntities(writer, _towers, baseline?._towers);
            BinaryFields.WriteArray(writer, _hitScanEvents.ToArray());
            BinaryFields.WriteArray(writer, _meleeEvents.ToArray());
            BinaryFields.WriteArray(writer, _gameEvents?.ToArray());
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>Reads Encode's form; the baseline must be the one it was encoded against and stays unchanged.</summary>
        public static ReconcileData Decode(byte[] data, ReconcileData baseline)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            // The initializer reads in the order Encode wrote, so reordering either side shifts
            // every later field.
            var result = new ReconcileData
            {
                _tick = reader.ReadInt32(),
                _houseGraceEndTick = reader.ReadInt32(),
                _itemLifetimeTicks = reader.ReadInt32(),
                _winnerId = reader.ReadByte(),
                _endReason = (EndGameReason)reader.ReadByte(),
                _bases = ReadEntities(reader, baseline?._bases),
                _elbevo = ReadEntities(reader, baseline?._elbevo),
                _boxes = ReadEntities(reader, baseline?._boxes),
                _items = ReadEntities(reader, baseline?._items),
                _projectiles = ReadEntities(reader, baseline?._projectiles),
                _vehicles = ReadEntities(reader, baseline?._vehicles),
                _towers = ReadEntities(reader, baseline?._towers),
                _hitScanEvents = new List<HitScanEvent>(BinaryFields.ReadArray<HitScanEvent>(reader)),
                _meleeEvents = new List<MeleeEvent>(BinaryFields.ReadArray<MeleeEvent>(reader)),
            };
            var gameEvents = BinaryFields.ReadArray<GameEvent>(reader);
            // A null event array stays null instead of becoming an empty list.
            result._gameEvents = gameEvents != null ? new List<GameEvent>(gameEvents) : null;
            // Leftover bytes mean the layout or baseline did not match the writer's, so the frame
            // is rejected rather than half used.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing snapshot data");
            return result;
        }

        /// <summary>The binary form of one entity, used to compare states.</summary>
        public static byte[] EntityBytes<T>(T entity) where T : struct
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            BinaryFields.Write(writer, entity);
            writer.Flush();
            return stream.ToArray();
        }

        private static void WriteEntities<T>(BinaryWriter writer, T[] entities, T[] baseline) where T : struct, IEntity
        {
            writer.Write(entities.Length);
            foreach (var entity in entities)
            {
                var id = entity._id;
                // An entity with id 0 is always written in full. Otherwise a baseline entry with
                // id 5 and identical bytes gives true then 5, and any byte difference gives false
                // then the full state. Each check scans the baseline and serializes both sides
                // again.
                var same = id != 0 && baseline != null && baseline.Any(b => b._id == id && EntityBytes(b).AsSpan().SequenceEqual(EntityBytes(entity)));
                writer.Write(same);
                if (same) writer.Write(id);
                else BinaryFields.Write(writer, entity);
            }
        }

        private static T[] ReadEntities<T>(BinaryReader reader, T[] baseline) where T : struct, IEntity
        {
            var count = reader.ReadInt32();
            // Every entity takes at least its one flag byte, so a count above the stream length
            // cannot be valid; this stops a corrupt count from allocating a huge array.
            if (count < 0 || count > reader.BaseStream.Length) throw new InvalidDataException("Entity count " + count);
            var entities = new T[count];
            for (var i = 0; i < count; i++)
            {
                if (!reader.ReadBoolean())
                {
                    entities[i] = BinaryFields.Read<T>(reader);
                    continue;
                }

                var id = reader.ReadByte();
                // Without a baseline the index stays -1, so any entry sent as an id alone throws.
                var index = baseline == null ? -1 : Array.FindIndex(baseline, b => b._id == id);
                if (index < 0) throw new InvalidDataException("Entity " + id + " missing in the baseline");
                entities[i] = baseline[index];
            }

            return entities;
        }
    }
}
