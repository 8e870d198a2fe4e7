using System.Collections.Generic;
using Elbevo.Game.Utils;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Die Arena, die am Ketten-Rig haengt und im Takt der Musik bewegt wird.
    ///
    /// Der Ablauf je Aufschlag:
    ///   Hochziehen  →  das Rig hebt sich weich an.
    ///   Haengen     →  oben, regungslos.
    ///   Fall        →  schneller Fall bis zum Einschlag.
    ///   Einschlag   →  Kamerawackeln, Klang und das Ereignis <see cref="Impacted"/>.
    ///
    /// Die Einschlagzeiten kommen aus den "drop"-Marken des laufenden Stuecks, sonst
    /// aus einem Rueckfall alle <see cref="fallbackBars"/> Takte.
    /// </summary>
    public class ArenaLift : MonoBehaviour
    {
        [Header("Ausloeser")]
        /// <summary>
        /// Rueckfall fuer Stuecke ohne "drop"-Marken: alle so viele Takte ein Aufschlag,
        /// jeweils auf Schlag 1.
        /// </summary>
        [Tooltip("Rueckfall fuer Stuecke ohne \"drop\"-Marken: alle so viele Takte ein Aufschlag, jeweils auf Schlag 1.")]
        [Min(1)] [SerializeField] private int fallbackBars = 32;
        /// <summary>
        /// Takt, auf den der Rueckfall rechnet, wenn das Stueck selbst keinen festen Takt hat.
        /// </summary>
        [Tooltip("Takt, auf den der Rueckfall rechnet, wenn das Stueck selbst keinen festen Takt hat.")]
        [SerializeField] private float fallbackBpm = 120f;

        [Header("Bewegung")]
        /// <summary>
        /// Wie weit die Arena scheinbar steigt, in Welteinheiten. Begrenzt durch die Hoehe
        /// der Lava-Kulisse -- faehrt das Rig weiter, sieht man darunter das Nichts.
        /// </summary>
        [Tooltip("Wie weit die Arena scheinbar steigt, in Welteinheiten. Begrenzt durch die Hoehe der Lava-Kulisse -- faehrt das Rig weiter, sieht man darunter das Nichts.")]
        [SerializeField] private float height = 4f;
        /// <summary>
        /// Dauer des Hochziehens in Sekunden.
        /// </summary>
        [Tooltip("Dauer des Hochziehens in Sekunden.")]
        [SerializeField] private float hoistDuration = 1.4f;
        /// <summary>
        /// Wie lange die Arena oben haengt, bevor sie losgelassen wird.
        /// </summary>
        [Tooltip("Wie lange die Arena oben haengt, bevor sie losgelassen wird.")]
        [SerializeField] private float hangDuration = 0.45f;
        /// <summary>
        /// Dauer des Falls. Kurz halten -- ein Fall wirkt nur schwer, wenn er schnell ist.
        /// </summary>
        [Tooltip("Dauer des Falls. Kurz halten -- ein Fall wirkt nur schwer, wenn er schnell ist.")]
        [SerializeField] private float dropDuration = 0.3f;

        [Header("Ketten")]
        /// <summary>
        /// Ketten, die dem Rig nur GEDAEMPFT folgen sollen. Sie haengen als Kind am Rig
        /// und wuerden sonst die volle Strecke mitfahren -- bei grosser Hoehe rauschen die
        /// Glieder dann so schnell durch die Sichtluecke, dass vom Hochfahren nichts mehr zu
        /// erkennen ist.
        /// </summary>
        [Tooltip("Ketten, die dem Rig nur GEDAEMPFT folgen sollen. Sie haengen als Kind am Rig und wuerden sonst die volle Strecke mitfahren -- bei grosser Hoehe rauschen die Glieder dann so schnell durch die Sichtluecke, dass vom Hochfahren nichts mehr zu erkennen ist.")]
        [SerializeField] private Transform[] chains = new Transform[0];
        /// <summary>
        /// Anteil der Rig-Bewegung, den die Ketten tatsaechlich mitmachen. 0 = sie stehen
        /// still, 1 = volle Strecke. Bewusst unrealistisch klein gehalten: es zaehlt, dass die
        /// Bewegung der Glieder lesbar bleibt, nicht dass die Kette starr am Rig haengt.
        /// </summary>
        [Tooltip("Anteil der Rig-Bewegung, den die Ketten tatsaechlich mitmachen. 0 = sie stehen still, 1 = volle Strecke. Bewusst unrealistisch klein gehalten: es zaehlt, dass die Bewegung der Glieder lesbar bleibt, nicht dass die Kette starr am Rig haengt.")]
        [Range(0f, 1f)] [SerializeField] private float chainFollow = 0.15f;

        [Header("Schwanken (verkauft die Ketten)")]
        /// <summary>
        /// Seitliche Auslenkung am oberen Punkt, in Welteinheiten. 0 schaltet es ab.
        /// </summary>
        [Tooltip("Seitliche Auslenkung am oberen Punkt, in Welteinheiten. 0 schaltet es ab.")]
        [SerializeField] private float swayAmount = 0.12f;
        /// <summary>
        /// Schwingungen pro Sekunde.
        /// </summary>
        [Tooltip("Schwingungen pro Sekunde.")]
        [SerializeField] private float swayFrequency = 1.3f;

        [Header("Einschlag")]
        [SerializeField] private float shakeAmplitude = 1.6f;
        [SerializeField] private float shakeDuration = 0.5f;
        [SerializeField][Range(0f, 1f)] private float impactVolume = 1f;
        [SerializeField] private AudioClip impactSound;

        private IAudioManager _audioManager;
        private Vector3 _restPosition;
        private Vector3[] _chainRestPositions;

        private readonly List<float> _impactTimes = new List<float>();
        /// <summary>
        /// A negative value means no sequence is running. Otherwise it is the music time at which
        /// the hoist began.
        /// </summary>
        private float _sequenceStart = -1f;
        private int _nextImpact;
        private float _lastMusicTime;

        // Puffer FUER DIESES Stueck: Beim Trackwechsel neu einlesen.
        private MusicTrack _impactTrack;
        private AudioClip _impactClip;

        /// <summary>
        /// Zuletzt gefundener AudioListener. Wird neu gesucht, sobald er fehlt oder
        /// nicht mehr aktiv ist.
        /// </summary>
        private AudioListener _listener;

        public float Height => height;

        /// <summary>
        /// Wie weit das Rig gerade steht: 0 in Ruhe, 1 ganz ausgefahren. Oeffentlich, damit
        /// andere Anbauten daraus eine eigene Bewegung ableiten koennen.
        /// </summary>
        public float Lift { get; private set; }

        /// <summary>
        /// Wird beim Einschlag ausgeloest, nachdem die Arena wieder in Ruhelage steht.
        /// </summary>
        public event System.Action Impacted;

        /// <summary>
        /// Zeit vom Beginn des Hochziehens bis zum Einschlag.
        /// </summary>
        private float LeadTime => hoistDuration + hangDuration + dropDuration;

        private void Awake()
        {
            _restPosition = transform.localPosition;
            _chainRestPositions = new Vector3[chains.Length];
            for (int i = 0; i < chains.Length; i++)
                if (chains[i])
                    _chainRestPositions[i] = chains[i].localPosition;
        }

        public void Init(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        private void Update()
        {
            // Nothing moves until Init has supplied the audio manager.
            if (_audioManager == null)
                return;

            RefreshImpactTimes();

            // All timing uses the music position, not frame time, so drops follow the track.
            float now = _audioManager.MusicTime;

            // Ein Ruecksprung der Zeit (neues Stueck) muesste sonst warten, bis die alte
            // Sequenz ungenutzt ablaeuft. Mit kleinem Spielraum gegen Zeitschwankungen.
            if (now < _lastMusicTime - 0.5f)
            {
                _nextImpact = 0;
                _sequenceStart = -1f;
            }

            _lastMusicTime = now;

            TryStartSequence(now);
            Advance(now);
        }

        /// <summary>
        /// Liest die Einschlagzeiten aus dem Track -- nur wenn ein NEUES Stueck laeuft.
        /// </summary>
        private void RefreshImpactTimes()
        {
            var track = _audioManager.CurrentTrack;
            var clip = track ? track.BaseClip : null;

            // Comparing the clip as well catches a track whose base clip changed.
            if (track == _impactTrack && clip == _impactClip)
                return;

            _impactTrack = track;
            _impactClip = clip;

            _impactTimes.Clear();
            // The index restarts with the new list. A sequence already running is left to finish.
            _nextImpact = 0;

            if (!track || !clip)
                return;

            _impactTimes.AddRange(track.GetCueTimes(MusicTrack.DropCue));
            if (_impactTimes.Count > 0)
                return;

            // Rueckfall: alle fallbackBars Takte ein Aufschlag, im Takt des Stuecks oder
            // ersatzweise nach fallbackBpm.
            float interval = (track.HasBeat ? track.BarLength : (60f / Mathf.Max(fallbackBpm, 1f) * track.BeatsPerBar)) * fallbackBars;
            float firstImpact = (track.HasBeat ? track.BeatOffset : 0f) + interval;

            // Only impacts before the end of the clip are added.
            for (float t = firstImpact; t < clip.length; t += interval)
                _impactTimes.Add(t);
        }

        /// <summary>
        /// Startet die Hochzieh-Sequenz, sobald der naechste Aufschlag nah genug ist.
        /// Laeuft schon eine Sequenz, passiert nichts; verpasste Aufschlaege werden
        /// uebersprungen.
        /// </summary>
        private void TryStartSequence(float now)
        {
            if (_sequenceStart >= 0f)
                return;

            // Impacts whose hoist should have started more than 0.25 s ago are skipped. A late
            // start within that margin still runs, joining the motion partway because elapsed
            // begins above zero.
            while (_nextImpact < _impactTimes.Count && _impactTimes[_nextImpact] - LeadTime < now - 0.25f)
                _nextImpact++;

            if (_nextImpact >= _impactTimes.Count)
                return;

            if (now < _impactTimes[_nextImpact] - LeadTime)
                return;

            // The start is derived from the impact time, not from now, so the drop lands on the
            // cue even when this frame is late.
            _sequenceStart = _impactTimes[_nextImpact] - LeadTime;
            _nextImpact++;
        }

        /// <summary>
        /// Rechnet Hub und Seitenbewegung aus der Zeit seit Beginn der Sequenz.
        /// </summary>
        private void Advance(float now)
        {
            // While idle, everything is forced to rest every frame.
            if (_sequenceStart < 0f)
            {
                Lift = 0f;
                transform.localPosition = _restPosition;
                ApplyChains(0f);
                return;
            }

            float elapsed = now - _sequenceStart;

            float lift;

            if (elapsed < hoistDuration)
            {
                // Einschwingen: schnell anheben, weich ausschwingen.
                float t = Mathf.Clamp01(elapsed / Mathf.Max(hoistDuration, 0.0001f));
                // This is cubic ease-out. At t = 0.5 the lift is already 1 - 0.125 = 0.875, so
                // most of the rise happens early.
                lift = 1f - (1f - t) * (1f - t) * (1f - t);
            }
            else if (elapsed < hoistDuration + hangDuration)
            {
                lift = 1f;
            }
            else if (elapsed < LeadTime)
            {
                float t = Mathf.Clamp01((elapsed - hoistDuration - hangDuration) / Mathf.Max(dropDuration, 0.0001f));
                // This is quadratic ease-in, so the fall accelerates. At t = 0.5 the lift is still
                // 0.75, and the rest is lost in the second half.
                lift = 1f - t * t;
            }
            else
            {
                // Impact fires on the first frame at or after LeadTime, so the exact moment
                // depends on the frame rate.
                Impact();
                return;
            }

            Lift = lift;

            float lateral = 0f;
            if (swayAmount > 0f)
                lateral = Mathf.Sin(elapsed * swayFrequency * Mathf.PI * 2f) * swayAmount * lift;

            // At full lift the rig itself moves down by height.
            transform.localPosition = _restPosition + Vector3.down * (lift * height) + Vector3.right * lateral;
            ApplyChains(lift);
        }

        /// <summary>
        /// Zieht die Ketten nur anteilig mit -- siehe <see cref="chainFollow"/>.
        /// </summary>
        private void ApplyChains(float lift)
        {
            // Chains are children of the rig, so shifting them up by (1 - chainFollow) of the
            // rig's offset leaves them with only chainFollow of it. Example: height 4, chainFollow
            // 0.15, full lift. The rig goes 4 down, the chains 3.4 up, net 0.6 down at unit scale.
            Vector3 offset = Vector3.up * ((1f - chainFollow) * lift * height);
            for (int i = 0; i < chains.Length; i++)
                if (chains[i])
                    chains[i].localPosition = _chainRestPositions[i] + offset;
        }

        private void Impact()
        {
            // State is reset before Impacted is raised, so handlers see the arena at rest with
            // Lift 0.
            _sequenceStart = -1f;
            Lift = 0f;
            transform.localPosition = _restPosition;
            ApplyChains(0f);

            Impacted?.Invoke();

            CameraManager cameraManager = CameraManager.Instance;
            if (cameraManager)
                cameraManager.Shake(shakeAmplitude, shakeDuration);

            if (impactSound != null && _audioManager != null)
                _audioManager.PlaySFX(impactSound, GetImpactSoundPosition(), impactVolume);
        }

        /// <summary>
        /// Wo der Aufschlag erklingt: am aktiven <see cref="AudioListener"/>, ohne einen
        /// solchen an der Arena selbst.
        /// </summary>
        private Vector3 GetImpactSoundPosition()
        {
            // Unity's overloaded null check also catches a destroyed listener.
            if (!_listener || !_listener.isActiveAndEnabled)
                _listener = FindFirstObjectByType<AudioListener>();

            return _listener ? _listener.transform.position : transform.position;
        }
    }
}
