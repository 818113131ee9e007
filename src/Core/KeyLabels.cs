using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace LanlaNia.Core;

/// <summary>
///     Shows a single-key keyboard binding by its character when the game's own label is short. Punctuation keys become the
///     symbol they type, and letters and digits are shown in upper case.
/// </summary>
[HarmonyPatch(typeof(ZInput))]
public static class KeyLabels
{
    /// <summary>ZInput's button table.</summary>
    private static readonly
        AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>?>
        Buttons = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>?>("m_buttons");

    private struct Cached
    {
        public string? Path;
        public string? Label;
    }

    private static readonly Dictionary<string, Cached> Cache = new(64);

    private static readonly Dictionary<string, string> Symbols = new(16)
    {
        { "leftBracket", "[" }, { "rightBracket", "]" },
        { "backquote", "`" },
        { "backslash", "\\" }, { "slash", "/" }, { "semicolon", ";" }, { "quote", "'" },
        { "comma", "," }, { "period", "." }, { "minus", "-" }, { "equals", "=" }
    };

    /// <summary>The physical key a keyboard binding path means, or null when it is not a single known keyboard key.</summary>
    public static string? Physical(string? path)
    {
        const string Prefix = "<Keyboard>/";
        if (path is null || !path.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var Key = path.Substring(Prefix.Length);
        // Single letters and digits are shown in upper case, for example "<Keyboard>/q" gives "Q".
        // Other single characters pass through unchanged.
        if (Key.Length == 1) return char.IsLetterOrDigit(Key[0]) ? Key.ToUpperInvariant() : Key;
        return Symbols.TryGetValue(Key, out var S) ? S : null;
    }

    /// <summary>The character label for a button's current binding, if there is one.
    /// Reads the live InputAction, so a rebound key shows the key it has now.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ZInput.GetBoundKeyString))]
    private static void Bound(ZInput __instance, string? name, ref string __result)
    {
        // Only short game labels of one or two characters are replaced. Longer, descriptive labels
        // are left as they are.
        if (!Plugin.Active || name is null || __result is null || __result.Length is 0 or > 2) return;
        var B = Buttons(__instance);
        if (B is null || !B.TryGetValue(name, out var Def) || Def is null) return;
        var Action = Def.ButtonAction;
        // Buttons from this source, buttons with an explicit display name, and buttons with no
        // action keep the game's own label.
        if ((int)Def.Source == 180
            || Def.DisplayNameOverride is not null
            || Action is null) return;
        ReadOnlyArray<InputBinding> Bindings = Action.bindings;
        if (Bindings.Count == 0) return;
        var Path = Bindings[0].effectivePath;

        // The reference comparison is a quick path. A path equal in value to the cached one also
        // counts as unchanged, so the label is recomputed only when the binding changes.
        if (!Cache.TryGetValue(name, out var Hit) || !ReferenceEquals(Hit.Path, Path) && Hit.Path != Path)
        {
            // A null label is cached as well, so unknown keys are not looked up again until their
            // path changes.
            Hit = new Cached { Path = Path, Label = Physical(Path) };
            Cache[name] = Hit;
        }

        if (Hit.Label is not null && Hit.Label != __result)
            __result = Hit.Label;
    }
}
