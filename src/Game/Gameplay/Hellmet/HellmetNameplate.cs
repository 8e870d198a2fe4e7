/*
 * Builds, in Awake, a small world-space canvas above the character with a name label on top and a
 * health bar below, hidden until SetVisible(true) is called. SetPlayer sets the name and gives
 * label and bar fill the ally or enemy colour, SetHealth shrinks the fill from its left edge, and
 * each LateUpdate copies the camera's rotation onto the canvas so it faces the viewer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Namensschild und Gesundheitsbalken ueber einem Hellmet. Eigener kleiner World-Space-Canvas
    /// je Spieler, immer zur Kamera gedreht.
    /// </summary>
    public class HellmetNameplate : MonoBehaviour
    {
        /// <summary>
        /// The canvas is 160 × 40 units scaled by 1.6 / 160 = 0.01, so it spans 1.6 × 0.4 world
        /// units at 2.45 units above the origin.
        /// </summary>
        const float HeightAboveHead = 2.45f;
        const float WorldWidth = 1.6f;
        const float PixelWidth = 160f;
        const float PixelHeight = 40f;

        static readonly Color AllyColor = new Color(0.35f, 0.9f, 0.4f);
        static readonly Color EnemyColor = new Color(0.95f, 0.32f, 0.32f);

        RectTransform _root;
        TextMeshProUGUI _label;
        Image _healthFill;
        RectTransform _healthFillRect;
        Camera _camera;

        void Awake()
        {
            Build();
        }

        void Build()
        {
            var canvasObject = new GameObject("Nameplate");
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Adding a Canvas gives the object a RectTransform, so this cast holds.
            var rootRect = (RectTransform)canvasObject.transform;
            rootRect.SetParent(transform, false);
            rootRect.sizeDelta = new Vector2(PixelWidth, PixelHeight);
            rootRect.localPosition = new Vector3(0f, HeightAboveHead, 0f);
            var scale = WorldWidth / PixelWidth;
            rootRect.localScale = new Vector3(scale, scale, scale);
            _root = rootRect;

            _label = CreateLabel(rootRect);
            CreateHealthBar(rootRect);
            // Starts hidden; LateUpdate skips rotation while it is inactive.
            SetVisible(false);
        }

        TextMeshProUGUI CreateLabel(RectTransform parent)
        {
            var labelObject = new GameObject("Name");
            var labelRect = labelObject.AddComponent<RectTransform>();
            labelRect.SetParent(parent, false);
            // The label fills the upper 58% of the plate, above the bar.
            labelRect.anchorMin = new Vector2(0f, 0.42f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var label = labelObject.AddComponent<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Bottom;
            label.enableWordWrapping = false;
            label.fontSize = 18f;
            label.raycastTarget = false;
            label.outlineWidth = 0.22f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            return label;
        }

        void CreateHealthBar(RectTransform parent)
        {
            var backgroundObject = new GameObject("HealthBackground");
            var backgroundRect = backgroundObject.AddComponent<RectTransform>();
            backgroundRect.SetParent(parent, false);
            // The bar spans 8% to 92% of the width and 12% to 34% of the height.
            backgroundRect.anchorMin = new Vector2(0.08f, 0.12f);
            backgroundRect.anchorMax = new Vector2(0.92f, 0.34f);
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;
            var background = backgroundObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.65f);
            background.raycastTarget = false;

            var fillObject = new GameObject("HealthFill");
            _healthFillRect = fillObject.AddComponent<RectTransform>();
            _healthFillRect.SetParent(backgroundRect, false);
            _healthFillRect.anchorMin = new Vector2(0f, 0f);
            _healthFillRect.anchorMax = new Vector2(1f, 1f);
            // The pivot on the left edge makes SetHealth's horizontal scale shrink the fill toward
            // the left, and the offsets leave a 1-unit dark border.
            _healthFillRect.pivot = new Vector2(0f, 0.5f);
            _healthFillRect.offsetMin = new Vector2(1f, 1f);
            _healthFillRect.offsetMax = new Vector2(-1f, -1f);
            _healthFill = fillObject.AddComponent<Image>();
            _healthFill.raycastTarget = false;
        }

        public void SetPlayer(string playerName, bool isAlly)
        {
            // Returns without effect if Build has not run yet.
            if (_label == null) return;
            var color = isAlly ? AllyColor : EnemyColor;
            _label.text = playerName;
            _label.color = color;
            if (_healthFill != null) _healthFill.color = color;
        }

        public void SetHealth(float normalized)
        {
            if (_healthFillRect == null) return;
            var clamped = Mathf.Clamp01(normalized);
            // Out-of-range input is clamped: 0.25 leaves a quarter-width fill, 1.5 a full one.
            _healthFillRect.localScale = new Vector3(clamped, 1f, 1f);
        }

        public void SetVisible(bool visible)
        {
            if (_root != null) _root.gameObject.SetActive(visible);
        }

        void LateUpdate()
        {
            if (_root == null || !_root.gameObject.activeSelf) return;
            // The camera is cached; if it is destroyed, Unity's null check makes this look it up
            // again.
            if (_camera == null)
            {
                _camera = ResolveCamera();
                if (_camera == null) return;
            }

            // Copying the camera's rotation keeps the plate parallel to the view plane.
            _root.rotation = _camera.transform.rotation;
        }

        static Camera ResolveCamera()
        {
            // Falls back to the first active camera when none is tagged as main.
            if (Camera.main != null) return Camera.main;
            var cameras = Camera.allCameras;
            return cameras.Length > 0 ? cameras[0] : null;
        }
    }
}
