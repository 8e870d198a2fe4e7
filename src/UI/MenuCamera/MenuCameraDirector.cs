using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Kamerafahrt der Kommandozentrale: faehrt eine CinemachineCamera entlang ihres
    /// CinemachineSplineDolly zwischen Stationen.
    ///
    /// Der Director fasst die Kamera nur an, solange eine Fahrt laeuft; der eigene
    /// Automatikmechanismus des Dollys steht hier abgeschaltet.
    ///
    /// LookAt: haengt an der Kamera ein Aim (z.B. CinemachineRotationComposer), wird je Station das dort
    /// hinterlegte Blickziel eingesetzt -- sonst bleibt die Blickrichtung, die der Spline durch seine
    /// Knotendrehung vorgibt.
    /// </summary>
    [DisallowMultipleComponent]
    public class MenuCameraDirector : MonoBehaviour
    {
        [Tooltip("Die Menuekamera. Braucht eine CinemachineSplineDolly-Komponente -- die wird hier gesucht, " +
                 "nicht selbst angelegt.")]
        [SerializeField] private CinemachineCamera menuCamera;

        [Tooltip("Position jeder Station auf dem Track, in den Einheiten des Dollys (Vorgabe des Scaffolds: " +
                 "Knot, also Station = Knotenindex). Fehlt eine Station, bleibt die Kamera bei einer Anfrage " +
                 "dorthin stehen und meldet das einmalig im Log.")]
        [SerializeField] private List<MenuCameraStop> stops = new List<MenuCameraStop>
        {
            new MenuCameraStop { station = MenuStation.Splash, splinePosition = 0f },
            new MenuCameraStop { station = MenuStation.Main, splinePosition = 1f },
            new MenuCameraStop { station = MenuStation.Lobby, splinePosition = 2f },
            new MenuCameraStop { station = MenuStation.Credits, splinePosition = 3f },
            new MenuCameraStop { station = MenuStation.Options, splinePosition = 4f },
        };

        [Header("Fahrt")]
        [Tooltip("Sekunden fuer eine Fahrt ueber EINEN Knoten. Die tatsaechliche Dauer waechst mit der " +
                 "Entfernung (siehe DurationFor), damit ein Sprung ueber drei Stationen nicht genauso lange " +
                 "dauert wie einer ueber eine.")]
        [SerializeField, Min(0.01f)] private float secondsPerUnit = 1.1f;

        [Tooltip("Obergrenze, damit eine weite Fahrt den Spieler nicht zu lange warten laesst.")]
        [SerializeField, Min(0.05f)] private float maxTravelDuration = 2.6f;

        [Tooltip("Verlauf der Fahrt von 0 (Start) bis 1 (Ziel). Sanft anfahren und ausrollen -- eine " +
                 "lineare Fahrt wirkt wie ein Schnitt mit Verzoegerung.")]
        [SerializeField] private AnimationCurve ease = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Tooltip("Station, auf der die Kamera beim Szenenstart OHNE Fahrt steht.")]
        [SerializeField] private MenuStation initialStation = MenuStation.Splash;

        private CinemachineSplineDolly _dolly;
        private Coroutine _travel;
        /// <summary>
        /// Each missing station is logged only once.
        /// </summary>
        private readonly HashSet<MenuStation> _reportedMissing = new HashSet<MenuStation>();

        /// <summary>
        /// Station, auf der die Kamera steht -- bzw. zu der die laufende Fahrt unterwegs ist.
        /// </summary>
        public MenuStation CurrentStation { get; private set; }

        public bool IsTravelling => _travel != null;

        /// <summary>
        /// Feuert beim Start der Fahrt mit der ZIEL-Station -- nicht beim Abfahren mit der alten.
        /// </summary>
        public event Action<MenuStation> Departed;

        /// <summary>
        /// Feuert, wenn die Kamera an ihrer Zielposition angekommen ist -- sowohl nach einer Fahrt als
        /// auch nach SnapTo. Wird TravelTo mit onArrived aufgerufen, feuert beides.
        /// </summary>
        public event Action<MenuStation> Arrived;

        private void Awake()
        {
            if (!menuCamera)
            {
                Debug.LogError("[MenuCameraDirector] Keine menuCamera zugewiesen -- die Kamerafahrten im " +
                               "Hauptmenue bleiben aus.", this);
                return;
            }

            _dolly = menuCamera.GetComponent<CinemachineSplineDolly>();
            if (!_dolly)
            {
                Debug.LogError("[MenuCameraDirector] An der menuCamera haengt keine " +
                               "CinemachineSplineDolly-Komponente.", menuCamera);
                return;
            }

            // Off so that only this director moves CameraPosition.
            _dolly.AutomaticDolly.Enabled = false;
            // Arrived already fires here in Awake; handlers that subscribe later miss this first
            // arrival.
            SnapTo(initialStation);
        }

        /// <summary>
        /// Setzt die Kamera ohne Fahrt auf eine Station.
        /// </summary>
        public void SnapTo(MenuStation station)
        {
            // An interrupted travel never calls its onArrived.
            StopTravel();
            // Set even when the station is unknown or there is no dolly; the camera then doesn't
            // move and Arrived stays silent.
            CurrentStation = station;

            if (!_dolly || !TryGetPosition(station, out var position))
                return;

            _dolly.CameraPosition = position;
            ApplyLookAt(station);
            // Sonst interpoliert die naechste SmoothDamp-Aktualisierung vom alten State weg.
            menuCamera.PreviousStateIsValid = false;
            Arrived?.Invoke(station);
        }

        /// <summary>
        /// Setzt die Kamera ohne Fahrt auf eine beliebige Spline-Position, die keiner Station
        /// gehoeren muss. Loest kein Arrived aus und aendert CurrentStation nicht.
        /// </summary>
        public void SnapToPosition(float position)
        {
            StopTravel();

            if (!_dolly) return;

            _dolly.CameraPosition = position;
            // Sonst interpoliert die naechste SmoothDamp-Aktualisierung vom alten State weg.
            menuCamera.PreviousStateIsValid = false;
        }

        /// <summary>
        /// Faehrt die Kamera zur Station. Unbekannte Station: bleibt stehen (kein Absturz im Menue).
        /// `onArrived`: wird aufgerufen, sobald die Kamera an der Zielposition ankommt -- bzw. sofort,
        /// wenn keine Fahrt noetig oder moeglich ist. Wird die Fahrt abgebrochen, bleibt der Aufruf aus.
        /// </summary>
        public void TravelTo(MenuStation station, Action onArrived = null)
        {
            // With no dolly, the station is only recorded and onArrived runs at once, with no
            // events.
            if (!_dolly)
            {
                CurrentStation = station;
                onArrived?.Invoke();
                return;
            }

            // For an unknown station, CurrentStation stays as it was; only onArrived runs.
            if (!TryGetPosition(station, out var target))
            {
                onArrived?.Invoke();
                return;
            }

            // Bereits an Ort und Stelle: KEIN Fahrt-Start, kein Event.
            if (!IsTravelling && CurrentStation == station && Mathf.Approximately(_dolly.CameraPosition, target))
            {
                onArrived?.Invoke();
                return;
            }

            StopTravel();
            // Switched at departure, so while travelling CurrentStation already names the
            // destination.
            CurrentStation = station;
            // The look target changes when the camera sets off, not when it arrives.
            ApplyLookAt(station);
            _travel = StartCoroutine(Travel(station, target, onArrived));
        }

        private IEnumerator Travel(MenuStation station, float target, Action onArrived)
        {
            // Starts from the current position, so a travel that replaces an interrupted one
            // continues from mid-track.
            var start = _dolly.CameraPosition;
            // For example, 2 units x 1.1 s = 2.2 s; 3 units gives 3.3 s, capped at 2.6 s; 0.01
            // units is raised to 0.05 s.
            var duration = DurationFor(Mathf.Abs(target - start));
            Departed?.Invoke(station);

            // Unscaled time, so travel also runs while Time.timeScale is 0.
            for (var elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                // Unclamped, so a curve overshooting 0..1 carries the camera past the start or
                // target.
                _dolly.CameraPosition = Mathf.LerpUnclamped(start, target, ease.Evaluate(elapsed / duration));
                yield return null;
            }

            // The loop ends before the curve reaches 1, so the exact target is set here.
            _dolly.CameraPosition = target;
            // Cleared before the events, because an Arrived or onArrived handler may start a new
            // travel whose handle must not be wiped afterwards.
            _travel = null;

            // Arrived und onArrived feuern erst bei der echten Ankunft.
            Arrived?.Invoke(station);
            onArrived?.Invoke();
        }

        private float DurationFor(float distance)
            => Mathf.Min(maxTravelDuration, Mathf.Max(0.05f, distance * secondsPerUnit));

        private void StopTravel()
        {
            if (_travel == null) return;
            StopCoroutine(_travel);
            _travel = null;
        }

        /// <summary>
        /// Liefert die Spline-Position einer Station -- auch ausserhalb einer laufenden Fahrt, fuer
        /// Aufrufer, die selbst pruefen wollen, ob die Kamera bereits auf Zielposition steht.
        /// </summary>
        public bool TryGetPosition(MenuStation station, out float position)
        {
            // The first stop for a station wins.
            foreach (var stop in stops)
            {
                if (stop.station != station) continue;
                position = stop.splinePosition;
                return true;
            }

            // On failure, 0 is only a placeholder; callers must check the return value.
            position = 0f;

            if (_reportedMissing.Add(station))
                Debug.LogWarning("[MenuCameraDirector] Fuer die Station " + station + " ist keine " +
                                 "Position auf dem Track hinterlegt -- die Kamera bleibt stehen.", this);
            return false;
        }

        private void ApplyLookAt(MenuStation station)
        {
            foreach (var stop in stops)
            {
                // Stops without lookAt are skipped. If none has one, LookAt keeps its previous
                // target.
                if (stop.station != station || !stop.lookAt) continue;
                menuCamera.LookAt = stop.lookAt;
                return;
            }
        }

        [Serializable]
        public struct MenuCameraStop
        {
            public MenuStation station;

            [Tooltip("Position auf dem Spline in den Einheiten des Dollys (PositionUnits).")]
            public float splinePosition;

            [Tooltip("Optionales Blickziel. Nur wirksam, wenn an der Kamera eine Aim-Komponente haengt " +
                     "(z.B. CinemachineRotationComposer). Leer lassen, um die Blickrichtung stattdessen " +
                     "ueber die Drehung der Spline-Knoten zu bestimmen.")]
            public Transform lookAt;
        }
    }
}
