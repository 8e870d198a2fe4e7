using UnityEngine;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Liefert Teile, Meshes, Seltenheit und Reihenfolge der Skins.
    /// </summary>
    public interface ISkinProvider
    {
        bool HasPart(string skinId, LoadoutSlot slot);
        Mesh GetMesh(string skinId, LoadoutSlot slot);
        GameObject GetPart(string skinId, LoadoutSlot slot);
        SkinRarity GetRarity(string skinId);
        int GetSortOrder(string skinId);
    }
}
