using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game
{
    /// <summary>
    /// Bahn mit wenigen geskripteten Wagen, reines Dekor der Kulisse.
    ///
    /// Strecke ist eine Polyline in lokalen Koordinaten. Die Wagen haengen immer im
    /// Abstand <c>carSpacing</c> hintereinander auf dieser Linie; Position und Kurstangente sind
    /// aus der aufgelaufenen Laenge interpoliert, Heading zeigt entlang der Strecke
    /// (+Z = Fahrtrichtung). Bei <c>alternateDirection</c> faehrt der Zug nach jeder Fahrt zurueck.
    ///
    /// Fahrplan: Karte laden → nach <c>firstDelay</c> Zufallssekunden losfahren; danach jeweils nach
    /// einer Zufallspause (min/max, nicht fest, sonst taktet es). Die Wagen sind aus, solange kein
    /// Zug faehrt. Keine Physik, kein Netz – laeuft lokal bei jedem Client.
    ///
    /// Sound: eine lokale 3D-Schleife fuer die ganze Fahrt, mittig an den Wagen.
    /// </summary>
    public class MonorailTrain : MonoBehaviour
    {
        [Header("Strecke")]
        [Tooltip("Schienenverlauf in lokalen Koordinaten, in Fahrtrichtung. "
               + "Hoehe = Oberkante der Wagen (sie haengen unter der Schiene).")]
        [SerializeField] private Vector3[] path = new Vector3[0];

        [Header("Zug")]
        [Tooltip("Wagen von vorn nach hinten. Ihr Ursprung ist die Wagenmitte an der Oberkante, "
               + "+Z zeigt in Fahrtrichtung.")]
        [SerializeField] private Transform[] cars = new Transform[0];
        [Tooltip("Abstand der Wagenmitten entlang der Strecke (Meter).")]
        [SerializeField] private float carSpacing = 8.2f;
        [Tooltip("Meter pro Sekunde.")]
        [SerializeField] private float speed = 24f;

        [Header("Fahrplan")]
        [Tooltip("Wartezeit bis zur ersten Fahrt nach dem Laden der Karte "
               + "(Sekunden, min/max).")]
        [SerializeField] private Vector2 firstDelay = new(10f, 25f);
        [Tooltip("Pause zwischen zwei Fahrten (Sekunden, min/max). Zufaellig, "
               + "sonst faellt der Takt nach der dritten Fahrt auf.")]
        [SerializeField] private Vector2 pause = new(35f, 75f);
        [Tooltip("Abwechselnd hin und zurueck statt immer in dieselbe Richtung.")]
        [SerializeField] private bool alternateDirection = true;

        [Header("Sound")]
        [Tooltip("Fahrgeraeusch, laeuft in Schleife, solange der Zug faehrt. Leer = stumm.")]
        [SerializeField] private AudioClip passSound;
        [Tooltip("Mixergruppe -- 'Sounds', damit der Lautstaerkeregler im Menue greift.")]
        [SerializeField] private AudioMixerGroup output;
        [Range(0f, 1f)] [SerializeField] private float volume = 0.8f;
        [Tooltip("Bis hierher (Meter vom beobachteten Hellmet) ist der Zug zu hoeren, linear leiser werdend.")]
        [SerializeField] private float audibleDistance = 60f;
        [Tooltip("Ab hier volle Lautstaerke.")]
        [SerializeField] private float fullVolumeDistance = 8f;

        // Aufgelaufene Laenge an den Stuetzpunkten, _cumulative[0] = 0.
        private float[] _cumulative;
        private float _length;
        // Eigener Zufall statt UnityEngine.Random. Der Seed mischt GetInstanceID und TickCount ein,
        // damit mehrere Zuege nicht im selben Takt fahren.
        private System.Random _random;
        private AudioSource _audio;

        private bool _running;
        private bool _reverse;
        // Vorgelaufene Bugdistanz der Fahrt; der letzte Wagen haengt carSpacing*(Wagenzahl-1) zurueck.
        private float _distance;
        private float _nextStart;

        private void Awake()
        {
            BuildLengths();
            // XOR of instance id and tick count, so trains in the same scene don't share a random
            // sequence.
            _random = new System.Random(GetInstanceID() ^ System.Environment.TickCount);
            // Hidden from the start until the first run begins.
            SetCarsVisible(false);
            _nextStart = Time.time + RandomRange(firstDelay);
            if (passSound)
                _audio = CreateAudioSource();
        }

        private void Update()
        {
            // A path with fewer than two points has length 0, so the train never runs.
            if (_length <= 0f || cars.Length == 0)
                return;
            if (!_running)
            {
                if (Time.time >= _nextStart)
                    BeginRun();
                return;
            }

            _distance += speed * Time.deltaTime;
            // The run ends only once the last car has passed the end. With 3 cars, spacing 8.2 and
            // length 100, that happens at _distance 116.4, about 4.9 s at 24 m/s.
            if (_distance - (cars.Length - 1) * carSpacing >= _length)
            {
                EndRun();
                return;
            }
            PlaceCars();
        }

        private void BeginRun()
        {
            _running = true;
            _distance = 0f;
            // Placed before being shown, so the cars don't flash at their position from the
            // previous run.
            PlaceCars();
            SetCarsVisible(true);
            if (_audio)
            {
                // Up to ±5 % pitch, so repeated runs don't sound identical.
                _audio.pitch = 1f + RandomRange(new Vector2(-0.05f, 0.05f));
                _audio.Play();
            }
        }

        private void EndRun()
        {
            _running = false;
            SetCarsVisible(false);
            if (_audio)
                _audio.Stop();
            if (alternateDirection)
                _reverse = !_reverse;
            _nextStart = Time.time + RandomRange(pause);
        }

        private void PlaceCars()
        {
            for (int i = 0; i < cars.Length; i++)
            {
                if (!cars[i]) continue;

                // Wagen i folgt dem Bug um i*carSpacing.
                float behind = Mathf.Clamp(_distance - i * carSpacing, 0f, _length);
                // Rueckwaerts laeuft der Zug die Strecke vom Ende her ab.
                float distOnLine = _reverse ? _length - behind : behind;
                Sample(distOnLine, out Vector3 local, out Vector3 tangent);
                // Reversed, the line is traversed backwards, so the tangent is flipped to keep +Z
                // pointing in the direction of travel.
                if (_reverse) tangent = -tangent;
                cars[i].SetPositionAndRotation(transform.TransformPoint(local),
                    Quaternion.LookRotation(transform.TransformDirection(tangent), transform.up));
            }

            // Ton mittig am Zug.
            if (_audio)
            {
                // Index Length/2: with 3 cars that is car 1, with 4 cars car 2.
                var mid = cars[cars.Length / 2];
                if (mid) _audio.transform.position = mid.position;
            }
        }

        /// <summary>
        /// Wagen nur zeigen, wenn die Bahn faehrt – sonst haengen sie mitten in der Kulisse.
        /// </summary>
        private void SetCarsVisible(bool visible)
        {
            foreach (var car in cars)
                if (car && car.gameObject.activeSelf != visible)
                    car.gameObject.SetActive(visible);
        }
    
        private AudioSource CreateAudioSource()
        {
            var audioGO = new GameObject("Fahrgeraeusch");
            audioGO.transform.SetParent(transform, false);
            var source = audioGO.AddComponent<AudioSource>();
            source.clip = passSound;
            source.loop = true;
            source.playOnAwake = false;
            source.volume = volume;
            source.outputAudioMixerGroup = output;
            // Voll 3D, linear leiser bis audibleDistance.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // minDistance is at least 0.1 and maxDistance at least 0.1 above it, so the linear
            // fade never has an empty range.
            source.minDistance = Mathf.Max(fullVolumeDistance, 0.1f);
            source.maxDistance = Mathf.Max(source.minDistance + 0.1f, audibleDistance);
            source.dopplerLevel = 0.4f;
            return source;
        }

        private void BuildLengths()
        {
            int n = path?.Length ?? 0;
            // At least one entry, so _cumulative[0] exists even for an empty path.
            _cumulative = new float[Mathf.Max(n, 1)];
            _length = 0f;
            for (int i = 1; i < n; i++)
            {
                _length += Vector3.Distance(path[i - 1], path[i]);
                _cumulative[i] = _length;
            }
        }

        private void Sample(float distance, out Vector3 position, out Vector3 tangent)
        {
            int last = path.Length - 1;
            for (int i = 1; i <= last; i++)
            {
                // i == last ist der Fang, die Schleife trifft ihn immer:
                // Auslauf am Heck haengt hinter dem letzten Stuetzpunkt.
                if (distance > _cumulative[i] && i < last) continue;

                float seg = _cumulative[i] - _cumulative[i - 1];
                // A zero-length segment from two identical points gives t = 0 instead of a
                // division by zero.
                float t = seg > 0f ? Mathf.Clamp01((distance - _cumulative[i - 1]) / seg) : 0f;
                position = Vector3.Lerp(path[i - 1], path[i], t);
                tangent = (path[i] - path[i - 1]).normalized;
                return;
            }
            // Only reached when the path has fewer than two points.
            position = path.Length > 0 ? path[0] : Vector3.zero;
            tangent = Vector3.forward;
        }

        private float RandomRange(Vector2 range)
        {
            // Min and max are sorted first, so swapped inspector bounds still work.
            return Mathf.Lerp(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y), (float)_random.NextDouble());
        }

        private void OnDrawGizmosSelected()
        {
            if (path == null || path.Length < 2) return;
            Gizmos.color = Color.cyan;
            for (int i = 1; i < path.Length; i++)
                Gizmos.DrawLine(transform.TransformPoint(path[i - 1]), transform.TransformPoint(path[i]));
        }
    }
}
