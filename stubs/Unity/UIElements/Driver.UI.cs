// Stand-in driver part for UI Toolkit (UnityEngine.Driver is not a Unity API): loads UXML views, clicks and sets
// elements by name (clicks also reach uGUI buttons, sets TMP input fields, by object name), sends navigation events to the focused element and reads the visible UI text.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static partial class Driver
    {
        /// <summary>Parses UI/Views/&lt;viewName&gt;.uxml (next to the program) into an asset for UIDocument.visualTreeAsset.</summary>
        public static VisualTreeAsset LoadView(string viewName) => VisualTreeAsset.Load(viewName);

        /// <summary>First element with this name in the live documents, topmost document first; null if none.</summary>
        public static VisualElement Find(string name) => Named(name).FirstOrDefault();

        /// <summary>
        /// Clicks the first shown, enabled element with this name (or, for a button built without a name, this text or
        /// a child's): PointerDownEvent, focus, Button.clicked or Toggle flip, then ClickEvent. False when there is none.
        /// </summary>
        public static bool Click(string name)
        {
            var e = Named(name).Concat(Texted(name)).FirstOrDefault(x => x.IsShown(true) && x.enabledInHierarchy);
            if (e == null) return ClickUguiButton(name);
            var down = new PointerDownEvent();
            EventDispatcher.Send(e, down);
            if (down.isPropagationStopped) return true;
            e.Focus();
            if (e is Button b) b.RaiseClicked();
            else if (e is Toggle t) t.value = !t.value;
            EventDispatcher.Send(e, new ClickEvent());
            return true;
        }

        /// <summary>Sets the value of the first shown, enabled Toggle ("true"/"false") or Slider (number) with this name, raising
        /// ChangeEvent; else the text of a TMP input field on an active object of this name.</summary>
        public static bool Set(string name, string value)
        {
            var e = Named(name).FirstOrDefault(x => x.IsShown(true) && x.enabledInHierarchy && (x is Toggle || x is Slider));
            if (e is Toggle t) t.SetFromText(value, true);
            else if (e is Slider s) s.SetFromText(value, true);
            else return SetInputField(name, value);
            return true;
        }

        /// <summary>Texts of every shown element of the live documents (back to front, tree order), one per line.</summary>
        public static string VisibleText()
        {
            var sb = new StringBuilder();
            foreach (var doc in UIDocument._live)
                foreach (var e in UQueryExtensions.Walk(doc.rootVisualElement))
                    if (!string.IsNullOrEmpty(e.ShownText) && e.IsShown(true))
                        sb.AppendLine(e.ShownText);
            return sb.ToString();
        }

        /// <summary>Sends NavigationMoveEvent to the focused element; unless a handler stopped it, focus moves to the
        /// next/previous focusable element in tree order.</summary>
        public static void Navigate(NavigationMoveEvent.Direction dir)
        {
            var evt = new NavigationMoveEvent { direction = dir };
            var current = Focused;
            EventDispatcher.Send(current ?? RuntimePanel.Instance.visualTree, evt);
            if (evt.isPropagationStopped || evt._ignoredByFocus) return;
            var all = UQueryExtensions.Walk(RuntimePanel.Instance.visualTree).Where(x => x.canGrabFocus).ToList();
            int step = dir == NavigationMoveEvent.Direction.Up || dir == NavigationMoveEvent.Direction.Left || dir == NavigationMoveEvent.Direction.Previous ? -1 : 1;
            int index = current == null ? (step > 0 ? 0 : all.Count - 1) : all.IndexOf(current) + step;
            if (index >= 0 && index < all.Count) all[index].Focus();
        }

        /// <summary>Sends NavigationSubmitEvent to the focused element; unless stopped, a shown Button clicks and a Toggle flips.</summary>
        public static void Submit()
        {
            var current = Focused;
            var evt = new NavigationSubmitEvent();
            EventDispatcher.Send(current ?? RuntimePanel.Instance.visualTree, evt);
            if (evt.isPropagationStopped || current == null || !current.canGrabFocus) return;   // a hidden focused button clicks no more
            if (current is Button b) { b.RaiseClicked(); EventDispatcher.Send(b, new ClickEvent()); }
            else if (current is Toggle t) t.value = !t.value;
        }

        /// <summary>Sends NavigationCancelEvent (Escape / B) to the focused element, or the panel root without focus.</summary>
        public static void Cancel() => EventDispatcher.Send(Focused ?? RuntimePanel.Instance.visualTree, new NavigationCancelEvent());

        private static VisualElement Focused => RuntimePanel.Instance.focusController.focusedElement as VisualElement;

        // A uGUI button (UnityEngine.UI.Button) on an active object of this name: its onClick fires.
        private static bool ClickUguiButton(string name)
        {
            var button = ActiveNamed<UI.Button>(name);
            button?.onClick.Invoke();
            return button != null;
        }

        private static bool SetInputField(string name, string value)
        {
            var field = ActiveNamed<TMPro.TMP_InputField>(name);
            if (field != null) field.text = value;
            return field != null;
        }

        // A uGUI/TMP component on an active object of this name.
        private static T ActiveNamed<T>(string name) where T : Behaviour =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name && c.isActiveAndEnabled);

        private static IEnumerable<VisualElement> Texted(string text)
        {
            for (int i = UIDocument._live.Count - 1; i >= 0; i--)
                foreach (var e in UQueryExtensions.Walk(UIDocument._live[i].rootVisualElement))
                    if (e is Button && string.IsNullOrEmpty(e.name) && (e.ShownText == text || e.Children().Any(c => c.ShownText == text)))
                        yield return e;
        }

        private static IEnumerable<VisualElement> Named(string name)
        {
            for (int i = UIDocument._live.Count - 1; i >= 0; i--)
                foreach (var e in UQueryExtensions.Walk(UIDocument._live[i].rootVisualElement))
                    if (e.name == name) yield return e;
        }
    }
}
