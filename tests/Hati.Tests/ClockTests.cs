/*
 * These tests set the game clock and a player base through the game's singletons after Boot.Up,
 * then check what Clock and Geo report. Each test puts back what it changed in a finally block, so
 * later tests start from the same state.
 */
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class ClockTests
    {
        /// <summary>
        /// Sets network time in whole and fractional days; for example, 5.80 gives 5.8 day lengths
        /// in seconds.
        /// </summary>
        private static void At(double days) => ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * days);

        [Fact]
        public void NightKeepsTheNumberOfItsEveningAcrossMidnight()
        {
            Boot.Up();
            double saved = ZNet.instance.GetTimeSeconds();
            try
            {
                // These assertions cover one night. At 5.70 it is day with no night id. At 5.80
                // night 5 has begun. At 6.10, already in day 6, the night still carries 5 with 0.7
                // of it gone. At 6.30 the night has ended, but CycleId stays 5.
                At(5.70);
                Assert.False(Clock.IsNight);
                Assert.Equal(-1L, Clock.NightId);
                Assert.Equal(4L, Clock.CycleId);
                At(5.80);
                Assert.True(Clock.IsNight);
                Assert.Equal(5L, Clock.NightId);
                Assert.Equal(5L, Clock.CycleId);
                At(6.10);
                Assert.Equal(6L, Clock.DayNumber);
                Assert.Equal(5L, Clock.NightId);
                Assert.Equal(0.7f, Clock.NightProgress, 3);
                At(6.30);
                Assert.False(Clock.IsNight);
                Assert.Equal(-1L, Clock.NightId);
                Assert.Equal(5L, Clock.CycleId);
            }
            finally { ZNet.instance.SetNetTime(saved); }
        }

        [Fact]
        public void ForcedTimeOfDayPinsTheFraction()
        {
            Boot.Up();
            try
            {
                // With the debug time of day on, the fraction 0.9 is used instead of net time. It
                // is expected to count as night, numbered by the current day.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.9f;
                Assert.True(Clock.Forced);
                Assert.True(Clock.IsNight);
                Assert.Equal(Clock.DayNumber, Clock.NightId);
            }
            finally { EnvMan.instance.m_debugTimeOfDay = false; }
        }

        [Fact]
        public void BaseReachesAsFarAsItsAreaAndTheMargin()
        {
            Boot.Up();
            var go = new GameObject("base");
            go.transform.position = new Vector3(500f, 40f, 500f);
            var area = go.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase | EffectArea.Type.Heat;
            area.m_radius = 10f;
            try
            {
                // A point 8 from the centre lies inside radius 10, and a point 15 away lies
                // outside. A margin of 6 stretches the reach to 16. Once the PlayerBase flag is
                // cleared, the Heat area alone counts as no base.
                Assert.True(Geo.InBase(new Vector3(508f, 40f, 500f)));
                Assert.False(Geo.InBase(new Vector3(515f, 40f, 500f)));
                Assert.True(Geo.InBase(new Vector3(515f, 40f, 500f), 6f));
                area.m_type = EffectArea.Type.Heat;
                Assert.False(Geo.InBase(new Vector3(500f, 40f, 500f)));
            }
            finally { Object.DestroyImmediate(go); }
        }
    }
}
