/*
 * Shows and hides an overlay with one text line, both found by name in the attached UIDocument.
 * Awake looks them up and registers this object as the view of the injected service, and OnDestroy
 * unregisters it, so callers reach it through that service.
 */
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Components
{
    /// <summary>
    /// The view behind IProgressIndicator (Boot scene): an overlay with one message line
    /// (ProgressIndicator.uxml). Registers itself with the service like ConfirmationBoxController.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ProgressIndicatorController : MonoBehaviour, IProgressIndicatorView
    {
        [Inject] private IProgressIndicator _progressIndicator;

        private VisualElement _overlay;
        private Label _message;

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _overlay = root.Q<VisualElement>("progressIndicator");
            _message = root.Q<Label>("progressMessage");
            // The injected field must already be set when Awake runs, or this call throws.
            _progressIndicator.SetView(this);
        }

        private void OnDestroy()
        {
            _progressIndicator?.SetView(null);
        }

        public void Display(string message)
        {
            _message.text = message ?? string.Empty;
            _overlay.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            _overlay.style.display = DisplayStyle.None;
        }
    }
}
