// Stand-in for Seasons' plug-in class Seasons.Seasons (not the mod): the world's season state, the
// name and icon of each season, and its season status effect kept on the local player.
using BepInEx;
using UnityEngine;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public class Seasons : BaseUnityPlugin
    {
        public static SeasonState seasonState;

        private static readonly Sprite[] s_icons = new Sprite[4];
        private static SE_Season s_effect;

        private void Awake()
        {
            seasonState = new SeasonState();
            for (int i = 0; i < s_icons.Length; i++)
            {
                s_icons[i] = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                s_icons[i].name = "season_" + (Season)i;
            }
            s_effect = ScriptableObject.CreateInstance<SE_Season>();
            s_effect.name = "Season";
        }

        // The season's effect stays on the local player while it is in a world.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player || !EnvMan.instance) return;
            SEMan seman = player.GetSEMan();
            if (!seman.HaveStatusEffect(s_effect.NameHash())) seman.AddStatusEffect(s_effect);
        }

        public static string GetSeasonName(Season season) => season.ToString();

        public static Sprite GetSeasonIcon(Season season) => s_icons[(int)season];
    }
}
