/*
 * Keeps at most one pending local match setup. Set stores it, and TryTake hands it out once,
 * clearing the slot so a second TryTake returns false.
 */
using Elbevo.Services.Interfaces;

namespace Elbevo.Services.Implementations.Offline
{
    /// <inheritdoc cref="ILocalMatchSetup"/>
    public class LocalMatchSetupHolder : ILocalMatchSetup
    {
        private LocalMatchSetup _pending;

        public void Set(LocalMatchSetup setup)
        {
            _pending = setup;
        }

        public bool TryTake(out LocalMatchSetup setup)
        {
            setup = _pending;
            _pending = null;
            return setup != null;
        }
    }
}
