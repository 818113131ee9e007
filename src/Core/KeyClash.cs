using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Core;

/// <summary>
///     Every other binding of a shortcut's key. It covers the hotbar digits and the game's own buttons that are bound to the same
///     keyboard path. It is used to warn that a key is already taken.
/// </summary>
public static class KeyClash
{
    private static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>?>
        Buttons = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>?>("m_buttons");

    /// <summary>
    ///     ZInput's own conversion from a key code to its input path, resolved by name. It is null where the method does not exist,
    ///     and then no clash is reported.
    /// </summary>
    private static readonly Func<KeyCode, bool, string?>? ToPath = Bind();

    private static Func<KeyCode, bool, string?>? Bind()
    {
        // Looked up by name with this exact signature. If the game has no such method, the
        // conversion stays null and no clash is ever reported.
        var M = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", [typeof(KeyCode), typeof(bool)]);
        return M == null ? null : AccessTools.MethodDelegate<Func<KeyCode, bool, string?>>(M);
    }

    private static readonly StringBuilder Sb = new(64);

    /// <summary>
    ///     Null when nothing else holds the key. Otherwise it is the highlighted, comma-separated names of whatever else uses it.
    /// </summary>
    public static string? Of(KeyboardShortcut K)
    {
        var Main = K.MainKey;
        if (Main == KeyCode.None) return null;
        // The builder is shared and static, so this method is not reentrant. Each call clears it
        // before use.
        Sb.Length = 0;
        if (Main is >= KeyCode.Alpha1 and <= KeyCode.Alpha8)
            Add(string.Format(Loc.KeyHotbar, (int)(Main - KeyCode.Alpha1 + 1)));

        // ZInput's own button table, compared by the effective action path of each button against the path ZInput gives this key.
        // No table or no conversion means no warning, never a guessed one.
        var I = ZInput.instance;
        var B = I != null ? Buttons(I) : null;
        string? Path = null;
        if (B != null && ToPath != null)
        {
            // A failing conversion is treated as having no path, so no button warning is shown for
            // this key.
            try { Path = ToPath(Main, false); } catch { Path = null; }
        }

        if (!string.IsNullOrEmpty(Path))
            foreach (var Entry in B!)
            {
                // gamepad buttons are not keyboard shortcuts
                if (Entry.Key.StartsWith("Joy", StringComparison.Ordinal)) continue;
                string? Effective;
                try
                {
                    // The argument true asks for the effective path, so a player's rebinding is
                    // what gets compared. A button whose path cannot be read is skipped.
                    Effective = Entry.Value.GetActionPath(true);
                }
                catch
                {
                    continue;
                }
                if (Effective != null && string.Equals(Effective, Path, StringComparison.OrdinalIgnoreCase)) Add(Name(Entry.Key));
            }
        return Sb.Length > 0 ? Sb.ToString() : null;
    }

    private static void Add(string S)
    {
        if (Sb.Length > 0) Sb.Append(", ");
        // TextMeshPro rich-text tags highlight each name in the same colour.
        Sb.Append("<b><color=#E6C77C>").Append(S).Append("</color></b>");
    }

    /// <summary>The button's own localized name, falling back to the raw id.</summary>
    private static string Name(string Button)
    {
        Localization? L = Localization.instance;
        if (L == null) return Button;
        var Name = L.Localize($"$settings_{Button.ToLowerInvariant()}");
        return !string.IsNullOrEmpty(Name) && Name[0] != '[' ? Name : Button; // an unknown key localizes to its own bracketed id
    }
}
