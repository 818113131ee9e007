using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Mods;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanlaNia.Core;

/// <summary>
///     Developer support for reloading the mod while the game keeps running. It tracks the UI objects the mod builds and keeps
///     shared tables alive across loads. It replays start-up postfixes for objects that already exist and removes the old copy's
///     objects and components. Switched off in this build: every entry point returns at once.
/// </summary>
public static class HotReload
{
    /// <summary>Set once the running copy has handed over and must stop doing per-frame work.</summary>
    public static bool Retiring;

    /// <summary>
    /// Constant false, so every entry point below returns before touching any state; the tables and
    /// lists stay empty in this build.
    /// </summary>
    public static bool On => false;

    private static readonly List<GameObject> Made = new(8192);
    private static int _prune = 16384;

    /// <summary>Remembers a built UI object so that a later teardown can remove it. Destroyed entries are pruned now and then.</summary>
    public static void Track(GameObject go)
    {
        if (!On) return;
        Made.Add(go);
        // Pruning only runs once the list reaches the threshold, so the cost of scanning for
        // destroyed objects is spread over many adds.
        if (Made.Count < _prune) return;
        Made.RemoveAll(static g => !g);
        // The next prune waits until the list doubles, with 16384 as the floor. If 9000 live
        // entries remain, the next prune comes at 18000 entries.
        _prune = Mathf.Max(16384, Made.Count * 2);
    }

    /// <summary>A table that outlives a reload, kept in the application domain under its name.</summary>
    public static Dictionary<string, T> Store<T>(string name)
    {
        if (!On) return new Dictionary<string, T>(64);
        var Key = "talmevik.hot." + name;
        // The domain's data slot survives loading a new copy of the assembly, so a reloaded copy
        // finds the same table. A value stored under this key with a different T is replaced by a
        // fresh table.
        if (AppDomain.CurrentDomain.GetData(Key) is not Dictionary<string, T> Table)
        {
            Table = new Dictionary<string, T>(64);
            AppDomain.CurrentDomain.SetData(Key, Table);
        }
        return Table;
    }

    /// <summary>A font asset already loaded under this name, or null.</summary>
    public static TMP_FontAsset? FindFont(string name)
    {
        if (!On) return null;
        foreach (var Font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            if (Font && Font.name == name) return Font;
        return null;
    }

    /// <summary>Switches the running copy off and lets the cursor and the HUD fall back to the game's own.</summary>
    public static void Retire()
    {
        if (!On) return;
        Retiring = true;
        // The flag is cleared before the cursor and HUD re-apply, so each of them sees the mod as
        // inactive and falls back to the game's own.
        Plugin.Active = false;
        CursorSkin.Apply();
        HudRoot.Apply();
    }

    /// <summary>
    ///     Runs every postfix on an Awake or Start method once for each object of the patched type that already exists, since those
    ///     objects started before the patches did.
    /// </summary>
    public static void Replay()
    {
        if (!On) return;
        var Replayed = 0;
        foreach (var Type in typeof(HotReload).Assembly.GetTypes())
        {
            Type? ClassTarget = null;
            string? ClassMethod = null;
            foreach (HarmonyPatch Attr in Type.GetCustomAttributes(typeof(HarmonyPatch), true))
            {
                // A method-level attribute overrides the class-level one below. Each part is kept
                // only where the attribute sets it, so the class can name the type while the
                // method names the member.
                ClassTarget = Attr.info.declaringType ?? ClassTarget;
                ClassMethod = Attr.info.methodName ?? ClassMethod;
            }

            const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var Method in Type.GetMethods(Flags))
            {
                // Harmony also treats a method named Postfix as a postfix without the attribute,
                // so both forms are counted.
                var IsPostfix = Method.GetCustomAttributes(typeof(HarmonyPostfix), false).Length != 0 || Method.Name == "Postfix";
                if (!IsPostfix) continue;

                var Target = ClassTarget;
                var TargetMethod = ClassMethod;
                foreach (HarmonyPatch Attr in Method.GetCustomAttributes(typeof(HarmonyPatch), true))
                {
                    Target = Attr.info.declaringType ?? Target;
                    TargetMethod = Attr.info.methodName ?? TargetMethod;
                }

                if (Target == null || (TargetMethod != "Awake" && TargetMethod != "Start")) continue;
                if (!typeof(Object).IsAssignableFrom(Target)) continue;

                var Parameters = Method.GetParameters();
                // Only postfixes that take no argument or just the instance can be replayed,
                // because there is no original call to supply other arguments from.
                if (Parameters.Length > 1) continue;
                if (Parameters.Length == 1 && Parameters[0].Name != "__instance") continue;

                foreach (var Existing in Object.FindObjectsByType(Target, FindObjectsSortMode.None))
                {
                    try
                    {
                        // Reflection wraps the postfix's own exception, so the log reports the
                        // inner message.
                        Method.Invoke(null, Parameters.Length == 1 ? new object[] { Existing } : new object[0]);
                        Replayed++;
                    }
                    catch (Exception Ex)
                    {
                        Plugin.Log.LogWarning($"TalmeVik UI: replaying {Target.Name}.{TargetMethod} failed: {Ex.InnerException?.Message}");
                    }
                }
            }
        }

        if (Replayed > 0) Plugin.Log.LogInfo($"TalmeVik UI: replayed {Replayed} start-up patches for objects that already exist.");
    }

    /// <summary>Removes every tracked UI object and every component of this assembly except <paramref name="self" />.</summary>
    public static void Teardown(Component self)
    {
        if (!On) return;
        var Removed = 0;
        try
        {
            EnchantHooks.Reset();
        }
        catch (Exception)
        {
        }

        // Objects are destroyed from the end backwards. Entries already destroyed, for example
        // along with a tracked parent, test false and are skipped.
        for (var i = Made.Count - 1; i >= 0; i--)
        {
            var Go = Made[i];
            if (!Go) continue;
            try
            {
                Object.DestroyImmediate(Go);
                Removed++;
            }
            catch (Exception)
            {
            }
        }
        Made.Clear();

        var Own = typeof(HotReload).Assembly;
        foreach (var Behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        {
            // The caller's own component is spared, so the code running the teardown is not
            // destroyed partway through.
            if (!Behaviour || Behaviour == self || Behaviour.GetType().Assembly != Own) continue;
            try
            {
                Object.DestroyImmediate(Behaviour);
            }
            catch (Exception)
            {
            }
        }

        // Plugin.Log is checked here because the log may not be set up when the teardown runs.
        if (Plugin.Log != null) Plugin.Log.LogInfo($"TalmeVik UI: hot reload, {Removed} UI objects removed.");
    }
}
