/*
 * Collects combat events, each with a position and a weight, in one static list shared by all
 * callers; Drain then returns their sum, weighted by distance to a listener, and empties the list,
 * so each report counts exactly once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Sammelt Kampfereignisse mit Gewicht; abgeholt werden sie nach Abstand zum Hoerer gewichtet.
    /// </summary>
    public static class CombatIntensity
    {
        public const float Shot = 1f;
        public const float HeavyShot = 2f;
        public const float Hit = 1.5f;
        public const float Kill = 4f;

        private struct Report
        {
            public Vector3 Position;
            public float Weight;
        }

        private static readonly List<Report> Pending = new();

        /// <summary>
        /// Past 256 pending reports Add drops new ones silently until Drain or Clear runs.
        /// </summary>
        private const int MaxPending = 256;

        public static void Add(Vector3 position, float weight)
        {
            if (Pending.Count < MaxPending)
                Pending.Add(new Report { Position = position, Weight = weight });
        }

        public static float Drain(bool hasListener, Vector3 listener, float near, float far)
        {
            var audible = 0f;
            if (hasListener)
                foreach (var report in Pending)
                {
                    var distance = Vector3.Distance(report.Position, listener);
                    // Full weight within near, none beyond far, smooth in between: a Hit halfway
                    // between near and far adds 1.5 × 0.5 = 0.75.
                    audible += report.Weight * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(near, far, distance)));
                }

            // The list is emptied even without a listener, so reports never carry over into a
            // later drain.
            Pending.Clear();
            return audible;
        }

        public static void Clear()
        {
            Pending.Clear();
        }
    }
}
