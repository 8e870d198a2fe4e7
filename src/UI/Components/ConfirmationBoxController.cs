using System;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Components
{
    [RequireComponent(typeof(UIDocument))]
    public class ConfirmationBoxController : MonoBehaviour, IConfirmationBoxView
    {
        [Inject] private IConfirmationBox _confirmationBox;

        private VisualElement _backdrop;
        private Label _headerLabel;
        private Label _textLabel;
        private Button _confirmButton;
        private Button _cancelButton;

        private Action _pendingConfirm;
        private Action _pendingCancel;
        private bool _built;

        private void Awake()
        {
            _confirmationBox.SetView(this);
        }

        private void OnDestroy()
        {
            _confirmationBox?.SetView(null);
        }

        /// <summary>
        /// The tree is built on the first Display only, so Hide does nothing and IsVisible is false
        /// before that.
        /// </summary>
        private void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }

            BuildTree();
            _built = true;
        }

        private void BuildTree()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;

            _backdrop = new VisualElement();
            _backdrop.AddToClassList("uiBlock");
            root.Add(_backdrop);

            var panel = new VisualElement();
            panel.AddToClassList("panel");
            panel.AddToClassList("confirmation-panel");
            _backdrop.Add(panel);

            _headerLabel = new Label();
            _headerLabel.AddToClassList("panel-header");
            panel.Add(_headerLabel);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("confirmation-scroll");
            panel.Add(scroll);

            _textLabel = new Label();
            _textLabel.style.whiteSpace = WhiteSpace.Normal;
            scroll.Add(_textLabel);

            // Cancel bubbles up from the focused button, and it is stopped only when the dialog
            // actually handled it.
            _backdrop.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (TryCancel())
                {
                    evt.StopPropagation();
                }
            });

            _backdrop.RegisterCallback<FocusOutEvent>(OnFocusOut);

            var footer = new VisualElement();
            footer.AddToClassList("panelFooter");
            panel.Add(footer);

            _cancelButton = new Button(OnCancelClicked);
            _cancelButton.AddToClassList("button-ghost");
            footer.Add(_cancelButton);

            _confirmButton = new Button(OnConfirmClicked);
            footer.Add(_confirmButton);
        }

        public void Display(string header, string text, ConfirmationSeverity severity, Action onConfirm, Action onCancel, string confirmLabel, string cancelLabel)
        {
            EnsureBuilt();

            _headerLabel.text = header;
            _textLabel.text = text;

            // All severity classes are cleared first because the same labels are reused across
            // calls.
            _headerLabel.RemoveFromClassList("confirmation-header--info");
            _headerLabel.RemoveFromClassList("confirmation-header--warning");
            _headerLabel.RemoveFromClassList("confirmation-header--error");
            _headerLabel.AddToClassList(severity switch
            {
                ConfirmationSeverity.Warning => "confirmation-header--warning",
                ConfirmationSeverity.Error => "confirmation-header--error",
                _ => "confirmation-header--info"
            });

            _confirmButton.text = confirmLabel;
            // The danger style is cleared on every call so it stays only while the severity is
            // Error.
            _confirmButton.RemoveFromClassList("button-danger");
            if (severity == ConfirmationSeverity.Error)
            {
                _confirmButton.AddToClassList("button-danger");
            }

            // Without a cancel handler the button is hidden, but Escape still closes the dialog
            // through TryCancel, which then only raises Closed.
            var hasCancel = onCancel != null;
            _cancelButton.style.display = hasCancel ? DisplayStyle.Flex : DisplayStyle.None;
            _cancelButton.text = cancelLabel;

            // These replace any handlers from an earlier Display, which then never run.
            _pendingConfirm = onConfirm;
            _pendingCancel = onCancel;

            _backdrop.style.display = DisplayStyle.Flex;
            _confirmButton.Focus();
            // If the first Navigate event is consumed elsewhere (e.g. opening while another panel
            // still holds focus), Focus() silently fails. Retry once after layout has valid geometry,
            // unless something else already claimed focus.
            _backdrop.schedule.Execute(() =>
            {
                if (!IsVisible)
                {
                    return;
                }
                var focused = _backdrop.panel?.focusController?.focusedElement as VisualElement;
                if (focused == null || !_backdrop.Contains(focused))
                {
                    _confirmButton.Focus();
                }
            });
        }

        public void Hide()
        {
            if (!_built)
            {
                return;
            }

            _backdrop.style.display = DisplayStyle.None;
            // The handlers are cleared on close so a stale one can't run later.
            _pendingConfirm = null;
            _pendingCancel = null;
        }

        public bool IsVisible => _built && _backdrop.style.display == DisplayStyle.Flex;

        /// <summary>
        /// Cancels the dialog if it's visible, mirroring ESC / B / Circle. Returns true when a
        /// cancel was handled, so callers can suppress their own ESC-close fallback this frame.
        /// Idempotent within a frame, so a Navigate.Cancel event plus an external polling caller
        /// don't cancel twice.
        /// </summary>
        public bool TryCancel()
        {
            // This check comes before the visibility test, so a second caller in the same frame
            // still gets true after the first cancel has hidden the dialog.
            if (_cancelledInFrame == Time.frameCount)
            {
                return true;
            }

            if (!IsVisible)
            {
                return false;
            }

            // The frame is recorded before the handler runs, so a handler that calls TryCancel
            // again this frame returns true without cancelling twice.
            _cancelledInFrame = Time.frameCount;
            OnCancelClicked();
            return true;
        }

        private int _cancelledInFrame = -1;

        // Alt-tab / clicking off the window drops keyboard/gamepad focus off the dialog buttons
        // entirely; re-focus one so a controller user isn't left with no nav target.
        private void OnFocusOut(FocusOutEvent evt)
        {
            if (!IsVisible)
            {
                return;
            }

            // Focus moving between our own buttons is normal navigation, not a loss.
            if (evt.relatedTarget is VisualElement related && _backdrop.Contains(related))
            {
                return;
            }

            // Read the lost element now — by the time the deferred callback runs, evt is stale.
            var lost = evt.target as VisualElement;

            // The scheduled focus retry from Display() may not have run yet at this point, so
            // defer one pass to avoid racing it and overriding focus the dialog just claimed.
            _backdrop.schedule.Execute(() =>
            {
                if (!IsVisible)
                {
                    return;
                }

                // The lost element is refocused only if it is still inside the dialog and shown,
                // since the cancel button may be hidden.
                if (lost != null && _backdrop.Contains(lost) && lost.style.display != DisplayStyle.None)
                {
                    lost.Focus();
                }
                else
                {
                    _confirmButton.Focus();
                }
            });
        }

        // Hide before invoking so a long-running handler doesn't leave the modal stuck while
        // the user waits. A handler that opens the next dialog will re-show via Display().
        private void OnConfirmClicked()
        {
            // The handler is read before Hide, because Hide nulls it.
            var handler = _pendingConfirm;
            Hide();
            handler?.Invoke();
            // Closed fires after the handler, so if the handler opened another dialog it is
            // already visible when listeners run.
            Closed?.Invoke();
        }

        private void OnCancelClicked()
        {
            var handler = _pendingCancel;
            Hide();
            handler?.Invoke();
            Closed?.Invoke();
        }

        public event Action Closed;
    }
}
