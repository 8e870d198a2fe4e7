// Stand-in for UnityEngine.Random: pseudo-random values for visual jitter (fixed seed, so runs repeat).
namespace UnityEngine
{
    /// <summary>
    /// Draws all values from one System.Random with a fixed seed, so every run repeats the same
    /// sequence, unlike Unity, which seeds itself anew each run.
    /// </summary>
    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random(12345);

        // In [0, 1].
        public static float value => (float)s_rng.NextDouble();

        // Float range: min and max inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max exclusive; min when the range is empty.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? minInclusive + s_rng.Next(maxExclusive - minInclusive) : minInclusive;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-4f) return v.normalized;
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
