// Stand-in for UnityEngine.Bounds: axis-aligned bounding box (center and extents).
namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        /// <summary>
        /// size can only be read here, while Unity's Bounds also lets it be set.
        /// </summary>
        public Vector3 size => _extents * 2f;
        public Vector3 min => center - _extents;
        public Vector3 max => center + _extents;

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            center = min + _extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds._extents);
            Encapsulate(bounds.center + bounds._extents);
        }
    }
}
