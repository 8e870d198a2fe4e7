/*
 * Keeps a busy indicator on a registered view. Each Show raises a counter and displays its
 * message, and each Hide lowers it, hiding the view only when the last open request is released.
 * Requests made while no view is registered are still counted, so later Hides stay balanced.
 */
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    // Zaehlbasiert: Anfragen auf derselben Szene ueberschreiben sich nicht.
    public class ProgressIndicatorService : IProgressIndicator
    {
        private IProgressIndicatorView _view;
        private int _activeCount;

        public bool IsVisible => _activeCount > 0 && _view != null;

        public void SetView(IProgressIndicatorView view)
        {
            // Replacing the view does not redisplay requests that are already open; the new view
            // is only used from the next Show or SetMessage.
            _view = view;
        }

        public void Show(string message = null)
        {
            _activeCount++;
            if (_view == null)
            {
                Debug.LogWarning("ProgressIndicator: keine View registriert " +
                                 "(ProgressIndicatorController fehlt in der Boot-Szene?), Anfrage wird verworfen.");
                return;
            }
            _view.Display(message);
        }

        public void SetMessage(string message)
        {
            // Without an open request the message is dropped instead of making the indicator
            // appear.
            if (_activeCount == 0)
            {
                return;
            }
            _view?.Display(message);
        }

        public void Hide()
        {
            // Extra Hides are ignored so the count never drops below zero; for example, Show,
            // Show, Hide keeps the view up until the second Hide.
            if (_activeCount == 0)
            {
                return;
            }
            _activeCount--;
            if (_activeCount == 0)
            {
                _view?.Hide();
            }
        }
    }
}
