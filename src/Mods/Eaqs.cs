using BepInEx.Bootstrap;
using LanlaNia.Core;
using LanlaNia.Hud;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Detects the Equipment and Quick Slots mod, which manages the player's inventory rows
    /// itself; while it is loaded this mod leaves the inventory to it.
    /// </summary>
    public static class Eaqs
    {
        public const string Guid = "exampleauthor.mods.equipmentandquickslots";

        /// <summary>
        /// The state is settled as soon as the mod is found, or as absent after frame 30 so a
        /// late-registering plugin is still seen.
        /// </summary>
        static int _state = -1; // presence cache: 0 absent, 1 present, -1 undecided
        static bool _told;

        public static bool On
        {
            get
            {
                if (_state >= 0)
                {
                    return _state == 1;
                }
                bool on = Chainloader.PluginInfos.ContainsKey(Guid);
                if (on || Time.frameCount > 30)
                {
                    _state = on ? 1 : 0;
                }
                // Warns in the log once per session, separate from the in-game notice shown by
                // Tell.
                if (on && !_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning(
                        "Equipment and Quick Slots detected: it manages the player's inventory rows itself (equipment and quick slots), the same job this mod does. "
                        + "This mod leaves the inventory to it — no extra rows, and the inventory, chest, crafting, tabs and hint panels stay vanilla; the rest of the interface works as usual. "
                        + "Keep one of the two mods for the inventory."
                    );
                }
                return on;
            }
        }
        static bool _logged;

        /// <summary>
        /// Shows once a notice that this mod's inventory stays inactive while Equipment and Quick
        /// Slots is loaded.
        /// </summary>
        public static void Tell(Player p)
        {
            // Shown once per session, on the first call with a live player while the other mod is
            // present.
            if (_told || !On || !p)
            {
                return;
            }
            _told = true;
            NoticeModal.Show(Loc.EaqsTitle, Loc.EaqsNotice);
        }
    }
}
