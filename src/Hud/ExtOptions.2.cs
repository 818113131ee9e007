/*
 * Mirrors a HUD element's options into string entries of the ModLook config section, plus a skin
 * entry when the element offers two or more skins. The constructor binds each entry, pushes the
 * saved value into the element and hooks both directions. Handlers sit in lists parallel by index,
 * so Release unhooks exactly what was hooked.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TalmeVik.API;
using LanlaNia.Core;

namespace LanlaNia.Hud
{
    /// <summary>
    /// Binds a mod's declared options and skins to player config entries, applies the saved
    /// skin, and keeps the two in step (an option changed elsewhere writes back; a skin
    /// change from the editor writes the config). Saved values that are rejected are reset.
    /// </summary>
    public sealed class ExtOptions
    {
        private const string Section = "ModLook";
        private const string SkinId = "@skin";

        private readonly HudElement _src;
        private readonly List<ConfigEntry<string>> _entries = new List<ConfigEntry<string>>(4);
        private readonly List<HudOption> _opts = new List<HudOption>(4);
        private readonly List<EventHandler> _onEntry = new List<EventHandler>(4);
        private readonly List<Action<HudOption>> _onOpt = new List<Action<HudOption>>(4);
        private ConfigEntry<string> _skin;
        private EventHandler _onSkinEntry;
        private Action<HudElement> _onSkin;

        public ExtOptions(HudElement src, string key)
        {
            _src = src;
            ConfigFile cfg = Prefs.Cfg;

            IReadOnlyList<HudOption> opts = src.Options;
            for (int i = 0; i < opts.Count; i++)
            {
                HudOption o = opts[i];
                ConfigEntry<string> e = cfg.Bind(Section, ExtElements.OptionKey(key, o.Id), o.Default,
                    $"Setting {o.Id} of the {src.Id} element of {src.Owner} (set it in the HUD editor).");
                // A saved value the option rejects is overwritten with the option's current value;
                // the second comparison skips that write if the option already holds the saved
                // value.
                if (e.Value != o.Value && !o.Set(e.Value) && e.Value != o.Value) e.Value = o.Value;

                // Runs on every config edit; writing e.Value here raises SettingChanged again, but
                // that re-entry stops because the two values then match.
                EventHandler onE = (_, __) => { if (e.Value != o.Value && !o.Set(e.Value) && e.Value != o.Value) e.Value = o.Value; };
                Action<HudOption> onO = x => { if (e.Value != x.Value) e.Value = x.Value; };
                e.SettingChanged += onE;
                o.Changed += onO;
                _entries.Add(e);
                _opts.Add(o);
                _onEntry.Add(onE);
                _onOpt.Add(onO);
            }

            // With fewer than two skins there is nothing to choose, so no skin entry is bound and
            // Release skips the skin unhooking.
            if (src.Skins.Count < 2) return;
            ConfigEntry<string> s = cfg.Bind(Section, key + "." + SkinId, "",
                $"Skin of the {src.Id} element of {src.Owner} (empty = the mod's first skin; set it in the HUD editor).");
            _skin = s;
            // An empty saved value means the first skin, so only a non-empty value the element
            // rejects is cleared.
            if (s.Value != src.Skin && !src.SetSkin(s.Value) && s.Value.Length > 0) s.Value = "";

            _onSkinEntry = (_, __) => { if (!src.SetSkin(s.Value) && s.Value.Length > 0 && s.Value != src.Skin) s.Value = ""; };
            _onSkin = x =>
            {
                // The first skin is stored as an empty string, the same as the default, so a
                // config left at its default follows the mod's first skin.
                string v = x.Skin == (x.Skins.Count > 0 ? x.Skins[0].Id : "") ? "" : x.Skin;
                if (s.Value != v) s.Value = v;
            };
            s.SettingChanged += _onSkinEntry;
            src.SkinChanged += _onSkin;
        }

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
            if (_skin == null) return;
            _skin.SettingChanged -= _onSkinEntry;
            _src.SkinChanged -= _onSkin;
            _skin = null;
        }
    }
}
