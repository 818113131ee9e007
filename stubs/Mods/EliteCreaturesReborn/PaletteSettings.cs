// Stand-in for Elite Creatures Reborn's EliteCreaturesReborn.Config.PaletteSettings (not the mod):
// the colour of each trait, a setting in HTML colour notation.
using System.Collections.Generic;
using BepInEx.Configuration;
using EliteCreaturesReborn.Traits;
using UnityEngine;

namespace EliteCreaturesReborn.Config
{
    public static class PaletteSettings
    {
        static readonly Dictionary<Trait, ConfigEntry<string>> Colours = new Dictionary<Trait, ConfigEntry<string>>();
        static readonly Dictionary<Trait, string> Defaults = new Dictionary<Trait, string>
        {
            { Trait.Swift, "#F2E14C" }, { Trait.Armored, "#9AA4AE" }, { Trait.Burning, "#F0602A" },
            { Trait.Frozen, "#7FD3F5" }, { Trait.Venomous, "#6BD04A" }, { Trait.Shocking, "#B07CF2" },
        };

        internal static void Bind(ConfigFile config)
        {
            foreach (KeyValuePair<Trait, string> d in Defaults)
                Colours[d.Key] = config.Bind("Palette", d.Key.ToString(), d.Value, "The colour of the " + d.Key + " trait's stars.");
        }

        // The trait's colour; white where the setting isn't a colour.
        public static Color Of(Trait trait)
        {
            return ColorUtility.TryParseHtmlString(Colours[trait].Value, out Color c) ? c : Color.white;
        }
    }
}
