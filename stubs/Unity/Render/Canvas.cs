// Stand-in for UnityEngine.RectTransform and UnityEngine.Canvas (world-space name plates): values stored only.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        /// <summary>
        /// Independent values here; in Unity the anchors, offsets and sizeDelta update one another
        /// when one is set.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
}
