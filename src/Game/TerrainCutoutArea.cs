/*
 * Gives a world-space rectangle on the XZ plane, centred on this object and sized in the
 * inspector.
 */
using UnityEngine;

namespace Elbevo.Game
{
	public class TerrainCutoutArea : MonoBehaviour
	{
		[Tooltip("Breite/Tiefe des ausgeschnittenen Bereichs in Grid-Einheiten (1 Einheit = 1 Hoehenkarten-Zelle), "
		         + "zentriert auf die Position dieses Objekts.")]
		[SerializeField] private Vector2 size = new(2, 2);
		/// <summary>
		/// Position (10, 0, 4) with size 2×2 gives a rect from (9, 3) to (11, 5).
		/// </summary>
		public Rect WorldRect
		{
			get
			{
				Vector3 position = transform.position;
				Vector2 half = size * 0.5f;
				return new Rect(position.x - half.x, position.z - half.y, size.x, size.y);
			}
		}
	}
}
