/*
 * Connects the menu screens to a MenuCameraDirector through its Departed and Arrived events. On
 * departure it hides the panels through MenuStageFade and adds a class to the travelBlocker
 * element so clicks are caught during the move. On arrival it removes that class, tweens the scrim
 * to the value looked up for the new station and fades the panels back in. Start sets the first
 * scrim at once, then either plays a drive-in to Splash or only fades from black. RequestStation
 * and ReserveRoute share _reservedDestination: while a route is reserved, requests for any other
 * station are dropped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.MenuCamera
{
    [DisallowMultipleComponent]
    public class MenuCameraFlow : MonoBehaviour
    {
        [SerializeField]
        private MenuCameraDirector director;

        [SerializeField]
        private MenuStageFade stageFade;

        [SerializeField]
        private UIDocument uiDocument;

        [Header("Panels waehrend der Fahrt")]
        [Tooltip("Klasse, die der travelBlocker waehrend einer Kamerafahrt bekommt (siehe .travel-blocker.is-travelling in MainMenu.uss). Er faengt Klicks ab, solange die Bildschirme unsichtbar sind.")]
        [SerializeField]
        private string travellingClass = "is-travelling";

        [Header("Auffahrt beim Spielstart")]
        [Tooltip("An: die Kamera startet ein Stueck vor dem Splash und rollt hinein, waehrend aus Schwarz aufgeblendet wird. Aus: sie steht sofort still.")]
        [SerializeField]
        private bool playIntro = true;

        [Tooltip("Wie weit VOR der Splash-Station die Auffahrt beginnt, in den Einheiten des Dollys. Bei Knot-Einheiten ist 1 ein ganzer Knoten -- das ist viel; 0.3 bis 0.5 wirkt meist wie ein ruhiges Heranfahren.")]
        [SerializeField]
        private float introLeadIn = 0.4f;

        [Header("Schleier pro Station")]
        [Tooltip("Wie stark die Buehne an der jeweiligen Station abgedunkelt wird, damit der Text darueber lesbar bleibt. Stationen ohne Eintrag behalten den Vorgabewert aus dem MenuStageFade.")]
        [SerializeField]
        private List<StationScrim> scrimPerStation = new List<StationScrim>
        {
            new StationScrim { station = MenuStation.Splash, opacity = 0.20f },
            new StationScrim { station = MenuStation.Main, opacity = 0.25f },
            new StationScrim { station = MenuStation.Lobby, opacity = 0.20f },
            new StationScrim { station = MenuStation.Credits, opacity = 0.55f },
            new StationScrim { station = MenuStation.Options, opacity = 0.55f },
            new StationScrim { station = MenuStation.Shop, opacity = 0.45f },
            new StationScrim { station = MenuStation.Loadout, opacity = 0.35f },
            new StationScrim { station = MenuStation.LoadoutBase, opacity = 0.35f }
        };

        /// <summary>
        /// Resolved once in Awake by element name; it stays null if the document or element is
        /// missing, and the null-conditional calls in OnDeparted and OnArrived then do nothing.
        /// </summary>
        private VisualElement _travelBlocker;

        /// <summary>
        /// Null means no reservation. While set, RequestStation only accepts this station, and the
        /// reservation stays after arrival until ClearRoute or a matching RequestStation releases
        /// it.
        /// </summary>
        private MenuStation? _reservedDestination;

        /// <summary>
        /// Falls back to Splash when no director is assigned, so Start still has a station for the
        /// scrim lookup.
        /// </summary>
        public MenuStation CurrentStation => director ? director.CurrentStation : MenuStation.Splash;

        private void Awake()
        {
            VisualElement root = uiDocument ? uiDocument.rootVisualElement : null;
            _travelBlocker = root != null ? root.Q<VisualElement>("travelBlocker") : null;
            if (_travelBlocker == null)
                Debug.LogWarning("[MenuCameraFlow] #travelBlocker nicht gefunden -- waehrend einer Kamerafahrt bleiben die unsichtbaren Knoepfe anklickbar.", this);

            if (!director)
            {
                Debug.LogError("[MenuCameraFlow] Kein MenuCameraDirector zugewiesen.", this);
                return;
            }

            // Only subscribed when a director exists; OnDestroy removes the same two handlers.
            director.Departed += OnDeparted;
            director.Arrived += OnArrived;
        }

        private void OnDestroy()
        {
            if (!director)
                return;

            director.Departed -= OnDeparted;
            director.Arrived -= OnArrived;
        }

        private void Start()
        {
            // Without a stage fade Start does nothing at all, including the intro drive.
            if (!stageFade)
                return;

            // A duration of 0 makes the tween apply the station's scrim in its first step instead
            // of easing from the default set in MenuStageFade.OnEnable.
            stageFade.SetScrim(ScrimFor(CurrentStation), 0f);

            if (playIntro && director)
                PlayIntro();
            else
                stageFade.FadeFromBlack();
        }

        private void PlayIntro()
        {
            // Places the camera introLeadIn dolly units before Splash: for example, Splash at 2.0
            // with a lead-in of 0.4 starts at 1.6. If the lookup fails, the camera is not moved
            // but the travel below still runs.
            if (director.TryGetPosition(MenuStation.Splash, out float splashStart))
                director.SnapToPosition(splashStart - introLeadIn);

            // The fade and the travel start together, so the roll-in happens while the screen
            // comes out of black.
            stageFade.FadeFromBlack();
            director.TravelTo(MenuStation.Splash, null);
        }

        public void RequestStation(MenuStation station)
        {
            if (!director)
                return;

            // A request for the reserved station itself passes this check, clears the reservation
            // and travels there.
            if (_reservedDestination.HasValue && _reservedDestination.Value != station)
                return;

            _reservedDestination = null;
            director.TravelTo(station, null);
        }

        public void ReserveRoute(MenuStation destination)
        {
            if (!director)
                return;

            _reservedDestination = destination;
            director.TravelTo(destination, null);
        }

        public void ClearRoute()
        {
            _reservedDestination = null;
        }

        public void SnapToStation(MenuStation station)
        {
            if (!director)
                return;

            director.SnapTo(station);
        }

        private void OnDeparted(MenuStation station)
        {
            // The class is expected to make the blocker catch clicks while the panels are
            // invisible but still laid out.
            _travelBlocker?.AddToClassList(travellingClass);
            if (stageFade)
                stageFade.HidePanels();
        }

        private void OnArrived(MenuStation station)
        {
            _travelBlocker?.RemoveFromClassList(travellingClass);
            if (!stageFade)
                return;

            // Uses SetScrim's default duration, so the scrim changes together with the panel
            // fade-in below.
            stageFade.SetScrim(ScrimFor(station));
            stageFade.ShowPanels();
        }

        private float ScrimFor(MenuStation station)
        {
            foreach (StationScrim entry in scrimPerStation)
            {
                if (entry.station == station)
                    return entry.opacity;
            }

            // Used for stations without a list entry: the stage fade's default, or 0.25 when no
            // stage fade is assigned.
            return stageFade ? stageFade.DefaultScrimOpacity : 0.25f;
        }

        [System.Serializable]
        public struct StationScrim
        {
            public MenuStation station;

            [Range(0f, 1f)]
            public float opacity;
        }
    }
}
