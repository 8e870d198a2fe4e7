/*
 * Drives TickDriver at 64 ticks a second with hand-fed frame times. The first test checks that
 * ticks run only while running and in order, and that a long frame runs at most a capped number of
 * ticks and counts the rest as dropped. The second test checks that DriftTick jumps forward past a
 * far-ahead server tick, but never moves back.
 */
using Elbevo.Core.Simulation;
using Xunit;

namespace Elbevo.Tests.Core.Net
{
    public class TickDriverTests
    {
        [Fact]
        public void Update_RunsOneTickPerStepOfTime_AndDropsWhatExceedsTheCap()
        {
            var driver = new TickDriver(64);
            var ticks = 0;
            driver.OnTick += (t, dt) => Assert.Equal(ticks, t);
            driver.PostTick += (t, dt) => ticks++;

            driver.Update(0.5f);
            Assert.Equal(0, ticks); // not running yet

            driver.SetRunning(true);
            for (var i = 0; i < 8; i++) driver.Update(1f / 32);
            // Eight frames of 1/32 s make 0.25 s, which is 16 ticks at 64 Hz.
            Assert.Equal(16, ticks);
            Assert.Equal(16, driver.CurrentTick);

            // A one-second hitch owes 64 ticks; only the per-frame cap runs, the rest is counted as dropped.
            driver.Update(1f);
            // 64 ticks are owed. Only 26 - 16 = 10 of them run, and the other 54 are dropped in
            // one overflow.
            Assert.Equal(26, ticks);
            Assert.Equal(1, driver.CatchUpOverflowCount);
            Assert.Equal(54, driver.DroppedCatchUpTicks);
        }

        [Fact]
        public void DriftTick_JumpsForwardWhenFarBehind_ButNeverBack()
        {
            var driver = new TickDriver(64);
            driver.SetRunning(true);
            driver.Update(10f / 64);

            driver.DriftTick(100, 0.25f);
            // 0.25 s at 64 Hz is 16 ticks, so the target is 100 + 16 = 116, plus up to 3 ticks of
            // margin.
            Assert.InRange(driver.CurrentTick, 116, 119); // 100 + 16 ticks round trip + margin
            Assert.Equal(1, driver.HardResyncCount);

            driver.DriftTick(10, 0f);
            Assert.InRange(driver.CurrentTick, 116, 119);
            Assert.Equal(1, driver.HardResyncCount);
        }
    }
}
