using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>An extension element's own <c>HudOption</c> knobs, each bound to a
    /// config entry. Writing the config entry writes the option and back, whoever
    /// moved last. Also the element's look (<c>HudElement.Skins</c>), once a mod
    /// actually registered alternatives.</summary>
    public sealed class ExtOptions
    {
        /// <summary>
        /// Every option and the skin of every extension element share this one config section, kept
        /// apart only by key.
        /// </summary>
        private const string Section = "ModLook";

        /// <summary>Per element, so two elements of one mod don't share a key.</summary>
        public ExtOptions(HudElement src, string key)
        {
            _src = src;
            ConfigFile f = Prefs.Cfg;
            IReadOnlyList<HudOption> all = src.Options;
            for (int i = 0; i < all.Count; i++)
            {
                HudOption o = all[i];
                ConfigEntry<string> e = f.Bind(Section, ExtElements.OptionKey(key, o.Id), o.Default,
                    "Setting " + o.Id + " of the " + src.Id + " element of " + src.Owner
                    + " (set it in the HUD editor).");
                // The file's value is applied to the option first. If the option refuses it and
                // still differs, the file gets the option's value, so a refused value doesn't stay
                // in the file.
                if (e.Value != o.Value && !o.Set(e.Value) && e.Value != o.Value)
                {
                    e.Value = o.Value;
                }
                // Both handlers write only on a difference, so the entry and the option don't
                // bounce a change back and forth.
                EventHandler onEntry = (_, __) =>
                {
                    if (e.Value != o.Value && !o.Set(e.Value) && e.Value != o.Value)
                    {
                        e.Value = o.Value;
                    }
                };
                Action<HudOption> onOpt = x =>
                {
                    if (e.Value != x.Value)
                    {
                        e.Value = x.Value;
                    }
                };
                e.SettingChanged += onEntry;
                o.Changed += onOpt;
                // The four lists share indexes, so Release can unhook each entry and option from
                // its own handler.
                _entries.Add(e);
                _opts.Add(o);
                _onEntry.Add(onEntry);
                _onOpt.Add(onOpt);
            }
            // With fewer than two skins there is nothing to choose: no skin entry is bound and
            // _skin stays null.
            if (src.Skins.Count < 2)
            {
                return;
            }
            /* The look is a setting like the others, kept in step both ways.
             * Empty is the mod's first skin, so a mod can change which one
             * that is between versions. */
            ConfigEntry<string> g = f.Bind(Section, key + ".@skin", "",
                "Skin of the " + src.Id + " element of " + src.Owner
                + " (empty = the mod's first skin; set it in the HUD editor).");
            _skin = g;
            // A stored id the element won't take is reset to empty, which means back to the first
            // skin.
            if (g.Value != src.Skin && !src.SetSkin(g.Value) && g.Value.Length > 0)
            {
                g.Value = "";
            }
            _onSkinEntry = (_, __) =>
            {
                if (!src.SetSkin(g.Value) && g.Value.Length > 0 && g.Value != src.Skin)
                {
                    g.Value = "";
                }
            };
            _onSkin = x =>
            {
                // The first skin is stored as empty. With skins a and b, a is written as "" and b
                // as "b".
                string v = x.Skin == (x.Skins.Count > 0 ? x.Skins[0].Id : "") ? "" : x.Skin;
                if (g.Value != v)
                {
                    g.Value = v;
                }
            };
            g.SettingChanged += _onSkinEntry;
            src.SkinChanged += _onSkin;
        }

        private readonly HudElement _src;
        private readonly List<ConfigEntry<string>> _entries = new List<ConfigEntry<string>>(4);
        private readonly List<HudOption> _opts = new List<HudOption>(4);
        private readonly List<EventHandler> _onEntry = new List<EventHandler>(4);
        private readonly List<Action<HudOption>> _onOpt = new List<Action<HudOption>>(4);
        private const string SkinId = "@skin";
        private ConfigEntry<string> _skin;
        private EventHandler _onSkinEntry;
        private Action<HudElement> _onSkin;

        /// <summary>Stop following the options. What's in the file stays, for
        /// when the mod's back.</summary>
        public void Release()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].SettingChanged -= _onEntry[i];
                _opts[i].Changed -= _onOpt[i];
            }
            _entries.Clear();
            _opts.Clear();
            _onEntry.Clear();
            _onOpt.Clear();
            // Null when no skin entry was bound or it was already released, so a second Release
            // does nothing.
            if (_skin != null)
            {
                _skin.SettingChanged -= _onSkinEntry;
                _src.SkinChanged -= _onSkin;
                _skin = null;
            }
        }
    }
}
