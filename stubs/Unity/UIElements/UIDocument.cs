// Stand-in for UnityEngine.UIElements UIDocument and VisualTreeAsset: while enabled, the document's root (cloned
// from its visualTreeAsset) is attached to the single runtime panel, ordered by sortingOrder. The UXML views are
// read from <AppContext.BaseDirectory>/UI/Views/<name>.uxml (Driver.LoadView).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// While enabled, a document sits in _live and its root sits in the runtime panel's tree. Both
    /// are inserted before the first document with a strictly higher sortingOrder, so documents
    /// with equal orders stay in the order they were enabled, and disabling or destroying a
    /// document takes it out of both. The root is built lazily on first access and is rebuilt from
    /// the asset whenever visualTreeAsset is set afterwards. VisualTreeAsset.Load reads a UXML
    /// file, and CloneTree builds VisualElements from its elements. Each Style element adds parsed
    /// Uss rules to the element it sits under, and Uss.Lookup searches those rules from an element
    /// up through its ancestors.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        internal static readonly List<UIDocument> _live = new();

        // Kept outside the component's fields so an Instantiate'd copy builds its own tree.
        private static readonly ConditionalWeakTable<UIDocument, VisualElement> _roots = new();
        private VisualElement _root => _roots.TryGetValue(this, out var r) ? r : null;
        private VisualTreeAsset _visualTreeAsset;
        private float _sortingOrder;

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set { _visualTreeAsset = value; if (_root != null) Rebuild(); }
        }

        public float sortingOrder
        {
            get => _sortingOrder;
            set { _sortingOrder = value; if (_live.Contains(this)) Attach(); }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null) { _roots.Add(this, new VisualElement { name = name + "-container" }); Rebuild(); }
                return _root;
            }
        }

        private void Rebuild()
        {
            _root.Clear();
            _root._styleRules = null;
            _visualTreeAsset?.CloneTree(_root);
        }

        private void OnEnable() => Attach();
        private void OnDisable() => Detach();
        private void OnDestroy() => Detach();

        private void Attach()
        {
            var root = rootVisualElement;
            _live.Remove(this);
            int index = _live.FindIndex(d => d._sortingOrder > _sortingOrder);
            if (index < 0) index = _live.Count;
            _live.Insert(index, this);
            RuntimePanel.Instance.visualTree.Insert(index, root);
        }

        // A new engine starts with an empty panel.
        internal static void DetachAll()
        {
            foreach (var document in _live.ToArray()) document.Detach();
        }

        private void Detach()
        {
            _live.Remove(this);
            _root?.RemoveFromParent();
        }
    }

    public class VisualTreeAsset : Object
    {
        private readonly XElement _uxml;
        private readonly string _folder;

        internal VisualTreeAsset(XElement uxml, string folder) { _uxml = uxml; _folder = folder; }

        internal void CloneTree(VisualElement target)
        {
            foreach (var child in _uxml.Elements()) Build(child, target);
        }

        private void Build(XElement x, VisualElement parent)
        {
            string type = x.Name.LocalName;
            if (type == "Style")
            {
                string src = (string)x.Attribute("src") ?? "";
                src = src.Split('?')[0];
                if (src.StartsWith("project://database/")) src = Path.GetFileName(src);
                (parent._styleRules ??= new List<Uss.Rule>()).AddRange(Uss.Parse(File.ReadAllText(Path.Combine(_folder, src))));
                return;
            }

            VisualElement e = type switch
            {
                "VisualElement" => new VisualElement(),
                "Label" => new Label(),
                "Button" => new Button(),
                "TextElement" => new TextElement(),
                "Toggle" => new Toggle(),
                "Slider" => new Slider(),
                "ScrollView" => new ScrollView(),
                "Image" => new Image(),
                _ => null
            };
            if (e == null)
            {
                Debug.LogWarning($"[UXML] unsupported element <{type}>, read as VisualElement");
                e = new VisualElement();
            }

            e.name = (string)x.Attribute("name");
            foreach (var c in ((string)x.Attribute("class") ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                e.AddToClassList(c);
            if (x.Attribute("focusable") is XAttribute f) e.focusable = f.Value == "true";
            if ((string)x.Attribute("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            if (e is TextElement t && x.Attribute("text") is XAttribute text) t.text = text.Value;
            if (e is Slider s)
            {
                if (x.Attribute("low-value") is XAttribute lo) s._lowValue = float.Parse(lo.Value, CultureInfo.InvariantCulture);
                if (x.Attribute("high-value") is XAttribute hi) s._highValue = float.Parse(hi.Value, CultureInfo.InvariantCulture);
            }
            string label = (string)x.Attribute("label") ?? (string)x.Attribute("text") ?? "", value = (string)x.Attribute("value");
            if (e is Toggle tg) { tg._label = label; if (value != null) tg.SetFromText(value, false); }
            if (e is Slider sl) { sl._label = label; if (value != null) sl.SetFromText(value, false); }
            ApplyInlineStyle(e, (string)x.Attribute("style"));

            parent.Add(e);
            foreach (var child in x.Elements()) Build(child, e);
        }

        /// <summary>
        /// The style attribute is read only for display, visibility, opacity, width and height,
        /// with width and height as bare or px numbers, and any other property is ignored; Unity's
        /// UXML applies any USS property given there.
        /// </summary>
        private static void ApplyInlineStyle(VisualElement e, string style)
        {
            if (string.IsNullOrEmpty(style)) return;
            foreach (var (prop, value) in Uss.Declarations(style))
            {
                if (prop == "display") e.style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                else if (prop == "visibility") e.style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible;
                else if (prop == "opacity") e.style.opacity = float.Parse(value, CultureInfo.InvariantCulture);
                else if (prop == "width") e.style.width = float.Parse(value.Replace("px", ""), CultureInfo.InvariantCulture);
                else if (prop == "height") e.style.height = float.Parse(value.Replace("px", ""), CultureInfo.InvariantCulture);
            }
        }

        internal static VisualTreeAsset Load(string viewName)
        {
            string folder = Path.Combine(System.AppContext.BaseDirectory, "UI", "Views");
            string path = Path.Combine(folder, viewName + ".uxml");
            if (!File.Exists(path)) throw new FileNotFoundException($"UXML view '{viewName}' not found", path);
            return new VisualTreeAsset(XDocument.Load(path).Root, folder) { name = viewName };
        }
    }

    /// <summary>USS subset: rules whose selectors are compounds of .class and #name; display, visibility, opacity.</summary>
    internal static class Uss
    {
        internal sealed class Rule
        {
            public List<(string name, string[] classes)> Selectors = new();
            public Dictionary<string, string> Properties = new();
        }

        public static IEnumerable<(string, string)> Declarations(string body)
        {
            foreach (var decl in body.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon > 0) yield return (decl.Substring(0, colon).Trim(), decl.Substring(colon + 1).Trim());
            }
        }

        public static List<Rule> Parse(string text)
        {
            var rules = new List<Rule>();
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                var rule = new Rule();
                foreach (var sel in m.Groups[1].Value.Split(','))
                {
                    var s = sel.Trim();
                    if (!Regex.IsMatch(s, @"^([.#][\w-]+)+$")) continue;
                    var parts = Regex.Matches(s, @"[.#][\w-]+").Select(p => p.Value).ToArray();
                    rule.Selectors.Add((parts.FirstOrDefault(p => p[0] == '#')?.Substring(1),
                        parts.Where(p => p[0] == '.').Select(p => p.Substring(1)).ToArray()));
                }
                foreach (var (prop, value) in Declarations(m.Groups[2].Value))
                    if (prop == "display" || prop == "visibility" || prop == "opacity") rule.Properties[prop] = value;
                if (rule.Selectors.Count > 0 && rule.Properties.Count > 0) rules.Add(rule);
            }
            return rules;
        }

        /// <summary>Value of prop from the last matching rule of the style sheets on the element or its ancestors.</summary>
        public static string Lookup(VisualElement e, string prop)
        {
            string found = null;
            for (var a = e; a != null && found == null; a = a.parent)
            {
                if (a._styleRules == null) continue;
                foreach (var rule in a._styleRules)
                    if (rule.Properties.TryGetValue(prop, out var v) && rule.Selectors.Any(s =>
                            (s.name == null || s.name == e.name) && s.classes.All(e.ClassListContains)))
                        found = v;
            }
            return found;
        }
    }
}
