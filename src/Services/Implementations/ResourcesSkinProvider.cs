/*
 * Maps skin ids to Unity assets loaded from Resources. Character skins become a slot-to-mesh table
 * taken from the prefab's skinned renderers, while platform and house skins are returned as
 * prefabs. Both lookups memoize every result, including misses, so each prefab path is loaded at
 * most once until ReleaseAll. HasPart and GetMesh route character slots to the mesh table and
 * other slots to the prefab cache, and rarity and sort order come from a catalog asset loaded on
 * first use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    // Skins liegen als Prefabs in Resources/Skins/{Characters|Platforms|Houses}; die
    // Seltenheit verwaltet SkinCatalog (Resources/Skins/SkinInfo). `PreloadAsync`
    // fuellt die Caches fuer Resources-Loads und Mesh-Zuordnung vorab, `ReleaseAll` leert sie.
    public class ResourcesSkinProvider : ISkinProvider
    {
        private const string SkinRoot = "Skins/";
        private const string CatalogPath = "Skins/SkinInfo";

        private SkinCatalog _catalog;
        private bool _catalogLoaded;

        /// <summary>
        /// Any slot other than Platform and House, including every character slot, maps to the
        /// Characters folder.
        /// </summary>
        public static string FolderFor(LoadoutSlot slot)
        {
            return slot switch
            {
                LoadoutSlot.Platform => "Platforms",
                LoadoutSlot.House => "Houses",
                _ => "Characters"
            };
        }

        public Task PreloadAsync(IEnumerable<string> skinIds)
        {
            // Blank ids are skipped and duplicates are loaded once; each id is tried as a
            // character, a platform and a house, and misses are cached too, while the loads run
            // synchronously so the returned task is already complete.
            foreach (var skinId in skinIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct())
            {
                GetCharacter(skinId);
                GetPart(skinId, LoadoutSlot.Platform);
                GetPart(skinId, LoadoutSlot.House);
            }
            return Task.CompletedTask;
        }

        public bool HasPart(string skinId, LoadoutSlot slot)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return false;
            }
            // Character slots are answered from the mesh table, where the second GetCharacter call
            // hits the cache; other slots need a loaded prefab.
            return slot.IsCharacterPart()
                ? GetCharacter(skinId) != null && GetCharacter(skinId).ContainsKey(slot)
                : GetPart(skinId, slot) != null;
        }

        public Mesh GetMesh(string skinId, LoadoutSlot slot)
        {
            var character = GetCharacter(skinId);
            return character != null && character.TryGetValue(slot, out var mesh) ? mesh : null;
        }

        public GameObject GetPart(string skinId, LoadoutSlot slot)
        {
            // Character slots have no standalone prefab here, so they return null without touching
            // the cache.
            if (string.IsNullOrWhiteSpace(skinId) || slot.IsCharacterPart())
            {
                return null;
            }
            // Keyed by slot and id together, since the same id may exist as both a platform and a
            // house.
            var key = (slot, skinId);
            if (_parts.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // For example, slot House with id oak loads Skins/Houses/oak.
            var part = Resources.Load<GameObject>(SkinRoot + FolderFor(slot) + "/" + skinId);
            _parts[key] = part; // null gecacht, vermeidet wiederholte Resources-Lookups
            return part;
        }

        // Ohne Eintrag (oder ohne Info-Asset) sind Skins gewoehnlich.
        public SkinRarity GetRarity(string skinId)
        {
            return Catalog && Catalog.TryGet(skinId, out var entry) ? entry.rarity : SkinRarity.Common;
        }

        public int GetSortOrder(string skinId)
        {
            // Ids missing from the catalog get int.MaxValue, so an ascending sort places them
            // after every listed skin with a smaller order.
            return Catalog && Catalog.TryGet(skinId, out var entry) ? entry.sortOrder : int.MaxValue;
        }

        public void ReleaseAll()
        {
            // The catalog is not reset here, so it stays loaded after ReleaseAll.
            _characters.Clear();
            _parts.Clear();
        }

        private SkinCatalog Catalog
        {
            get
            {
                if (!_catalogLoaded)
                {
                    // The flag is set before loading, so a missing asset is looked up and warned
                    // about only once.
                    _catalogLoaded = true;
                    _catalog = Resources.Load<SkinCatalog>(CatalogPath);
                    if (!_catalog)
                    {
                        Debug.LogWarning($"Skin-Info fehlt: Resources/{CatalogPath}.asset -- alle Skins gelten als gewoehnlich.");
                    }
                }
                return _catalog;
            }
        }

        private readonly Dictionary<string, Dictionary<LoadoutSlot, Mesh>> _characters = new();
        private readonly Dictionary<(LoadoutSlot slot, string id), GameObject> _parts = new();

        /// <summary>
        /// Child renderers must carry exactly these object names, and the count of four entries is
        /// also the number of slots a complete character is expected to fill.
        /// </summary>
        private static readonly Dictionary<string, LoadoutSlot> SlotByObjectName = new()
        {
            { "Helmet", LoadoutSlot.Helmet },
            { "Face", LoadoutSlot.Face },
            { "Body", LoadoutSlot.Body },
            { "Legs", LoadoutSlot.Legs }
        };

        // Das Prefab wird nie instanziiert, nur seine Meshes werden den Slots zugeordnet.
        private Dictionary<LoadoutSlot, Mesh> GetCharacter(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return null;
            }
            if (_characters.TryGetValue(skinId, out var cached))
            {
                return cached;
            }
            // FolderFor(Helmet) resolves to the Characters folder.
            var prefab = Resources.Load<GameObject>(SkinRoot + FolderFor(LoadoutSlot.Helmet) + "/" + skinId);
            if (!prefab)
            {
                // A missing prefab is cached as null, so repeated HasPart and GetMesh calls for
                // that id skip Resources.
                _characters[skinId] = null;
                return null;
            }

            var meshes = new Dictionary<LoadoutSlot, Mesh>();
            // Passing true includes inactive children; renderers with other names or without a
            // shared mesh are ignored, and a repeated name overwrites the earlier mesh.
            foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (SlotByObjectName.TryGetValue(renderer.name, out var slot) && renderer.sharedMesh)
                {
                    meshes[slot] = renderer.sharedMesh;
                }
            }
            // A partial mapping is only warned about and is still cached and used; for example, a
            // prefab with Helmet, Body and Legs yields 3 of 4, and GetMesh returns null for Face.
            if (meshes.Count != SlotByObjectName.Count)
            {
                var found = string.Join(", ", prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name));
                Debug.LogWarning($"Skin '{skinId}': nur {meshes.Count} von {SlotByObjectName.Count} Slots zugeordnet. " +
                                 $"Gefundene Renderer: {found}. Erwartet: {string.Join(", ", SlotByObjectName.Keys)}");
            }
            _characters[skinId] = meshes;
            return meshes;
        }
    }
}
