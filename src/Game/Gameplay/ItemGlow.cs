/*
 * Makes an item glow. On the first Apply it builds a quad under this object at glowHeight and, if
 * showGroundSpot is on, a separate unparented ground quad. Both use glowMaterial and one unit quad
 * mesh shared by all instances. Apply sets the colour for the item type and a pulse phase from the
 * item id through a property block, and gives the ground quad a reduced intensity. Item controls
 * visibility through SetBlinkHidden and Hide. LateUpdate keeps the ground quad under the item, and
 * OnDestroy removes it.
 */
using Elbevo.Core.ECS.Types;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elbevo.Game.Gameplay
{
    /// <summary>Laesst ein Item leuchten: eine Scheibe am Item und optional ein Lichtfleck am Boden.</summary>
    [RequireComponent(typeof(Item))]
    public class ItemGlow : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int OrientationId = Shader.PropertyToID("_Orientation");
        private static readonly int PulsePhaseId = Shader.PropertyToID("_PulsePhase");

        [Tooltip("Material mit dem Shader Elbevo/ItemGlow.")] [SerializeField]
        private Material glowMaterial;

        [Header("Schein am Item")]
        [SerializeField]
        private float glowSize = 1.6f;

        [Tooltip("Hoehe ueber dem Item-Ursprung, auf der die Scheibe sitzt.")] [SerializeField]
        private float glowHeight = 0.5f;

        [Header("Lichtfleck am Boden")]
        [SerializeField]
        private bool showGroundSpot = true;

        [SerializeField] private float groundSpotSize = 2.2f;

        [Tooltip("Knapp ueber dem Boden, sonst streitet der Fleck mit dem Terrain um die Tiefe und flackert.")] [SerializeField]
        private float groundSpotOffset = 0.05f;

        [Range(0f, 1f)]
        [SerializeField]
        private float groundSpotStrength = 0.5f;

        [Header("Farben je Item-Typ")]
        [SerializeField]
        private Color ammoColor = new Color(1f, 0.75f, 0.2f);

        [SerializeField] private Color healthColor = new Color(0.30f, 1f, 0.45f);
        [SerializeField] private Color bigHeartColor = new Color(1f, 0.30f, 0.45f);
        [SerializeField] private Color pistolColor = new Color(0.70f, 0.85f, 1f);
        [SerializeField] private Color bazookaColor = new Color(1f, 0.45f, 0.15f);
        [SerializeField] private Color granadeColor = new Color(0.65f, 1f, 0.30f);
        [SerializeField] private Color minigunColor = new Color(1f, 0.95f, 0.35f);
        [SerializeField] private Color mortarColor = new Color(0.75f, 0.40f, 1f);
        [SerializeField] private Color shotgunColor = new Color(1f, 0.55f, 0.55f);

        /// <summary>
        /// Created on first use and shared by every ItemGlow; each quad gets its size from
        /// localScale.
        /// </summary>
        private static Mesh s_quad;
        private MeshRenderer _glowRenderer;
        private MeshRenderer _groundRenderer;
        private MaterialPropertyBlock _properties;
        private Transform _groundTransform;

        /// <summary>Wird vom Item beim Spawn aufgerufen (Item.Init).</summary>
        public void Apply(ItemType itemType, byte itemId)
        {
            // The quads are built only once and reused on later spawns. Without a material nothing
            // is built, and Apply returns here.
            EnsureBuilt();
            if (!_glowRenderer)
                return;

            var color = GetColor(itemType);
            // Phase aus der Item-Id: die Items pulsen nicht im Gleichtakt.
            var phase = itemId * 0.7f;

            // Clearing first keeps values from a previous item type, or from the other quad, out
            // of the block.
            _properties.Clear();
            _properties.SetColor(ColorId, color);
            _properties.SetFloat(OrientationId, 0f);
            _properties.SetFloat(PulsePhaseId, phase);
            // The glow quad gets no _Intensity, so it uses the material's own value.
            _glowRenderer.SetPropertyBlock(_properties);
            // This re-enables the quad after Hide, for example when a pooled item is spawned
            // again.
            _glowRenderer.enabled = true;

            if (!_groundRenderer)
                return;

            _properties.Clear();
            _properties.SetColor(ColorId, color);
            _properties.SetFloat(OrientationId, 1f);
            _properties.SetFloat(PulsePhaseId, phase);
            // Example: a material _Intensity of 2 and a groundSpotStrength of 0.5 give 1 for the
            // ground spot.
            _properties.SetFloat(IntensityId, GetBaseIntensity() * groundSpotStrength);
            _groundRenderer.SetPropertyBlock(_properties);
            // The ground quad exists only if showGroundSpot was on when it was built. Here the
            // flag only decides whether that quad is shown.
            _groundRenderer.enabled = showGroundSpot;
        }

        public void SetBlinkHidden(bool hidden)
        {
            if (_glowRenderer)
                _glowRenderer.enabled = !hidden;
            if (_groundRenderer)
                _groundRenderer.enabled = !hidden && showGroundSpot;
        }

        public void Hide()
        {
            if (_glowRenderer)
                _glowRenderer.enabled = false;
            if (_groundRenderer)
                _groundRenderer.enabled = false;
        }

        private void LateUpdate()
        {
            // Positioning is skipped while the ground quad is hidden or was never built.
            if (!_groundTransform || !_groundRenderer || !_groundRenderer.enabled)
                return;

            // The spot follows the item's own height plus groundSpotOffset, not the terrain.
            _groundTransform.position = new Vector3(transform.position.x, transform.position.y + groundSpotOffset,
                transform.position.z);
            // A 90 degree turn about X points the quad's front face, which normally faces along
            // -Z, upward, so the quad lies flat.
            _groundTransform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }

        private float GetBaseIntensity()
        {
            return glowMaterial == null ? 1.5f : glowMaterial.GetFloat(IntensityId);
        }

        private Color GetColor(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Ammo:
                    return ammoColor;
                case ItemType.HealthKit:
                    return healthColor;
                case ItemType.BigHeart:
                    return bigHeartColor;
                case ItemType.Pistole:
                    return pistolColor;
                case ItemType.Bazooka:
                    return bazookaColor;
                case ItemType.Granade:
                    return granadeColor;
                case ItemType.Minigun:
                    return minigunColor;
                case ItemType.Mortar:
                    return mortarColor;
                case ItemType.Shotgun:
                    return shotgunColor;
                default:
                    // Unknown types glow white.
                    return Color.white;
            }
        }

        private void EnsureBuilt()
        {
            if (_glowRenderer)
                return;

            if (glowMaterial == null)
            {
                Debug.LogWarning("[ItemGlow] Kein Material zugewiesen auf " + name +
                                 " -- es wird kein Schein dargestellt.", this);
                return;
            }

            _properties = new MaterialPropertyBlock();
            // The glow quad is a child, so it moves with this object and is destroyed with it.
            _glowRenderer = BuildQuad("ItemGlow", transform, Vector3.up * glowHeight, glowSize);

            if (!showGroundSpot)
                return;

            // The ground quad is created at the scene root. LateUpdate positions it.
            _groundRenderer = BuildQuad("ItemGroundSpot", null, Vector3.zero, groundSpotSize);
            _groundTransform = _groundRenderer.transform;
        }

        private MeshRenderer BuildQuad(string objectName, Transform parent, Vector3 localOffset, float size)
        {
            // DontSave keeps these runtime objects out of saved scenes.
            var quad = new GameObject(objectName) { hideFlags = HideFlags.DontSave };
            // With worldPositionStays false, localOffset is relative to the parent. With a null
            // parent it is a world position.
            quad.transform.SetParent(parent, false);
            quad.transform.localPosition = localOffset;
            quad.transform.localScale = Vector3.one * size;
            quad.AddComponent<MeshFilter>().sharedMesh = GetQuadMesh();

            var quadRenderer = quad.AddComponent<MeshRenderer>();
            quadRenderer.sharedMaterial = glowMaterial;
            quadRenderer.shadowCastingMode = ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;
            quadRenderer.lightProbeUsage = LightProbeUsage.Off;
            quadRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return quadRenderer;
        }

        private static Mesh GetQuadMesh()
        {
            if (s_quad != null)
                return s_quad;

            var mesh = new Mesh();
            mesh.name = "ItemGlowQuad";
            mesh.hideFlags = HideFlags.DontSave;
            // Four corners of a 1 by 1 square in the XY plane, centred on the origin. The UVs map
            // these corners to 0..1.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            };
            // Triangles (0,2,1) and (2,3,1) wind clockwise when seen from -Z, so the front face
            // points along -Z.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            s_quad = mesh;
            s_quad.RecalculateNormals();
            s_quad.RecalculateBounds();
            return s_quad;
        }

        private void OnDestroy()
        {
            // Der Bodenfleck haengt nicht unter dem Item und muss deshalb selbst entfernt werden.
            if (_groundTransform)
                Destroy(_groundTransform.gameObject);
        }
    }
}
