using System.Numerics;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// One player base: build platform (2x2 cells around _constructionSurface, 8 slots in two layers), house,
    /// squad (compact id list, unused entries 0), respawns, build order and score.
    /// </summary>
    public struct BaseState : IEntity
    {
        public const int MaxHellmets = 4;
        public const int SlotCount = 8;

        public byte _id;
        public PredictionId _predictionId;
        public ShortVector2 _constructionSurface;
        public ShortVector2 _baseHousePosition;
        public bool _constructionSurfaceDestroyed;
        public short _baseHealth;
        public byte[] _hellmetIds;
        public int _hellmetCount;
        public int _activeHellmetIndex;
        public bool _isOut;
        public int _respawnTicks;
        public int _respawnsLeft;
        public int _kills;
        public int _deaths;
        public BoxBuildType _boxOrderType;
        public byte[] _slots;
        public int _protectionTicks;
        public byte _protectedHellmetId;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;

        public bool HasStandingHouse => _baseHealth > 0;

        /// <summary>Bit i set = slot i is needed. Slots 0-3 are the floor cells, 4-7 the cells above them.</summary>
        public static int GetOrderSlotMask(BoxBuildType order)
        {
            switch (order)
            {
                case BoxBuildType.High_Damage: return 0b0000_0001;
                case BoxBuildType.BouncyShot: return 0b0000_0011;
                case BoxBuildType.Fast_KD: return 0b0000_0101;
                case BoxBuildType.High_KD: return 0b0000_0111;
                case BoxBuildType.Multishot: return 0b0001_1111;
                case BoxBuildType.Defensive: return 0b0000_0011;
                case BoxBuildType.Ramp: return 0b0001_0011;
                case BoxBuildType.Wall: return 0b0011_0011;
                case BoxBuildType.Corner: return 0b0000_0111;
                case BoxBuildType.InnerCorner: return 0b0111_0111;
                case BoxBuildType.OutCorner: return 0b0001_0111;
                case BoxBuildType.TinyCorner: return 0b0000_1001;
                case BoxBuildType.Stair1: return 0b0001_1011;
                default: return 0;
            }
        }

        /// <summary>Offset of floor cell 0..3 from the surface point to that cell's centre.</summary>
        public static Vector2 GetFloorCellOffset(int cell) =>
            new Vector2((cell & 1) == 0 ? -0.5f : 0.5f, (cell & 2) == 0 ? -0.5f : 0.5f);

        /// <summary>The lowest open slot of the order whose floor slot below is filled, or null.</summary>
        public int? GetPlacementSlot()
        {
            int mask = GetOrderSlotMask(_boxOrderType);
            for (int i = 0; i < SlotCount; i++)
            {
                if ((mask & (1 << i)) == 0 || _slots[i] != 0) continue;
                if (i >= 4 && _slots[i - 4] == 0) continue;
                return i;
            }
            return null;
        }

        public bool OrderComplete()
        {
            int mask = GetOrderSlotMask(_boxOrderType);
            if (mask == 0) return false;
            for (int i = 0; i < SlotCount; i++)
                if ((mask & (1 << i)) != 0 && _slots[i] == 0) return false;
            return true;
        }
    }
}
