// Stand-in for UnityEngine.UIElements UQuery: Q/Q<T>/Query<T> search the element and its descendants in tree order
// by type, name and class.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Matches<T>(e, name, className).FirstOrDefault();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            Q<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(Matches<T>(e, name, className));

        internal static IEnumerable<T> Matches<T>(VisualElement root, string name, string className) where T : VisualElement
        {
            // A null root yields no matches, so Q on a null element returns null here, unlike
            // Unity, where Q throws ArgumentNullException for a null element.
            if (root == null) yield break;
            foreach (var e in Walk(root))
                if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
                    yield return t;
        }

        /// <summary>The element and its descendants, depth first in tree order.</summary>
        internal static IEnumerable<VisualElement> Walk(VisualElement root)
        {
            yield return root;
            foreach (var c in root.Children())
                foreach (var d in Walk(c))
                    yield return d;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly IEnumerable<T> _source;
        internal UQueryBuilder(IEnumerable<T> source) { _source = source; }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => new UQueryBuilder<T>(_source.Where(selectorPredicate));
        public T First() => _source.FirstOrDefault();
    }
}
