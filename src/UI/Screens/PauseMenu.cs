/*
 * Runs the in-game pause overlay as a small state machine with three states: closed, open on the
 * main panel, or open on the settings panel. A leave request is confirmed through the injected
 * confirmation box. Bind must run before the other methods, because it looks up every element,
 * wires the buttons and binds the settings panel. Toggle steps back one level per call, and Open
 * and Close report only real state changes through OpenStateChanged. A confirmed leave closes the
 * menu and then raises LeaveConfirmed. Focus changes are scheduled for later and dropped if the
 * target has left the panel or is disabled.
 */
using System;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Pausenmenue innerhalb eines laufenden Spiels: Weitermachen, Einstellungen
    /// (<see cref="SettingsPanel"/>) und Spielverlassen
    /// (mit Rueckfrage im <see cref="IConfirmationBox"/>).
    /// </summary>
    public class PauseMenu
    {
        private readonly IConfirmationBox _confirmationBox;
        private readonly SettingsPanel _settings;

        private VisualElement _overlay;
        private VisualElement _mainPanel;
        private VisualElement _settingsPanel;

        private Button _continueButton;
        private Button _settingsButton;
        private Button _leaveButton;
        private Button _closeSettingsButton;

        public event Action<bool> OpenStateChanged;
        public event Action LeaveConfirmed;

        public bool IsOpen { get; private set; }

        public PauseMenu(IConfirmationBox confirmationBox, SettingsPanel settings)
        {
            _confirmationBox = confirmationBox;
            _settings = settings;
        }

        public void Bind(VisualElement root)
        {
            _overlay = root.Q<VisualElement>("pauseMenu");
            _mainPanel = root.Q<VisualElement>("pauseMainPanel");
            _settingsPanel = root.Q<VisualElement>("pauseSettingsPanel");

            _continueButton = root.Q<Button>("continueButton");
            _settingsButton = root.Q<Button>("pauseSettingsButton");
            _leaveButton = root.Q<Button>("leaveGameButton");
            _closeSettingsButton = root.Q<Button>("closePauseSettingsButton");

            _continueButton.clicked += Close;
            _settingsButton.clicked += () => ShowSettings(true);
            _closeSettingsButton.clicked += () => ShowSettings(false);
            _leaveButton.clicked += AskToLeave;

            // The settings panel is bound before RefreshLocalizedText, because that call also
            // refreshes the settings panel's text.
            _settings.Bind(root);

            RefreshLocalizedText();

            // The overlay starts hidden, matching IsOpen's initial false.
            _overlay.style.display = DisplayStyle.None;
        }

        public void RefreshLocalizedText()
        {
            _continueButton.text = Localization.Get("ui.continue");
            _settingsButton.text = Localization.Get("ui.settings");
            _leaveButton.text = Localization.Get("pause.leavegame");
            _closeSettingsButton.text = Localization.Get("ui.back");
            _settings.RefreshLocalizedText();
        }

        public void Toggle()
        {
            // When TryCancel reports true, this call does nothing more, so a toggle first backs
            // out of the confirmation box.
            if (_confirmationBox.TryCancel())
                return;

            if (!IsOpen)
            {
                Open();
                return;
            }

            // While settings are showing, a toggle returns to the main panel instead of closing
            // the menu.
            if (_settingsPanel.style.display == DisplayStyle.Flex)
            {
                ShowSettings(false);
                return;
            }

            Close();
        }

        public void Open()
        {
            // This guard, like the one in Close, keeps OpenStateChanged from firing twice for the
            // same state.
            if (IsOpen)
                return;

            IsOpen = true;
            _overlay.style.display = DisplayStyle.Flex;
            // Each opening starts on the main panel, not on a settings panel left open last time.
            ShowSettings(false);
            OpenStateChanged?.Invoke(true);
        }

        public void Close()
        {
            if (!IsOpen)
                return;

            IsOpen = false;
            _overlay.style.display = DisplayStyle.None;
            OpenStateChanged?.Invoke(false);
        }

        private void ShowSettings(bool value)
        {
            _settingsPanel.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            _mainPanel.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;

            if (value)
            {
                _settings.Reset();
                FocusDeferred(_settings.DefaultFocusTarget);
            }
            else
            {
                // While the menu is open, focus returns to the settings button; the continue
                // button is used only when this runs with the menu closed.
                FocusDeferred(IsOpen ? _settingsButton : _continueButton);
            }
        }

        private void AskToLeave()
        {
            // Cancelling puts focus back on the leave button; confirming runs OnLeaveConfirmed.
            _confirmationBox.Show(
                Localization.Get("pause.leaveconfirm.title"),
                Localization.Get("pause.leaveconfirm.body"),
                ConfirmationSeverity.Warning,
                OnLeaveConfirmed,
                () => FocusDeferred(_leaveButton),
                Localization.Get("pause.leaveconfirm.confirm"),
                Localization.Get("ui.cancel"));
        }

        private void OnLeaveConfirmed()
        {
            // Closing first means listeners see OpenStateChanged(false) before LeaveConfirmed.
            Close();
            LeaveConfirmed?.Invoke();
        }

        /// <summary>
        /// Setzt den Fokus verzoegert auf die Weitermachen-Schaltflaeche.
        /// </summary>
        public void FocusDefault()
        {
            FocusDeferred(_continueButton);
        }

        private static void FocusDeferred(VisualElement target)
        {
            if (target == null)
                return;

            // Runs on the element's scheduler after the current event, then re-checks that the
            // element is still attached and enabled, since it may have been hidden or removed by
            // then.
            target.schedule.Execute(() =>
            {
                if (target.panel != null && target.enabledInHierarchy)
                    target.Focus();
            });
        }
    }
}
