/*
 * Creates a fixed row of maxSlots hull instances under the anchor in Awake, then shows the first N
 * of them as players occupy the lobby. SetOccupied clamps the count, activates slots by index and,
 * when centerRow is on, lays the row out again so the visible figures stay centred. GetSlot hands
 * out slot transforms for callers to dress. OnDrawGizmos previews the full row in the editor.
 */
using System.Collections.Generic;
using Elbevo.Game.Gameplay.Hellmet;
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    [DisallowMultipleComponent]
    public class MenuLobbyLineup : MonoBehaviour
    {
        [Tooltip("Rohe Character-Huelle. Ein schlichtes Prefab genuegt -- Skins kommen spaeter ueber GetSlot().")]
        [SerializeField]
        private HellmetController hullPrefab;

        [Tooltip("Mitte der Reihe. Die Figuren stehen entlang der lokalen X-Achse und schauen in die lokale Z-Richtung. Leer lassen, um dieses Objekt zu nehmen.")]
        [SerializeField]
        private Transform anchor;

        [Tooltip("Abstand zwischen zwei Figuren in Metern.")]
        [SerializeField, Min(0.1f)]
        private float spacing = 1.6f;

        [Tooltip("Muss zur Obergrenze der Lobby passen (MaxPlayersUpperBound im ScreenManager). Mehr Plaetze werden nie gebraucht, weniger liessen Mitspieler unsichtbar.")]
        [SerializeField, Min(1)]
        private int maxSlots = 4;

        [Tooltip("An: die Reihe bleibt zur Ankermitte zentriert, die Figuren ruecken beim Beitritt also nach aussen. Aus: die Reihe waechst nach rechts weg.")]
        [SerializeField]
        private bool centerRow = true;

        [Tooltip("Beim Start alle Plaetze verstecken. Aus ist nur zum Einrichten praktisch, damit man die Reihe in der Szene sieht.")]
        [SerializeField]
        private bool hideOnStart = true;

        /// <summary>
        /// Filled once by BuildSlots and stays empty without a prefab; SetOccupied then clamps
        /// every count to 0.
        /// </summary>
        private readonly List<Transform> _slots = new List<Transform>();

        /// <summary>
        /// Only written by SetOccupied, so it stays between 0 and _slots.Count.
        /// </summary>
        private int _occupied;

        public int Occupied => _occupied;

        public int MaxSlots => maxSlots;

        private Transform Anchor => anchor ? anchor : transform;

        private void Awake()
        {
            BuildSlots();

            if (hideOnStart)
                SetOccupied(0);
        }

        private void BuildSlots()
        {
            if (!hullPrefab)
            {
                Debug.LogWarning("[MenuLobbyLineup] Kein hullPrefab zugewiesen -- die Lobby-Buehne bleibt leer.", this);
                return;
            }

            for (int i = 0; i < maxSlots; i++)
            {
                // Parented to the anchor, so the local positions set in Layout run along the
                // anchor's X axis.
                HellmetController slot = Instantiate(hullPrefab, Anchor);
                slot.name = $"LobbySlot {i}";

                slot.OcclusionOutlineEnabled = false;
                // Resets any rotation carried by the prefab so every figure faces the anchor's
                // local Z.
                slot.transform.localRotation = Quaternion.identity;
                _slots.Add(slot.transform);
            }

            Layout();
        }

        public void SetOccupied(int count)
        {
            // For example, a count of 7 with 4 slots becomes 4, and -1 becomes 0.
            _occupied = Mathf.Clamp(count, 0, _slots.Count);

            for (int i = 0; i < _slots.Count; i++)
                _slots[i].gameObject.SetActive(i < _occupied);

            // Without centring, positions do not depend on the count, so the layout from
            // BuildSlots still holds.
            if (centerRow)
                Layout();
        }

        public void Clear()
        {
            SetOccupied(0);
        }

        public Transform GetSlot(int index)
        {
            // Out-of-range indices return null instead of throwing.
            if (index < 0 || index >= _slots.Count)
                return null;

            return _slots[index];
        }

        private void Layout()
        {
            // When centred, with 3 occupied and spacing 1.6, the offset is 1.6, placing slots at
            // -1.6, 0 and 1.6, while the hidden fourth slot sits at 3.2. With 0 occupied the count
            // becomes 1 and the offset 0. When not centred, slots sit at 0, 1.6, 3.2 and so on.
            int count = centerRow ? Mathf.Max(1, _occupied) : _slots.Count;
            float offset = centerRow ? (count - 1) * spacing * 0.5f : 0f;

            for (int i = 0; i < _slots.Count; i++)
                _slots[i].localPosition = new Vector3(i * spacing - offset, 0f, 0f);
        }

        private void OnDrawGizmos()
        {
            Transform anchorRoot = Anchor;
            // Always centres on maxSlots rather than the occupied count, so the preview shows the
            // full-lobby layout.
            float offset = centerRow ? (maxSlots - 1) * spacing * 0.5f : 0f;

            Gizmos.color = new Color(1f, 0.5f, 0.15f, 0.8f);
            for (int i = 0; i < maxSlots; i++)
            {
                Vector3 local = new Vector3(i * spacing - offset, 0f, 0f);
                // Raises each 2-unit-tall box by one unit along world up so it stands on the slot
                // position instead of being cut through it.
                Gizmos.DrawWireCube(anchorRoot.TransformPoint(local) + Vector3.up, new Vector3(0.6f, 2f, 0.6f));
            }
        }
    }
}
