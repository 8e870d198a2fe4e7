// Stand-in for UnityEngine.Rect: axis-aligned 2D rectangle (x, y = minimum corner).
namespace UnityEngine
{
    public struct Rect
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Read-only here, whereas Unity's Rect also lets x, y, width and height be set.
        /// </summary>
        public float x => _x;
        public float y => _y;
        public float width => _width;
        public float height => _height;
        public float xMin => _x;
        public float xMax => _x + _width;
        public float yMin => _y;
        public float yMax => _y + _height;
        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);
    }
}
