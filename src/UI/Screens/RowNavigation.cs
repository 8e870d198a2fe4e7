/*
 * Replaces up/down keyboard or gamepad navigation inside a container. Attach registers a handler
 * that runs on each vertical move: it collects the visible, enabled, focusable elements, picks the
 * nearest row in the move direction and focuses the member horizontally closest to the current
 * element. Horizontal moves pass through untouched, while vertical moves are always consumed, even
 * when no row lies in that direction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Vertikale Navigation von einer Flex-Zeile in die naechste: statt Unitys eigener
    /// Zielwahl wird das horizontal naechstgelegene fokussierbare Element der
    /// benachbarten Zeile fokussiert.
    /// </summary>
    public static class RowNavigation
    {
        /// <summary>
        /// Elements whose vertical centers lie within 6 pixels of the chosen row's center count as
        /// one row, which absorbs small layout offsets.
        /// </summary>
        private const float RowTolerance = 6f;

        public static void Attach(VisualElement container, Func<VisualElement, VisualElement> remap = null)
        {
            // A null container registers nothing. Registering for the bubble phase means the
            // handler also sees moves targeted at any descendant.
            container?.RegisterCallback<NavigationMoveEvent>(evt => OnNavigationMove(container, evt, remap), TrickleDown.NoTrickleDown);
        }

        private static void OnNavigationMove(VisualElement container, NavigationMoveEvent evt, Func<VisualElement, VisualElement> remap)
        {
            if (evt.direction != NavigationMoveEvent.Direction.Up && evt.direction != NavigationMoveEvent.Direction.Down)
                return;

            if (!(evt.target is VisualElement current))
                return;

            VisualElement target = FindInNextRow(container, current, evt.direction == NavigationMoveEvent.Direction.Down);
            // remap lets the caller substitute another element for the one found; if it returns
            // null, focus stays where it is.
            if (target != null && remap != null)
                target = remap(target);

            if (target != null)
                target.Focus();

            // In jedem Fall abfangen, kein Weiterlassen an Unitys eigene Navigation.
            evt.StopPropagation();
            // IgnoreEvent stops the focus controller from also applying its own navigation to this
            // event.
            current.focusController?.IgnoreEvent(evt);
        }

        /// <summary>
        /// Naechstgelegenes fokussierbares Element in der Zeile unter (<paramref name="down"/>)
        /// bzw. ueber (nicht <paramref name="down"/>) <paramref name="current"/>: zuerst die
        /// Zeile, deren Kante dem gerade fokussierten Element am naechsten liegt, dann
        /// innerhalb dieser Zeile die horizontal naechstgelegene Schaltflaeche.
        /// </summary>
        public static VisualElement FindInNextRow(VisualElement container, VisualElement current, bool down)
        {
            Rect currentRect = current.worldBound;
            var all = new List<VisualElement>();
            CollectNavigable(container, all);

            VisualElement nearestRowMember = null;
            foreach (VisualElement candidate in all)
            {
                if (candidate == current)
                    continue;

                Rect candidateRect = candidate.worldBound;
                // The 1-pixel slack lets touching rows count: with the current yMax at 100, a
                // candidate starting at 99.5 still counts as below.
                bool inDirection = down ? candidateRect.yMin >= currentRect.yMax - 1f : candidateRect.yMax <= currentRect.yMin + 1f;
                if (!inDirection)
                    continue;

                if (nearestRowMember != null)
                {
                    // Keeps the candidate whose near edge is closest; on a tie, the earlier one in
                    // tree order stays.
                    bool closer = down
                        ? candidateRect.yMin < nearestRowMember.worldBound.yMin
                        : candidateRect.yMax > nearestRowMember.worldBound.yMax;
                    if (!closer)
                        continue;
                }

                nearestRowMember = candidate;
            }

            if (nearestRowMember == null)
                return null;

            float rowCenterY = nearestRowMember.worldBound.center.y;
            VisualElement best = null;
            float bestDistance = float.MaxValue;
            foreach (VisualElement candidate in all)
            {
                if (candidate == current)
                    continue;
                // This second pass ignores direction and takes everything within tolerance of the
                // chosen row's center. With the current center x at 150, centers at 100 and 210
                // give distances 50 and 60, so the first one wins.
                if (Mathf.Abs(candidate.worldBound.center.y - rowCenterY) > RowTolerance)
                    continue;

                float distance = Mathf.Abs(candidate.worldBound.center.x - currentRect.center.x);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            return best;
        }

        public static void CollectNavigable(VisualElement element, List<VisualElement> result)
        {
            // A hidden, invisible or disabled element prunes its whole subtree.
            if (element == null || element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.visibility == Visibility.Hidden || !element.enabledInHierarchy)
                return;

            // Collection stops at the first focusable element on each branch, so focusable
            // elements nested inside another focusable element are never candidates; the width
            // check excludes collapsed elements.
            if (element.focusable && element.canGrabFocus && element.worldBound.width > 0f)
            {
                result.Add(element);
                return;
            }

            foreach (VisualElement child in element.Children())
                CollectNavigable(child, result);
        }
    }
}
