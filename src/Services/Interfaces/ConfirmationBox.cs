/*
 * The confirmation dialog as two matching interfaces: a service that receives its view through
 * SetView, and the view that draws it. Show's parameters match Display's, with defaults of Info
 * severity, no callbacks, and "OK" and "CANCEL" as labels. Both sides expose IsVisible, TryCancel
 * and Closed.
 */
using System;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Severity levels a dialog can be shown with.
    /// </summary>
    public enum ConfirmationSeverity
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Der Bestaetigungsdialog; die Anzeige uebernimmt die gesetzte View.
    /// </summary>
    public interface IConfirmationBox
    {
        event Action Closed;
        void SetView(IConfirmationBoxView view);
        void Show(string header, string text, ConfirmationSeverity severity = ConfirmationSeverity.Info, Action onConfirm = null, Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL");
        bool IsVisible { get; }
        bool TryCancel();
    }

    public interface IConfirmationBoxView
    {
        void Display(string header, string text, ConfirmationSeverity severity, Action onConfirm, Action onCancel, string confirmLabel, string cancelLabel);
        void Hide();
        bool IsVisible { get; }
        bool TryCancel();
        event Action Closed;
    }
}
