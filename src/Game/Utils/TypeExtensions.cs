/*
 * Converts vectors and quaternions between Unity and System.Numerics by copying each component in
 * turn. Because both namespaces are imported, the aliases above make plain Vector3, Vector2 and
 * Quaternion mean the Unity types, while the Numerics types are written with their full names.
 */
using System.Numerics;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Elbevo.Game.Utils
{
    /// <summary>
    /// Konvertier-Extensions zwischen den Unity-Typen und denen aus System.Numerics.
    /// </summary>
    public static class TypeExtensions
    {
        // Vector3
        public static System.Numerics.Vector3 ToVec3(this Vector3 data)
        {
            return new System.Numerics.Vector3(data.x, data.y, data.z);
        }

        public static Vector3 FromVec3(this System.Numerics.Vector3 data)
        {
            return new Vector3(data.X, data.Y, data.Z);
        }

        // Vector2
        public static System.Numerics.Vector2 ToVec2(this Vector2 data)
        {
            return new System.Numerics.Vector2(data.x, data.y);
        }

        public static Vector2 FromVec2(this System.Numerics.Vector2 data)
        {
            return new Vector2(data.X, data.Y);
        }

        // Quaternion
        public static System.Numerics.Quaternion ToQuat(this Quaternion data)
        {
            // Both constructors take x, y, z, w in the same order, so the components pass through
            // unchanged.
            return new System.Numerics.Quaternion(data.x, data.y, data.z, data.w);
        }

        public static Quaternion FromQuat(this System.Numerics.Quaternion data)
        {
            return new Quaternion(data.X, data.Y, data.Z, data.W);
        }
    }
}
