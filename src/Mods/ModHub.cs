/*
 * Coordinates the compatibility modules: Probe runs each module's detection once, and the Strip
 * methods unhook other mods' Harmony patches from stock methods while recording enough to apply
 * them again. Every removal is filed in the Stripped table under a group name; Restore reapplies
 * one group's patches under the Harmony id that originally owned them and then forgets the group.
 * Find and NameOf map BepInEx plugin records to instances and display names, and NameOf caches
 * names per assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    // other mods we cooperate with: each is probed once, and their patches can be stripped off
    // stock methods and put back later
    public static class ModHub
    {
        /// <summary>
        /// Makes Probe run once; later calls return at once.
        /// </summary>
        private static bool _probed;

        public static void Probe()
        {
            if (_probed)
                return;
            _probed = true;
            Backpacks.Probe();
            Quiver.Probe();
            Bbh.Probe();
            EpicLoot.Probe();
            Elite.Probe();
            Sls.Probe();
            Sr.Probe();
            Ves.Probe();
            Repair.Probe();
            RunicStorage.Probe();
            RunicCrafting.Probe();
            PlantTimers.Probe();
            // The modules handed Plugin.Harmony patch methods of other mods while probing.
            PlantEasily.Probe(Plugin.Harmony);
            OttoFuel.Probe(Plugin.Harmony);
            BiomeLords.Probe();
            Artisan.Probe();
            Recycle.Probe();
            Rnr.Probe();
            Runeforging.Probe();
            MagicSupremacy.Probe();
            Vnei.Probe();
            CraftyBoxes.Probe();
            PassivePowers.Probe(Plugin.Harmony);
            // Runs after every probe above, MagicSupremacy's included.
            if (Pov.On)
                Pov.Sync();
            Stackers.Probe(Plugin.Harmony);
            InputTweaks.Probe(Plugin.Harmony);
        }

        // a mod's instance and its type - null when the mod is not loaded
        public static Type Find(string guid, out object instance)
        {
            // Instance is null on every path that returns null.
            instance = null;
            BepInEx.PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info)
                || info.Instance == null)
                return null;
            instance = info.Instance;
            return info.Instance.GetType();
        }

        // "Multiple_Container_Tome" / "Magic_Supremacy" read better spaced
        public static string Pretty(string name)
        {
            // "Magic_Supremacy" becomes "Magic Supremacy"; null and names without an underscore
            // come back unchanged.
            return name == null || name.IndexOf('_') < 0 ? name : name.Replace('_', ' ');
        }

        // the mod an object belongs to by its assembly - null for game and engine classes
        private static readonly Dictionary<Assembly, string> AsmNames = new Dictionary<Assembly, string>(16);

        public static string NameOf(object component)
        {
            if (component == null) return null;
            var asm = component.GetType().Assembly;
            string name;
            // Null results are cached too, so game and engine assemblies are resolved once.
            if (AsmNames.TryGetValue(asm, out name))
                return name;
            name = null;
            // Game and Unity assemblies skip the plugin scan and map to null.
            if (asm != typeof(Player).Assembly && asm != typeof(UnityEngine.Object).Assembly)
                foreach (var pi in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    if (pi.Value.Instance != null && pi.Value.Instance.GetType().Assembly == asm)
                    {
                        // The first plugin whose instance type lives in this assembly names it.
                        name = Pretty(pi.Value.Metadata.Name);
                        break;
                    }
            AsmNames[asm] = name;
            return name;
        }

        /// <summary>
        /// Harmony instances created for foreign owner ids during Restore, one per id, reused
        /// across restores.
        /// </summary>
        private static readonly Dictionary<string, Harmony> Owners = new Dictionary<string, Harmony>(2);

        /// <summary>
        /// Everything needed to rebuild a HarmonyMethod in its original ordering: kind, priority,
        /// before/after lists and owner id.
        /// </summary>
        private struct StrippedPatch
        {
            public MethodBase Original;
            public MethodInfo PatchMethod;
            public HarmonyPatchType Type;
            public int Priority;
            public string[] Before, After;
            public string Owner;
        }

        // patches of a namespace are taken off a stock method, so ours run alone - each strip
        // remembers its owner, so a Restore puts it back under the same Harmony id
        private static readonly Dictionary<string, List<StrippedPatch>> Stripped =
            new Dictionary<string, List<StrippedPatch>>(4);

        /// <summary>
        /// The group defaults to the namespace, so a Restore with that namespace undoes these
        /// strips.
        /// </summary>
        public static void Strip(MethodBase original, string ns, string why, string group = null)
        {
            if (original == null)
                return;
            // GetPatchInfo gives null for a method nobody has patched.
            var info = Harmony.GetPatchInfo(original);
            if (info == null)
                return;
            if (group == null)
                group = ns;
            // Prefixes, postfixes and finalizers are checked; transpilers are left in place.
            foreach (var p in info.Prefixes) StripOne(original, p, ns, why, HarmonyPatchType.Prefix, group);
            foreach (var p in info.Postfixes) StripOne(original, p, ns, why, HarmonyPatchType.Postfix, group);
            foreach (var p in info.Finalizers) StripOne(original, p, ns, why, HarmonyPatchType.Finalizer, group);
        }

        // like Strip, but any patch living in the given assembly - for mods whose patch classes
        // sit outside a single namespace
        public static void StripAssembly(MethodBase original, Assembly asm, string label,
            string why, string group)
        {
            // The label stands in for the namespace in logs, and any: true skips the namespace
            // test in StripOne.
            if (original == null || asm == null)
                return;
            var info = Harmony.GetPatchInfo(original);
            if (info == null)
                return;
            foreach (var p in info.Prefixes)
                if (p.PatchMethod.DeclaringType?.Assembly == asm)
                    StripOne(original, p, label, why, HarmonyPatchType.Prefix, group, any: true);
            foreach (var p in info.Postfixes)
                if (p.PatchMethod.DeclaringType?.Assembly == asm)
                    StripOne(original, p, label, why, HarmonyPatchType.Postfix, group, any: true);
            foreach (var p in info.Finalizers)
                if (p.PatchMethod.DeclaringType?.Assembly == asm)
                    StripOne(original, p, label, why, HarmonyPatchType.Finalizer, group, any: true);
        }

        /// <summary>
        /// Takes off every patch, transpilers included, applied under the given Harmony owner id,
        /// except those whose declaring type keep accepts; returns how many were removed.
        /// </summary>
        public static int StripOwner(MethodBase original, string owner, Func<Type, bool> keep, string group)
        {
            if (original == null)
                return 0;
            var info = Harmony.GetPatchInfo(original);
            if (info == null)
                return 0;
            int count = 0;
            foreach (var p in info.Prefixes)
                if (Owned(p, owner, keep))
                {
                    Take(original, p, HarmonyPatchType.Prefix, group);
                    ++count;
                }
            foreach (var p in info.Postfixes)
                if (Owned(p, owner, keep))
                {
                    Take(original, p, HarmonyPatchType.Postfix, group);
                    ++count;
                }
            foreach (var p in info.Finalizers)
                if (Owned(p, owner, keep))
                {
                    Take(original, p, HarmonyPatchType.Finalizer, group);
                    ++count;
                }
            foreach (var p in info.Transpilers)
                if (Owned(p, owner, keep))
                {
                    Take(original, p, HarmonyPatchType.Transpiler, group);
                    ++count;
                }
            return count;
        }

        // strips owner patches whose handler matches a predicate - for mods that put their
        // patches in the same owner and namespace as the rest of themselves
        public static int StripMethods(MethodBase original, string owner, Func<MethodInfo, bool> pick,
            string group)
        {
            // Only prefixes and postfixes of the owner are considered, and pick judges each
            // handler method.
            var info = original != null ? Harmony.GetPatchInfo(original) : null;
            if (info == null)
                return 0;
            int count = 0;
            foreach (var p in info.Prefixes)
                if (p.owner == owner && p.PatchMethod != null && pick(p.PatchMethod))
                {
                    Take(original, p, HarmonyPatchType.Prefix, group);
                    ++count;
                }
            foreach (var p in info.Postfixes)
                if (p.owner == owner && p.PatchMethod != null && pick(p.PatchMethod))
                {
                    Take(original, p, HarmonyPatchType.Postfix, group);
                    ++count;
                }
            return count;
        }

        private static bool Owned(Patch p, string owner, Func<Type, bool> keep)
        {
            // A true result from keep spares the patch.
            return p.owner == owner && p.PatchMethod != null
                && !keep(p.PatchMethod.DeclaringType);
        }

        private static void Take(MethodBase original, Patch p, HarmonyPatchType type, string group)
        {
            // Harmony unpatches by patch method, so Plugin.Harmony can remove a patch applied
            // under another id.
            Plugin.Harmony.Unpatch(original, p.PatchMethod);
            List<StrippedPatch> list;
            if (!Stripped.TryGetValue(group, out list))
                Stripped[group] = list = new List<StrippedPatch>(64);
            list.Add(new StrippedPatch
            {
                Original = original,
                PatchMethod = p.PatchMethod,
                Type = type,
                Priority = p.priority,
                Before = p.before,
                After = p.after,
                Owner = p.owner
            });
        }

        private static void StripOne(MethodBase original, Patch p, string ns, string why,
            HarmonyPatchType type, string group, bool any = false)
        {
            var t = p.PatchMethod.DeclaringType;
            // A patch qualifies when its type's namespace equals ns or lies below it: with ns
            // "Foo", "Foo.Bar" matches but "FooBar" does not.
            if (!any && (t == null || t.Namespace == null
                || (t.Namespace != ns && !t.Namespace.StartsWith(ns + "."))))
                return;
            Plugin.Harmony.Unpatch(original, p.PatchMethod);
            List<StrippedPatch> list;
            if (!Stripped.TryGetValue(group, out list))
                Stripped[group] = list = new List<StrippedPatch>(4);
            list.Add(new StrippedPatch
            {
                Original = original,
                PatchMethod = p.PatchMethod,
                Type = type,
                Priority = p.priority,
                Before = p.before,
                After = p.after,
                Owner = p.owner
            });
            // Each removal is logged with the caller's reason.
            Plugin.Log.LogInfo(ns + " patch on " + original.DeclaringType?.Name + "." + original.Name
                + " removed: " + why);
        }

        private static Harmony OwnerOf(string id)
        {
            // An empty id or our own id maps to the plugin's Harmony; any other id gets its own
            // instance, created once.
            if (string.IsNullOrEmpty(id) || id == Plugin.Harmony.Id)
                return Plugin.Harmony;
            Harmony h;
            if (!Owners.TryGetValue(id, out h))
                Owners[id] = h = new Harmony(id);
            return h;
        }

        // puts the stripped patches back - call when the relevant mod is disabled, since stripping
        // is something Harmony cannot undo on its own
        public static void Restore(string group)
        {
            List<StrippedPatch> list;
            // An unknown group, or one already restored, is a no-op.
            if (!Stripped.TryGetValue(group, out list))
                return;
            foreach (var s in list)
            {
                // Priority and before/after are reapplied so the patch takes its old place among
                // the others.
                var hm = new HarmonyMethod(s.PatchMethod) { priority = s.Priority,
                    before = s.Before, after = s.After };
                // Reapplying under the recorded owner keeps the patch attributed to the mod that
                // first applied it.
                var h = OwnerOf(s.Owner);
                switch (s.Type)
                {
                    case HarmonyPatchType.Prefix: h.Patch(s.Original, hm, null, null, null); break;
                    case HarmonyPatchType.Postfix: h.Patch(s.Original, null, hm, null, null); break;
                    case HarmonyPatchType.Finalizer: h.Patch(s.Original, null, null, null, hm); break;
                    case HarmonyPatchType.Transpiler: h.Patch(s.Original, null, null, hm, null); break;
                }
                // Per-patch messages are logged only for groups of fewer than 8 entries, so large
                // groups do not flood the log.
                if (list.Count < 8)
                    Plugin.Log.LogInfo(group + " patch on " + s.Original.DeclaringType?.Name + "."
                        + s.Original.Name + " restored.");
            }
            // Forgetting the group makes a second Restore a no-op and lets a later strip start a
            // fresh list.
            Stripped.Remove(group);
        }
    }
}
