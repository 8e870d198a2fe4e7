using System;
using System.Collections.Generic;
using System.Numerics;

namespace Elbevo.Core.ECS.Ai
{
    /// <summary>
    /// Bot navigation over the map cells: a step to a neighbour is possible when it climbs at most what a jump
    /// reaches; any drop is possible. Read-only after baking, so clones share it.
    /// </summary>
    public sealed class AiMap
    {
        public const float MaxClimb = 1.2f;
        private const int Lookahead = 3;

        private readonly int _width;
        private readonly int _depth;
        private readonly float[] _ground;
        private readonly int[] _parent;
        private readonly Queue<int> _open = new Queue<int>();

        public AiMap(byte[,] heights)
        {
            _width = heights.GetLength(0);
            _depth = heights.GetLength(1);
            _ground = new float[_width * _depth];
            for (int x = 0; x < _width; x++)
                for (int z = 0; z < _depth; z++)
                    _ground[x + z * _width] = heights[x, z] * 0.125f;
            _parent = new int[_ground.Length];
        }

        /// <summary>
        /// The next waypoint (a cell centre a few steps along the shortest walk) from one position towards
        /// another; the goal itself when it is near or cannot be reached.
        /// </summary>
        public Vector2 NextNode(Vector2 from, Vector2 to)
        {
            int start = Cell(from), goal = Cell(to);
            if (start == goal) return to;
            Array.Fill(_parent, -1);
            _parent[start] = start;
            _open.Clear();
            _open.Enqueue(start);
            bool found = false;
            while (_open.Count > 0 && !found)
            {
                int cell = _open.Dequeue();
                int cx = cell % _width, cz = cell / _width;
                for (int dz = -1; dz <= 1 && !found; dz++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int nx = cx + dx, nz = cz + dz;
                        if ((dx == 0 && dz == 0) || nx < 0 || nz < 0 || nx >= _width || nz >= _depth) continue;
                        int next = nx + nz * _width;
                        if (_parent[next] >= 0 || !CanStep(cell, next)) continue;
                        // Diagonals only where both straight neighbours are open, so corners are not cut.
                        if (dx != 0 && dz != 0 && (!CanStep(cell, cx + dx + cz * _width) || !CanStep(cell, cx + nz * _width)))
                            continue;
                        _parent[next] = cell;
                        if (next == goal) { found = true; break; }
                        _open.Enqueue(next);
                    }
            }
            if (!found) return to;

            // Walk back from the goal; keep the cell Lookahead steps after the start.
            var path = new List<int>();
            for (int c = goal; c != start; c = _parent[c]) path.Add(c);
            if (path.Count <= Lookahead) return to;
            int waypoint = path[path.Count - Lookahead];
            return new Vector2(waypoint % _width + 0.5f, waypoint / _width + 0.5f);
        }

        private bool CanStep(int from, int to) => _ground[to] - _ground[from] <= MaxClimb;

        private int Cell(Vector2 p) =>
            Math.Clamp((int)MathF.Floor(p.X), 0, _width - 1) + Math.Clamp((int)MathF.Floor(p.Y), 0, _depth - 1) * _width;
    }
}
