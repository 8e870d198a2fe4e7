namespace Elbevo.Game
{
    /// <summary>
    /// A pooled one-shot visual for an event. The object releases itself; Reset runs on release.
    /// </summary>
    public interface IEventObject<TEvent>
    {
        void Init(TEvent evt);
        void Reset();
    }
}
