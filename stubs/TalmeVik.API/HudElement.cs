// Small working replacement for the shared TalmeVik API (not the published assembly): one panel a mod put on the HUD, with the options
// and skins it offers; the host places it, styles it (Style, then Restyle) and reports Placed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    public class HudElement
    {
        public string Owner { get; }
        public string Id { get; }
        public RectTransform Rect { get; }
        internal bool Gone;
        public bool Alive => !Gone && Rect != null;
        // The mod is showing something now (the host doesn't fade it out).
        public bool Busy { get; set; }
        // The host placed it somewhere of the player's choosing.
        public bool Placed { get; set; }
        public HudStyle Style { get; } = new HudStyle();

        string _title;
        public string Title
        {
            get => _title;
            set { if (_title == value) return; _title = value; HudElements.Changed(this); }
        }

        HudLooks _looks;
        public HudLooks Looks
        {
            get => _looks;
            set { if (_looks == value) return; _looks = value; HudElements.Changed(this); }
        }

        readonly List<HudOption> _options = new List<HudOption>(4);
        readonly List<HudSkin> _skins = new List<HudSkin>(2);
        public IReadOnlyList<HudOption> Options => _options;
        public IReadOnlyList<HudSkin> Skins => _skins;
        public string Skin { get; private set; } = "";

        public event Action<HudElement> SkinChanged;
        // Raised by Restyle: the host changed Style.
        public event Action<HudElement> Restyled;

        internal HudElement(string owner, string id, string title, RectTransform rect)
        {
            Owner = owner; Id = id; _title = title; Rect = rect;
        }

        // "" is the first skin; an id it doesn't offer is refused.
        public bool SetSkin(string id)
        {
            if (string.IsNullOrEmpty(id)) id = _skins.Count > 0 ? _skins[0].Id : "";
            else if (!_skins.Exists(s => s.Id == id)) return false;
            if (Skin == id) return true;
            Skin = id;
            SkinChanged?.Invoke(this);
            return true;
        }

        public void Restyle() => Restyled?.Invoke(this);

        public void AddSkin(string id, Func<string> name)
        {
            _skins.Add(new HudSkin(id, name));
            if (_skins.Count == 1) Skin = id;
            HudElements.Changed(this);
        }

        public HudOption AddChoice(string id, Func<string> title, Func<string[]> names, int def) =>
            Add(new HudOption(HudOptionKind.Choice, id, title, def.ToString(System.Globalization.CultureInfo.InvariantCulture)) { NamesOf = names });

        public HudOption AddToggle(string id, Func<string> title, bool def) =>
            Add(new HudOption(HudOptionKind.Toggle, id, title, def ? "true" : "false"));

        public HudOption AddSlider(string id, Func<string> title, float min, float max, float step, float def, Func<float, string> fmt) =>
            Add(new HudOption(HudOptionKind.Number, id, title, HudOption.Num(Mathf.Clamp(def, min, max))) { Min = min, Max = max, Step = step, Shown = fmt });

        public HudOption AddColor(string id, Func<string> title, Color def) =>
            Add(new HudOption(HudOptionKind.Colour, id, title, HudOption.Hex(def)));

        HudOption Add(HudOption o)
        {
            _options.Add(o);
            HudElements.Changed(this);
            return o;
        }
    }
}
