// Stand-in for Seasons' season state (not the mod): the seasons follow each other every few days of
// the world's time (EnvMan), in their order.
using System;

namespace Seasons
{
    public class SeasonState
    {
        public int m_daysInSeason = 10;

        // Days since the world began, with the part of today gone.
        private double Days() => EnvMan.instance ? EnvMan.instance.GetDay() + EnvMan.instance.GetDayFraction() : 0.0;

        public Season GetCurrentSeason() => (Season)((int)Math.Floor(Days() / m_daysInSeason) % 4);

        public double GetDayLengthInSeconds() => EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 0.0;

        public double GetTimeToCurrentSeasonEnd()
        {
            double days = Days();
            double end = (Math.Floor(days / m_daysInSeason) + 1) * m_daysInSeason;
            return (end - days) * GetDayLengthInSeconds();
        }
    }
}
