/*
 * Drives three UI Toolkit layers found by name: a black fade overlay, a stage scrim and the panel
 * root. Each layer has its own opacity field and its own coroutine slot. A new request stops that
 * layer's running tween and starts from the last applied value, so changes interrupt each other
 * without jumps. Every tween goes through Tween, using unscaled time and smooth-step easing, and
 * through an Apply method that records the value even when the element is missing. OnEnable
 * resolves the elements and resets the overlay to black, the scrim to the default and the panels
 * to visible.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.MenuCamera
{
    [DisallowMultipleComponent]
    public class MenuStageFade : MonoBehaviour
    {
        [Header("Elementnamen in MainMenu.uxml")]
        [SerializeField]
        private string fadeOverlayName = "fadeOverlay";

        [SerializeField]
        private string stageScrimName = "stageScrim";

        [Tooltip("Die Schicht mit allen Bildschirmen. Wird waehrend einer Kamerafahrt ausgeblendet.")]
        [SerializeField]
        private string panelRootName = "root";

        [Header("Vorgaben")]
        [Tooltip("Dauer des Aufblendens aus Schwarz beim Spielstart.")]
        [SerializeField, Min(0f)]
        private float startupFadeDuration = 1.4f;

        [Tooltip("Deckkraft des Schleiers, solange nichts anderes angefordert wird.")]
        [SerializeField, Range(0f, 1f)]
        private float defaultScrimOpacity = 0.25f;

        [Tooltip("Dauer, in der die Bildschirme nach einer Kamerafahrt wieder aufblenden. Das Ausblenden hat bewusst keine Entsprechung -- siehe HidePanels.")]
        [SerializeField, Min(0f)]
        private float panelFadeInDuration = 0.28f;

        [SerializeField]
        private UIDocument uiDocument;

        private VisualElement _fadeOverlay;

        private VisualElement _stageScrim;

        private VisualElement _panelRoot;

        /// <summary>
        /// Each of the three coroutine fields is null while its layer is idle; a running one is
        /// stopped before a new tween is started.
        /// </summary>
        private Coroutine _fade;

        private Coroutine _scrim;

        private Coroutine _panels;

        /// <summary>
        /// Starting values for the next tween of each layer, updated on every Apply step; the fade
        /// starts at 1 because the overlay begins fully black.
        /// </summary>
        private float _fadeOpacity = 1f;

        private float _scrimOpacity;

        private float _panelOpacity = 1f;

        public float StartupFadeDuration => startupFadeDuration;

        public float DefaultScrimOpacity => defaultScrimOpacity;

        private void OnEnable()
        {
            VisualElement root = uiDocument ? uiDocument.rootVisualElement : null;
            if (root == null)
            {
                Debug.LogError("[MenuStageFade] Kein UIDocument zugewiesen (oder es hat noch keinen Baum) -- Blende und Schleier bleiben aus.", this);
                return;
            }

            _fadeOverlay = root.Q<VisualElement>(fadeOverlayName);
            _stageScrim = root.Q<VisualElement>(stageScrimName);
            // Unlike the other two elements, a missing panel root is not reported; HidePanels and
            // ShowPanels then only update _panelOpacity.
            _panelRoot = root.Q<VisualElement>(panelRootName);

            if (_fadeOverlay == null)
                Debug.LogWarning($"[MenuStageFade] Element '{fadeOverlayName}' nicht gefunden.", this);
            if (_stageScrim == null)
                Debug.LogWarning($"[MenuStageFade] Element '{stageScrimName}' nicht gefunden.", this);

            // Die Buehne erscheint bereits im neuen Stand, verdeckt von der Blende.
            ApplyFade(1f);
            ApplyScrim(defaultScrimOpacity);
            ApplyPanels(1f);
        }

        /// <summary>
        /// Die Bildschirme verschwinden ohne Uebergang.
        /// </summary>
        public void HidePanels()
        {
            if (_panels != null)
            {
                // Stops a running fade-in so it cannot bring the panels back after they were
                // hidden; that fade-in's onDone is then never called.
                StopCoroutine(_panels);
                _panels = null;
            }

            ApplyPanels(0f);
        }

        /// <summary>
        /// Die Bildschirme kommen dezent durch, nachdem die Kamera steht.
        /// </summary>
        public void ShowPanels(Action onDone = null)
        {
            if (_panels != null)
                StopCoroutine(_panels);

            // Eases from the current panel opacity, so after HidePanels it goes from 0 to 1.
            // Replacing a running fade-in drops its onDone.
            _panels = StartCoroutine(Tween(_panelOpacity, 1f, panelFadeInDuration, ApplyPanels, () =>
            {
                _panels = null;
                onDone?.Invoke();
            }));
        }

        /// <summary>
        /// Blendet aus Schwarz auf -- beim Spielstart.
        /// </summary>
        public void FadeFromBlack(float duration = -1f, Action onDone = null)
        {
            // A negative duration, the default, selects startupFadeDuration; 0 clears the overlay
            // in the first step.
            FadeTo(0f, duration < 0f ? startupFadeDuration : duration, onDone);
        }

        /// <summary>
        /// Blendet nach Schwarz ab.
        /// </summary>
        public void FadeToBlack(float duration = -1f, Action onDone = null)
        {
            FadeTo(1f, duration < 0f ? startupFadeDuration : duration, onDone);
        }

        /// <summary>
        /// Der Schleier wechselt rasch mit der Bildschirmgruppe der neuen Station.
        /// </summary>
        public void SetScrim(float opacity, float duration = 0.35f)
        {
            if (_scrim != null)
                StopCoroutine(_scrim);

            // The target is clamped, so 1.3 becomes 1 and -0.2 becomes 0.
            _scrim = StartCoroutine(Tween(_scrimOpacity, Mathf.Clamp01(opacity), duration, ApplyScrim, () => _scrim = null));
        }

        public void ResetScrim(float duration = 0.35f)
        {
            SetScrim(defaultScrimOpacity, duration);
        }

        private void FadeTo(float target, float duration, Action onDone)
        {
            if (_fade != null)
                StopCoroutine(_fade);

            _fade = StartCoroutine(Tween(_fadeOpacity, Mathf.Clamp01(target), duration, ApplyFade, () =>
            {
                _fade = null;
                onDone?.Invoke();
            }));
        }

        private IEnumerator Tween(float from, float to, float duration, Action<float> apply, Action onDone)
        {
            // A duration of 0 or less skips the loop and applies the target and onDone at once.
            if (duration > 0f)
            {
                // Elapsed time uses unscaled delta time, so tweens keep running when timeScale is
                // 0. For example, halfway through, smooth-step gives 0.5; at a quarter it gives
                // 0.15625. The loop ends on the first frame past the duration, and the apply below
                // then sets the exact target.
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    apply(Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, elapsed / duration)));
                    yield return null;
                }
            }
            apply(to);
            onDone?.Invoke();
        }

        private void ApplyFade(float opacity)
        {
            // The value is stored before the null check, so later tweens start from it even
            // without the element.
            _fadeOpacity = opacity;
            if (_fadeOverlay == null)
                return;

            _fadeOverlay.style.opacity = opacity;
            // Below 0.001 the overlay is taken out of display, so a finished fade no longer covers
            // the screen or catches clicks.
            _fadeOverlay.style.display = opacity <= 0.001f ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void ApplyPanels(float opacity)
        {
            _panelOpacity = opacity;
            if (_panelRoot == null)
                return;

            // Panels only change opacity and keep their display, so at 0 they still take space and
            // input; MenuCameraFlow's travel blocker covers that during a camera move.
            _panelRoot.style.opacity = opacity;
        }

        private void ApplyScrim(float opacity)
        {
            _scrimOpacity = opacity;
            if (_stageScrim == null)
                return;

            _stageScrim.style.opacity = opacity;
            _stageScrim.style.display = opacity <= 0.001f ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
