// Stand-in for Seasons' SE_Season (not the mod): the status effect that names the current season
// with its icon and shows the days left in it.
using System;

namespace Seasons
{
    public class SE_Season : StatusEffect
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Season season = Seasons.seasonState.GetCurrentSeason();
            m_name = Seasons.GetSeasonName(season);
            m_icon = Seasons.GetSeasonIcon(season);
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            UpdateStatusEffect(0f);
        }

        public override string GetIconText()
        {
            SeasonState state = Seasons.seasonState;
            return (int)Math.Floor(state.GetTimeToCurrentSeasonEnd() / Math.Max(1.0, state.GetDayLengthInSeconds())) + "d";
        }
    }
}
