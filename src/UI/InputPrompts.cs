using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.UIElements;

namespace Elbevo.UI
{
    /// <summary>
    /// Eingabesymbole, die zum aktuellen Eingabegeraet passen.
    ///
    /// Sie schlagen ihr Symbol immer ueber die <em>aktuelle Belegung</em>
    /// ihrer Aktion nach. Wer hier nur "Leertaste" zeigt, behauptet beim
    /// ersten Rebind genau das Falsche.
    /// </summary>
    public static class InputPrompts
    {
        /// <summary>
        /// Keyed by full resource path. A failed load is stored as null too, so a missing icon is
        /// loaded and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_cache = new();

        private const string ResourceRoot = "InputPrompts/";

        /// <summary>Das Eingabegeraet, von dem der Spieler sein Signal bekommt.</summary>
        public static PromptFamily CurrentFamily
        {
            get
            {
                Gamepad gamepad = FindGamepad();
                if (gamepad == null)
                {
                    return PromptFamily.Keyboard;
                }
                // This is checked only after a pad is found, and it wins over the pad's type: any
                // pad on a Steam Deck gets SteamDeck icons.
                if (IsSteamDeck())
                {
                    return PromptFamily.SteamDeck;
                }
                // Only DualShockGamepad types get PlayStation icons. Every other pad falls back to
                // Xbox.
                return gamepad is DualShockGamepad
                    ? PromptFamily.PlayStation
                    : PromptFamily.Xbox;
            }
        }

        /// <summary>Ob Pad-Symbole angezeigt werden.</summary>
        public static bool UsesGamepad => CurrentFamily != PromptFamily.Keyboard;

        /// <summary>Symbol nach Bezeichner und aktuellem Geraet.</summary>
        public static Texture2D GetIcon(string id)
            => GetIcon(id, CurrentFamily);

        /// <summary>
        /// Symbol nach Bezeichner und Geraet. Pad-Symbole ohne Pad-Familie
        /// fallen auf die Xbox-Version.
        /// </summary>
        public static Texture2D GetIcon(string id, PromptFamily family)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Example: "pad_south" with family Keyboard loads "InputPrompts/Xbox/pad_south".
            // "key_space" with family PlayStation loads "InputPrompts/Keyboard/key_space".
            bool pad = id.StartsWith("pad_", StringComparison.Ordinal);
            string folder = pad
                ? (family == PromptFamily.Keyboard ? PromptFamily.Xbox : family).ToString()
                : PromptFamily.Keyboard.ToString();

            string path = ResourceRoot + folder + "/" + id;
            if (!s_cache.TryGetValue(path, out Texture2D texture))
            {
                texture = Resources.Load<Texture2D>(path);
                s_cache[path] = texture;
                if (!texture)
                {
                    Debug.LogWarning($"[InputPrompts] Kein Symbol '{path}'.");
                }
            }
            return texture;
        }

        /// <summary>Gamepad-Bezeichner, sobald ein Pad aktiv ist, sonst den Tastatur-.</summary>
        public static string Pick(string keyboardId, string gamepadId)
            => UsesGamepad ? gamepadId : keyboardId;

        /// <summary>
        /// Alle Eingaben aufs Symbol abbilden, denen eine Aktion heute gehorcht,
        /// in Reihenfolge der Belegung. Gruppen (Bewegen, Blicken) werden zu
        /// oben/links/unten/rechts geordnet, egal in welcher Reihenfolge die
        /// Belegung sie fuehrt.
        /// </summary>
        public static List<string> GetActionIcons(string actionName)
        {
            List<string> ids = new List<string>();
            InputAction action = FindAction(actionName);
            if (action == null)
            {
                return ids;
            }

            // Read once so that every binding of this action is checked against the same device.
            bool gamepad = UsesGamepad;
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                InputBinding binding = bindings[i];
                // Parts are consumed by the composite branch, which walks ahead of the loop.
                // Handling them here as well would add them twice.
                if (binding.isPartOfComposite)
                {
                    continue;
                }

                if (binding.isComposite)
                {
                    var parts = new List<(string name, string id)>();
                    int j = i + 1;
                    while (j < bindings.Count && bindings[j].isPartOfComposite)
                    {
                        InputBinding part = bindings[j];
                        // Only the first matching part per name is kept. If two keys are bound to
                        // "up", only the first one is shown.
                        if (Matches(part.effectivePath, gamepad)
                            && !parts.Exists(p => p.name == part.name))
                        {
                            string id = ControlPathToId(part.effectivePath);
                            if (id != null)
                            {
                                parts.Add((part.name, id));
                            }
                        }
                        j++;
                    }
                    // List.Sort is unstable, so parts with equal rank, such as two unknown names
                    // at 4, have no fixed order.
                    parts.Sort((a, b) => PartOrder(a.name).CompareTo(PartOrder(b.name)));
                    foreach ((string _, string id) in parts)
                    {
                        ids.Add(id);
                    }
                    // ids can only hold this composite's parts, because every earlier branch
                    // returns as soon as it adds something. A composite with no matching part
                    // falls through to the next binding.
                    if (ids.Count > 0)
                    {
                        return ids;
                    }
                }
                else if (Matches(binding.effectivePath, gamepad))
                {
                    // Only the first binding or composite that yields an icon is shown. Later
                    // alternatives are never listed.
                    string id = ControlPathToId(binding.effectivePath);
                    if (id != null)
                    {
                        ids.Add(id);
                        return ids;
                    }
                }
            }
            // Empty when the action is unknown or nothing matches the current device. The caller
            // then shows the label alone.
            return ids;
        }

        /// <summary>
        /// Haengt das Symbol als Hintergrund an ein Element. Was kein Symbol
        /// hat, zeigt seine Beschriftung, damit nie ein leerer Kasten bleibt.
        /// </summary>
        public static void ApplyIcon(VisualElement element, string id)
        {
            if (element == null)
            {
                return;
            }

            Texture2D texture = GetIcon(id);
            element.style.backgroundImage = texture
                ? new StyleBackground(texture)
                : new StyleBackground(StyleKeyword.None);

            // Only a TextElement gets the id as fallback text. A plain VisualElement just loses
            // its background.
            if (element is TextElement text)
            {
                text.text = texture ? string.Empty : id;
            }
        }

        /// <summary>Bildet einen Pfad <c>&lt;Gerät&gt;/Steuerung</c> auf einen Bezeichner ab.</summary>
        public static string ControlPathToId(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Splits at the first slash. "<Gamepad>/leftStick/up" gives device "<Gamepad>" and
            // control "leftStick/up", which maps to "pad_ls_up".
            int slash = path.IndexOf('/');
            if (slash < 0)
            {
                return null;
            }

            string device = path.Substring(0, slash);
            string control = path.Substring(slash + 1);

            switch (device)
            {
                case "<Gamepad>":
                    return GamepadControlToId(control);

                case "<Keyboard>":
                    return KeyboardControlToId(control);

                case "<Mouse>":
                case "<Pointer>":
                    switch (control)
                    {
                        case "leftButton": return "mouse_left";
                        case "rightButton": return "mouse_right";
                        // Delta and position share one icon, since both stand for moving the
                        // mouse.
                        case "delta": return "mouse_move";
                        case "position": return "mouse_move";
                        case "scroll": return "mouse_scroll";
                        default: return null;
                    }

                default:
                    return null;
            }
        }

        private static string GamepadControlToId(string control)
        {
            switch (control)
            {
                case "buttonSouth": return "pad_south";
                case "buttonEast": return "pad_east";
                case "buttonWest": return "pad_west";
                case "buttonNorth": return "pad_north";
                case "leftShoulder": return "pad_lb";
                case "rightShoulder": return "pad_rb";
                case "leftTrigger": return "pad_lt";
                case "rightTrigger": return "pad_rt";
                case "start": return "pad_start";
                case "select": return "pad_select";
                case "leftStick": return "pad_ls";
                case "rightStick": return "pad_rs";
                case "leftStickPress": return "pad_ls_press";
                case "rightStickPress": return "pad_rs_press";
                case "dpad": return "pad_dpad";
            }

            // Sub-controls have exactly two segments, for example "dpad/left" gives
            // "pad_dpad_left". Anything deeper yields null.
            string[] parts = control.Split('/');
            if (parts.Length != 2)
            {
                return null;
            }
            string prefix = parts[0] switch
            {
                "leftStick" => "pad_ls_",
                "rightStick" => "pad_rs_",
                "dpad" => "pad_dpad_",
                _ => null,
            };
            return prefix == null ? null : prefix + parts[1];
        }

        private static string KeyboardControlToId(string control)
        {
            switch (control)
            {
                case "space": return "key_space";
                case "tab": return "key_tab";
                case "shift": case "leftShift": case "rightShift": return "key_shift";
                case "ctrl": case "leftCtrl": case "rightCtrl": return "key_ctrl";
                case "alt": case "leftAlt": case "rightAlt": return "key_alt";
                case "escape": return "key_escape";
                case "enter": return "key_enter";
                case "period": return "key_period";
                case "upArrow": return "key_arrow_up";
                case "downArrow": return "key_arrow_down";
                case "leftArrow": return "key_arrow_left";
                case "rightArrow": return "key_arrow_right";
            }
            // Single letters and digits, for example "w" gives "key_w" and "1" gives "key_1".
            if (control.Length == 1 && char.IsLetterOrDigit(control[0]))
            {
                return "key_" + char.ToLowerInvariant(control[0]);
            }
            return null; // "anyKey" und alles ohne Taste im engeren Sinn.
        }

        /// <summary>Reihenfolge der Komponenten eines Zusammengesetzten.</summary>
        private static int PartOrder(string partName) => partName switch
        {
            "up" => 0,
            "left" => 1,
            "down" => 2,
            "right" => 3,
            "negative" => 0, // 1D-Axis-Zusammenstellungen
            "positive" => 1,
            _ => 4,
        };

        private static bool Matches(string path, bool gamepad)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (gamepad)
            {
                // Only the generic "<Gamepad>" layout matches. Device-specific paths such as
                // "<DualShockGamepad>/…" are not shown.
                return path.StartsWith("<Gamepad>", StringComparison.Ordinal);
            }
            return path.StartsWith("<Keyboard>", StringComparison.Ordinal)
                || path.StartsWith("<Mouse>", StringComparison.Ordinal)
                || path.StartsWith("<Pointer>", StringComparison.Ordinal);
        }

        private static InputAction FindAction(string actionName)
        {
            // Always the first PlayerInput. With none, no action is found and the hint gets no
            // icons.
            PlayerInput input = PlayerInput.all.Count > 0 ? PlayerInput.all[0] : null;
            return input != null && input.actions != null
                ? input.actions.FindAction(actionName)
                : null;
        }

        /// <summary>
        /// Das Pad, das dem Spieler gehoert. Hat er noch keine Geraete, das
        /// zuletzt benutzte Pad, sofern es nicht aelter ist als die letzte
        /// Tastatureingabe.
        /// </summary>
        private static Gamepad FindGamepad()
        {
            PlayerInput input = PlayerInput.all.Count > 0 ? PlayerInput.all[0] : null;
            // Once the player has paired devices, only those count. Paired devices without a pad
            // mean Keyboard, even if a pad was used just now.
            if (input != null && input.devices.Count > 0)
            {
                foreach (InputDevice device in input.devices)
                {
                    if (device is Gamepad pad)
                    {
                        return pad;
                    }
                }
                return null;
            }

            Gamepad current = Gamepad.current;
            if (current == null)
            {
                return null;
            }
            Keyboard keyboard = Keyboard.current;
            // Fallback without pairing: the pad wins unless the keyboard sent input more recently.
            // A tie goes to the pad.
            return keyboard != null && current.lastUpdateTime < keyboard.lastUpdateTime
                ? null
                : current;
        }

        /// <summary>Zwischengespeichertes Ergebnis der Steam-Deck-Abfrage.</summary>
        private static bool? s_steamDeck;

        private static bool IsSteamDeck()
        {
            if (s_steamDeck.HasValue)
            {
                return s_steamDeck.Value;
            }
            // Nothing is cached here, so the query is tried again once Steam is up.
            if (!SteamManager.Initialized)
            {
                return false; // noch kein Steam, noch kein Urteil
            }
            try
            {
                s_steamDeck = Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[InputPrompts] Steam-Deck-Abfrage fehlgeschlagen: {exception.Message}");
                // A failed query is cached as false and never retried.
                s_steamDeck = false;
            }
            return s_steamDeck.Value;
        }
    }
}
