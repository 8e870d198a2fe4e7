using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Lässt Figuren entlang vorab festgelegter, geschlossener Spuren gehen — rein
    /// kosmetisch und deterministisch aus der Zeit berechnet. Beine schwingen, der
    /// Körper wippt und pendelt im Schritttakt.
    /// </summary>
    public class AeroFigureWalk : MonoBehaviour
    {
        [SerializeField] private Loop[] loops = Array.Empty<Loop>();
        [SerializeField] private List<Walker> walkers = new List<Walker>();

        /// <summary>Weg pro Schritt (m).</summary>
        [Tooltip("Weg pro Schritt (m).")]
        [SerializeField] private float stride = 0.7f;
        /// <summary>Ausschlag der Beine (Grad).</summary>
        [Tooltip("Ausschlag der Beine (Grad).")]
        [SerializeField] private float legSwing = 28f;
        /// <summary>Wippen des Körpers je Schritt (m).</summary>
        [Tooltip("Wippen des Koerpers je Schritt (m).")]
        [SerializeField] private float bob = 0.06f;
        /// <summary>Seitliches Pendeln (Grad).</summary>
        [Tooltip("Seitliches Pendeln (Grad).")]
        [SerializeField] private float sway = 4f;

        private float[][] _lengths;
        private float[] _totals;
        private Vector3[] _bodyRest;

        /// <summary>
        /// Übergabe ausserhalb des Inspektors. Die Längen werden beim nächsten
        /// <see cref="Pose"/> neu berechnet, sobald die Anzahl nicht mehr passt.
        /// </summary>
        public void Configure(Loop[] newLoops, List<Walker> newWalkers)
        {
            loops = newLoops;
            walkers = newWalkers;
        }

        private void Awake() => Init();

        private void Init()
        {
            _lengths = new float[loops.Length][];
            _totals = new float[loops.Length];
            for (int l = 0; l < loops.Length; l++)
            {
                Vector3[] pts = loops[l].points;
                // len holds the cumulative distance along the loop and has one more entry than
                // points. len[i] is the distance at point i, and the last entry closes the loop
                // back to point 0. Example: a square with side 2 gives 0, 2, 4, 6, 8.
                float[] len = new float[pts.Length + 1];
                for (int i = 0; i < pts.Length; i++)
                    len[i + 1] = len[i] + Vector3.Distance(pts[i], pts[(i + 1) % pts.Length]);
                _lengths[l] = len;
                _totals[l] = len[pts.Length];
            }

            _bodyRest = new Vector3[walkers.Count];
            for (int w = 0; w < walkers.Count; w++)
                _bodyRest[w] = walkers[w].body ? walkers[w].body.localPosition : Vector3.zero;
        }

        private void Update() => Pose(Time.time);

        /// <summary>
        /// Stellt alle Figuren auf <paramref name="time"/>: <c>offset + time*speed</c>
        /// ergibt die zurückgelegte Strecke, die auf die Spurlänge umgebrochen wird.
        /// </summary>
        public void Pose(float time)
        {
            // This also runs when Pose is called before Awake or after Configure changed a count.
            if (_totals == null || _totals.Length != loops.Length || _bodyRest == null || _bodyRest.Length != walkers.Count)
                Init();

            for (int i = 0; i < walkers.Count; i++)
            {
                Walker w = walkers[i];
                // Walkers are skipped if they have no root, an out-of-range loop index or a loop
                // of zero length. This keeps Sample away from a zero total.
                if (!w.root || w.loop < 0 || w.loop >= loops.Length || _totals[w.loop] <= 0f)
                    continue;

                float distance = w.offset + time * w.speed;
                Sample(w.loop, distance, out Vector3 p, out Vector3 forward);

                w.root.position = p;
                // LookRotation needs a non-zero direction. On a degenerate segment the previous
                // rotation is kept.
                if (forward.sqrMagnitude > 1e-6f)
                    w.root.rotation = Quaternion.LookRotation(forward, Vector3.up);

                // One sine period covers two strides. With stride 0.7 the legs complete a swing
                // cycle every 1.4 m, while the abs(cos) bob repeats every 0.7 m, once per step.
                float phase = distance / stride * Mathf.PI;
                float swing = Mathf.Sin(phase);

                if (w.legLeft) w.legLeft.localRotation = Quaternion.Euler(swing * legSwing, 0f, 0f);
                if (w.legRight) w.legRight.localRotation = Quaternion.Euler(-swing * legSwing, 0f, 0f);
                if (w.body)
                {
                    // The body is highest when the legs pass each other (swing 0) and back at rest
                    // height at full swing.
                    w.body.localPosition = _bodyRest[i] + Vector3.up * (Mathf.Abs(Mathf.Cos(phase)) * bob);
                    w.body.localRotation = Quaternion.Euler(3f, 0f, swing * sway);
                }
            }
        }

        /// <summary>
        /// Position und Blickrichtung an einer Streckenposition. Die Richtung ist die
        /// Tangente des Streckenzugs und wird innerhalb eines Meters vor bzw. nach
        /// einer Ecke mit dem Nachbarabschnitt überblendet.
        /// </summary>
        private void Sample(int loop, float distance, out Vector3 position, out Vector3 forward)
        {
            Vector3[] pts = loops[loop].points;
            float[] len = _lengths[loop];
            float total = _totals[loop];
            // Repeat wraps any distance into [0, total), including negative ones from a negative
            // offset or speed.
            float d = Mathf.Repeat(distance, total);

            int i = 0;
            // This is a linear search for the segment containing d. The bound stops it at the
            // last, closing segment.
            while (i < pts.Length - 1 && len[i + 1] < d)
                i++;

            Vector3 a = pts[i];
            Vector3 b = pts[(i + 1) % pts.Length];
            float segment = len[i + 1] - len[i];
            // Zero-length segments from duplicate points put the walker at their start instead of
            // dividing by zero.
            float t = segment > 1e-4f ? (d - len[i]) / segment : 0f;
            position = Vector3.Lerp(a, b, t);

            forward = (b - a).normalized;

            float after = len[i + 1] - d;
            float before = d - len[i];
            // Within 1 m before a corner, the heading blends toward the next segment: weight 0 at
            // 1 m, 0.5 at the corner. Just past the corner it starts at 0.5 from the previous
            // segment, so the heading is continuous. On segments shorter than 2 m the approach to
            // the next corner wins.
            if (after < 1f)
            {
                Vector3 next = pts[(i + 2) % pts.Length];
                forward = Vector3.Slerp(forward, (next - b).normalized, (1f - after) * 0.5f);
            }
            else if (before < 1f)
            {
                Vector3 previous = pts[(i - 1 + pts.Length) % pts.Length];
                forward = Vector3.Slerp((a - previous).normalized, forward, 0.5f + before * 0.5f);
            }
        }

        /// <summary>
        /// Ein geschlossener Strecken-Zug; der letzte Punkt ist mit dem ersten verbunden.
        /// </summary>
        [Serializable]
        public class Loop
        {
            public Vector3[] points = Array.Empty<Vector3>();
        }

        /// <summary>
        /// Eine Figur zum Abwandern. Die Bewegung rechnet am Wurzelknoten; Körper und
        /// Beine werden nur im Schritttakt mitbewegt.
        /// </summary>
        [Serializable]
        public class Walker
        {
            public Transform root;
            public Transform body;
            public Transform legLeft;
            public Transform legRight;

            /// <summary>Index der Strecke im Loop-Feld.</summary>
            public int loop;
            /// <summary>Bereits zurückgelegte Strecke zum Zeitnullpunkt (m).</summary>
            public float offset;
            /// <summary>Bewegung in Metern je Sekunde.</summary>
            public float speed = 1.2f;
        }
    }
}
