namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Zaehlende Fortschrittsanzeige; die Anzeige uebernimmt die gesetzte View.
    /// </summary>
    public interface IProgressIndicator
    {
        bool IsVisible { get; }
        void SetView(IProgressIndicatorView view);
        void Show(string message = null);
        void SetMessage(string message);
        void Hide();
    }

    public interface IProgressIndicatorView
    {
        void Display(string message);
        void Hide();
    }
}
