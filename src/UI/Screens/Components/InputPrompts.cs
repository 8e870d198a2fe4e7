using UnityEngine.UIElements;

namespace Elbevo.UI.Screens.Components
{
    /// <summary>
    /// ScreenManager imports this namespace, so its "Components.InputPrompts" lands here; this
    /// forwards to the real <see cref="Elbevo.UI.InputPrompts"/>.
    /// </summary>
    public static class InputPrompts
    {
        public static void ApplyIcon(VisualElement element, string id) => Elbevo.UI.InputPrompts.ApplyIcon(element, id);
    }
}
