/*
 * Shows a hit-scan shot as a short-lived tracer that is released to
 * ObjectPool.Instance.HitScanPool. Init aims the tracer along the event direction from the event
 * origin, stores the trimmed travel length and spawns the impact effect on surface hits. Primary
 * shots also add combat intensity, play the shot sound and spawn a scaled muzzle flash. Update
 * slides the tracer forward each frame up to that length and releases it once it has lived more
 * than 0.1 s. Reset leaves it hidden, unparented and at identity.
 */
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Game.Utils;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game.Gameplay
{
    public class HitScanScript : MonoBehaviour, IEventObject<HitScanEvent>
    {
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private AudioResource shotSound;

        [Tooltip("Muendungsfeuer, gespawnt an evt._origin. Raeumt sich selbst auf (ECdestroyMe am Pack-Prefab, nach 3 s) -- hier also kein manuelles Destroy noetig.")] [SerializeField]
        private GameObject muzzleFlashPrefab;

        [Tooltip("Einschlag (Funken/Rauch/Decal), gespawnt am Ende des Strahls -- nur bei einer HARTEN Flaeche (Wand, Gelaende, Panzer), siehe evt._isSurfaceHit. An einer Spielfigur bewusst nicht: ein Einschussloch mitten auf einem Hellmet sah aus wie ein Fehler. Selbstzerstoerung wie beim Muendungsfeuer, kein manuelles Destroy.")] [SerializeField]
        private GameObject impactPrefab;

        [SerializeField] private float moveSpeed = 100f;

        [Tooltip("Groesse des Muendungsfeuers. Die Pack-Prefabs sind fuer viel groessere Figuren gebaut -- schon die Small-Variante ist ungefaehr so lang, wie ein Hellmet hoch ist.")] [SerializeField]
        private float muzzleFlashScale = 0.8f;

        [Tooltip("Verkuerzt die sichtbare Flugstrecke. Das Geschoss-Partikel ist in Flugrichtung gestreckt und ragt deshalb ueber seinen eigenen Transform hinaus -- ohne diesen Abzug schiebt es sich sichtbar in das getroffene Ziel hinein bzw. darueber hinaus, obwohl die Trefferdistanz aus der Simulation stimmt. Rein optisch.")] [SerializeField]
        private float visualLengthTrim = 0.5f;

        private HitScanEvent _rendererShootEvent;
        private float _maxLength;
        private Vector3 _startPos;
        private float _timeAlive;

        private void Update()
        {
            // The tracer moves only while it is short of _maxLength. Comparing squared lengths
            // avoids a square root. When _maxLength is 0 this test never passes, so the tracer
            // stays at its origin.
            if ((transform.position - _startPos).sqrMagnitude < _maxLength * _maxLength)
            {
                // The new distance is the current offset plus one frame of travel, capped at
                // _maxLength. For example, moveSpeed 100 at 0.016 s per frame adds 1.6 units, so a
                // 9.5 unit trail is covered in six frames.
                var distance = (transform.position - _startPos).magnitude + moveSpeed * Time.deltaTime;
                transform.position = _startPos + transform.forward * Mathf.Min(distance, _maxLength);
            }

            // Age is tested before it is increased, so release happens on the first frame after
            // more than 0.1 s, whether or not the end was reached.
            if (_timeAlive > 0.1f)
                ObjectPool.Instance.HitScanPool.Release(this);

            _timeAlive += Time.deltaTime;
        }

        public void Reset()
        {
            _timeAlive = 0f;
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);
            _startPos = Vector3.zero;
        }

        public void Init(HitScanEvent evt)
        {
            Init(evt, true);
        }

        public void Init(HitScanEvent evt, bool isPrimary)
        {
            var direction = evt._direction.FromVec3();
            if (!isPrimary)
            {
                // Secondary tracers are turned by random angles of up to 30 degrees about X and Y,
                // which fans them out around the real direction.
                const float spread = 30f;
                direction = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * direction;
            }

            transform.rotation = Quaternion.LookRotation(direction);
            transform.position = evt._origin.FromVec3();
            _startPos = evt._origin.FromVec3();
            // For example, evt._length 10 with trim 0.5 gives 9.5. A hit closer than the trim is
            // clamped to 0.
            _maxLength = Mathf.Max(0f, evt._length - visualLengthTrim);

            if (evt._isSurfaceHit && impactPrefab)
            {
                // The impact uses the full, untrimmed length along the possibly spread direction
                // and faces back toward the origin.
                var hitPoint = _startPos + direction * evt._length;
                Instantiate(impactPrefab, hitPoint, Quaternion.LookRotation(-direction));
            }

            // The sound, flash and intensity below run for the primary tracer only.
            if (!isPrimary)
                return;

            CombatIntensity.Add(_startPos, 1f);
            _audioManager.PlaySFX(shotSound, transform.position, 1f);

            if (muzzleFlashPrefab)
                Instantiate(muzzleFlashPrefab, _startPos, transform.rotation).transform.localScale =
                    Vector3.one * muzzleFlashScale;
        }
    }
}
