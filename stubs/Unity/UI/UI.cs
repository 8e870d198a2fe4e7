// Stand-in for UnityEngine.UI (uGUI): inert components that only keep what is written.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }
}
