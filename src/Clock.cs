using System;

namespace Hati
{
    /// <summary>
    /// Clock - l'heure du jeu : le temps réseau de ZNet et la durée du jour d'EnvMan.
    /// Fraction du jour : 0.25 aube, 0.5 midi, 0.75 crépuscule ; la nuit va du crépuscule à l'aube.
    /// </summary>
    internal static class Clock
    {
        private const float Dusk = 0.75f, Dawn = 0.25f;

        /// <summary>Network time in seconds, the same on every peer.</summary>
        internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;

        internal static long NowMs => (long)(Now * 1000d);

        /// <summary>Length of a game day in seconds; 0 while there is no EnvMan.</summary>
        internal static double DayLength => EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 0d;

        /// <summary>Time of day pinned by the game's debug setting.</summary>
        internal static bool Forced => EnvMan.instance && EnvMan.instance.m_debugTimeOfDay;

        internal static float DayFraction { get { Sample(out var frac); return frac; } }

        internal static long DayNumber => Sample(out _);

        /// <summary>The day of the same sample as DayFraction.</summary>
        internal static long DayOfFraction => Sample(out _);

        internal static bool IsNight { get { Sample(out var f); return f >= Dusk || f < Dawn; } }

        /// <summary>-1 by day; at night, the DayNumber of the evening it began.</summary>
        internal static long NightId
        {
            get
            {
                long day = Sample(out var f);
                return f >= Dusk ? day : f < Dawn ? day - 1L : -1L;
            }
        }

        /// <summary>0 at dusk, 1 at dawn; 0 by day.</summary>
        internal static float NightProgress
        {
            get
            {
                Sample(out var f);
                if (f >= Dusk) return (f - Dusk) / (1f - Dusk + Dawn);
                return f < Dawn ? (f + 1f - Dusk) / (1f - Dusk + Dawn) : 0f;
            }
        }

        /// <summary>Changes at dusk: the DayNumber of the last dusk.</summary>
        internal static long CycleId
        {
            get
            {
                long day = Sample(out var f);
                return f >= Dusk ? day : day - 1L;
            }
        }

        internal static double TimeAt(long day, float frac) => (day + frac) * DayLength;

        /// <summary>
        /// One reading of the time: the day number, and the fraction of that day (the pinned one
        /// when Forced). With no EnvMan there is no world day: noon of day 0.
        /// </summary>
        private static long Sample(out float frac)
        {
            double len = DayLength;
            if (len <= 0d) { frac = 0.5f; return 0L; }
            double days = Now / len;
            long day = (long)Math.Floor(days);
            frac = Forced ? EnvMan.instance.m_debugTime : (float)(days - day);
            return day;
        }
    }
}
