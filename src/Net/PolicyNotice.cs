/*
 * Shows one modal per server about what the server's policy allows. Check is called repeatedly and
 * sets _shown only once it has shown something, so it keeps retrying until the mode and policy are
 * known; Reset clears it for the next server. A server without the mod gets a short notice, a
 * locked policy gets the version message, and otherwise a bulleted list is built from Policy.Cur
 * with each value coloured through V.
 */
using System.Text;
using BepInEx;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Hud;

namespace LanlaNia.Net
{
    /// <summary>The rules of the road, shown once per server.</summary>
    public static class PolicyNotice
    {
        /// <summary>
        /// True once a notice has been shown for this server.
        /// </summary>
        static bool _shown;

        /// <summary>
        /// Clearing it lets Check show the notice again.
        /// </summary>
        public static void Reset() => _shown = false;

        /// <summary>
        /// Wraps a value in a rich-text colour tag.
        /// </summary>
        static string V(string s) => "<color=#E6C77C>" + s + "</color>";

        /// <summary>
        /// Off gives the off text; on formats the range rounded to a whole number, so 24.6 gives
        /// 25.
        /// </summary>
        static string Range(bool on, float m) =>
            !on ? V(Loc.SrvOff) : V(string.Format(Loc.SrvUpTo, Mathf.RoundToInt(m)));

        public static void Check()
        {
            // Waits until the plugin is active and a local player exists.
            if (_shown || !Plugin.Active || !(Object)Player.m_localPlayer) return;

            var mode = Policy.State;
            if (mode == Policy.Mode.NoMod)
            {
                // Marked before showing, so the notice appears only once.
                _shown = true;
                NoticeModal.Show(Loc.SrvNoModTitle, Loc.SrvFair + "\n\n" + Loc.SrvNoModBody);
                return;
            }
            // Any other mode shows nothing and leaves _shown false, so later calls try again.
            if (mode != Policy.Mode.Server) return;

            var p = Policy.Cur;
            // No policy yet: returns without marking, to retry later.
            if (p == null) return;
            _shown = true;

            if (p.Locked)
            {
                // Shows the server's version against the fixed version string.
                NoticeModal.Show(Loc.SrvLockedTitle,
                    string.Format(Loc.SrvLockedBody, V(Policy.ServerVersion), V("1.2.8")));
                return;
            }

            var sb = new StringBuilder(512);
            sb.Append(Loc.SrvFair).Append("\n\n").Append(Loc.SrvRulesBody).Append('\n');
            sb.Append("\n· ").Append(string.Format(Loc.SrvSlots, V(p.Slots.ToString())));
            sb.Append("\n· ").Append(string.Format(Loc.SrvCraft, Range(p.FromChests, p.ChestRange)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvBuild, Range(p.BuildFromChests, p.BuildRange)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvStack, Range(p.QuickStack, p.StackRange)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvRecipes, V(p.ShowAll ? Loc.SrvShown : Loc.SrvHidden)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvArea, Range(p.AreaPickup, p.AreaRange)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvQuick, V(p.QuickSlots.ToString())));
            // Zero action slots read as off.
            sb.Append("\n· ").Append(string.Format(Loc.SrvAction,
                V(p.ActionSlots > 0 ? p.ActionSlots.ToString() : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvKeys, V(p.KeySlots ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvWallet, V(p.Wallet ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvCoinWeight,
                V(p.CoinWeight ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvOre, Range(p.OreDetect, p.OreRange)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvSmelterAuto,
                V(p.SmelterAuto ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvLiveMarks,
                V(p.LiveMarks ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvCoords,
                V(p.Coordinates ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvHealthNumbers,
                V(p.HealthNumbers ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvChestPreview,
                V(p.ChestPreview ? Loc.SrvAllowed : Loc.SrvOff)));
            sb.Append("\n· ").Append(string.Format(Loc.SrvHoverTimers,
                V(p.HoverTimers ? Loc.SrvAllowed : Loc.SrvOff)));

            // The map marks, said only when the radar add-on is installed.
            Addons.Addon radar = Addons.Find("talmeVik.valheim.ui.radar");
            // The radar line appears only when that add-on is installed.
            if (radar != null && radar.Installed)
            {
                // MinimapOnly with range 99.6 and monsters off gives the range text for 100, then
                // the minimap text, then the no-monsters text.
                string r = p.Radar == Policy.RadarMode.Off
                    ? Loc.SrvOff : string.Format(Loc.SrvUpTo, Mathf.RoundToInt(p.RadarRange));
                if (p.Radar == Policy.RadarMode.MinimapOnly) r += ", " + Loc.SrvRadarMinimap;
                if (p.Radar != Policy.RadarMode.Off && !p.RadarMonsters) r += ", " + Loc.SrvRadarNoMonsters;
                sb.Append("\n· ").Append(string.Format(Loc.SrvRadar, V(r)));
            }

            // The footer closes the list.
            sb.Append("\n\n").Append(Loc.SrvFoot);
            NoticeModal.Show(Loc.SrvRulesTitle, sb.ToString());
        }
    }
}
