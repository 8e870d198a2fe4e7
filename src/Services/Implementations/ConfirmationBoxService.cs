/*
 * Routes confirmation dialogs to a view registered with SetView and re-raises that view's Closed
 * event as its own, so subscribers keep working when the view is replaced. With no view, Show
 * drops the request with a warning, and the queries report false.
 */
using System;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    public class ConfirmationBoxService : IConfirmationBox
    {
        private IConfirmationBoxView _view;

        /// <inheritdoc />
        public event Action Closed;

        /// <summary>
        /// Wird vom ConfirmationBoxController (Boot-Szene) gesetzt.
        /// </summary>
        public void SetView(IConfirmationBoxView view)
        {
            // Unsubscribing from the old view first stops a replaced view from still raising
            // Closed here; passing null just detaches.
            if (_view != null)
                _view.Closed -= RaiseClosed;

            _view = view;

            if (_view != null)
                _view.Closed += RaiseClosed;
        }

        private void RaiseClosed() => Closed?.Invoke();

        /// <inheritdoc />
        public void Show(string header, string text, ConfirmationSeverity severity = ConfirmationSeverity.Info, Action onConfirm = null, Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL")
        {
            // When the request is dropped, neither onConfirm nor onCancel is ever called.
            if (_view == null)
            {
                Debug.LogWarning("ConfirmationBox: keine View registriert (ConfirmationBoxController fehlt in der Boot-Szene?), Anfrage wird verworfen.");
                return;
            }

            _view.Display(header, text, severity, onConfirm, onCancel, confirmLabel, cancelLabel);
        }

        /// <inheritdoc />
        public void Hide() => _view?.Hide();

        /// <inheritdoc />
        public bool IsVisible => _view != null && _view.IsVisible;

        /// <inheritdoc />
        public bool TryCancel() => _view != null && _view.TryCancel();
    }
}
