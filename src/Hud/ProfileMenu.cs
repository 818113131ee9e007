/*
 * Builds and runs a popup for HUD profiles: a name field with a save button, an author field, a
 * scrolling list of built-in presets and saved profiles, and export, import and revert buttons.
 * Show fills the list. Tick fades and slides the panel each frame and closes it on a click
 * outside, while Close only starts the fade-out. Each apply path captures the current settings
 * into _before, applies, then goes through Done. Done marks the active profile, raises Applied and
 * Toast, and rebuilds the list at its old scroll offset. Revert restores that capture once.
 */
using System;
using System.Collections.Generic;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.Hud {
    public sealed class ProfileMenu {
        /// <summary>
        /// Pixel sizes: panel width, plain row height, height of preset rows that carry a
        /// description, section header height, cap on the visible list height beyond which the list
        /// scrolls, edge padding, and width of the author label.
        /// </summary>
        const float W = 460f, RowH = 34f, TallH = 50f, HeadH = 26f, MaxH = 400f, Pad = 12f, AuthorLabelW = 70f;

        /// <summary>
        /// Opaque panel box with a brass outline, shared by every instance.
        /// </summary>
        static readonly BoxStyle Solid = new BoxStyle(10, Palette.Rgba(29, 24, 21, 1), Palette.Rgba(19, 15, 12, 1),
            Palette.BrassLine32, 1f);
        /// <summary>
        /// Text styles are static and filled by the first constructor call, so later menus reuse
        /// them.
        /// </summary>
        static TextStyle _item, _head, _sub, _by;
        readonly RectTransform _pop;
        readonly CanvasGroup _group;
        readonly SearchBox _name, _author;
        readonly TextMeshProUGUI _authorLabel;
        readonly List<GameObject> _rows = new List<GameObject>(24);
        readonly ScrollBox _scroll;
        readonly GoldButton _save, _export, _import, _revert;
        public Action<string> Toast;
        public Action Applied;
        public RectTransform Button;
        Vector2 _anchor;
        bool _above;
        /// <summary>
        /// Settings captured before the last apply; null when there is nothing to revert, which
        /// also disables the revert button.
        /// </summary>
        Dictionary<string, string> _before;
        bool _open;
        /// <summary>
        /// Open/close animation progress from 0 (hidden) to 1 (shown), stepped in Tick.
        /// </summary>
        float _t;
        /// <summary>
        /// _confirm names the saved profile whose delete button is armed for a second click; _lang
        /// is the Loc.Stamp the labels were last set for.
        /// </summary>
        string _confirm, _lang;
        public RectTransform Pop => _pop;
        public bool Open => _open;

        public ProfileMenu(RectTransform host) {
            if (_item == null) {
                _item = TextStyle.Medium(14f, Palette.Linen);
                _head = TextStyle.Display(11f, Palette.Gold, 3f);
                _sub = TextStyle.Body(Pad, Palette.Ash);
                _by = TextStyle.Medium(11.5f, Palette.Brass);
            }

            // Starts 300 tall; Refill sets the real height once the list is built.
            _pop = Ui.Place(Ui.Node(host, "profiles"), 0f, 0f, 0f, 0f, W, 300f);
            Ui.Panel(_pop, Skin.Sliced(48, Solid), Solid, true);
            _group = _pop.gameObject.AddComponent<CanvasGroup>();
            // A clear image that takes raycasts, so clicks on empty parts of the panel land on it
            // instead of on whatever lies behind.
            Ui.Img(_pop, null, Palette.Clear).raycastTarget = true;

            _name = new SearchBox(_pop, "name", W - 140f, null);
            _name.Root.anchoredPosition = new Vector2(Pad, -12f);
            _save = new GoldButton(_pop, "save", 104f, SaveCurrent, 32);
            _authorLabel = Ui.Text(Ui.TL(_pop, "authorLabel", Pad, 52f, AuthorLabelW, 32f),
                TextStyle.Medium(13f, Palette.Ash), TextAlignmentOptions.MidlineLeft);
            _author = new SearchBox(_pop, "author", W - Pad * 2f - AuthorLabelW, null);
            _author.Root.anchoredPosition = new Vector2(Pad + AuthorLabelW, -52f);
            _author.SetLimit(24);
            Ui.Place(_save.Root, 1f, 1f, -Pad, -Pad, 104f, 32f);
            _scroll = new ScrollBox(_pop, "list", W - Pad * 2f, RowH, 68f);

            // Three equal buttons with two 8-pixel gaps: (460 - 24 - 16) / 3 = 140 each, placed
            // again in Refill below the list.
            float bw = (W - Pad * 2f - 16f) / 3f;
            _export = new GoldButton(_pop, "export", bw, Export, 34, true, TextStyles.Key);
            _import = new GoldButton(_pop, "import", bw, Import, 34, true, TextStyles.Key);
            _revert = new GoldButton(_pop, "revert", bw, Revert, 34, true, TextStyles.Key);

            // Hidden until Show; position and size come from Dock and Refill.
            _pop.gameObject.SetActive(false);
        }

        void Labels() {
            // Relabels only when the language stamp has changed since the labels were last set.
            if (_lang == Loc.Stamp) return;
            _lang = Loc.Stamp;
            _name.SetPlaceholder(Loc.HudProfName);
            _authorLabel.text = Loc.HudProfAuthor;
            _save.SetLabel(Loc.HudProfSave);
            _export.SetLabel(Loc.HudProfExport);
            _import.SetLabel(Loc.HudProfImport);
            _revert.SetLabel(Loc.HudProfRevert);
        }

        public void Toggle() {
            if (_open) Close();
            else Show();
        }

        void Show() {
            _open = true;
            Labels();
            _pop.gameObject.SetActive(true);
            _pop.SetAsLastSibling();
            _group.blocksRaycasts = true;
            // Alpha is reset only when fully closed, so reopening mid-fade continues from the
            // current alpha instead of flashing.
            if (_t <= 0f) _group.alpha = 0f;
            _name.Clear();
            // Reloads the stored author; the character name shows as the placeholder when the
            // field is empty.
            _author.SetText(Prefs.HudAuthor.Value);
            _author.SetPlaceholder(Profiles.Character());
            _name.Focus();
            Refill();
        }

        // Persist the author as it stands, kept or not, so it survives the next open.
        void KeepAuthor() {
            string clipped = Profiles.Clip(_author.Text);
            if (Prefs.HudAuthor.Value != clipped) Prefs.HudAuthor.Value = clipped;
        }

        /// <summary>
        /// Returns false when already closed, so callers can tell whether a close happened. The
        /// panel stays active and fades out in Tick, which deactivates it at zero. Raycasts are
        /// turned off at once, so the fading panel takes no clicks.
        /// </summary>
        public bool Close() {
            if (!_open) return false;
            _open = false;
            _confirm = null;
            _name.Blur();
            _author.Blur();
            KeepAuthor();
            _group.blocksRaycasts = false;
            return true;
        }

        /// <summary>
        /// Rebuilds every list row and lays out the panel again; keep restores the previous scroll
        /// offset instead of jumping to the top.
        /// </summary>
        void Refill(bool keep = false) {
            float saved = _scroll.Offset;
            // The offset is read before the old rows go, since the list is rebuilt from scratch.
            for (int i = 0; i < _rows.Count; i++) UnityEngine.Object.Destroy(_rows[i]);
            _rows.Clear();

            var y = 0f;
            Head(Loc.HudProfBuiltin, ref y);
            for (int i = 0; i < Profiles.PresetIds.Length; i++) {
                // id is declared inside the loop body so each click closure captures its own value
                // rather than one shared variable.
                string id = Profiles.PresetIds[i];
                Row(PresetName(id), PresetDesc(id), "talmeVik", TallH, ref y, () => ApplyPreset(id), null);
            }

            var saved2 = Profiles.Saved();
            // The saved-profiles header appears only when at least one saved profile exists.
            if (saved2.Count > 0) Head(Loc.HudProfSaved, ref y);
            for (int i = 0; i < saved2.Count; i++) {
                string n = saved2[i];
                // Saved rows get a delete action; preset rows pass null and so have no delete
                // button.
                Row(n, null, Profiles.AuthorOf(n), RowH, ref y, () => ApplySaved(n), () => Delete(n));
            }

            // The running y is the full content height. Example: a header (26) plus three presets
            // (3 × 50) gives y = 176, so the buttons sit at 94 + 176 + 10 = 280 and the panel is
            // 280 + 34 + 12 = 326 tall. When y is above 400 the visible list stops at 400 and the
            // rest scrolls.
            float listH = Mathf.Min(y, MaxH);
            const float top = 94f; // below the name field, the author line, and its gap
            _scroll.Place(Pad, top, W - Pad * 2f, listH, 0f);
            _scroll.SetContentHeight(y);
            if (keep) _scroll.Restore(saved); else _scroll.ScrollTop();

            float row = top + listH + 10f;
            float bw = (W - Pad * 2f - 16f) / 3f;
            Ui.Place(_export.Root, 0f, 1f, Pad, -row, bw, RowH);
            Ui.Place(_import.Root, 0f, 1f, Pad + bw + 8f, -row, bw, RowH);
            Ui.Place(_revert.Root, 0f, 1f, Pad + (bw + 8f) * 2f, -row, bw, RowH);
            // Revert is available only while a capture from an earlier apply exists.
            _revert.SetEnabled(_before != null);

            _pop.sizeDelta = new Vector2(W, row + RowH + Pad);
        }

        static string PresetName(string id) => Profiles.Title(id);

        /// <summary>
        /// Unknown ids fall back to the original preset's description.
        /// </summary>
        static string PresetDesc(string id) {
            switch (id) {
                case "saga": return Loc.HudPresetSagaDesc;
                case "souls": return Loc.HudPresetSoulsDesc;
                case "raid": return Loc.HudPresetRaidDesc;
                case "orbs": return Loc.HudPresetOrbsDesc;
                case "blocks": return Loc.HudPresetBlocksDesc;
                case "survivor": return Loc.HudPresetSurvivorDesc;
                case "wilds": return Loc.HudPresetWildsDesc;
                default: return Loc.HudPresetOriginalDesc;
            }
        }

        void Head(string text, ref float y) {
            RectTransform h = Ui.TL(_scroll.Content, "h", 0f, y, W - Pad * 2f, HeadH);
            // Centres one line of height size × 1.3 in the header, moves it to the text baseline,
            // then nudges it 4 pixels down.
            TextMeshProUGUI t = Ui.Label(h, "t", _head, 0f, 4f, (HeadH - _head.Size * 1.3f) * 0.5f +
                                                                _head.Baseline(1.3f) + 4f,
                W - Pad * 2f - 16f, TextAlignmentOptions.TopLeft);
            t.text = text;
            _rows.Add(h.gameObject);
            y += HeadH;
        }

        /// <summary>
        /// Adds one clickable row at y and advances y by rh. The row whose name equals the active
        /// profile is drawn with the gold sprite and gold text; other rows show the hover sprite
        /// only while the pointer is over them. A non-null del adds a two-click delete button on
        /// the right.
        /// </summary>
        void Row(string name, string sub, string author, float rh, ref float y, Action click, Action del) {
            float rw = W - Pad * 2f;
            RectTransform r = Ui.TL(_scroll.Content, "r", 0f, y, rw, rh);
            bool active = Prefs.ActiveProfile != null && Prefs.ActiveProfile.Value == name;
            var norm = Skin.Sliced(34, Styles.RowHover);
            var hot = Skin.Sliced(34, Styles.RowOn);
            Image img = Ui.Skinned(r, active ? hot : norm, Styles.RowOn.Pad);
            // Right-side reserve: 40 pixels for the delete button, otherwise just padding; an
            // author adds 120 more. With both, the name gets 436 - 24 - 40 - 120 = 252 pixels.
            float xr = del != null ? 40f : Pad;
            bool hasAuthor = !string.IsNullOrEmpty(author);
            float authorW = hasAuthor ? 120f : 0f;
            img.enabled = active;
            Ui.Img(r, null, Palette.Clear).raycastTarget = true;

            bool withSub = !string.IsNullOrEmpty(sub);
            // Top of the text block, chosen so the name, with or without a description, is centred
            // vertically. Example: a 34-high row with a size-14 name gives (34 - 18.2) / 2 = 7.9;
            // a 50-high preset row with a size-12 description gives (50 - 18.2 - 15.6 - 2) / 2 =
            // 7.1.
            float ny = withSub
                ? (rh - _item.Size * 1.3f - _sub.Size * 1.3f - 2f) * 0.5f
                : (rh - _item.Size * 1.3f) * 0.5f;
            TextMeshProUGUI t = Ui.Label(r, "t", _item, 0f, Pad, ny + _item.Baseline(1.3f), rw - Pad * 2f - xr - authorW,
                TextAlignmentOptions.TopLeft);
            t.text = name;
            t.color = active ? Palette.Gold : Palette.Linen;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            if (hasAuthor) {
                TextMeshProUGUI b = Ui.Label(r, "by", _by, 1f, -xr, ny + _item.Baseline(1.3f), authorW,
                    TextAlignmentOptions.TopRight);
                b.text = string.Format(Loc.HudProfBy, author);
                b.textWrappingMode = TextWrappingModes.NoWrap;
                b.overflowMode = TextOverflowModes.Ellipsis;
            }

            if (withSub) {
                TextMeshProUGUI s = Ui.Label(r, "d", _sub, 0f, Pad,
                    ny + _item.Size * 1.3f + 2f + _sub.Baseline(1.3f), rw - Pad * 2f - xr, TextAlignmentOptions.TopLeft);
                s.text = sub;
                s.textWrappingMode = TextWrappingModes.NoWrap;
                s.overflowMode = TextOverflowModes.Ellipsis;
            }

            UIInputHandler h = r.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => {
                // The active row keeps its gold sprite, so hover changes apply only to inactive
                // rows.
                if (!active) {
                    img.sprite = norm;
                    img.enabled = true;
                }
            };
            h.m_onPointerExit = _ => {
                if (!active) img.enabled = false;
            };
            h.m_onLeftClick = _ => {
                // Clicks are ignored while the plugin is inactive.
                if (!Plugin.Active) return;
                Click.Play();
                click();
            };
            if (del != null) {
                RectTransform x = Ui.Place(Ui.Node(r, "x"), 1f, 0.5f, -6f, 0f, 30f, HeadH);
                Ui.Img(x, null, Palette.Clear).raycastTarget = true;
                TextMeshProUGUI xt = Ui.Label(x, "t", _item, 0.5f, 0f,
                    (HeadH - _item.Size * 1.3f) * 0.5f + _item.Baseline(1.3f), 30f, TextAlignmentOptions.Top);
                // An armed row shows a red question mark in place of the cross.
                xt.text = _confirm == name ? "?" : "×";
                xt.color = _confirm == name ? Palette.Rgba(226, 103, 92) : Palette.Ash;
                x.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => {
                    if (!Plugin.Active) return;
                    Click.Play();
                    // The first click arms the confirm and redraws the list to show it; a second
                    // click on the same row deletes. Arming another row moves the confirm there,
                    // and Close disarms it.
                    if (_confirm == name) {
                        _confirm = null;
                        del();
                    } else {
                        _confirm = name;
                        Refill(true);
                    }
                };
            }

            _rows.Add(r.gameObject);
            y += rh;
        }

        // Everything a menu change could reach, so Revert puts it all back.
        void Remember() => _before = Profiles.Capture();

        /// <summary>
        /// Shared end of every apply: the toast text is formatted with the profile name, and the
        /// list is rebuilt at its scroll offset so the new active row shows.
        /// </summary>
        void Done(string name, string toast) {
            Prefs.ActiveProfile.Value = name;
            Applied?.Invoke();
            Toast?.Invoke(string.Format(toast, name));
            Refill(true);
        }

        void ApplyPreset(string id) {
            Remember();
            Profiles.ApplyPreset(id);
            Done(PresetName(id), Loc.HudProfApplied);
        }

        void ApplySaved(string name) {
            Dictionary<string, string> v;
            // A profile that fails to load is reported, and the current settings and revert
            // capture stay as they are.
            if (!Profiles.Load(name, out v)) {
                Toast?.Invoke(Loc.HudProfBad);
                return;
            }

            Remember();
            Profiles.Apply(v, true);
            Done(name, Loc.HudProfApplied);
        }

        void Delete(string name) {
            Profiles.Delete(name);
            // Clears the active profile when it is the one deleted, so no row stays marked.
            if (Prefs.ActiveProfile.Value == name) Prefs.ActiveProfile.Value = "";
            Refill(true);
        }

        void SaveCurrent() {
            // A name that is empty after Profiles.Safe gets a unique default name.
            string name = Profiles.Safe(_name.Text);
            if (name.Length == 0) name = Profiles.Unique(Loc.HudProfDefault);
            // Stores the author field before saving, as Close does.
            KeepAuthor();
            if (!Profiles.Save(name, Profiles.Capture(), Profiles.Me())) {
                Toast?.Invoke(Loc.HudProfBad);
                return;
            }

            _name.Clear();
            Done(name, Loc.HudProfSavedMsg);
        }

        void Export() {
            KeepAuthor();
            string code = Profiles.Encode(Prefs.ActiveProfile.Value, Profiles.Capture(), Profiles.Me());
            GUIUtility.systemCopyBuffer = code;
            // The toast reports the length of the copied code.
            Toast?.Invoke(string.Format(Loc.HudProfCopied, code.Length));
        }

        void Import() {
            Dictionary<string, string> values;
            string name, author;
            bool newer;
            if (!Profiles.Decode(GUIUtility.systemCopyBuffer, out name, out author, out values, out newer)) {
                // newer picks a different message for a code Decode flags as newer than for text
                // that is not a code at all.
                Toast?.Invoke(newer ? Loc.HudProfNewer : Loc.HudProfNoCode);
                return;
            }

            string lim;
            // Codes that turn on the editor no-limits setting need the player's confirmation
            // first; declining only shows a toast and imports nothing.
            if (values.TryGetValue("HUD/EditorNoLimits", out lim) &&
                string.Equals(lim, "true", StringComparison.OrdinalIgnoreCase)) {
                Dialogs.Confirm(Loc.HudProfLimitsAsk, Loc.HudProfLimitsWarn,
                    () => Take(name, author, values),
                    () => Toast?.Invoke(Loc.HudProfLimitsNo),
                    Loc.HudProfImport);
                return;
            }

            Take(name, author, values);
        }

        void Take(string name, string author, Dictionary<string, string> values) {
            // Imported profiles are saved under a unique name, using the default name when the
            // code carries none, then applied like any other profile.
            string n = Profiles.Unique(name.Length > 0 ? name : Loc.HudProfDefault);
            Profiles.Save(n, values, author);
            Remember();
            Profiles.Apply(values, true);
            Done(n, Loc.HudProfImported);
        }

        void Revert() {
            // Applying the capture and then clearing it allows one revert per apply; the list
            // scrolls back to the top.
            if (_before == null) return;
            Profiles.Apply(_before, false);
            _before = null;
            Applied?.Invoke();
            Toast?.Invoke(Loc.HudProfReverted);
            Refill();
        }

        /// <summary>
        /// The pivot is the panel's right edge: its bottom when the panel opens above the anchor,
        /// its top when it opens below. The current animation offset is applied again at the new
        /// anchor.
        /// </summary>
        public void Dock(Vector2 at, bool above) {
            _anchor = at;
            _above = above;
            _pop.pivot = new Vector2(1f, above ? 0f : 1f);
            Apply(1f - (1f - _t) * (1f - _t));
        }

        void Apply(float e) {
            // Shifts the panel by (1 - e) × 10 pixels, lower when opening above and higher when
            // opening below, so it slides into place as e goes from 0 to 1. Example: e = 0.75
            // leaves 2.5 pixels.
            _pop.anchoredPosition = _anchor + new Vector2(0f, (_above ? -1f : 1f) * (1f - e) * 10f);
        }

        public void Tick(Component owner) {
            float want = _open ? 1f : 0f;
            if (_t != want) {
                // At 8 units per second a full fade takes 1/8 second, on unscaled time so it runs
                // even when time scale is zero.
                _t = Mathf.MoveTowards(_t, want, Time.unscaledDeltaTime * 8f);
                // Ease-out curve: t = 0.5 gives e = 1 - 0.25 = 0.75.
                float e = 1f - (1f - _t) * (1f - _t);
                _group.alpha = e;
                Apply(e);
                // The panel is deactivated only after the fade-out finishes.
                if (_t <= 0f) _pop.gameObject.SetActive(false);
            }

            if (!_open) return;
            _name.Tick(true);
            _author.Tick(true);
            _scroll.Tick(owner);

            // A click on the button is the toggle's to handle, not a dismiss here.
            CraftView.Probe = true;
            bool click = ZInput.GetMouseButtonDown(0);
            CraftView.Probe = false;
            if (!click) return;
            Vector2 at = ZInput.pointerPosition;
            // A screen-space check with no camera; clicks inside the panel never dismiss it.
            if (RectTransformUtility.RectangleContainsScreenPoint(_pop, at, null)) return;
            if (Button && RectTransformUtility.RectangleContainsScreenPoint(Button, at, null)) return;
            Close();
        }
    }
}
