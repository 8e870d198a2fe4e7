/*
 * Turns a health fraction into a number of burning flame effects at anchor transforms.
 * UpdateHealth picks 0, 1, 2 or all flames from three thresholds, then spawns, reactivates or
 * deactivates effects to match. Spawned effects are kept per anchor index and reused. ResetFire
 * destroys them, and UseSpawnPoints swaps the anchors after such a reset.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class DamageFireEffects : MonoBehaviour
    {
        [Tooltip("Ab dieser Lebens-Fraktion beginnt es zu brennen (1 Flamme).")] [SerializeField]
        private float lightThreshold = 0.6f;
        [Tooltip("Ab hier brennen 2 Flammen.")] [SerializeField]
        private float heavyThreshold = 0.45f;
        [Tooltip("Ab hier brennen alle Flammen (siehe fireSpawnPoints.Length).")] [SerializeField]
        private float criticalThreshold = 0.15f;

        [Tooltip("Die drei FX_Fire-Varianten (AA/AB/AC). Slot i verwendet fireEffectPrefabs[i % Length] -- " +
                 "bei 3 Prefabs und 4 Slots wiederholt sich also die erste Variante im vierten Slot.")]
        [SerializeField] private GameObject[] fireEffectPrefabs;
        [Tooltip("Anker fuer die einzelnen Flammen, der Reihe nach befuellt. Positionen werden von Hand am " +
                 "Prefab gesetzt -- der Code aendert nur, ob und wie viele davon brennen.")]
        [SerializeField] private Transform[] fireSpawnPoints;

        private GameObject[] _spawnedEffects;
        // Die Flammen werden nur bei einer Aenderung ihrer Anzahl angepasst.
        private int _activeCount = -1;
        /// <summary>
        /// Caches the serialized anchors on the first UseSpawnPoints call, so a null or empty
        /// argument can restore them.
        /// </summary>
        private Transform[] _prefabSpawnPoints;

        // Ersetzt die Anker durch die uebergebenen Punkte. Fehlen sie, gelten wieder die im Prefab
        // eingetragenen Anker.
        public void UseSpawnPoints(Transform[] points)
        {
            _prefabSpawnPoints ??= fireSpawnPoints;
            var desired = points is { Length: > 0 } ? points : _prefabSpawnPoints;
            // Passing the anchors already in use changes nothing, so existing flames survive.
            if (desired == fireSpawnPoints)
                return;

            // Resetting first matters: the effect array was sized from the old anchor count and is
            // reallocated for the new one on the next update.
            ResetFire();
            fireSpawnPoints = desired;
        }

        public void UpdateHealth(float currentHealth, float maxHealth)
        {
            if (fireSpawnPoints == null || fireSpawnPoints.Length == 0 || maxHealth <= 0f)
                return;

            var fraction = Mathf.Clamp01(currentHealth / maxHealth);
            var desired = 0;
            // With max 100 and current 40 the fraction is 0.4, which is below 0.45 and gives 2
            // flames. At 10 it is 0.1 and every anchor burns. From 0.6 up none do.
            if (fraction < criticalThreshold)
                desired = fireSpawnPoints.Length;
            else if (fraction < heavyThreshold)
                desired = Mathf.Min(2, fireSpawnPoints.Length);
            else if (fraction < lightThreshold)
                desired = Mathf.Min(1, fireSpawnPoints.Length);

            // Starting _activeCount at -1 makes the first call apply even when zero flames are
            // wanted.
            if (desired == _activeCount)
                return;
            _activeCount = desired;

            _spawnedEffects ??= new GameObject[fireSpawnPoints.Length];
            for (var i = 0; i < fireSpawnPoints.Length; i++)
            {
                // Einmal gespawnte Flammen werden nur deaktiviert und bei Bedarf wieder eingeschaltet.
                if (i >= desired)
                {
                    if (_spawnedEffects[i])
                        _spawnedEffects[i].SetActive(false);
                    continue;
                }

                if (_spawnedEffects[i])
                {
                    _spawnedEffects[i].SetActive(true);
                    continue;
                }

                var spawnPoint = fireSpawnPoints[i];
                // A missing anchor or prefab leaves that index empty; it is tried again on the
                // next change of the count.
                if (!spawnPoint || fireEffectPrefabs == null || fireEffectPrefabs.Length == 0)
                    continue;
                var prefab = fireEffectPrefabs[i % fireEffectPrefabs.Length];
                if (!prefab)
                    continue;
                // Parenting to the anchor makes the flame follow it.
                _spawnedEffects[i] = Instantiate(prefab, spawnPoint.position, spawnPoint.rotation, spawnPoint);
            }
        }

        // Entfernt alle gespawnten Feuer-FX und setzt den Schwellwert-Speicher zurueck, sodass beim naechsten
        // UpdateHealth() wieder gezaehlt wird.
        public void ResetFire()
        {
            _activeCount = -1;
            if (_spawnedEffects == null)
                return;

            foreach (var effect in _spawnedEffects)
                if (effect)
                    Destroy(effect);
            // Dropping the array makes the next UpdateHealth allocate one sized to the current
            // anchors.
            _spawnedEffects = null;
        }
    }
}
