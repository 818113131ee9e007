/*
 * Builds the rows of a scrolling settings list and manages key capture for keybind rows. Each row
 * builder calls MakeRow, which places a row root at the running y under the list content, records
 * it in _rows, feeds the search index, and adds the gate rail, the "new" badge and a hover band.
 * The builder then attaches its control and calls Fit, which grows the row to its wrapped title
 * and hint and pushes y further down. Sub sets a gate that later MakeRow calls stamp into their
 * rows; EnOf, Reason, BindWhy and Why turn Enabled and Gate into "unavailable" tooltips.
 * BeginCapture, TickCapture, Capture and EndCapture share _capture and Capturing to rebind a
 * ConfigEntry from raw key input.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Row whose control is an OwnerSwitch between OwnerTalmevik and the theirs label; get
        /// feeds GetOn and set receives the switch's choice. The label column shrinks to leave room
        /// for the switch but never below 120.
        /// </summary>
        private void OwnerRow(string label, ref float y,
            Func<bool> get, Action<bool> set,
            string theirs, string tipTitle, string tipOn, string tipOff)
        {
            var r = MakeRow(label, ref y, TextStyles.ReqName);
            r.GetOn = get;
            // Built before the label width is set, because that width is computed from the
            // switch's own Width.
            r.Owner = new OwnerSwitch(r.Root, "ow", OwnerTalmevik, theirs, set);
            Ui.Place(r.Owner.Root, 1, 0.5f, 0, 0, r.Owner.Width, RowH - 14);
            r.Label.rectTransform.sizeDelta = new Vector2(
                Mathf.Max(120, RowW - r.Owner.Width - 20),
                r.Label.rectTransform.sizeDelta.y);
            Fit(r, ref y);

            // whole-row hover target carrying the on/off tooltip
            var hit = Ui.Stretch(r.Root, "hit");
            // Index 1 puts the hit area just above the first child (the hover band), so it sits
            // beneath the label and switch added earlier and the switch still receives its clicks.
            hit.SetSiblingIndex(1);
            Ui.Img(hit, null, Palette.Clear).raycastTarget = true;
            // One Tip per row acts as the cache that ModTip rebuilds or returns.
            var tip = new Tip();
            Tooltip.Bind(hit.gameObject.AddComponent<UIInputHandler>(), hit,
                () => ModTip(tip, tipTitle, tipOn, tipOff));
        }

        /// Two-section on/off tooltip, cached on a hash of its texts so it is not rebuilt while unchanged.
        private static Tip ModTip(Tip cache, string title, string on, string off)
        {
            // Combines the three string hashes into one int, wrapping on overflow in the default
            // unchecked context. Version stores this value, so an unchanged set of texts returns
            // the cached tip as it is.
            var key = title.GetHashCode() * 31 + on.GetHashCode() * 31 + off.GetHashCode();
            if (cache.Version == key) return cache;
            cache.Reset(title, key);
            // Each section opens with a bold, colored state word (ModOn or ModOff), followed by
            // that state's explanation.
            cache.Sub = "<b><color=" + OnColor + ">" + Loc.ModOn + "</color></b> " + on;
            cache.Body = "<b><color=" + OffColor + ">" + Loc.ModOff + "</color></b> " + off;
            cache.RichText = true;
            cache.Width = ModTipWidth;
            return cache;
        }

        /// Gate the following rows on a live condition. The gate belongs to the previously added row (the
        /// section opener): MakeRow stamps _gate into every new row, and only what comes next is indented.
        private void Sub(Func<bool> gate)
        {
            // Stays in force for every later MakeRow call until _gate is reassigned.
            _gate = gate;
            // With no rows yet there is no opener, so GateLabel stays null and Reason falls back
            // to the row's Why, DefWhy or WhyDepends.
            _gateLabel = _rows.Count > 0 ? _rows[_rows.Count - 1].Raw : null;
            // MakeRow adds this to the row's x offset and uses it to place the gate rail.
            _indent = 22f;
        }

        // A child that is off because of its opener says "required: <parent>".
        private static string Need(string label) { return string.Format(Loc.WhyNeedOn, NoTags.Replace(label ?? "", "")); }

        /// <summary>
        /// Reason priority: a closed gate with a known opener gives "required: opener"; otherwise
        /// the explicit Why, then DefWhy captured at creation, then the generic WhyDepends.
        /// </summary>
        private string Reason(Row r)
        {
            if (r.Gate != null && !r.Gate.Invoke() && r.GateLabel != null) return Need(r.GateLabel);
            return r.Why?.Invoke() ?? r.DefWhy?.Invoke() ?? Loc.WhyDepends;
        }

        /// <summary>
        /// Attaches the "unavailable" tooltip to every row that can become unavailable and has none
        /// yet. Bound keeps the pass idempotent and also lets rows already handled by Why be
        /// skipped.
        /// </summary>
        private void BindWhy()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Rows with neither Enabled nor Gate are always available, so they get no tooltip.
                if (r.Bound || (r.Enabled == null && r.Gate == null)) continue;
                r.Bound = true;
                Tip tip = new Tip();
                Row row = r;
                // Returning null while the row is available is how the tooltip stays hidden.
                Tooltip.Bind(r.Root, () => EnOf(row) ? null : Tips.Text(tip, Loc.Unavailable, Reason(row)));
            }
        }

        // One availability in one place: Enabled and Gate together
        private bool EnOf(Row r) { return (r.Enabled == null || r.Enabled()) && (r.Gate == null || r.Gate()); }

        /// <summary>
        /// Unavailable rows fade to 40% alpha. Hint may be unset because only Fit creates it, and
        /// only when there is hint text.
        /// </summary>
        private static void Dim(Row r, bool en)
        {
            r.Label.alpha = en ? 1f : 0.4f;
            if (r.Hint) r.Hint.alpha = en ? 1f : 0.4f;
        }

        /// <summary>
        /// Shared start of every row builder. It captures the current gate, default reason and
        /// hint, registers search text, and adds y by the base RowH. Fit later adds any extra
        /// height.
        /// </summary>
        private Row MakeRow(string label, ref float y, TextStyle style = null)
        {
            // GateLabel is only kept when the row is actually gated. HintText is later read via
            // Length, so Loc.Hint is expected to return a string for every label.
            var r = new Row { Raw = label, Gate = _gate, GateLabel = _gate != null ? _gateLabel : null,
                DefWhy = _defWhy, HintText = Loc.Hint(label) };
            // With _suppress at zero the row opens its own search entry at this y. Otherwise its
            // label is appended to the current entry's text, so it is still found by searching but
            // under the enclosing entry.
            if (_suppress == 0) Begin(Kind.Row, label, y, 0).Row = r;
            else if (_cur != null) _cur.Text += " " + label;
            // The name index comes from _rows.Count before this row is added, so names follow
            // build order. x is RowPad plus the current indent.
            r.Root = Ui.TL(_list.Content, "r" + _rows.Count, RowPad + _indent, y, RowW, RowH);
            var st = style ?? TextStyles.SkillName;
            if (_gate != null)
            {
                // Gate rail to the left of an indented child row
                var rail = (Image)Ui.Img(Ui.TL(r.Root, "rail", -_indent + 6f, 0, 2f, RowH), null,
                    Palette.BrassLine14);
                // Pure decoration: it takes no pointer events, and as first sibling it draws
                // behind the rest of the row.
                rail.raycastTarget = false;
                rail.rectTransform.SetAsFirstSibling();
            }
            // The search text covers the hint too
            if (r.HintText.Length > 0 && _cur != null) _cur.Text += " " + r.HintText;
            // The y offset centres one text line in the base row: half of RowH minus the line
            // height (size × 1.3), plus the baseline adjustment. For a 40 high row and a 14 point
            // style that gives 10.9 plus baseline. Builders later overwrite the width.
            r.Label = Ui.Label(r.Root, "l", st, 0, 0, (RowH - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f),
                RowW - SliderW - ValueW - 30, TextAlignmentOptions.TopLeft);
            r.Label.richText = true;
            r.Label.text = label;
            r.Label.overflowMode = TextOverflowModes.Overflow;
            r.Label.textWrappingMode = TextWrappingModes.Normal;
            // The badge is drawn only for keys WhatsNew reports unseen; _seenNow gathers every key
            // shown in this pass.
            r.NewKey = WhatsNew.KeyOf(label);
            if (r.NewKey != null && WhatsNew.Unseen(r.NewKey))
            {
                // "new" badge anchored right after the title
                const float BadgeH = 16f;
                var spec2 = TextStyle.Bold(10, Palette.Hex(0x241B12, 1));
                float colW = RowW - SliderW - ValueW - 30;
                // Anchored on the rendered title width, clamped to the column
                float titleW = r.Label.GetPreferredValues(label).x;
                // Badge x is the title's rendered width, rounded up and clamped to the label
                // column, plus RowPad. A title measuring 87.3 puts it at 88 + RowPad, and an
                // over-long title pins it at colW + RowPad. Fit re-anchors it once the final width
                // is known.
                r.NewChip = Ui.TL(r.Root, "new", Mathf.Min(Mathf.Ceil(titleW), colW) + RowPad, 13f, 52, BadgeH);
                Ui.Skinned(r.NewChip, Skin.Sliced(16, Styles.BadgeAmber), Styles.BadgeAmber.Pad);
                var nt = Ui.Label(r.NewChip, "t", spec2, 0.5f, 0, (BadgeH - spec2.Size * 1.3f) * 0.5f + spec2.Baseline(1.3f), 52,
                    TextAlignmentOptions.Top);
                nt.fontStyle = FontStyles.UpperCase;
                nt.text = Loc.NewBadge;
                // The chip then narrows or widens to the measured text plus RowPad, replacing the
                // 52 placeholder.
                r.NewChip.sizeDelta = new Vector2(Ui.Measure(nt, nt.text).x + RowPad, BadgeH);
                _seenNow.Add(r.NewKey);
            }
            // Hover highlight band behind the whole row
            var band = Ui.Img(Ui.Stretch(r.Root, "hl"), null, Palette.Clear);
            // The band reaches 12 units left of the row and RowPad past its right edge, inset one
            // unit top and bottom so neighbouring bands do not touch.
            band.rectTransform.offsetMin = new Vector2(-12, 1);
            band.rectTransform.offsetMax = new Vector2(RowPad, -1);
            band.rectTransform.SetAsFirstSibling(); // behind the title/hint/switch — the whole row reads as the target
            band.raycastTarget = true;
            // Why() later looks up this same handler to attach its tooltip, so every row built
            // here has one.
            var h = r.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => band.color = Palette.Rgba(217, 183, 109, 0.06f);
            h.m_onPointerExit = _ => band.color = Palette.Clear;
            _rows.Add(r);
            // Advances by the base height only; Fit adds any extra for wrapped text.
            y += RowH;
            return r;
        }

        /// <summary>
        /// Boolean row with a 40 wide switch at the right edge. The label takes the rest of RowW
        /// minus a 20 gap.
        /// </summary>
        private void SwitchRow(string label, ref float y, Func<bool> get, Action<bool> set,
                               TextStyle style = null, Func<bool> enabled = null)
        {
            var r = MakeRow(label, ref y, style);
            r.GetOn = get;
            r.Enabled = enabled;
            r.Switch = new SwitchBox(r.Root, "sw", set);
            Ui.Place(r.Switch.Root, 1, 0.5f, 0, 0, 40f, ChipH);
            r.Label.rectTransform.sizeDelta = new Vector2(RowW - 40f - 20f, r.Label.rectTransform.sizeDelta.y);
            Fit(r, ref y);
        }

        // Rows resize to their wrapped content: the title wraps in its column and the row grows to the
        // laid-out text plus hint (single-line rows stay RowH). Called after the controls are built.
        private void Fit(Row r, ref float y)
        {
            var l = r.Label;
            float w = l.rectTransform.sizeDelta.x;
            // Height of the title wrapped at its current column width; 0 leaves the height
            // unconstrained.
            float trueH = l.GetPreferredValues(l.text, w, 0).y;
            // Re-anchor the "new" badge to the rendered title width
            if (r.NewChip) r.NewChip.anchoredPosition = new Vector2(
                Mathf.Min(Mathf.Ceil(l.GetPreferredValues(l.text).x), w) + RowPad, r.NewChip.anchoredPosition.y);
            // A hint label exists only when HintText is non-empty, which is why Dim and the code
            // below check Hint before using it.
            float hintH = 0;
            if (r.HintText.Length > 0)
            {
                r.Hint = Ui.Label(r.Root, "hint", HintStyle, 0, 0, 0, w, TextAlignmentOptions.TopLeft);
                r.Hint.textWrappingMode = TextWrappingModes.Normal;
                r.Hint.overflowMode = TextOverflowModes.Overflow;
                r.Hint.text = r.HintText;
                // Otherwise the hint would block the pointer from reaching the band and tooltips
                // beneath it.
                r.Hint.raycastTarget = false; // the row's own hover must stay reachable under it
                hintH = r.Hint.GetPreferredValues(r.HintText, w, 0).y;
            }
            // With no hint and a title no taller than about one line (1.45 × font size), the row
            // keeps RowH and MakeRow's placement.
            if (hintH <= 0 && trueH <= l.fontSize * 1.45f) return;
            // Example: a 36 high title and a 30 high hint give 36 + 3 + 30 = 69. With a CardPad of
            // 12, rowH = max(RowH, 81). pad = floor((81 - 69) / 2) = 6, and y grows by 81 - RowH.
            float total = trueH + (hintH > 0 ? 3f + hintH : 0);
            float rowH = Mathf.Max(RowH, Mathf.Ceil(total + CardPad));
            float pad = Mathf.Floor((rowH - total) * 0.5f);
            y += rowH - RowH;
            r.Root.sizeDelta = new Vector2(r.Root.sizeDelta.x, rowH);
            l.rectTransform.sizeDelta = new Vector2(w, trueH + 4);
            // Title and hint are stacked from the top, separated by 3 units and centred as a block
            // by pad.
            l.rectTransform.anchoredPosition = new Vector2(l.rectTransform.anchoredPosition.x, -pad);
            if (r.Hint)
            {
                r.Hint.rectTransform.sizeDelta = new Vector2(w, hintH + 4);
                r.Hint.rectTransform.anchoredPosition = new Vector2(0, -(pad + trueH + 3f));
            }
            // The gate rail spans the measured height
            var bar = r.Root.Find("rail");
            // Only gated rows have a rail, so this is skipped elsewhere.
            if (bar) ((RectTransform)bar).sizeDelta = new Vector2(2f, rowH);
            // Slider and element rows create Value before calling Fit; shifting it down by half
            // the growth keeps the readout centred in a taller row.
            if (r.Value) r.Value.rectTransform.anchoredPosition -= new Vector2(0, Mathf.Floor((rowH - RowH) * 0.5f));
        }

        // Slider row: a slider bar plus the formatted value readout
        private void SliderRow(string label, ref float y, float min, float max,
            Func<float, string> fmt, Func<float> get, Action<float> set, Func<bool> enabled = null, Func<float> maxFn = null,
            bool deferred = false)
        {
            // Numeric row. The slider sits 106 units left of the right edge, leaving the
            // right-aligned value readout of width ValueW beside it.
            var r = MakeRow(label, ref y);
            // Replaced before the slider is built, so the slider only ever calls the wrapped
            // setter.
            if (deferred) set = Defer(r, set, fmt);
            r.Enabled = enabled;
            r.MaxFn = maxFn;
            r.GetVal = get;
            r.Min = min;
            r.Max = max;
            // Min, Max, MaxFn and Fmt are stored on the row for code outside these builders to
            // read; here nothing else uses them.
            r.Fmt = fmt;
            r.Slider = new SliderBar(r.Root, "sl", SliderW, min, max, set);
            Ui.Place(r.Slider.Root, 1, 0.5f, -106, 0, SliderW, ChipH);
            var vspec = TextStyles.StatValue;
            r.Value = Ui.Label(r.Root, "v", vspec, 1, 0, (RowH - vspec.Size * 1.3f) * 0.5f + vspec.Baseline(1.3f), ValueW,
                TextAlignmentOptions.TopRight);
            Fit(r, ref y);
        }

        // Choice row: a segmented control with one cell per option.
        private void ChoiceRow(string label, ref float y, string[] options, Func<int> get, Action<int> set)
            => SegRow(label, ref y, options, get, set);

        /// <summary>
        /// Segmented choice row; ChoiceRow forwards to it with no availability condition. GetIdx
        /// reads the selected index and set receives the clicked one.
        /// </summary>
        private void SegRow(string label, ref float y, string[] options, Func<int> get, Action<int> set, Func<bool> enabled = null)
        {
            var r = MakeRow(label, ref y);
            r.GetIdx = get;
            r.Enabled = enabled;
            // Uses OwnerSwitch with an option list; Width is read right after to size the label
            // column, which never drops below 120.
            r.Owner = new OwnerSwitch(r.Root, "seg", options, set, 0f);
            Ui.Place(r.Owner.Root, 1, 0.5f, 0, 0, r.Owner.Width, 28);
            r.Label.rectTransform.sizeDelta = new Vector2(Mathf.Max(120, RowW - r.Owner.Width - 20), r.Label.rectTransform.sizeDelta.y);
            Fit(r, ref y);
        }

        // The coin options: the lead is vanilla, with the snapshotted vanilla value when there is one
        private static string[] CoinOptions()
        {
            // A negative Vanilla value means no vanilla value was snapshotted, so the first option
            // is the bare label. Index order is vanilla, 0.05, 0.01.
            float cv = Patches.CoinPatches.Vanilla;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps a dot as the decimal separator; "0.###" drops trailing
            // zeros, so 0.05 reads "0.05" and 1.5 reads "1.5".
            return new[] { cv >= 0 ? Loc.CoinVanilla + " (" + cv.ToString("0.###", ci) + ")" : Loc.CoinVanilla,
                           0.05f.ToString("0.###", ci), 0.01f.ToString("0.###", ci) };
        }

        // Key row: click the key button, then the next press rebinds. Esc cancels, Backspace unbinds.
        private void KeyRow(string label, ref float y, ConfigEntry<KeyboardShortcut> entry,
                            Func<bool> enabled = null, bool hold = false)
        {
            // Keybind row: a 120 wide key button at the right edge and a 30 wide clear button 6
            // units left of it. Non-hold rows also get a clash warning sign. The label keeps RowW
            // - 180.
            var r = MakeRow(label, ref y);
            r.Hold = hold;
            r.Enabled = enabled;
            r.Label.rectTransform.sizeDelta = new Vector2(RowW - 180, r.Label.rectTransform.sizeDelta.y);
            r.Entry = entry;
            Row rr = r;
            // rr is the row captured by both button callbacks; clicking starts capture for this
            // row.
            r.Key = new GoldButton(r.Root, "key", 120, () => BeginCapture(rr), 30, dark: true,
                textStyle: TextStyles.Key);
            Ui.Place(r.Key.Root, 1, 0.5f, 0, 0, 120, 30);
            // Compact clear button beside the key button, hidden by default
            r.Clear = new GoldButton(r.Root, "clr", 30, () => { if (Usable) { rr.Entry.Value = KeyboardShortcut.Empty; if (_capture == rr) EndCapture(); } }, 30, dark: true,
                textStyle: TextStyles.Key);
            r.Clear.SetLabel("×");
            Ui.Place(r.Clear.Root, 1, 0.5f, -(120 + 6), 0, 30, 30);
            r.Clear.Root.gameObject.SetActive(false);
            // Hold rows skip the clash sign entirely, so their Clash stays unset.
            if (!hold)
            {
            // Key-clash warning sign, hidden by default
            r.Clash = Ui.Place(Ui.Node(r.Root, "clash"), 1, 0.5f, 0, 0, ChipH, ChipH);
            Ui.Icon(r.Clash, "i", Icons.Get("alert"), Palette.Hex(0xE0B53F, 1), 0.5f, 0.5f, 0, 0, 18f).preserveAspect = true;
            // A transparent image gives the icon node a raycast surface so its own tooltip
            // receives hover.
            Ui.Img(r.Clash, null, Palette.Clear).raycastTarget = true; // the sign owns its hover
            Tooltip.Bind(r.Clash.gameObject.AddComponent<UIInputHandler>(), r.Clash,
                () =>
                {
                    // ClashTip is the row's reused Tip; a null ClashText formats as an empty name.
                    var t = Tips.Text(rr.ClashTip, Loc.KeyClashTitle, string.Format(Loc.KeyClash, rr.ClashText ?? ""));
                    t.RichText = true;
                    return t;
                });
            r.Clash.gameObject.SetActive(false);
            }
            Fit(r, ref y);
        }

        /// <summary>
        /// Row with a 150 wide labelled action button at the right edge; click runs on press.
        /// </summary>
        private void ButtonRow(string label, string text, ref float y, Action click)
        {
            var r = MakeRow(label, ref y);
            r.Label.rectTransform.sizeDelta = new Vector2(RowW - 180, r.Label.rectTransform.sizeDelta.y);
            var b = new GoldButton(r.Root, "btn", 150, click, 30, dark: true, textStyle: TextStyles.Key);
            b.SetLabel(text);
            Ui.Place(b.Root, 1, 0.5f, 0, 0, 150, 30);
            Fit(r, ref y);
        }

        // ---------- keybind capture ----------
        private void BeginCapture(Row r)
        {
            // Does nothing while not Usable. Otherwise it marks this row as the capture target,
            // shows the prompt and hides the clear button.
            if (!Usable) return;
            _capture = r; Capturing = true;
            r.Key.SetLabel(Loc.PressKey);
            // widen the button to fit the prompt
            r.Key.SetWidth(Ui.Measure(r.Key.Text, Loc.PressKey).x + 32);
            r.Clear.Root.gameObject.SetActive(false);
            r.LastKey = null;
        }

        /// <summary>
        /// Runs each tick, but only does work while a row is capturing. Probe is true only for
        /// Capture's duration and is reset in finally even if Capture throws.
        /// </summary>
        private void TickCapture()
        {
            if (_capture == null) return;
            CraftView.Probe = true;
            try { Capture(); } finally { CraftView.Probe = false; }
        }
        private void Capture()
        {
            var r = _capture;
            // Escape, or the dialog no longer being shown, ends capture and leaves the binding
            // unchanged.
            if (RawKeys.Down(KeyCode.Escape) || !_dlg.Shown) { EndCapture(); return; }
            if (RawKeys.Down(KeyCode.Backspace)) { r.Entry.Value = KeyboardShortcut.Empty; EndCapture(); return; }
            // combination = the main key + every modifier being HELD at press time (KeyboardShortcut(main, modifiers)).
            var held = new List<KeyCode>(3);
            // Modifiers are sampled before the main key, so holding Ctrl and pressing K binds K
            // with Ctrl.
            for (int i = 0; i < Mods.Length; i++) if (RawKeys.Held(Mods[i])) held.Add(Mods[i]);
            // Keys are checked in array order, and the first one pressed this frame wins.
            var caps = RawKeys.Capturable(Mods);
            for (int i = 0; i < caps.Length; i++)
                if (RawKeys.Down(caps[i])) { r.Entry.Value = new KeyboardShortcut(caps[i], held.ToArray()); EndCapture(); return; }
            // releasing a modifier on its own binds it standalone
            for (int i = 0; i < Mods.Length; i++)
                if (RawKeys.Up(Mods[i])) { r.Entry.Value = new KeyboardShortcut(Mods[i]); EndCapture(); return; }
        }
        private void EndCapture()
        {
            // Clears LastKey on the row being left, then drops the capture state.
            if (_capture != null) _capture.LastKey = null;
            _capture = null; Capturing = false;
        }

        // ---------- element rows ----------
        // Reserved width for the widest state segment, re-measured when the localisation changes
        private float SegReserve()
        {
            // The cache is valid while the localisation stamp is the same string instance.
            // Changing languages yields a new reference and forces a re-measure.
            string stamp = Loc.Stamp;
            if (_segReserve > 0 && ReferenceEquals(stamp, _segStamp)) return _segReserve;
            // A throwaway three-label switch built only to read its width. Unity's Destroy removes
            // it at the end of the frame.
            var probe = new OwnerSwitch(_list.Content, "probe", new[] { Loc.ElemMod, Loc.ElemVanilla, Loc.ElemHidden }, null);
            _segReserve = probe.Width;
            _segStamp = stamp;
            UnityEngine.Object.Destroy(probe.Root.gameObject);
            return _segReserve;
        }

        // Saves the current HUD layout as a backup profile once, before the first element change
        private void BackupHud()
        {
            // The flag is set before saving, so a failed save is not retried for the life of this
            // instance. The player message only appears if the save succeeded and a local player
            // exists.
            if (_hudBacked) return;
            _hudBacked = true;
            if (Profiles.Save(Loc.HudAutoBackup, Profiles.Capture(), Profiles.Me()) && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.HudAutoBackupMsg);
        }

        // Segments: 'mod', 'vanilla', and for hideable elements 'hidden'; an optional size slider.
        private void ElemRow(Prefs.Elem e, ref float y)
        {
            // Element row: a mod/vanilla(/hidden) segmented switch and, for sizeable elements, a
            // 0.5–2 size slider with readout, both right-aligned.
            var r = MakeRow(Loc.Elem(e.Key), ref y);
            string[] opts = e.Hideable
                ? new[] { Loc.ElemMod, Loc.ElemVanilla, Loc.ElemHidden } : new[] { Loc.ElemMod, Loc.ElemVanilla };
            // Screen elements read as vanilla while Foreign.Inventory is set. Otherwise hidden
            // maps to 2, then On to 0, else 1.
            r.GetIdx = () => e.Screen && Foreign.Inventory ? 1 : e.Hidden ? 2 : e.On.Value ? 0 : 1;
            // Screen elements become unavailable when Foreign.Inventory is set, and say so with
            // WhyEaqs.
            if (e.Screen) { r.Enabled = Free; Why(WhyEaqs); }
            r.Owner = new OwnerSwitch(r.Root, "seg", opts, i =>
            {
                if (!Usable) return;
                // The backup runs only when the click changes something. For example, with On
                // true, choosing index 1 changes On and triggers it.
                if (e.On.Value != (i != 1) || (e.Hide != null && e.Hide.Value != (i == 2))) BackupHud();
                // Index 0 sets On true and Hide false, index 1 sets On false, and index 2 sets
                // both On and Hide true.
                e.On.Value = i != 1;
                if (e.Hide != null) e.Hide.Value = i == 2;
            }, (e.Hideable ? 0 : SegReserve()));
            float segW = r.Owner.Width;
            Ui.Place(r.Owner.Root, 1, 0.5f, 0, 0, segW, RowH - 14);
            const float sliderW = 140f, readoutW = 52f;
            float segGap = Mathf.Max(segW, SegReserve());
            // The label column is what remains after the segment reserve, a 20 gap and, when a
            // size setting exists, the slider, readout and two gaps.
            float colW = RowW - (segGap + 20 + (e.Size == null ? 0 : sliderW + readoutW + CardGap + LinkGap));
            r.Label.rectTransform.sizeDelta = new Vector2(Mathf.Max(120, colW), r.Label.rectTransform.sizeDelta.y);
            if (e.Size == null) { Fit(r, ref y); return; }

            r.GetVal = () => e.Size.Value;
            r.Min = 0.5f; r.Max = 2f;
            // Values snap to 0.05 steps before saving. 1.237 becomes 1.25, and the backup runs
            // only if the snapped value differs.
            r.Slider = new SliderBar(r.Root, "sl", sliderW, 0.5f, 2f, Defer(r, v => { float s = Snap(v); if (s != e.Size.Value) BackupHud(); e.Size.Value = s; }, null));
            Ui.Place(r.Slider.Root, 1, 0.5f, -(segGap + CardGap + readoutW + LinkGap), 0, sliderW, ChipH);
            var rsp = TextStyles.StatValue;
            r.Value = Ui.Label(r.Root, "v", rsp, 1, -(segGap + CardGap),
                (RowH - rsp.Size * 1.3f) * 0.5f + rsp.Baseline(1.3f), readoutW, TextAlignmentOptions.TopRight);
            Fit(r, ref y);
        }

        /// <summary>
        /// Availability predicates used as Enabled conditions: Free means no foreign inventory, and
        /// the rest add the Slots and PovGear conditions on top.
        /// </summary>
        private static bool Free() { return !Foreign.Inventory; }
        private static bool Own() { return Free() && !Slots.Azu; }
        private static bool OwnRows() { return Free() && (!PovGear.Owns || PovGear.OwnSlots); }
        private static bool OwnQuick() { return Own() || Free() && PovGear.OwnSlots; }
        private static bool OwnQuickKeys() { return Free() && !PovGear.Owns; }
        /// <summary>
        /// PovWins-style rows explain PovGear ownership when it could own the slots. Otherwise they
        /// defer to WhyModel.
        /// </summary>
        private static string WhyRows()
        {
            return PovGear.Owns && Free() && PovGear.CanOwnSlots ? Loc.WhyPovOwn : WhyModel();
        }
        private static string WhyModel()
        {
            if (Foreign.Inventory) return Foreign.Why;
            return PovGear.Owns ? Loc.WhyPovModel : Loc.WhyAzuModel;
        }
        private static string WhyPolicy()
        {
            // Maps the server policy state to its reason; any state other than Waiting or NoMod
            // reads as a server decision.
            switch (Policy.State) { case Policy.Mode.Waiting: return Loc.WhyWaiting; case Policy.Mode.NoMod: return Loc.WhyNoMod; default: return Loc.WhyServer; }
        }
        private static string WhyEaqs() { return Foreign.Why; }

        /// <summary>
        /// The first matching owner wins, in this order: Pov, RunicCrafting, Crafty, then a Pov
        /// chest lock, then the policy reason.
        /// </summary>
        private static string WhyChests()
        {
            if (Stock.PovWins) return Loc.WhyPovChestsOwner;
            if (Stock.RunicCraftingWins) return Loc.WhyRunicChestsOwner;
            if (Stock.CraftyWins) return Loc.WhyCraftyChestsOwner;
            return Pov.ChestsLocked ? Loc.WhyPovChests : WhyPolicy();
        }
        private static string WhyPickup()
        {
            return Pov.PickupLocked ? Loc.WhyPovPickup : WhyPolicy();
        }
        private static string WhyStack() { return Pov.StackLocked ? Loc.WhyPovStack : WhyBoth(); }
        private static string WhyBoth()
        {
            return Foreign.Inventory ? Foreign.Why : WhyPolicy();
        }

        // Explicit reason for the last added row's hover while it is unavailable
        private void Why(Func<string> why)
        {
            // Targets whatever row was added last, so it must follow that row's builder and needs
            // at least one row.
            var row = _rows[_rows.Count - 1];
            row.Why = why;
            var tip = new Tip();
            var hm = row.Root.GetComponent<UIInputHandler>();
            if (!hm) return;
            // Marking Bound keeps BindWhy from adding a second tooltip to this row.
            row.Bound = true;
            Tooltip.Bind(hm, row.Root, () =>
            {
                // Rows that can never be unavailable, or are currently available, show no tooltip.
                if ((row.Enabled == null && row.Gate == null) || EnOf(row)) return null;
                return Tips.Text(tip, Loc.Unavailable, Reason(row));
            });
        }

        /// <summary>
        /// Rounds to the nearest 0.05: v × 20 is rounded to an integer, then divided back.
        /// </summary>
        private static float Snap(float v) { return Mathf.Round(v * 20f) / 20f; }

        /// <summary>
        /// Any id not listed falls through to the mods section name.
        /// </summary>
        private static string TabName(int id)
        {
            switch (id)
            {
                case TabOverview: return Loc.TabOverview;
                case TabChests: return Loc.SecChests;
                case TabAuto: return Loc.SecAutomation;
                case TabHud: return Loc.TabHud;
                case TabWindows: return Loc.SecWindows;
                case TabMap: return Loc.SecMap;
                case TabInventory: return Loc.SecInventory;
                case TabCraft: return Loc.SecCraftBuild;
                case TabKeys: return Loc.SecKeys;
                case TabAddons: return Loc.TabAddons;
                case TabServer: return Loc.TabServer;
                case TabDebug: return Loc.TabDebug;
                case TabGeneral: return Loc.SecGeneral;
                case TabLanguage: return Loc.SecLanguage;
                default: return Loc.SecMods;
            }
        }
        private static string GroupName(int g)
        {
            // Group 1 is game, 0 is UI, and any other value is mods.
            switch (g) { case 1: return Loc.SetGroupGame; case 0: return Loc.SetGroupUi; default: return Loc.SetGroupMods; }
        }
    }
}
