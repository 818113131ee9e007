// Stand-in for Seasonality's plug-in (not the mod): it keeps its season status effect on the local
// player while a world runs.
using BepInEx;
using UnityEngine;

namespace Seasonality
{
    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "1.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        private static SeasonSE.SE_Season s_effect;

        private void Awake()
        {
            s_effect = ScriptableObject.CreateInstance<SeasonSE.SE_Season>();
            s_effect.name = "SE_Season";
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player || !EnvMan.instance) return;
            SEMan seman = player.GetSEMan();
            if (!seman.HaveStatusEffect(s_effect.NameHash())) seman.AddStatusEffect(s_effect);
        }
    }
}
