/*
 * The language selector's next and previous steps pass over languages that share a name with a
 * loaded BepInEx plugin and have an unresolved label. IsFake decides the verdict for each language
 * string and caches it. Skip walks the language list in the requested direction until it reaches a
 * language that is not fake. The set of plugin names is built once, on first need, from the
 * chainloader.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
namespace LanlaNia.Patches
{
    // Languages named after a loaded mod that have no localized label are skipped
    // when cycling through the language list.
    [HarmonyPatch]
    public static class LanguagePatches
    {
        /// <summary>
        /// Verdict cache keyed by language string; entries are only ever added, so a verdict stays
        /// fixed for the session.
        /// </summary>
        static readonly Dictionary<string, bool> Fake = new Dictionary<string, bool>(8);
        static HashSet<string> _mods;

        public static bool IsFake(Localization loc, string lang)
        {
            if (string.IsNullOrEmpty(lang)) return false;
            if (Fake.TryGetValue(lang, out bool fake)) return fake;
            if (_mods == null)
            {
                _mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Metadata == null) continue;
                    _mods.Add(info.Metadata.Name);
                    // Both the plain name and its underscore form are stored, with case ignored,
                    // so a plugin named "Some Mod" also matches the language "some_mod".
                    _mods.Add(info.Metadata.Name.Replace(' ', '_'));
                }
            }
            string label = loc.Localize("$language_" + lang.ToLower());
            // A label starting with '[' counts as missing, and only languages that match a plugin
            // name can ever be fake.
            fake = _mods.Contains(lang) && label.StartsWith("[");
            Fake[lang] = fake;
            return fake;
        }

        static string Skip(Localization loc, string lang, int step)
        {
            if (!Plugin.Active || !IsFake(loc, lang)) return lang;

            List<string> langs = loc.GetLanguages();
            int i = langs.IndexOf(lang);
            if (i < 0) return lang;
            // At most Count steps are taken, so if every language is fake the original result
            // comes back. Adding Count before the modulo keeps the index non-negative for step -1:
            // from index 0 in a list of 5, (0 - 1 + 5) % 5 = 4.
            for (int tried = 0; tried < langs.Count; tried++)
            {
                i = (i + step + langs.Count) % langs.Count;
                if (!IsFake(loc, langs[i])) return langs[i];
            }
            return lang;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.GetNextLanguage))]
        static void Next(Localization __instance, ref string __result) => __result = Skip(__instance, __result, 1);

        [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.GetPrevLanguage))]
        static void Prev(Localization __instance, ref string __result) => __result = Skip(__instance, __result, -1);
    }
}
