// Stand-in for Seasonality's SeasonSE (not the mod): the season of the world's time (EnvMan), which
// changes every few days in the order of the year, its icon and the time left in it.
using System;
using UnityEngine;

namespace Seasonality
{
    public static class SeasonSE
    {
        public static int m_daysPerSeason = 5;
        private static readonly string[] s_names = { "Spring", "Summer", "Autumn", "Winter" };
        private static readonly Sprite[] s_icons = new Sprite[4];

        // Days since the world began, with the part of today gone.
        private static double Days() => EnvMan.instance ? EnvMan.instance.GetDay() + EnvMan.instance.GetDayFraction() : 0.0;

        private static int Current() => (int)Math.Floor(Days() / m_daysPerSeason) % 4;

        public static Sprite GetIcon()
        {
            int i = Current();
            if (!s_icons[i])
            {
                s_icons[i] = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                s_icons[i].name = "seasonality_" + s_names[i];
            }
            return s_icons[i];
        }

        // The time left in the season: days and hours, or hours and minutes in its last day.
        public static string GetSeasonTime()
        {
            double days = Days();
            double left = (Math.Floor(days / m_daysPerSeason) + 1) * m_daysPerSeason - days;
            TimeSpan t = TimeSpan.FromDays(left);
            return left >= 1.0 ? (int)left + "d " + t.Hours + "h" : t.Hours + "h " + t.Minutes + "m";
        }

        // The season's status effect: the season's name and icon.
        public class SE_Season : StatusEffect
        {
            public static string GetSeasonName() => s_names[Current()];

            public override void Setup(Character character)
            {
                base.Setup(character);
                UpdateStatusEffect(0f);
            }

            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                m_name = GetSeasonName();
                m_icon = GetIcon();
            }

            public override string GetIconText() => GetSeasonTime();
        }
    }
}
