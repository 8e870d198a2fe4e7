using System.Collections.Generic;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Zeigt EIN austauschbares Bauteil eines Skins an und legt das Team-Material darauf.
    /// Das Modell wird je Skin EINMAL instanziiert, zwischengespeichert und danach nur
    /// noch ausgetauscht.
    /// </summary>
    public class SkinPartView : MonoBehaviour
    {
        /// <summary>
        /// Fallback when the requested id is blank or has no model for this slot.
        /// </summary>
        private const string DefaultSkinId = "Hellmet";

        [Tooltip("Welches Bauteil hier haengt -- bestimmt den Ordner unter Resources/Skins.")]
        [SerializeField]
        private LoadoutSlot slot = LoadoutSlot.House;
        [Tooltip("Ausgangsmaterial fuer alle Renderer des Skins (HellmetMaterial). Die Teamkopie entsteht ueber TeamMaterials, geteilt mit den Elbevo des Teams.")]
        [SerializeField]
        private Material teamMaterial;

        [Inject]
        private ISkinProvider _skinProvider;

        /// <summary>
        /// Settable for objects not built through injection. Configure sets it as well.
        /// </summary>
        public ISkinProvider SkinProvider
        {
            get => _skinProvider;
            set => _skinProvider = value;
        }

        private GameObject _active;
        /// <summary>
        /// Keyed by source prefab, so each distinct part is instantiated once. A skin that falls
        /// back shares the default skin's instance. Instances are only deactivated, never destroyed
        /// here.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> _instances = new Dictionary<GameObject, GameObject>();
        private readonly List<Renderer> _teamRenderers = new List<Renderer>();
        private readonly List<Renderer> _allRenderers = new List<Renderer>();

        /// <summary>Welcher Slot geladen wird.</summary>
        public LoadoutSlot Slot => slot;

        /// <summary>Das gerade aktive Modell (null bis zum ersten Show).</summary>
        public GameObject ActiveModel => _active;

        /// <summary>Renderer des aktiven Modells, die das Team-Material bekommen.</summary>
        public IReadOnlyList<Renderer> TeamRenderers => _teamRenderers;

        /// <summary>Alle Mesh-Renderer des aktiven Modells.</summary>
        public IReadOnlyList<Renderer> AllRenderers => _allRenderers;

        /// <summary>
        /// Bindet die Teile-Ansicht an ihren Slot, das Team-Ausgangsmaterial und den Provider.
        /// Laeuft vor dem ersten Show.
        /// </summary>
        public void Configure(LoadoutSlot partSlot, Material sourceMaterial, ISkinProvider provider)
        {
            slot = partSlot;
            teamMaterial = sourceMaterial;
            _skinProvider = provider;
        }

        /// <summary>Umschliessende Box des gerade aktiven Modells, leere Box an der eigenen Position ohne Renderer.</summary>
        public Bounds GetBounds()
        {
            // The first live renderer seeds the box. Encapsulating into the starting box would
            // drag this object's own position into the result.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer renderer in _allRenderers)
            {
                if (!renderer)
                {
                    continue;
                }
                if (first)
                {
                    bounds = renderer.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Zeigt das Bauteil des gewuenschten Skins. Ein Skin, der den Slot nicht mitbringt,
        /// faellt auf den 'Hellmet'-Skin zurueck. Zurueck kommt der Name des tatsaechlich
        /// gezeigten Skins (null, wenn gar kein Modell da ist).
        /// </summary>
        public string Show(string skinId, Texture palette = null, Color glowColor = default)
        {
            if (_skinProvider == null)
            {
                Debug.LogError($"[SkinPartView] '{name}': kein ISkinProvider -- Objekt nicht injiziert?", this);
                return null;
            }

            string requested = string.IsNullOrWhiteSpace(skinId) ? DefaultSkinId : skinId;
            GameObject source = _skinProvider.GetPart(requested, slot);
            // Only one fallback step. If the default skin lacks the part too, null is returned and
            // the current model stays shown.
            if (!source && requested != DefaultSkinId)
            {
                requested = DefaultSkinId;
                source = _skinProvider.GetPart(requested, slot);
            }
            if (!source)
            {
                Debug.LogError($"[SkinPartView] Kein Modell fuer {slot}, auch nicht im Standard-Skin " +
                               $"'{DefaultSkinId}'.", this);
                return null;
            }

            // The Unity null check also catches a cached instance destroyed elsewhere, which is
            // then rebuilt.
            if (!_instances.TryGetValue(source, out GameObject instance) || !instance)
            {
                instance = Instantiate(source, transform, false);
                // Uses the id after fallback, so a fallback shows as e.g. "House (Hellmet)".
                instance.name = $"{slot} ({requested})";
                _instances[source] = instance;
            }

            // Showing the same skin again leaves its model active without toggling it.
            if (_active && _active != instance)
            {
                _active.SetActive(false);
            }
            _active = instance;
            _active.SetActive(true);

            // Renderers must be collected again first, or the team material would go to the
            // previous model.
            CollectRenderers();
            ApplyTeam(palette, glowColor);
            // The caller learns which skin is actually shown, which can be the fallback.
            return requested;
        }

        /// <summary>
        /// Team-Farben: legt die Team-Kopie des Ausgangsmaterials (mit Palette und Glow-Farbe)
        /// in jeden Material-Slot der Team-Renderer. Laeuft nach jedem Ersetzen, neue Renderer
        /// bekommen sonst wieder das nackte Material.
        /// </summary>
        public void ApplyTeam(Texture palette, Color glowColor)
        {
            // Without a source material, renderers keep the materials the model brings.
            if (!teamMaterial)
            {
                return;
            }

            // Die Team-Kopie geht nur an Renderer, deren Material der Skin NICHT
            // selbst mitbringt -- der Rest bleibt unveraendert.
            Material team = TeamMaterials.Get(teamMaterial, palette, glowColor);
            foreach (Renderer renderer in _teamRenderers)
            {
                int count = SubMeshCount(renderer);
                // Renderers without a mesh are left untouched.
                if (count <= 0)
                {
                    continue;
                }
                // One entry per submesh. Every submesh gets the same team material, replacing all
                // of the model's own materials on that renderer.
                Material[] shared = new Material[count];
                for (int index = 0; index < count; index++)
                {
                    shared[index] = team;
                }
                renderer.sharedMaterials = shared;
            }
        }

        /// <summary>Gerade aktives Modell einfaerben (Blick-Highlight u.ae.): auf jedem Team-Renderer.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            // Renderers marked with SkinOwnMaterial get no property block.
            foreach (Renderer renderer in _teamRenderers)
            {
                renderer.SetPropertyBlock(block);
            }
        }

        private void CollectRenderers()
        {
            _teamRenderers.Clear();
            _allRenderers.Clear();
            if (!_active)
            {
                return;
            }
            // Inactive children are included, so parts enabled later also get the team material.
            foreach (Renderer renderer in _active.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers count. Particle, trail and line renderers
                // stay out of both lists and out of GetBounds.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    _allRenderers.Add(renderer);
                    // Die Team-Kopie NICHT auf Renderer des Skins legen, deren Material er
                    // SELBST mitbringt (markiert mit SkinOwnMaterial).
                    if (!renderer.GetComponentInParent<SkinOwnMaterial>(true))
                    {
                        _teamRenderers.Add(renderer);
                    }
                }
            }
        }

        /// <summary>
        /// Number of submeshes, or 0 when no mesh is assigned.
        /// </summary>
        private static int SubMeshCount(Renderer meshRenderer)
        {
            switch (meshRenderer)
            {
                case SkinnedMeshRenderer skinned:
                    return skinned.sharedMesh != null ? skinned.sharedMesh.subMeshCount : 0;
                default:
                    MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
                    return filter && filter.sharedMesh != null ? filter.sharedMesh.subMeshCount : 0;
            }
        }
    }
}
