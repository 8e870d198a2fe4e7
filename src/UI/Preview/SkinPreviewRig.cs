using Elbevo.Services;
using UnityEngine;

namespace Elbevo.UI.Preview
{
    /// <summary>
    /// Der 3D-Anteil einer UI-Vorschau: Instanz auf einer eigenen RenderTexture, die ueber
    /// UIDocument.panelSettings.targetTexture im UI gezeigt wird.
    /// Fehlt targetTexture, erzeugt die Instanz eine eigene.
    /// </summary>
    public class SkinPreviewRig : MonoBehaviour
    {
        /// <summary>
        /// Its local position is captured once in Awake and is the base for every FocusOn offset.
        /// </summary>
        [SerializeField] private Camera previewCamera;

        [Tooltip("Leer lassen, damit die Instanz sich beim Start ihre eigene RenderTexture erzeugt " +
                 "(siehe EnsureTexture) -- z.B. fuer Grid-Karten. Nur fuer eine einzelne, dauerhaft im " +
                 "Editor vorbereitete Vorschau (z.B. der Hellmet im Hauptmenue) hier eine feste Textur eintragen.")]
        [SerializeField] private RenderTexture targetTexture;

        [Tooltip("Anker, an dem der Vorschau-Hellmet haengt (GameObjectSpot).")]
        [SerializeField] private Transform anchor;

        [Header("Nur falls targetTexture leer ist")]
        [Tooltip("Rueckfallgroesse. Wer die Vorschau in eine UI-Flaeche haengt, sollte stattdessen " +
                 "EnsureTexture() mit deren Seitenverhaeltnis aufrufen -- sonst zerrt UI Toolkit das Bild auf " +
                 "die Elementgroesse.")]
        [SerializeField] private Vector2Int fallbackTextureSize = new Vector2Int(256, 256);

        [SerializeField] private int antiAliasing = 4;

        [Header("Kameraversatz je Koerperteil")]
        [Tooltip("Kameraversatz beim Fokussieren eines einzelnen Koerperteils (Loadout), jeweils GEGENUEBER der im " +
                 "Prefab hinterlegten Kameraposition. Ohne Eintrag bleibt es bei dieser.")]
        [SerializeField] private SlotFocus[] slotFocus =
        {
            new SlotFocus { slot = LoadoutSlot.Helmet },
            new SlotFocus { slot = LoadoutSlot.Face },
            new SlotFocus { slot = LoadoutSlot.Body },
            new SlotFocus { slot = LoadoutSlot.Legs },
        };

        [Tooltip("Kameraversatz fuer die Ganzkoerperansicht (FocusOn ohne Slot, also der Shop) -- GEGENUEBER " +
                 "der im Prefab hinterlegten Kameraposition. Bei 0 bleibt es genau bei dieser.")]
        [SerializeField] private Vector3 fullBodyCameraOffset;

        public RenderTexture RenderTexture
        {
            get
            {
                // Without an assigned texture, the first read creates one at fallbackTextureSize,
                // e.g. 256x256.
                if (!targetTexture) EnsureTexture(fallbackTextureSize.x, fallbackTextureSize.y);
                return targetTexture;
            }
        }

        private bool _ownsTexture;
        private Vector3 _cameraBasePosition;

        private void Awake()
        {
            if (!previewCamera) return;

            // Captured before any FocusOn or CenterOn call, so offsets are always measured from
            // the prefab's camera position.
            _cameraBasePosition = previewCamera.transform.localPosition;

            // An assigned texture is bound here; a texture created later is bound in
            // EnsureTexture.
            if (targetTexture) previewCamera.targetTexture = targetTexture;
        }

        /// <summary>
        /// Stellt sicher, dass die Vorschau auf einer Textur in passendem Seitenverhaeltnis rendert.
        /// Ohne das ausreichende targetTexture zerrt UI Toolkit das Bild auf die Elementgroesse.
        /// </summary>
        public void EnsureTexture(int width, int height)
        {
            // Sizes are clamped to at least 1, so a zero-size UI element gives a 1x1 texture.
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);

            // An assigned texture is never replaced, whatever size it has. A texture created here
            // is kept only at exactly the requested size: an owned 256x256 asked for 512x256 is
            // released and recreated.
            if (targetTexture && (!_ownsTexture || (targetTexture.width == width && targetTexture.height == height)))
                return;

            // Frees the previous owned texture before the field is overwritten.
            ReleaseOwnTexture();

            targetTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = Mathf.Max(1, antiAliasing),
                name = name + " (Skin Preview)",
            };
            // Marks the texture as created here, so only this one is released and destroyed later.
            _ownsTexture = true;

            if (previewCamera) previewCamera.targetTexture = targetTexture;
        }

        /// <summary>
        /// Haengt eine Ziel-Instanz an den Anker und setzt ihre lokale Lage zurueck.
        /// </summary>
        public void SetTarget(GameObject target)
        {
            if (!target || !anchor) return;

            // worldPositionStays false, then position and rotation are zeroed, so the target sits
            // exactly on the anchor and keeps its local scale.
            target.transform.SetParent(anchor, false);
            target.transform.localPosition = Vector3.zero;
            target.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Rueckt die Kamera naeher an ein Koerperteil heran. FocusOn(null) zeigt wieder die Figur
        /// als Ganzes.
        /// </summary>
        public void FocusOn(LoadoutSlot? slot)
        {
            if (!previewCamera) return;

            // Sets an absolute position rather than adding to it, so repeated calls don't drift.
            // This also discards any shift made by CenterOn.
            previewCamera.transform.localPosition = _cameraBasePosition + OffsetFor(slot);
        }

        /// <summary>
        /// Schiebt die Kamera (parallel, ohne Drehung) so, dass der Mittelpunkt der Bounds in der
        /// Bildmitte liegt.
        /// </summary>
        public void CenterOn(Bounds bounds)
        {
            if (!previewCamera) return;

            var t = previewCamera.transform;
            // Distance of the bounds centre along the view direction, not the straight-line
            // distance.
            var depth = Vector3.Dot(bounds.center - t.position, t.forward);

            // With the centre behind the camera or inside the near plane, no sensible
            // screen-centre point exists, so the camera stays put.
            if (depth <= previewCamera.nearClipPlane) return;

            // The screen centre at the same depth as the bounds centre. The difference lies in the
            // image plane, so the move keeps the depth and rotation unchanged.
            var current = previewCamera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, depth));
            t.position += bounds.center - current;
        }

        /// <summary>
        /// Wie weit (0..1, Breite bzw. Hoehe des Viewports) die am weitesten vom sichtbaren
        /// Bildmittelpunkt liegende Ecke einer AABB von diesem entfernt bleibt. Ergibt sich aus den
        /// acht Ecken, weil die Perspektiv-Projektion nicht linear ist.
        /// </summary>
        public float ViewportExtent(Bounds bounds)
        {
            if (!previewCamera) return 0f;

            var extent = 0f;

            // Bits 0, 1 and 2 of i pick min or max for x, y and z. For example, i = 5 (binary 101)
            // gives max.x, min.y, max.z.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);

                var point = previewCamera.WorldToViewportPoint(corner);

                // 0 is the centre and 1 is the viewport edge. Viewport x 0.9 gives 0.8, and a
                // result above 1 means the box reaches past the edge.
                extent = Mathf.Max(extent,
                    Mathf.Abs(point.x - 0.5f) * 2f,
                    Mathf.Abs(point.y - 0.5f) * 2f);
            }

            return extent;
        }

        private Vector3 OffsetFor(LoadoutSlot? slot)
        {
            if (!slot.HasValue) return fullBodyCameraOffset;
            // A missing array and a slot without an entry both leave the camera at its base
            // position.
            if (slotFocus == null) return Vector3.zero;

            // The first matching entry wins, so later duplicates are ignored.
            foreach (var entry in slotFocus)
                if (entry.slot == slot.Value) return entry.cameraOffset;

            return Vector3.zero;
        }

        [System.Serializable]
        public struct SlotFocus
        {
            public LoadoutSlot slot;
            public Vector3 cameraOffset;
        }

        private void OnDestroy()
        {
            ReleaseOwnTexture();
        }

        private void ReleaseOwnTexture()
        {
            // An assigned texture is never released here, only one created by EnsureTexture.
            if (!_ownsTexture || !targetTexture) return;

            targetTexture.Release();
            Destroy(targetTexture);
            // Cleared so the RenderTexture getter creates a new texture on the next read.
            targetTexture = null;
            _ownsTexture = false;
        }
    }
}
