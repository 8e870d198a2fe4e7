using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Elbevo.UI
{
    /// <summary>
    /// Zeile von Eingabehinweisen (Symbol + Text) fuer eine Hilfe. Die Zeile
    /// folgt der Aktions-Rebindung und dem Eingabegeraet.
    /// </summary>
    public class InputHintRow
    {
        /// <summary>
        /// Ein Hinweis: fest verdrahtete Symbole oder eine Aktion, deren
        /// aktuelle Belegung nachgeschlagen wird.
        /// </summary>
        public readonly struct Hint
        {
            /// <summary>
            /// Fixed icons. Refresh copies the array for the current device into a new List, so
            /// that array must not be null; a null array makes the List constructor throw.
            /// </summary>
            public Hint(string[] keyboardIcons, string[] gamepadIcons, string text)
            {
                KeyboardIcons = keyboardIcons;
                GamepadIcons = gamepadIcons;
                Action = null;
                Text = text;
            }

            /// <summary>
            /// The icons for this hint are looked up from the action's current binding on every
            /// rebuild, so a rebind shows up after the next rebuild.
            /// </summary>
            public Hint(string action, string text)
            {
                KeyboardIcons = null;
                GamepadIcons = null;
                Action = action;
                Text = text;
            }

            public string[] KeyboardIcons { get; }
            public string[] GamepadIcons { get; }
            public string Action { get; }
            public string Text { get; }
        }

        private readonly VisualElement _container;
        private readonly List<Hint> _hints = new();
        /// <summary>
        /// Null means "not built for any family", so the next Refresh always rebuilds.
        /// </summary>
        private PromptFamily? _builtFor;

        public InputHintRow(VisualElement container)
        {
            _container = container;
            _container?.AddToClassList("input-hints");
        }

        /// <summary>
        /// Neue Hinweise setzen und die Zeile baut sich ihren aktuellen Stand
        /// auf, egal ob davor bereits eine Hilfe anlag oder nicht.
        /// </summary>
        public void Set(IEnumerable<Hint> hints)
        {
            _hints.Clear();
            _hints.AddRange(hints);
            // Without this, Refresh would return early whenever the device family is unchanged and
            // keep showing the old hints.
            _builtFor = null;
            Refresh();
        }

        /// <summary>
        /// Baut die Zeile nach einem Geraetewechsel neu auf. Ist die Stufe
        /// unveraendert, kostet der Aufruf nur einen Vergleich.
        /// </summary>
        public void Refresh()
        {
            if (_container == null)
            {
                return;
            }

            PromptFamily family = InputPrompts.CurrentFamily;
            // Only the device family is compared here. A rebind on the same device does not
            // rebuild the row unless Invalidate or Set clears this first.
            if (_builtFor == family)
            {
                return;
            }

            _builtFor = family;
            _container.Clear();
            // Xbox, PlayStation and SteamDeck all count as gamepad.
            bool gamepad = family != PromptFamily.Keyboard;

            foreach (Hint hint in _hints)
            {
                List<string> icons;
                if (hint.Action == null)
                {
                    icons = new List<string>(gamepad ? hint.GamepadIcons : hint.KeyboardIcons);
                }
                else
                {
                    icons = InputPrompts.GetActionIcons(hint.Action);
                }

                // Ignore keeps the hints from catching pointer events meant for elements
                // underneath.
                VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("input-hint");
                foreach (string id in icons)
                {
                    VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                    icon.AddToClassList("input-hint__icon");
                    InputPrompts.ApplyIcon(icon, id);
                    row.Add(icon);
                }

                Label label = new Label(hint.Text) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("input-hint__label");
                row.Add(label);
                _container.Add(row);
            }
        }

        /// <summary>
        /// This does not rebuild anything. It only makes the next Refresh rebuild, for example
        /// after a rebind where the device family stays the same.
        /// </summary>
        public void Invalidate()
        {
            _builtFor = null;
        }
    }
}
