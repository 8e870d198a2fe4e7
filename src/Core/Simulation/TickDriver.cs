using System;

namespace Elbevo.Core.Simulation
{
    /// <summary>
    /// Fixed-step clock. Update(dt) runs every due tick as OnTick(t, TickDelta) then PostTick(t, TickDelta);
    /// CurrentTick is the next tick to run. DriftTick keeps a client ahead of the server by the round trip.
    /// </summary>
    public class TickDriver
    {
        // 4x replay speed at 30 fps needs about 9 ticks per frame.
        private const int MaxTicksPerUpdate = 10;
        // Lead over the server tick (beyond the round trip) so inputs arrive before their tick is simulated.
        private const float LeadMarginTicks = 2f;
        // Errors up to this many ticks are corrected by running faster or slower.
        private const float HardResyncTicks = 16f;
        private const float MaxRateChange = 0.1f;

        private double _accumulator;
        private double _rate = 1.0;
        private bool _running;

        public event Action<int, float> OnTick;
        public event Action<int, float> PostTick;

        public int CurrentTick { get; private set; }
        public float TickDelta { get; }

        public int HardResyncCount { get; private set; }
        public int CatchUpOverflowCount { get; private set; }
        public int DroppedCatchUpTicks { get; private set; }

        public TickDriver(int tickRate)
        {
            TickDelta = 1f / tickRate;
        }

        public void SetRunning(bool running)
        {
            _running = running;
            _accumulator = 0;
        }

        public void Update(float deltaTime)
        {
            if (!_running) return;

            _accumulator += deltaTime * _rate;
            var due = (int)(_accumulator / TickDelta);
            if (due > MaxTicksPerUpdate)
            {
                // The excess is dropped rather than run in a later frame.
                CatchUpOverflowCount++;
                DroppedCatchUpTicks += due - MaxTicksPerUpdate;
                _accumulator -= (due - MaxTicksPerUpdate) * (double)TickDelta;
                due = MaxTicksPerUpdate;
            }

            for (var i = 0; i < due && _running; i++)
            {
                _accumulator -= TickDelta;
                var tick = CurrentTick;
                OnTick?.Invoke(tick, TickDelta);
                PostTick?.Invoke(tick, TickDelta);
                CurrentTick = tick + 1;
            }
        }

        /// <summary>
        /// Aims CurrentTick at serverTick + round trip + margin. Small errors change the step rate; a client far
        /// behind jumps forward (the caller fills the skipped ticks). Being ahead is only ever corrected softly.
        /// </summary>
        public void DriftTick(int serverTick, float roundTripSeconds)
        {
            var target = serverTick + roundTripSeconds / TickDelta + LeadMarginTicks;
            var error = target - CurrentTick;

            if (error > HardResyncTicks)
            {
                HardResyncCount++;
                CurrentTick = (int)Math.Ceiling(target);
                _rate = 1.0;
                return;
            }

            _rate = Math.Abs(error) < 1f ? 1.0 : 1.0 + Math.Clamp(error * 0.01, -MaxRateChange, MaxRateChange);
        }
    }
}
