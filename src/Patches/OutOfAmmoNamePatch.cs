using System;
using HarmonyLib;
using LanlaNia.Core;
namespace LanlaNia.Patches
{
    // An out-of-ammo message may carry a bare item name; turn it into an item key when one exists.
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    public static class OutOfAmmoNamePatch
    {
        const string Prefix = "$msg_outof ";

        /// <summary>
        /// A bare name becomes an item key only if that key localizes; otherwise mead gets its own
        /// text and other names stay as given.
        /// </summary>
        static void Prefix_(ref string msg)
        {
            if (msg == null || !msg.StartsWith(Prefix, StringComparison.Ordinal)) return;
            string item = msg.Substring(Prefix.Length);
            if (item.Length == 0 || item[0] == '$') return; // already a key

            string key = "$item_" + item.ToLowerInvariant();
            string loc = Localization.instance.Localize(key);
            // A result starting with a bracket is treated as an unresolved key.
            msg = Prefix + (loc.Length > 0 && loc[0] != '['
                ? key
                : string.Equals(item, "mead", StringComparison.OrdinalIgnoreCase) ? Loc.AmmoMead : item);
        }
        [HarmonyPrefix]
        static void Pre(ref string msg)  => Prefix_(ref msg);
    }
}
