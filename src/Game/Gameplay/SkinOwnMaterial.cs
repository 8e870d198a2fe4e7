using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Markiert Renderer, deren Material DER SKIN SELBST mitbringt (zum Beispiel ein
    /// Metallic-Rand an einem Ventil). BEWUSST nicht in das Team-Recoloring aufgenommen.
    /// </summary>
    [DisallowMultipleComponent]
    public class SkinOwnMaterial : MonoBehaviour
    {
    }
}
