/*
 * Moves one figure to a per-station stand point whenever the camera director reports an arrival.
 * The figure's GameObject is deactivated on every departure and at stations with no usable stand
 * entry. Start applies the current station once, so the figure is placed or hidden before the
 * first travel. Refresh re-places it while the camera is standing still.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    [DisallowMultipleComponent]
    public class MenuHellmetStand : MonoBehaviour
    {
        /// <summary>
        /// Pairs a station with the Transform whose position and rotation the figure copies on
        /// arrival.
        /// </summary>
        [System.Serializable]
        public struct StationStand
        {
            public MenuStation station;

            [Tooltip("Platz der Figur. Ihre Blickrichtung uebernimmt die Drehung dieses Objekts -- zur Kamera schauen heisst hier also 180 Grad um Y.")]
            public Transform stand;
        }

        [SerializeField]
        private MenuCameraDirector director;

        [Tooltip("Die Figur selbst -- in der MainMenu-Szene das Objekt 'LoadoutSlot' mit dem HellmetController darunter.")]
        [SerializeField]
        private Transform hellmet;

        [Tooltip("Wo die Figur an welcher Station steht. Stationen ohne Eintrag zeigen keine Figur -- dort wird sie ausgeblendet.")]
        [SerializeField]
        private List<StationStand> stands = new List<StationStand>();

        private void Awake()
        {
            // Without a figure no handlers are subscribed; OnArrived and Show also check for it
            // again.
            if (!hellmet)
            {
                Debug.LogWarning("[MenuHellmetStand] Keine Figur zugewiesen.", this);
                return;
            }

            if (!director)
            {
                Debug.LogError("[MenuHellmetStand] Kein MenuCameraDirector zugewiesen -- die Figur bleibt stehen, wo sie gerade steht.", this);
                return;
            }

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
            // Applies the starting station directly instead of waiting for an Arrived event; with
            // no director, Splash is assumed.
            OnArrived(director ? director.CurrentStation : MenuStation.Splash);
        }

        private void OnDeparted(MenuStation station)
        {
            Show(false);
        }

        private void OnArrived(MenuStation station)
        {
            if (!hellmet)
                return;

            if (!TryGetStand(station, out Transform stand))
            {
                Show(false);
                return;
            }

            hellmet.SetPositionAndRotation(stand.position, stand.rotation);
            Show(true);
        }

        public void Refresh()
        {
            // Does nothing while the figure is hidden or the camera is moving, so it can neither
            // re-show the figure nor move it mid-travel. A station without a stand leaves the
            // figure where it is.
            if (!hellmet || !hellmet.gameObject.activeSelf || !director || director.IsTravelling)
                return;

            if (TryGetStand(director.CurrentStation, out Transform stand))
                hellmet.SetPositionAndRotation(stand.position, stand.rotation);
        }

        private void Show(bool value)
        {
            // Only calls SetActive when the state actually changes.
            if (hellmet && hellmet.gameObject.activeSelf != value)
                hellmet.gameObject.SetActive(value);
        }

        private bool TryGetStand(MenuStation station, out Transform stand)
        {
            foreach (StationStand entry in stands)
            {
                if (entry.station == station && entry.stand)
                {
                    stand = entry.stand;
                    return true;
                }
            }

            stand = null;
            return false;
        }
    }
}
