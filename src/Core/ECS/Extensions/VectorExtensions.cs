/*
 * Vector2 length helpers that guard against dividing by a zero length.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Extensions
{
    public static class VectorExtensions
    {
        public static Vector2 ClampMagnitude(this Vector2 v, float max)
        {
            float length = v.Length();
            // Only longer vectors shrink: (6, 8) with max 5 becomes (3, 4).
            return length > max && length > 0f ? v * (max / length) : v;
        }

        /// <summary>Zero stays zero.</summary>
        public static Vector2 Normalized(this Vector2 v)
        {
            float length = v.Length();
            return length > 0f ? v / length : Vector2.Zero;
        }
    }
}
