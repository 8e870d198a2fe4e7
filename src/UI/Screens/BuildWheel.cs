using Elbevo.Core.ECS.Types;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public class BuildWheel : IBuildWheel
    {
        private const float SurfaceSize = 320f;
        private const float SegmentSize = 76f;
        private const float Radius = 118f;
        private const float LabelWidth = 320f;
        private const float LabelGap = 8f;
        /// <summary>
        /// The order here fixes each segment's position. Index 0 sits at the top and the rest
        /// follow clockwise, 60° apart.
        /// </summary>
        private static readonly BoxBuildType[] s_segments =
        {
            BoxBuildType.High_Damage,
            BoxBuildType.BouncyShot,
            BoxBuildType.Fast_KD,
            BoxBuildType.High_KD,
            BoxBuildType.Multishot,
            BoxBuildType.Defensive,
        };

        public bool IsOpen { get; private set; }

        private RewardIconSet _icons;
        private VisualElement _root;
        private VisualElement _surface;
        private VisualElement _center;
        private Label _label;
        private VisualElement[] _segmentElements;
        private BoxReward[] _segmentRewards;
        private BoxBuildType _currentOrder;
        private int _highlighted = -1;

        public void Bind(VisualElement root, RewardIconSet icons)
        {
            _icons = icons;
            _root = root.Q<VisualElement>("buildWheel");
            _surface = root.Q<VisualElement>("buildWheelSurface");
            _center = root.Q<VisualElement>("buildWheelCenter");
            _label = root.Q<Label>("buildWheelLabel");
            if (_center != null && _icons && _icons.CancelIcon)
                _center.style.backgroundImage = new StyleBackground(_icons.CancelIcon);
            BuildSegments();
        }

        private void BuildSegments()
        {
            if (_surface == null) return;
            _segmentElements = new VisualElement[s_segments.Length];
            float center = SurfaceSize / 2f;
            float half = SegmentSize / 2f;
            for (int i = 0; i < s_segments.Length; i++)
            {
                VisualElement segment = new VisualElement { name = "buildWheelSegment" + i, pickingMode = PickingMode.Ignore };
                segment.AddToClassList("build-wheel__segment");
                float angle = SegmentAngle(i) * Mathf.Deg2Rad;
                // UI y grows downward, so the sine is subtracted. Example i=0 (90°): left = 160 +
                // 0 − 38 = 122, top = 160 − 118 − 38 = 4.
                segment.style.left = center + Mathf.Cos(angle) * Radius - half;
                segment.style.top = center - Mathf.Sin(angle) * Radius - half;
                _surface.Add(segment);
                _segmentElements[i] = segment;
            }
        }

        private static float SegmentAngle(int index)
        {
            return 90f - index * (360f / s_segments.Length);
        }

        public void SetWeaponSet(WeaponSet weaponSet)
        {
            _segmentRewards = new BoxReward[s_segments.Length];
            for (int i = 0; i < s_segments.Length; i++)
            {
                BoxReward reward = weaponSet.GetReward(s_segments[i]);
                _segmentRewards[i] = reward;
                // Without built segments, rewards are still stored so the label can name them.
                if (_segmentElements == null) continue;
                Sprite icon = _icons ? _icons.Resolve(reward) : null;
                // With no icon, the segment keeps its previous background.
                if (icon) _segmentElements[i].style.backgroundImage = new StyleBackground(icon);
            }
        }

        public void SetCurrentOrder(BoxBuildType current)
        {
            _currentOrder = current;
        }

        public void Open(Vector2? screenAnchor)
        {
            if (_root == null) return;
            // Every open starts on the centre (cancel/close), whatever was aimed at before.
            _highlighted = -1;
            PlaceAt(screenAnchor);
            ApplyHighlight();
            _root.RemoveFromClassList("hidden");
            IsOpen = true;
        }

        private void PlaceAt(Vector2? screenAnchor)
        {
            if (_surface == null || _root.panel == null) return;
            Rect bounds = _root.panel.visualTree.worldBound;
            Vector2 disc = screenAnchor.HasValue
                ? RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screenAnchor.Value.x, Screen.height - screenAnchor.Value.y))
                : bounds.center;
            float half = SurfaceSize / 2f;
            // Keeps the whole 320-unit disc inside the panel. Max keeps the range valid on panels
            // narrower than 320, pinning the centre at 160.
            disc.x = Mathf.Clamp(disc.x, half, Mathf.Max(half, bounds.width - half));
            disc.y = Mathf.Clamp(disc.y, half, Mathf.Max(half, bounds.height - half));
            _surface.style.left = disc.x - half;
            _surface.style.top = disc.y - half;
            if (_label == null) return;
            _label.style.left = disc.x - LabelWidth / 2f;
            _label.style.top = disc.y + half + LabelGap;
        }

        public void Aim(Vector2 direction)
        {
            if (!IsOpen) return;
            int segment = -1;
            // A zero direction selects no segment (-1), which highlights the centre.
            if (direction.sqrMagnitude > 0f)
            {
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                float step = 360f / s_segments.Length;
                // The inverse of SegmentAngle. Example (-1, 1): angle 135°, (90 − 135) / 60 =
                // −0.75, which rounds to −1.
                segment = Mathf.RoundToInt((90f - angle) / step);
                // C# % keeps the sign of the dividend, so the length is added before the second
                // modulo. −1 becomes 5.
                segment = ((segment % s_segments.Length) + s_segments.Length) % s_segments.Length;
            }
            if (segment == _highlighted) return;
            _highlighted = segment;
            ApplyHighlight();
        }

        public bool Close(out BoxBuildType selection)
        {
            selection = BoxBuildType.None;
            IsOpen = false;
            _root?.AddToClassList("hidden");
            // With nothing aimed at, the result is true only if an order already exists (cancel).
            // With no order it is just a close, and it returns false.
            if (_highlighted < 0) return _currentOrder != BoxBuildType.None;
            selection = s_segments[_highlighted];
            return true;
        }

        private void ApplyHighlight()
        {
            if (_segmentElements != null)
                for (int i = 0; i < _segmentElements.Length; i++)
                    _segmentElements[i].EnableInClassList("build-wheel__segment--active", i == _highlighted);
            _center?.EnableInClassList("build-wheel__center--active", _highlighted < 0);
            if (_label == null) return;
            if (_highlighted < 0 || _segmentRewards == null)
            {
                // Same rule as Close: with an existing order the centre means cancel, otherwise
                // close.
                _label.text = Services.Localization.Get(_currentOrder == BoxBuildType.None ? "hud.buildwheel.close" : "hud.buildwheel.cancel");
                return;
            }
            _label.text = IngameHud.GetRewardDisplayName(_segmentRewards[_highlighted]);
        }


    }
}
