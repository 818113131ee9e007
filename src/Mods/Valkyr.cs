using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Reads Loki the Valkyr through its public surface only; every member is looked up on its plugin's own assembly, so there is no compile-time reference. Its hairstyles and its hairstyle setting are read and written the mod's own way.
    /// </summary>
    public static class Valkyr
    {
        /// <summary>The mod's plugin GUID; it exposes none to read</summary>
        public const string Guid = "revel.lokivalkyr";

        static int _state = -1;
        static Func<PlayerCustomizaton, bool> _owns;
        static Type _panelT;
        static FieldInfo _current, _player, _panel, _style, _styles, _labels;
        static MethodInfo _set, _profileFor;
        /// <summary>
        /// Reused argument arrays avoid an allocation per call; this assumes calls come only from
        /// the main thread.
        /// </summary>
        static readonly object[] Args2 = new object[2];
        static readonly object[] Args1 = new object[1];

        /// <summary>True while the mod's own check says it owns this barber's hairstyles</summary>
        public static bool OwnsHair(PlayerCustomizaton pc)
        {
            if (!pc || !Bind())
                return false;
            // Any exception from the mod's check counts as not owning the hair.
            try { return _owns(pc); } catch { return false; }
        }

        /// <summary>The mod's own ColorPanel on this barber; null when the mod is absent</summary>
        public static Component PanelOf(PlayerCustomizaton pc) => pc && Bind() ? pc.GetComponent(_panelT) : null;

        /// <summary>The mod's panel GameObject</summary>
        public static GameObject NativePanel(PlayerCustomizaton pc)
        {
            Component panel = PanelOf(pc);
            return panel && _panel != null ? _panel.GetValue(panel) as GameObject : null;
        }

        /// <summary>The Valkyr ladder for the current character: its own styles and labels; false when the mod is absent or the character has none</summary>
        public static bool Styles(PlayerCustomizaton pc, List<int> styles, List<string> labels)
        {
            styles.Clear();
            labels.Clear();
            Component panel = PanelOf(pc);
            Player p = panel && _player != null ? _player.GetValue(panel) as Player : null;
            if (!p || _profileFor == null)
                return false;
            try
            {
                Args1[0] = p;
                object prof = _profileFor.Invoke(null, Args1);
                if (!(prof is { } obj) || !(_styles.GetValue(obj) is int[] st) || !(_labels.GetValue(obj) is string[] lb))
                    return false;
                // Style ids outside the labels array are dropped, so styles and labels stay the
                // same length and index-aligned.
                for (int i = 0; i < st.Length; i++)
                    if (st[i] >= 0 && st[i] < lb.Length)
                    {
                        styles.Add(st[i]);
                        labels.Add(lb[st[i]]);
                    }
                return styles.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>The hairstyle id of the mod's working state, for the page's highlight; -1 when absent</summary>
        public static int Style(PlayerCustomizaton pc)
        {
            Component c = PanelOf(pc);
            object s = c && _current != null ? _current.GetValue(c) : null;
            // Unboxes directly; the field must hold an int.
            return s == null ? -1 : (int)_style.GetValue(s);
        }

        /// <summary>Set the hairstyle the mod's own way, through its Appearance.Set</summary>
        public static void SetStyle(PlayerCustomizaton pc, int style)
        {
            Component c = PanelOf(pc);
            object a = c && _current != null ? _current.GetValue(c) : null;
            Player p = c && _player != null ? _player.GetValue(c) as Player : null;
            // Setting the same style again is skipped, so Appearance.Set runs only on a real
            // change.
            if (a == null || !p || (int)_style.GetValue(a) == style)
                return;
            // The working state is changed first, and then handed to Set, which applies it to the
            // player.
            _style.SetValue(a, style);
            Args2[0] = p;
            Args2[1] = a;
            _set.Invoke(null, Args2);
        }

        static bool Bind()
        {
            // -1 means not yet tried, 0 means failed and 1 means bound; a failure is never
            // retried.
            if (_state >= 0)
                return _state == 1;
            _state = 0;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || !info.Instance)
                return false;
            Assembly a = info.Instance.GetType().Assembly;
            _panelT = a.GetType("LokiValkyr.ColorPanel");
            Type app = a.GetType("LokiValkyr.Appearance");
            Type prof = a.GetType("LokiValkyr.BodyProfile");
            MethodInfo isV = _panelT != null ? AccessTools.Method(_panelT, "IsValkyr", new[] { typeof(PlayerCustomizaton) }) : null;
            // Only the check and the two types are required; the remaining members may bind as
            // null and are tested where they are used.
            if (isV == null || app == null || prof == null)
            {
                Plugin.Log.LogWarning("LokiValkyr found, but its hairstyle check is missing; the hairstyle pictures stay on for its body.");
                return false;
            }
            _owns = AccessTools.MethodDelegate<Func<PlayerCustomizaton, bool>>(isV);
            _current = AccessTools.Field(_panelT, "current");
            _player = AccessTools.Field(_panelT, "player");
            _panel = AccessTools.Field(_panelT, "panel");
            _style = AccessTools.Field(app, "HairStyle");
            _set = AccessTools.Method(app, "Set", new[] { typeof(Player), app });
            _profileFor = AccessTools.Method(prof, "For", new[] { typeof(Player) });
            _styles = AccessTools.Field(prof, "Styles");
            _labels = AccessTools.Field(prof, "HairLabels");
            _state = 1;
            Plugin.Log.LogInfo("LokiValkyr found: with its body the hairstyle pictures show its own hairstyles, and its appearance panel is drawn in the mod's style.");
            return true;
        }
    }
}
