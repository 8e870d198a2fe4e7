using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    ///     <para>
    /// Der Koloss haemmert im Takt: alle n Takte schlaegt er auf einen seiner Ambosse, im Wechsel, auf der Eins.
    /// </para> <para>
    /// Der Schlag wird um <see cref="ColossusDemon.StrikeLead"/> vorher ausgeloest, damit er auf der Eins trifft.
    /// </para> <para>
    /// Ohne Musik zaehlt die eigene Uhr allein; laeuft Musik, wird die Uhr an deren Takt angeglichen.
    /// </para>
    /// </summary>
    public class ColossusDrummer : MonoBehaviour, IMapAudioUser
    {
        [Tooltip("Rueckfall: Schlaege pro Minute, falls das laufende Stueck keinen festen Takt hat"
                 + " (oder keine Musik laeuft). Sonst gilt der Takt des Stuecks (MusicTrack).")]
        [SerializeField] private float bpm = 128.0f;

        [Tooltip("Ein Aufschlag alle n Takte, jeweils auf der Eins; die Ambosse wechseln sich ab.")]
        [SerializeField] [Min(1f)] private int barsPerStrike = 2;

        [Tooltip("Rueckfall wie bpm: Sekunde der ersten Eins.")]
        [SerializeField] private float beatOffset;

        [Tooltip("Erst ab diesem Schlag (Sekunden nach Start) -- der Daemon soll nicht sofort loshaemmern.")]
        [SerializeField] private float startDelay = 2.0f;

        [SerializeField] private ColossusDemon demon;

        [Tooltip("Ambosse ohne Stationen (er bleibt stehen).")]
        [SerializeField] private ColossusAnvil[] anvils;

        [Tooltip("Haemmern in Phrasen: so viele Aufschlaege am Stueck ...")]
        [SerializeField] private int strikesPerPhrase = 4;

        [Tooltip("... dann so viele Aufschlag-Plaetze Pause (er sieht sich um).")]
        [SerializeField] private int restSlots = 4;

        [Header("Stationen")]
        [SerializeField] private Station[] stations;

        [Tooltip("Reihenfolge der Stationen (Index in stations), laeuft im Kreis. Die erste ist der Start.")]
        [SerializeField] private int[] route = { 0, 1, 0, 2 };

        [Tooltip("So viele Phrasen haemmert er an einer Station.")]
        [SerializeField] private int phrasesPerStation = 3;

        [Tooltip("Gehdauer in Aufschlag-Plaetzen, ein Schritt je Takt. Er geht in der Pause der letzten Phrase los.")]
        [SerializeField] private int walkSlots = 4;

        [Tooltip("Um diesen Punkt geht er herum (Plattformmitte).")]
        [SerializeField] private Vector3 arenaCenter;

        private int _nextStrike;
        private int _nextWalk;
        private int _preparedVisit = -1;
        private int _strikes;
        private IAudioManager _audio;

        private float _clock;
        private bool _synced;
        
        public void Init(IAudioManager audioManager)
        {
            _audio = audioManager;
        }

        private MusicTrack BeatTrack
        {
            get
            {
                var track = _audio?.CurrentTrack;
                return track && track.HasBeat ? track : null;
            }
        }

        // Die Zeitmathe haengt am Takt des Stuecks (MusicTrack); ohne Musik rueckfallweise am Feld bpm –
        // Start im Menue und Szenen ohne MusicTrack laufen genau wie bisher.
        private float BarLength => BeatTrack?.BarLength ?? 60.0f / Mathf.Max(bpm, 1f) * 4.0f;
        private float BeatOffset => BeatTrack?.BeatOffset ?? beatOffset;
        /// <summary>
        /// Seconds per strike slot. At 128 bpm a bar is 60/128·4 = 1.875 s, so 2 bars per strike
        /// gives 3.75 s.
        /// </summary>
        private float Interval => BarLength * Mathf.Max(barsPerStrike, 1);
        private float Lead => demon ? demon.StrikeLead : 0.0f;

        private int Strikes => Mathf.Max(strikesPerPhrase, 1);
        private int Phrase => Strikes + Mathf.Max(restSlots, 0);
        private int Phrases => Mathf.Max(phrasesPerStation, 1);

        /// <summary>
        /// Ohne Stationen (bisheriger Kolosseum-Aufbau): alles wie bisher.
        /// </summary>
        private bool Walking => stations is { Length: > 1 } && route is { Length: > 1 };

        /// <summary>
        /// This is the slot inside a visit where walking starts, in the rest of the last phrase.
        /// With 4 strikes, 4 rests and 3 phrases, Phrase is 8 and WalkStart is 2·8+4 = 20.
        /// VisitSlots then rounds 20+4 walk slots up to 24, and 20+6 up to 32.
        /// </summary>
        private int WalkStart => (Phrases - 1) * Phrase + Strikes;

        /// <summary>
        /// Aufschlag-Plaetze eines Besuchs: mit Gehen auf volle Phrasen aufgerundet, damit jeder Besuch
        /// auf einer Phrasengrenze beginnt.
        /// </summary>
        private int VisitSlots => Walking
            ? Mathf.CeilToInt((WalkStart + Mathf.Max(walkSlots, 1)) / (float)Phrase) * Phrase
            : Phrase;

        /// <summary>
        /// Der erste Schlag faellt auf die erste Eins nach startDelay (plus Vorlauf). Mit Stationen steht
        /// er zu Beginn an der ersten.
        /// </summary>
        private void Start()
        {
            // The first slot whose trigger time (slot time minus lead) is not before startDelay.
            // With delay 2, lead 0.5 and interval 3.75, this is ceil(0.67) = 1, triggered at 3.25
            // s.
            _nextStrike = Mathf.CeilToInt((startDelay + Lead) / Interval);
            if (!demon)
                return;
            if (Walking && StationOf(0) is { pose: { } pose })
                demon.Place(pose.position, pose.rotation);
            Prepare(0);
        }

        private void Update()
        {
            // Until the demon is ready, the clock does not run either, because Tick is only called
            // below.
            if (!demon || !demon.IsReady)
                return;
            var now = Tick();
            // Gegangen wird fruehestens in der Pause – in der letzten Phrase einer Station.
            if (Walking && now >= (_nextWalk * VisitSlots + WalkStart) * Interval)
            {
                // Walk time spans walkSlots strike slots, one step per bar. The route wraps, and
                // the walk counter advances even when the next station has no pose.
                if (StationOf(_nextWalk + 1) is { pose: { } next })
                    demon.WalkTo(next.position, next.rotation, walkSlots * Interval, BarLength, arenaCenter);
                _nextWalk++;
            }

            // Angekommen: die Haemmer der neuen Station vorbereiten.
            if (_preparedVisit != _nextWalk && !demon.IsWalking)
                Prepare(_nextWalk);

            // Strikes fire Lead seconds early. Only one slot is handled per frame, so slots that
            // are already due catch up over the following frames.
            if (now < _nextStrike * Interval - Lead)
                return;
            // Slots past the last phrase are walking padding, and rest slots inside a phrase are
            // skipped.
            var slot = _nextStrike % VisitSlots;
            if (slot < Phrases * Phrase && slot % Phrase < Strikes)
            {
                // The visit comes from the slot itself, not from _nextWalk, so each strike uses
                // the station its slot belongs to.
                var anvils = AnvilsOf(_nextStrike / VisitSlots);
                if (anvils is { Length: > 0 })
                {
                    // The alternation counter runs across all visits and also counts null entries,
                    // so the anvil order keeps its place.
                    var anvil = anvils[_strikes % anvils.Length];
                    if (anvil)
                        demon.Punch(anvil.StrikePoint, anvil.UseRightHand);
                    _strikes++;
                }
            }

            // Advances on rest and walk slots as well, so slot numbers stay tied to clock time.
            _nextStrike++;
        }

        /// <summary>
        /// Eigene Uhr, die an die Musikzeit angeglichen wird: beim ersten Mal springt sie (nur vorwaerts),
        /// danach wird die Abweichung sanft nachgeregelt.
        /// </summary>
        private float Tick()
        {
            _clock += Time.deltaTime;
            if (_audio is not { MusicIsPlaying: true })
                return _clock;
            var interval = Interval;
            // Phase gap between music and clock, wrapped into [-interval/2, interval/2). For
            // example, with interval 3.75, music phase 3.5 and clock phase 0.2, the gap is -0.45,
            // so the clock is 0.45 s ahead.
            var diff = Mathf.Repeat(Mathf.Repeat(_audio.MusicTime - BeatOffset, interval) - Mathf.Repeat(_clock, interval) + interval * 0.5f, interval) - interval * 0.5f;
            if (!_synced)
            {
                // The first sync only moves the clock forward: a gap of -0.45 becomes +3.3. After
                // that, each frame closes the share 1 - exp(-2·dt) of the gap, which is about 86%
                // per second.
                _clock += diff < 0 ? diff + interval : diff;
                _synced = true;
            }
            else
                _clock += diff * (1 - Mathf.Exp(-Time.deltaTime * 2.0f));

            return _clock;
        }

        /// <summary>
        /// Legt die Haemmer fuer alle Ambosse eines Besuchs im Voraus bereit.
        /// </summary>
        private void Prepare(int visit)
        {
            // Marked as prepared even when the station has no anvils, so Update does not retry
            // every frame.
            _preparedVisit = visit;
            var anvils = AnvilsOf(visit);
            if (anvils is null)
                return;
            foreach (var anvil in anvils)
                if (anvil)
                    demon.PrepareHammer(anvil.StrikePoint, anvil.UseRightHand);
        }

        private Station StationOf(int visit)
        {
            if (!Walking)
                return null;
            // The route index wraps. An index outside stations gives null, which means no walk
            // target and no strikes for that visit.
            var index = route[visit % route.Length];
            return index >= 0 && index < stations.Length ? stations[index] : null;
        }

        private ColossusAnvil[] AnvilsOf(int visit)
        {
            // Without stations, every visit uses the same flat anvils array.
            if (!Walking)
                return anvils;
            return StationOf(visit)?.anvils;
        }

        /// <summary>
        /// Eine Stelle im Kolosseum: wo er steht und welche Ambosse er dort hat.
        /// </summary>
        [System.Serializable]
        private class Station
        {
            [Tooltip("Standpunkt und Blickrichtung des Kolosses.")]
            public Transform pose;

            [Tooltip("Seine Ambosse an dieser Station.")]
            public ColossusAnvil[] anvils;
        }
    }
}
