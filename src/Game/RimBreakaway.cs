using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Die Mauer und der Rand der Kartenflaeche bestehen je aus <see cref="Slab"/>-Schollen
    /// (den Stuecken, aus denen der Editor sie geschnitten hat). Jede Scholle hat einen eigenen
    /// Bruchzeitpunkt. Die Schollen beben, kippen dann einzeln nach aussen und fallen,
    /// Geroell bricht los.
    /// 
    /// Abbruch und Wiederkehr laufen als Welle um die Karte, jedes Mal von einer zufaelligen
    /// Stelle aus. Laeuft gerade ein Abbruch, wird von dort aus wieder aufgebaut.
    /// </summary>
    public class RimBreakaway : MonoBehaviour
    {
        [Header("Laufkante")]
        [Tooltip("Bruchflaeche unter der Kante der Spielflaeche -- nur sichtbar, solange Schollen fehlen.")]
        [SerializeField] private Renderer edgeSkirt;
        [Tooltip("Fuellt die Treppenstufen der Kante zu einer geraden Diagonale (wie Sockel nur, solange Schollen fehlen). Bekommt dasselbe Material wie die Mauerschollen.")]
        [SerializeField] private Renderer edgeFill;
        [Tooltip("Leuchtband entlang der Kante (Elbevo/RiftEdge) -- an, solange ein Riss offen ist.")]
        [SerializeField] private Renderer edgeGlow;
        [SerializeField] private Slab[] slabs = System.Array.Empty<Slab>();

        [Header("Abbrechen")]
        [Tooltip("So lange braucht die Welle halb um die Karte (Sekunden).")]
        [SerializeField] private float breakWave = 4f;
        [Tooltip("Die Mauer bricht so viel spaeter als der aeussere Rand (Sekunden).")]
        [SerializeField] private float layerDelay = 0.35f;
        [SerializeField] private float shakeTime = 0.7f;
        [SerializeField] private float shakeAmplitude = 0.12f;
        [Tooltip("Fallbeschleunigung (m/s^2). Weniger als echt: die Schollen sind riesig, und man soll sie fallen sehen.")]
        [SerializeField] private float gravity = 7f;
        [Tooltip("Kippbeschleunigung (Grad/s^2).")]
        [SerializeField] private float tiltAcceleration = 40f;
        [SerializeField] private float maxTilt = 60f;
        [Tooltip("Nach aussen treiben beim Fallen (m/s).")]
        [SerializeField] private float drift = 0.8f;
        [Tooltip("Ist die Oberkante tiefer als das (Welt-Y), wird die Scholle ausgeblendet -- sie ist dann tief im Strudel (RiftFunnel) bzw. unter dem Nebelmeer.")]
        [SerializeField] private float hideBelow = -30f;

        [Header("Zurueckkehren")]
        [Tooltip("So lange braucht die Welle halb um die Karte (Sekunden).")]
        [SerializeField] private float riseWave = 2.2f;
        [Tooltip("Aufstieg einer Scholle aus der Tiefe bis zum Aufsetzen (Sekunden).")]
        [SerializeField] private float riseTime = 2.2f;
        [Header("Geroell")]
        [SerializeField] private int debrisPerSlab = 8;
        [SerializeField] private ParticleSystem debris;
        /// <summary>
        /// Ein Stueck der Mauer: alles, was zur Scholle gehoert und mitfaellt.
        /// </summary>
        [System.Serializable]
        public class Slab
        {
            public MeshRenderer renderer;
            [Tooltip("Drehpunkt (Welt): innere Unterkante -- um sie kippt die Scholle nach aussen.")]
            public Vector3 pivot;
            [Tooltip("Waagerecht, von der Karte weg.")]
            public Vector3 outward;
            [Tooltip("Lage am Kartenumfang, 0..1.")]
            public float perimeter;
            [Tooltip("0 = innen (Mauer), 1 = aussen.")]
            public int layer;
            [Tooltip("Hoechster Punkt (Welt-Y) -- daraus, wie tief sie fallen muss, bis sie verschwunden ist.")]
            public float top;
            [Tooltip("Punkte auf der Oberseite, an denen beim Abbrechen Geroell losbricht.")]
            public Vector3[] debrisPoints = System.Array.Empty<Vector3>();
            [Tooltip("Deko, die auf der Scholle steht und mitfaellt.")]
            public Transform[] attached = System.Array.Empty<Transform>();
        }
        /// <summary>
        /// Break: Rest → Shaking → Falling → Gone. Restore: Shaking → Rest, Falling/Gone → Rising →
        /// Rest.
        /// </summary>
        private enum State { Rest, Shaking, Falling, Gone, Rising }
        
        private static readonly int ControlId = Shader.PropertyToID("_Control");
        private static readonly int WalkMaskId = Shader.PropertyToID("_WalkMask");
        private static readonly int RestPoseId = Shader.PropertyToID("_RestPoseTexturing");
        private static readonly int RiftIntensityId = Shader.PropertyToID("_RiftIntensity");

        
        /// <summary>
        /// Parallel to slabs, indexed the same way and sized once in Awake. slabs must not change
        /// length afterwards.
        /// </summary>
        private State[] _state;
        private float[] _shakeAt;
        private float[] _fallAt;
        private float[] _riseAt;
        private float[] _riseFrom;
        private float[] _riseDuration;
        // Lage der Deko am Anfang (Welt), Grundlage fuer jede Pose.
        private Vector3[][] _attachedPositions;
        private Quaternion[][] _attachedRotations;
        private System.Random _random;
        private bool _busy;
        private bool _materialsReady;
        // Kopien der Terrain- und Randmaterialien mit Restpose. Beim Zerstoeren freigeben.
        private Material _wallMaterial;
        private Material _rimMaterial;

        private void Awake()
        {
            // The seed differs per instance and per run, so two rims do not break the same way.
            _random = new System.Random(GetInstanceID() ^ System.Environment.TickCount);
            int count = slabs.Length;
            _state = new State[count];
            _shakeAt = new float[count];
            _fallAt = new float[count];
            _riseAt = new float[count];
            _riseFrom = new float[count];
            _riseDuration = new float[count];
            _attachedPositions = new Vector3[count][];
            _attachedRotations = new Quaternion[count][];
            for (int i = 0; i < count; i++) {
                Transform[] attached = slabs[i].attached ?? System.Array.Empty<Transform>();
                _attachedPositions[i] = new Vector3[attached.Length];
                _attachedRotations[i] = new Quaternion[attached.Length];
                for (int j = 0; j < attached.Length; j++)
                    if (attached[j]) {
                        _attachedPositions[i][j] = attached[j].position;
                        _attachedRotations[i][j] = attached[j].rotation;
                    }
            }
            SetEdgeVisible(false, false);
        }

        // Ausschalten hinterlaesst nichts Halbfertiges.
        private void OnDisable() => ResetToRest();

        private void OnDestroy()
        {
            if (_wallMaterial) Destroy(_wallMaterial);
            if (_rimMaterial) Destroy(_rimMaterial);
        }

        private void Update()
        {
            // Das Terrain entsteht nach dem Build -- Materialien daher erst hier greifbar.
            if (!_materialsReady) _materialsReady = TrySetupMaterials();
            // Global shader value, compared against 0.001 so tiny leftovers do not keep the glow
            // on.
            float rift = Shader.GetGlobalFloat(RiftIntensityId);
            if (!_busy) {
                // Dauerriss ohne Abbruch: kein Frame pro Scholle, Leuchtband direkt.
                SetEdgeVisible(false, rift > 0.001f);
                return;
            }
            float now = Time.time;
            bool anyBusy = false, anyBroken = false;
            for (int i = 0; i < slabs.Length; i++) {
                UpdateSlab(i, now);
                if (_state[i] != State.Rest) anyBusy = true;
                // A slab that is only shaking has not left its place yet, so it does not open the
                // broken face.
                if (_state[i] != State.Rest && _state[i] != State.Shaking) anyBroken = true;
            }
            // Once every slab is back at rest, Update stops the per-slab loop.
            _busy = anyBusy;
            // Bruchflaeche, solange Schollen fehlen; Leuchtband, solange etwas laeuft oder ein Riss offen ist.
            SetEdgeVisible(anyBroken, anyBusy || rift > 0.001f);
        }

        /// <summary>
        /// Alle ruhenden Schollen zum Abbruch schicken, entlang eines Zufallsmusters -- immer neu, daher
        /// sieht jeder Bruch anders aus. Schollen, die gerade beben, fallen oder aufsteigen,
        /// bleiben dabei unberuehrt.
        /// </summary>
        public void Break()
        {
            // With no slabs, _busy stays unchanged.
            if (slabs.Length == 0) return;
            float now = Time.time;
            // Origin of the wave on the perimeter, in 0..1, as used by WaveDistance.
            float waveOrigin = (float)_random.NextDouble();
            for (int i = 0; i < slabs.Length; i++)
                if (_state[i] == State.Rest) {
                    // Start delay in seconds. The point opposite the origin waits breakWave. The
                    // inner wall (layer 0) waits layerDelay longer, plus up to 0.15 s of jitter.
                    // Example: perimeter 0.3, waveOrigin 0.8 gives 1 * 4 + 0.35 = 4.35 s.
                    float delay = WaveDistance(slabs[i].perimeter, waveOrigin) * breakWave
                               + (slabs[i].layer == 0 ? layerDelay : 0f)
                               + (float)_random.NextDouble() * 0.15f;
                    // Only slabs at rest are scheduled; ones already under way keep their timing.
                    _state[i] = State.Shaking;
                    _shakeAt[i] = now + delay;
                    _fallAt[i] = _shakeAt[i] + shakeTime;
                }
            _busy = true;
        }

        /// <summary>
        /// Alle Schollen an ihre Plaetze zurueck, als Welle wie beim Abbruch.
        /// Laeuft gerade ein Abbruch, setzt die Wiederkehr dort auf den Schollen auf, wo sie
        /// gerade sind; eine Scholle, die noch bebt, steht sofort wieder an ihrem Platz.
        /// </summary>
        public void Restore()
        {
            float now = Time.time;
            float waveOrigin = (float)_random.NextDouble();
            for (int i = 0; i < slabs.Length; i++)
                switch (_state[i]) {
                    case State.Rest:
                    case State.Rising:
                        break;
                    // Noch im Beben, noch nicht geloest: einfach zuruecksetzen.
                    case State.Shaking:
                        _state[i] = State.Rest;
                        // Undoes any shaking offset that is currently applied.
                        ApplyPose(i, Quaternion.identity, Vector3.zero);
                        break;
                    // Faellt oder ist schon verschwunden: aufsteigen, von dort aus, wo
                    // der Fall gerade steht.
                    default: {
                        float fallDuration = FallTimeToHide(i);
                        // A Gone slab starts from the full hide time. A falling slab is capped
                        // there, so the reverse replay never starts below the hide depth.
                        float phase = _state[i] == State.Gone
                            ? fallDuration : Mathf.Min(now - _fallAt[i], fallDuration);
                        _state[i] = State.Rising;
                        _riseFrom[i] = phase;
                        // A slab caught partway down rises for less time. The factor is the square
                        // root of the fraction of the hide time already fallen. Example: with
                        // riseTime 2.2 and half the fall time elapsed, 2.2 * sqrt(0.5) ≈ 1.56 s.
                        _riseDuration[i] = riseTime * Mathf.Sqrt(Mathf.Clamp01(phase / Mathf.Max(fallDuration, 0.01f)));
                        _riseAt[i] = now + WaveDistance(slabs[i].perimeter, waveOrigin) * riseWave
                                   + (slabs[i].layer == 1 ? layerDelay : 0f);
                        SetSlabVisible(i, true);
                        break;
                    }
                }
            _busy = true;
        }

        /// <summary>Sofort an die Plaetze (z.B. beim Laden): alles da, nichts gebrochen.</summary>
        public void ResetToRest()
        {
            if (_state == null) return; // noch nicht aufgewacht
            for (int i = 0; i < slabs.Length; i++) {
                _state[i] = State.Rest;
                SetSlabVisible(i, true);
                ApplyPose(i, Quaternion.identity, Vector3.zero);
            }
            _busy = false;
            // Der Riss ist weg: Bruchflaeche und Leuchtband aus.
            SetEdgeVisible(false, false);
        }

        // ---------------------------------------------------------------- Frame

        private void UpdateSlab(int i, float now)
        {
            switch (_state[i]) {
                case State.Rest: return;
                case State.Shaking:
                    if (now < _shakeAt[i]) return;
                    if (now >= _fallAt[i]) {
                        _state[i] = State.Falling;
                        EmitDebris(i);
                        // Runs once more as Falling so the first fall pose and the debris appear
                        // in the same frame as the switch. The recursion ends because the state is
                        // no longer Shaking.
                        UpdateSlab(i, now);
                        return;
                    }
                    float shake = now - _shakeAt[i];
                    // Shaking grows linearly from 0 to shakeAmplitude over shakeTime. The floor
                    // avoids a division by zero when shakeTime is 0.
                    float amplitude = shakeAmplitude * (shake / Mathf.Max(shakeTime, 0.01f));
                    // Different frequencies per axis, plus a phase offset from the index, keep
                    // neighbouring slabs from shaking in step.
                    Vector3 jitter = new Vector3(Mathf.Sin(shake * 53f + i),
                                                 Mathf.Sin(shake * 41f + i * 2f) * 0.5f,
                                                 Mathf.Sin(shake * 47f + i * 3f)) * amplitude;
                    ApplyPose(i, Quaternion.identity, jitter);
                    return;
                case State.Falling: {
                    float t = now - _fallAt[i];
                    FallPose(i, t, out Quaternion rotation, out Vector3 offset);
                    ApplyPose(i, rotation, offset);
                    // Only the vertical offset is checked. The tilt is ignored when deciding to
                    // hide.
                    if (slabs[i].top + offset.y < hideBelow) {
                        _state[i] = State.Gone;
                        SetSlabVisible(i, false);
                    }
                    return;
                }
                case State.Rising: {
                    if (now < _riseAt[i]) return;
                    // The floor covers a rise time of 0, which happens when the slab had not yet
                    // fallen.
                    float progress = Mathf.Clamp01((now - _riseAt[i]) / Mathf.Max(_riseDuration[i], 0.01f));
                    if (progress >= 1f) {
                        _state[i] = State.Rest;
                        ApplyPose(i, Quaternion.identity, Vector3.zero);
                    } else {
                        // Plays the fall pose backwards from _riseFrom down to 0. Because drop
                        // depth grows with t², the slab moves fast at first and slows as it lands.
                        FallPose(i, _riseFrom[i] * (1f - progress), out Quaternion rotation, out Vector3 offset);
                        ApplyPose(i, rotation, offset);
                    }
                    return;
                }
                case State.Gone: return;
            }
        }

        /// <summary>Pose t Sekunden nach Beginn des Falls.</summary>
        private void FallPose(int i, float t, out Quaternion rotation, out Vector3 offset)
        {
            Slab slab = slabs[i];
            // Example: at 40 deg/s², the tilt reaches 45° after 1.5 s and stops at maxTilt 60°
            // after about 1.73 s.
            float tilt = Mathf.Min(maxTilt, 0.5f * tiltAcceleration * t * t);
            // outward must be horizontal and non-zero; otherwise the axis has zero length. The
            // resulting axis runs horizontally along the edge.
            Vector3 axis = Vector3.Cross(Vector3.up, slab.outward);
            rotation = Quaternion.AngleAxis(tilt, axis);
            offset = Vector3.down * (0.5f * gravity * t * t) + slab.outward * (drift * t);
        }

        /// <summary>Nach wievielen Sekunden des Falls ist die Oberkante unter <c>hideBelow</c>?</summary>
        private float FallTimeToHide(int i)
        {
            float depth = Mathf.Max(slabs[i].top - hideBelow, 0.1f);
            // Solves 0.5 * gravity * t² = depth. Example: top 10, hideBelow -30, gravity 7 gives
            // depth 40 and t = sqrt(80 / 7) ≈ 3.38 s. The floors keep depth and gravity above
            // zero.
            return Mathf.Sqrt(2f * depth / Mathf.Max(gravity, 0.1f));
        }

        /// <summary>
        /// Dreht die Scholle um ihren Drehpunkt: aus p wird (rotation * (p - pivot)) + pivot + offset.
        /// </summary>
        private void ApplyPose(int i, Quaternion rotation, Vector3 offset)
        {
            Slab slab = slabs[i];
            // At rest this gives position zero and identity rotation, so each slab mesh must sit
            // in world coordinates under an untransformed renderer. Expanding p' = rotation * (p -
            // pivot) + pivot + offset gives the transform position pivot + offset - rotation *
            // pivot. Example: identity rotation and offset (0, -2, 0) put the transform at (0, -2,
            // 0).
            Vector3 position = slab.pivot + offset - rotation * slab.pivot;
            if (slab.renderer) slab.renderer.transform.SetPositionAndRotation(position, rotation);
            // Deko auf der Scholle folgt ihr (Drehung + Verschiebung).
            Transform[] attached = slab.attached;
            Vector3[] ownPositions = _attachedPositions != null && i < _attachedPositions.Length ? _attachedPositions[i] : null;
            Quaternion[] ownRotations = _attachedRotations != null && i < _attachedRotations.Length ? _attachedRotations[i] : null;
            if (attached == null || ownPositions == null || ownRotations == null) return;
            for (int j = 0; j < attached.Length && j < ownPositions.Length; j++)
                if (attached[j]) attached[j].SetPositionAndRotation(rotation * ownPositions[j] + position, rotation * ownRotations[j]);
        }

        /// <summary>
        /// Eine Scholle mitsamt der Deko ein- oder ausblenden: der Renderer wird geschaltet,
        /// die Deko aktiviert bzw. deaktiviert.
        /// </summary>
        private void SetSlabVisible(int i, bool visible)
        {
            Slab slab = slabs[i];
            if (slab.renderer && slab.renderer.enabled != visible) slab.renderer.enabled = visible;
            foreach (Transform attached in slab.attached)
                if (attached && attached.gameObject.activeSelf != visible) attached.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Bruchflaeche samt Stufenfuellung unter der Kante und Leuchtband entlang der Kante.
        /// </summary>
        /// <param name="skirt">Ist die Bruchflaeche zu sehen (Schollen fehlen)?</param>
        /// <param name="glow">Ist das Leuchtband zu sehen (Abbruch im Gange oder Riss offen)?</param>
        private void SetEdgeVisible(bool skirt, bool glow)
        {
            if (edgeSkirt && edgeSkirt.enabled != skirt) edgeSkirt.enabled = skirt;
            // The step fill follows the broken face, not the glow.
            if (edgeFill && edgeFill.enabled != skirt) edgeFill.enabled = skirt;
            if (edgeGlow && edgeGlow.enabled != glow) edgeGlow.enabled = glow;
        }

        /// <summary>Ein paar Stuecke Geroell brechen oben an der Scholle los.</summary>
        private void EmitDebris(int i)
        {
            Vector3[] points = slabs[i].debrisPoints;
            if (!debris || points == null || points.Length == 0) return;
            var emit = new ParticleSystem.EmitParams();
            for (int n = 0; n < debrisPerSlab; n++) {
                // Points are drawn with replacement, so several pieces can come from the same
                // point.
                Vector3 p = points[_random.Next(points.Length)];
                emit.position = p + new Vector3(Range(-0.8f, 0.8f), Range(0f, 0.4f), Range(-0.8f, 0.8f));
                emit.velocity = slabs[i].outward * Range(1f, 3.5f) + new Vector3(Range(-1f, 1f), Range(-1f, 1.5f), Range(-1f, 1f));
                emit.startSize = Range(0.35f, 1f);
                emit.rotation3D = new Vector3(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
                emit.angularVelocity3D = new Vector3(Range(-180f, 180f), Range(-180f, 180f), Range(-180f, 180f));
                debris.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Sobald das Terrain steht: Kopie seines Materials mit Maske (_Control, _WalkMask) und
        /// Restpose fuer die Schollen und die Stufenfuellung. Das zweite Material der Schollen
        /// bekommt ebenfalls eine Kopie mit Restpose.
        /// </summary>
        private bool TrySetupMaterials()
        {
            MapRenderer mapRenderer = FindFirstObjectByType<MapRenderer>();
            MeshRenderer terrain = mapRenderer ? mapRenderer.TerrainRenderer : null;
            // Returns false until the terrain renderer has its property block. Update retries
            // every frame.
            if (!terrain || !terrain.sharedMaterial || !terrain.HasPropertyBlock()) return false;
            var props = new MaterialPropertyBlock();
            terrain.GetPropertyBlock(props);
            // Die Maske liegt erst im Block, wenn die Karte fertig geladen ist.
            Texture control = props.GetTexture(ControlId);
            // Leaves without creating any material, so the retry creates nothing.
            if (!control) return false;
            // Copies the material so the terrain's own material stays unchanged; OnDestroy frees
            // the copy.
            _wallMaterial = new Material(terrain.sharedMaterial) { name = terrain.sharedMaterial.name + " (Schollen)" };
            _wallMaterial.SetTexture(ControlId, control);
            Texture walk = props.GetTexture(WalkMaskId);
            if (walk) _wallMaterial.SetTexture(WalkMaskId, walk);
            // Stufenfuellung unter der Kante: dasselbe Material, dann sehen die Stufen genauso aus.
            _wallMaterial.SetFloat(RestPoseId, 1f);
            if (edgeFill) edgeFill.sharedMaterial = _wallMaterial;
            foreach (Slab slab in slabs)
                if (slab.renderer) {
                    // sharedMaterials returns a copy of the array, so the change only takes effect
                    // through the assignment below.
                    Material[] materials = slab.renderer.sharedMaterials;
                    // Only the first slab with a second material supplies the rim copy. Every
                    // slab's second material is then replaced with that one copy.
                    if (materials.Length > 1 && materials[1] && !_rimMaterial) {
                        _rimMaterial = new Material(materials[1]) { name = materials[1].name + " (Schollen)" };
                        _rimMaterial.SetFloat(RestPoseId, 1f);
                    }
                    if (materials.Length > 0) materials[0] = _wallMaterial;
                    if (materials.Length > 1 && _rimMaterial) materials[1] = _rimMaterial;
                    slab.renderer.sharedMaterials = materials;
                }
            return true;
        }

        /// <summary>
        /// Abstand zweier Stellen auf der Runde, als Anteil am halben Umfang (0..1).
        /// </summary>
        private static float WaveDistance(float a, float b)
        {
            // Example: a = 0.9, b = 0.1 gives d = 0.8 and min(0.8, 0.2) * 2 = 0.4. Opposite points
            // (d = 0.5) give 1, the largest value.
            float d = Mathf.Abs(a - b) % 1f;
            return Mathf.Min(d, 1f - d) * 2f;
        }

        /// <summary>
        /// Uses this instance's own generator, not UnityEngine.Random.
        /// </summary>
        private float Range(float min, float max) => Mathf.Lerp(min, max, (float)_random.NextDouble());
    }
}
