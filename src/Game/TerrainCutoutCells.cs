using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// A cut-out shape made of single cells, relative to this object's position (XZ, grid units).
    /// Each entry removes the terrain cell it names; Rect.y holds world z.
    /// </summary>
    public class TerrainCutoutCells : MonoBehaviour
    {
        [Tooltip("Zellen relativ zur Position dieses Objekts (x, z), je eine Hoehenkarten-Zelle.")]
        [SerializeField] private Vector2Int[] cells = new Vector2Int[0];

        public IEnumerable<Rect> Rects
        {
            get
            {
                Vector3 position = transform.position;
                foreach (Vector2Int cell in cells)
                    yield return new Rect(position.x + cell.x - 0.5f, position.z + cell.y - 0.5f, 1f, 1f);
            }
        }
    }
}
