/*
 * Drives a three-tab settings panel (graphics, audio and credits) built from named UI Toolkit
 * elements. The constructor only stores the audio manager; Bind must run next, because every other
 * method uses element fields that only Bind assigns. Bind finds the elements, wires the tab and
 * stepper buttons, sets up row navigation, loads current values and opens the Graphics tab.
 * Language, quality and render-scale steppers wrap around at both ends, and toggles and sliders
 * write straight into GameSettings. Localization.Get supplies all label text, so
 * RefreshLocalizedText has to run again whenever the language changes.
 */
using System;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Plain class rather than a component. Its owner constructs it with an audio manager and
    /// passes the root holding the named elements to Bind.
    /// </summary>
    public class SettingsPanel
    {
        private readonly IAudioManager _audioManager;

        private VisualElement _graphicsPanel;
        private VisualElement _audioPanel;
        private VisualElement _creditsPanel;
        private Button _navGraphicsButton;
        private Button _navAudioButton;
        private Button _navCreditsButton;
        private Label _languageRowLabel;
        private Button _languagePrevButton;
        private Button _languageNextButton;
        private Label _languageValueLabel;
        private Label _qualityRowLabel;
        private Button _qualityPrevButton;
        private Button _qualityNextButton;
        private Label _qualityValueLabel;
        private Label _renderScaleRowLabel;
        private Button _renderScalePrevButton;
        private Button _renderScaleNextButton;
        private Label _renderScaleValueLabel;
        private Label _fullscreenRowLabel;
        private Toggle _fullscreenToggle;
        private Label _vsyncRowLabel;
        private Toggle _vsyncToggle;
        private Label _masterVolumeRowLabel;
        private Slider _masterVolumeSlider;
        private Label _musicVolumeRowLabel;
        private Slider _musicVolumeSlider;
        private Label _soundsVolumeRowLabel;
        private Slider _soundsVolumeSlider;
        private Label _creditsByLabel;
        private Label _creditsRoleLabel;
        private Label _creditsFontsRoleLabel;
        private VisualElement _shell;
        /// <summary>
        /// Holds the enum default until Bind calls ShowTab. ActiveTabButton sends any value that is
        /// not Audio or Credits to the Graphics button.
        /// </summary>
        private SettingsTab _activeTab;

        /// <summary>
        /// Raised at the end of every ShowTab call, including those from Bind and Reset, even when
        /// the tab has not changed.
        /// </summary>
        public event Action<SettingsTab> TabChanged;

        public SettingsPanel(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        /// <summary>
        /// Returns null until Bind has run.
        /// </summary>
        public VisualElement DefaultFocusTarget => _navGraphicsButton;

        /// <summary>
        /// Only the fonts credit label may be missing; every other queried element is used without
        /// a null check. A second call would add the click and value handlers again, so one click
        /// would act twice.
        /// </summary>
        public void Bind(VisualElement root)
        {
            _graphicsPanel = root.Q<VisualElement>("graphicsSettingsPanel");
            _audioPanel = root.Q<VisualElement>("audioSettingsPanel");
            _creditsPanel = root.Q<VisualElement>("settingsCreditsPanel");
            _navGraphicsButton = root.Q<Button>("navGraphicsButton");
            _navAudioButton = root.Q<Button>("navAudioButton");
            _navCreditsButton = root.Q<Button>("navSettingsCreditsButton");
            _languageRowLabel = root.Q<Label>("languageRowLabel");
            _languagePrevButton = root.Q<Button>("languagePrevButton");
            _languageNextButton = root.Q<Button>("languageNextButton");
            _languageValueLabel = root.Q<Label>("languageValueLabel");
            _qualityRowLabel = root.Q<Label>("qualityRowLabel");
            _qualityPrevButton = root.Q<Button>("qualityPrevButton");
            _qualityNextButton = root.Q<Button>("qualityNextButton");
            _qualityValueLabel = root.Q<Label>("qualityValueLabel");
            _renderScaleRowLabel = root.Q<Label>("renderScaleRowLabel");
            _renderScalePrevButton = root.Q<Button>("renderScalePrevButton");
            _renderScaleNextButton = root.Q<Button>("renderScaleNextButton");
            _renderScaleValueLabel = root.Q<Label>("renderScaleValueLabel");
            _fullscreenRowLabel = root.Q<Label>("fullscreenRowLabel");
            _fullscreenToggle = root.Q<Toggle>("fullscreenToggle");
            _vsyncRowLabel = root.Q<Label>("vsyncRowLabel");
            _vsyncToggle = root.Q<Toggle>("vsyncToggle");
            _masterVolumeRowLabel = root.Q<Label>("masterVolumeRowLabel");
            _masterVolumeSlider = root.Q<Slider>("masterVolumeSlider");
            _musicVolumeRowLabel = root.Q<Label>("musicVolumeRowLabel");
            _musicVolumeSlider = root.Q<Slider>("musicVolumeSlider");
            _soundsVolumeRowLabel = root.Q<Label>("soundsVolumeRowLabel");
            _soundsVolumeSlider = root.Q<Slider>("soundsVolumeSlider");
            _creditsByLabel = root.Q<Label>("creditsByLabel");
            _creditsRoleLabel = root.Q<Label>("creditsRoleLabel");
            _creditsFontsRoleLabel = root.Q<Label>("creditsFontsRoleLabel");

            _navGraphicsButton.clicked += () => ShowTab(SettingsTab.Graphics);
            _navAudioButton.clicked += () => ShowTab(SettingsTab.Audio);
            _navCreditsButton.clicked += () => ShowTab(SettingsTab.Credits);

            // A tab button's parent row, its parent chain, is the settings panel.
            _shell = _navGraphicsButton.parent?.parent;
            // When navigation targets any of the three tab buttons, the active tab's button is
            // used instead; every other element passes through unchanged.
            RowNavigation.Attach(_shell, target => IsTab(target) ? ActiveTabButton() : target);

            SetupLanguage();
            SetupGraphics();
            SetupAudio();
            // Runs after the setups so that all text, including the language value, is filled in
            // from the current language.
            RefreshLocalizedText();
            // Runs last, so the first TabChanged event fires only once everything is wired.
            ShowTab(SettingsTab.Graphics);
        }

        public void RefreshLocalizedText()
        {
            _navGraphicsButton.text = Localization.Get("settings.tab.graphics");
            _navAudioButton.text = Localization.Get("settings.tab.audio");
            _navCreditsButton.text = Localization.Get("settings.tab.credits");
            _languageRowLabel.text = Localization.Get("settings.language");
            _qualityRowLabel.text = Localization.Get("settings.quality");
            _renderScaleRowLabel.text = Localization.Get("settings.renderscale");
            _fullscreenRowLabel.text = Localization.Get("settings.fullscreen");
            _vsyncRowLabel.text = Localization.Get("settings.vsync");
            _masterVolumeRowLabel.text = Localization.Get("settings.mastervolume");
            _musicVolumeRowLabel.text = Localization.Get("settings.musicvolume");
            _soundsVolumeRowLabel.text = Localization.Get("settings.soundsvolume");
            _creditsByLabel.text = Localization.Get("credits.by");
            _creditsRoleLabel.text = Localization.Get("credits.role.development");
            // This label is optional, so it is only updated when Bind found it.
            if (_creditsFontsRoleLabel != null)
                _creditsFontsRoleLabel.text = Localization.Get("credits.role.fonts");
            // The language value is not a fixed key; it shows the current language's display name,
            // so it is refreshed here too.
            RefreshLanguageLabel();
        }

        /// <summary>
        /// Returns to the Graphics tab for the next time the screen opens, so nobody
        /// lands on Audio or Credits by surprise.
        /// </summary>
        public void Reset()
        {
            ShowTab(SettingsTab.Graphics);
        }

        /// <summary>
        /// Makes exactly one panel visible and marks exactly one nav button active. It does not
        /// compare against the previous tab, so calling it again re-applies styles and fires
        /// TabChanged again.
        /// </summary>
        public void ShowTab(SettingsTab tab)
        {
            _activeTab = tab;
            _graphicsPanel.style.display = tab == SettingsTab.Graphics ? DisplayStyle.Flex : DisplayStyle.None;
            _audioPanel.style.display = tab == SettingsTab.Audio ? DisplayStyle.Flex : DisplayStyle.None;
            _creditsPanel.style.display = tab == SettingsTab.Credits ? DisplayStyle.Flex : DisplayStyle.None;
            SetActiveNav(_navGraphicsButton, tab == SettingsTab.Graphics);
            SetActiveNav(_navAudioButton, tab == SettingsTab.Audio);
            SetActiveNav(_navCreditsButton, tab == SettingsTab.Credits);
            TabChanged?.Invoke(tab);
        }

        private static void SetActiveNav(Button button, bool active)
        {
            if (active)
                button.AddToClassList("menu-nav__item--active");
            else
                button.RemoveFromClassList("menu-nav__item--active");
        }

        private bool IsTab(VisualElement element)
        {
            return element == _navGraphicsButton || element == _navAudioButton || element == _navCreditsButton;
        }

        private Button ActiveTabButton()
        {
            return _activeTab switch
            {
                SettingsTab.Audio => _navAudioButton,
                SettingsTab.Credits => _navCreditsButton,
                _ => _navGraphicsButton,
            };
        }

        // ---- Language -------------------------------------------------------

        private void SetupLanguage()
        {
            _languagePrevButton.clicked += () => StepLanguage(-1);
            _languageNextButton.clicked += () => StepLanguage(1);
            RefreshLanguageLabel();
        }

        /// <summary>
        /// Steps through the loaded language packs.
        /// </summary>
        private void StepLanguage(int direction)
        {
            // With no language packs loaded, the step does nothing.
            var languages = Localization.Languages;
            var count = languages.Count;
            if (count == 0) return;

            var currentIndex = 0;
            // The loop does not break, so when codes repeat the last match wins. When the current
            // code is missing from the list, stepping starts from index 0.
            for (var i = 0; i < count; i++)
            {
                if (languages[i].code == Localization.CurrentLanguageCode)
                    currentIndex = i;
            }

            // C# % keeps the sign of the dividend, so count is added before a second %. With 3
            // languages at index 0 and direction -1, the steps give (-1 % 3 + 3) % 3 = 2, the last
            // language.
            var nextIndex = ((currentIndex + direction) % count + count) % count;
            Localization.CurrentLanguageCode = languages[nextIndex].code;
            RefreshLanguageLabel();
        }

        private void RefreshLanguageLabel()
        {
            var language = Localization.CurrentLanguage;
            // When there is no current language object, the raw language code is shown instead.
            _languageValueLabel.text = language ? language.displayName : Localization.CurrentLanguageCode;
        }

        // ---- Graphics -------------------------------------------------------

        private void SetupGraphics()
        {
            _qualityPrevButton.clicked += () => StepQuality(-1);
            _qualityNextButton.clicked += () => StepQuality(1);
            _renderScalePrevButton.clicked += () => StepRenderScale(-1);
            _renderScaleNextButton.clicked += () => StepRenderScale(1);
            // Toggle changes go straight to GameSettings, and nothing else is called here.
            _fullscreenToggle.RegisterValueChangedCallback(evt => GameSettings.Fullscreen = evt.newValue);
            _vsyncToggle.RegisterValueChangedCallback(evt => GameSettings.VSync = evt.newValue);

            RefreshQualityLabel();
            RefreshRenderScaleLabel();
            // SetValueWithoutNotify loads the stored values without firing the callbacks above, so
            // loading writes nothing back.
            _fullscreenToggle.SetValueWithoutNotify(GameSettings.Fullscreen);
            _vsyncToggle.SetValueWithoutNotify(GameSettings.VSync);
        }

        private void StepQuality(int direction)
        {
            var count = QualitySettings.names.Length;
            // Wraps through Unity's quality levels. With 6 levels at index 5, +1 gives (6 % 6 + 6)
            // % 6 = 0, the first level.
            GameSettings.QualityIndex = ((GameSettings.QualityIndex + direction) % count + count) % count;
            RefreshQualityLabel();
        }

        private void RefreshQualityLabel()
        {
            // The label reads the name at GameSettings.QualityIndex, so that index has to lie
            // within QualitySettings.names.
            _qualityValueLabel.text = QualitySettings.names[GameSettings.QualityIndex];
        }

        /// <summary>
        /// Six render scales from 50% to 100% in steps of ten points.
        /// </summary>
        private static readonly float[] RenderScaleSteps = { 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f };

        private void StepRenderScale(int direction)
        {
            var stepCount = RenderScaleSteps.Length;
            var currentIndex = Array.FindIndex(
                RenderScaleSteps,
                step => Mathf.Approximately(step, GameSettings.RenderScale));
            // A value outside the preset list (hand-edited settings file) is treated as the top tier.
            if (currentIndex < 0) currentIndex = stepCount - 1;

            // Starting at 1f (index 5), +1 wraps to index 0, which is 0.5. An unmatched value
            // starts at index 5, so -1 gives 0.9 and +1 gives 0.5.
            var nextIndex = ((currentIndex + direction) % stepCount + stepCount) % stepCount;
            GameSettings.RenderScale = RenderScaleSteps[nextIndex];
            RefreshRenderScaleLabel();
        }

        private void RefreshRenderScaleLabel()
        {
            // Rounds to a whole percent, so a scale of 0.7 displays as "70%" even if the float
            // product is slightly off 70.
            _renderScaleValueLabel.text = $"{Mathf.RoundToInt(GameSettings.RenderScale * 100f)}%";
        }

        // ---- Audio ----------------------------------------------------------

        private void SetupAudio()
        {
            // Each slider both stores its new value in GameSettings and applies it to the audio
            // manager right away.
            _masterVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.MasterVolume = evt.newValue;
                _audioManager.SetMasterVolume(evt.newValue);
            });

            _musicVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.MusicVolume = evt.newValue;
                _audioManager.SetMusicVolume(evt.newValue);
            });

            _soundsVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.SoundsVolume = evt.newValue;
                _audioManager.SetSoundsVolume(evt.newValue);
            });

            // Sets the sliders silently, so the audio manager is not called during setup.
            _masterVolumeSlider.SetValueWithoutNotify(GameSettings.MasterVolume);
            _musicVolumeSlider.SetValueWithoutNotify(GameSettings.MusicVolume);
            _soundsVolumeSlider.SetValueWithoutNotify(GameSettings.SoundsVolume);
        }
    }
}
