using Elbevo.Game;
using Elbevo.Services.Interfaces;
using UnityEngine;
using Reflex.Attributes;

namespace Elbevo.Services
{
    /// <summary>
    /// Spielt die Hintergrundmusik einer Szene ueber den <see cref="IAudioManager"/> -- im Hauptmenue das Menuestueck,
    /// in der GameScene das Theme der gerade gespielten Karte.
    /// </summary>
    public class MapMusic : MonoBehaviour
    {
        [Inject] private IAudioManager _audioManager;

        [Tooltip("Standardstueck. Im Hauptmenue das Menuestueck, in der GameScene der Rueckfall fuer eine Karte ohne Theme oder ohne Stueck im Theme.")]
        [SerializeField] private MusicTrack fallbackTrack;

        [Tooltip("Im Hauptmenue an: dort gibt es niemanden, der die Musik anstossen wuerde. "
                 + "In der GameScene aus, sonst laeuft erst das Standardstueck und wird ein paar "
                 + "Sekunden spaeter vom Theme abgeloest -- ein hoerbarer Schnitt.")]
        [SerializeField] private bool playOnStart = true;

        /// <summary>
        /// With playOnStart off, nothing plays until SetTrack is called.
        /// </summary>
        private void Start()
        {
            if (playOnStart) Play(fallbackTrack);
        }

        // Spielt das Stueck sofort ab; ohne Stueck das Standardstueck.
        public void SetTrack(MusicTrack track)
        {
            // Unity's bool check also treats a destroyed track as missing.
            Play(track ? track : fallbackTrack);
        }

        private void Play(MusicTrack track)
        {
            // With neither track set, the audio manager is not called at all.
            if (!track) return;

            _audioManager.PlayMusic(track);
        }
    }
}
