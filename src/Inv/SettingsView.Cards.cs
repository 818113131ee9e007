/*
 * Builds the settings list's cards: one per addon, the overview tab's HUD-edit card and two-column
 * feature grid, and the policy notice. Each builder places nodes under _list.Content at a running
 * y cursor passed by ref and moves it past what it used, so the order of calls sets the vertical
 * order. Cards open an entry with Begin before drawing, and feature cards also add a Row to _rows.
 * The Configure links go through GoTo, which stores the wanted section in _goSec; ApplyGo uses it
 * at once when the tab is already shown and clears it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Net;
using LanlaNia.Theme;
using static LanlaNia.Core.Addons;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Lays out one addon card from top to bottom: head with name, links and wrapping chips,
        /// then description, legend, note and, for an installed addon, its option rows. The card
        /// surface is created first at a placeholder height of 10 and resized at the end to the
        /// span y covered.
        /// </summary>
        void Card(Addon a, int i, bool mod, Rows rows, ref float y)
        {
            // The entry's text joins name and author, so either one finds the card; the
            // description is appended to it later.
            Begin(Kind.Card, a.Name + " " + a.Author, y).Title = a.Name;
            // Paired with the decrement at the end of the method; there is no early return between
            // them, and one added there would leave the counter raised.
            _suppress++;

            bool on = a.Installed;
            float top = y;
            // The package string is only read for the version chip, which is also gated on the
            // addon being installed.
            string ver = on ? a.Package : null;
            // The surface first, so the head, chips and rows all sit on it; sized once the rows land.
            RectTransform card = Deco(Ui.TL(_list.Content, "card" + i, 0f, y, _innerW, 10f));
            Ui.Skinned(card, Skin.Sliced(32, Styles.SkillRow), Styles.SkillRow.Pad, true);
            float hh = _innerW - 36f;
            RectTransform head = Deco(Ui.TL(_list.Content, "head" + i, CardPad, y + CardPad, hh, 30f));

            // The name: parchment when on, linen for a missing mod.
            var h = TextStyle.SemiBold(19f, on || !mod ? Palette.Parchment : Palette.Linen);
            // Centres one 1.3-line text line in the 30-unit head: half the leftover height plus
            // the style's baseline offset.
            TextMeshProUGUI name = Ui.Label(head, "n",
                                            h,
                                            0f, 0f, (30f - h.Size * 1.3f) * .5f + h.Baseline(1.3f), hh,
                                            TextAlignmentOptions.TopLeft);
            name.text = a.Name;
            float w = 0f;
            // Links are placed right to left from the head's right edge; each call returns the
            // next offset, so w ends as the total width the three buttons and their gaps take.
            w = Link(head, "Hexium",       Open(a, a.Hexium),      w);
            w = Link(head, "Nexus Mods",   Open(a, a.Nexus),       w);
            w = Link(head, "Thunderstore", Open(a, a.Thunderstore), w);

            // Chips: version, status, author
            const float gap = 4f;
            float right = 0f;
            // The wrap loop below reads _chips, so it is emptied here before this card's chips are
            // added.
            _chips.Clear();
            if (on) right += ChipAt(head, "ver", "v" + ver, Palette.Linen, gap);
            right += ChipAt(head, "st", on ? Loc.AddonOn : Loc.AddonMissing,
                            on ? Palette.Moss : Palette.Ash, gap);
            // Mods show their author; a non-mod addon that is not official gets the third-party
            // chip, with the author appended when there is one.
            if (mod && !string.IsNullOrEmpty(a.Author))
                right += ChipAt(head, "by", a.Author, Palette.Ash, gap);
            else if (!mod && !a.Official)
                right += ChipAt(head, "3p", string.IsNullOrEmpty(a.Author)
                                              ? Loc.AddonThirdParty
                                              : Loc.AddonThirdParty + " · " + a.Author,
                                Palette.Hex(0xE0B53F, 1f), gap);
            // the name is laid out and gives back what it doesn't need
            float space = hh - w - RowPad;
            // The name takes its measured width, capped at the space left of the links; with 200
            // free and a 260-wide name it gets 200 and ends in an ellipsis.
            float need = Mathf.Min(Mathf.Ceil(Ui.Measure(name, a.Name).x), space);
            name.rectTransform.sizeDelta = new Vector2(need, name.rectTransform.sizeDelta.y);
            name.overflowMode = TextOverflowModes.Ellipsis;

            // The chips wrap onto rows under the name instead of running off the card.
            float rx = 0f, ry = 36f;
            for (int j = 0; j < _chips.Count; j++)
            {
                RectTransform ch = _chips[j];
                // Wraps only when the chip is not first on its row, so a chip wider than hh still
                // gets a row of its own instead of wrapping forever.
                if (rx > 0f && rx + ch.sizeDelta.x > hh) { rx = 0f; ry += 28f; }
                ch.anchoredPosition = new Vector2(rx, -ry);  // y counts down
                rx += ch.sizeDelta.x + 6f;
            }
            // The head's height is the last chip row's top plus one chip. With one wrap that is
            // 36 + 28 + ChipH.
            float headRows = ry + ChipH;
            y += CardPad + headRows + CardGap;

            // The description, laid out as prose across the full row.
            string desc = a.Desc != null ? a.Desc() : null;
            // The description delegate runs once per build; a null delegate or empty text leaves
            // out the node and its spacing.
            if (!string.IsNullOrEmpty(desc))
            {
                _cur.Text += " " + desc;  // Folded into the card's search text
                RectTransform dr = Deco(Ui.TL(_list.Content, "desc" + i, CardPad, y, hh, 10f));
                Para(dr, "t", desc,
                     TextStyle.Body(15f, on || !mod ? Palette.Linen : Palette.Ash),
                     0f, 0f, hh, out float h2);
                // The node takes the paragraph's measured height h2, which also advances y.
                dr.sizeDelta = new Vector2(hh, h2);
                y += h2 + RowPad;
            }

            if (a.Legend.Count > 0) Legend(a, i, hh, ref y);

            // The note, brass with its lock, only for an installed addon.
            string note = on && a.Note != null ? a.Note() : null;
            if (!string.IsNullOrEmpty(note))
            {
                RectTransform nr = Deco(Ui.TL(_list.Content, "note" + i, CardPad, y, hh, 10f));
                Color brass = Palette.Hex(0xE0B53F, 1f);
                Ui.Icon(nr, "i", Icons.Get("lock"), brass, 0f, 1f, 0f, -2f, 14f).preserveAspect = true;
                Para(nr, "t", note, TextStyle.Body(14f, brass),
                     22f, 0f, hh - 22f, out float nh);
                nr.sizeDelta = new Vector2(hh, nh);
                y += nh + RowPad;
            }

            // The rule and option rows appear only for an installed addon that has options or a
            // custom rows callback; otherwise the card just gets its bottom padding.
            if (on && (a.Options.Count > 0 || rows != null))
            {
                Ui.Img(Deco(Ui.TL(_list.Content, "rule" + i, CardPad, y + 2f, hh, 1f)),
                   null, Palette.BrassLine14);
                y += 8f;

                _indent = 10f;  // Control labels sit in under the card
                // Cleared before this card's options so no gate from earlier rows carries over
                // into them.
                _gate = null; _gateLabel = null;
                for (int k = 0; k < a.Options.Count; k++) AddonOption(a.Options[k], ref y);
                rows?.Invoke(ref y);
                // Reset so rows built after this card are not indented.
                _indent = 0f;
                y += 6f;
            }
            else
            {
                y += 6f;
            }

            // Just the card surface is framed; the gap below is never part of it
            card.sizeDelta = new Vector2(_innerW, y - top);
            y += CardGap;
            _suppress--;
        }

        // The card's legend: a swatch and its text per mark, across, then down.
        void Legend(Addon a, int idx, float cw, ref float y)
        {
            // Marks flow left to right and start a new row when the next would pass cw; the
            // container is resized once the row count is known.
            RectTransform lr = Deco(Ui.TL(_list.Content, "legend" + idx, CardPad, y, cw, LegendH));
            var st = TextStyle.Body(14f, Palette.Ash);
            float lx = 0f;
            int row = 0;
            for (int i = 0; i < a.Legend.Count; i++)
            {
                Addons.Mark m = a.Legend[i];
                string lt = m.Label != null ? m.Label() : "";
                RectTransform h = Ui.TL(lr, "m" + i, 0f, 0f, 10f, LegendH);  // Item width set once measured
                RectTransform sw = Ui.Place(Ui.Node(h, "mk"), 0f, .5f, 0f, 0f, ChipH, ChipH);
                // The swatch is never bigger than ChipH, and a mark with no positive size gets 16.
                float sz = Mathf.Min(ChipH, m.Size > 0f ? m.Size : 16f);
                Ui.Img(Ui.Center(sw, "s", 0f, 0f, sz, sz), m.Sprite, m.Color).preserveAspect = true;

                if (m.Icon != null) Ui.Icon(sw, "i", m.Icon, m.IconColor, 0.5f, 0.5f, 0f, 0f, sz * .5f).preserveAspect = true;

                TextMeshProUGUI t = Ui.Label(h, "t", st,
                                             0f, 28f, (LegendH - st.Size * 1.3f) * .5f + st.Baseline(1.3f), 300f,
                                             TextAlignmentOptions.TopLeft);
                t.text = lt;
                // Each item is 28 for the swatch column plus the measured label, rounded up.
                float iw = 28f + Mathf.Ceil(Ui.Measure(t, lt).x);
                t.rectTransform.sizeDelta = new Vector2(iw - 28f, t.rectTransform.sizeDelta.y);
                // Only wraps after the first item in a row, so one item wider than cw still gets
                // placed.
                if (lx > 0f && lx + iw > cw) { lx = 0f; row++; }  // across, then down
                h.sizeDelta = new Vector2(iw, LegendH);
                h.anchoredPosition = new Vector2(lx, -row * (LegendH + 4f));
                lx += iw + 22f;
            }
            // Rows are LegendH tall with 4 between them; two rows give 2 × LegendH + 4.
            float mh = (row + 1) * LegendH + row * 4f;
            lr.sizeDelta = new Vector2(cw, mh);
            y += mh + RowPad;
        }

        /// <summary>
        /// Adds the row for the option's kind; any other kind adds no row, though its Why text is
        /// still attached.
        /// </summary>
        void AddonOption(Option o, ref float y)
        {
            switch (o.Kind)
            {
                case Addons.Kind.Switch:
                    SwitchRow(o.Label(), ref y, o.GetOn, o.SetOn, null, o.Enabled);
                    break;
                case Addons.Kind.Slider:
                    SliderRow(o.Label(), ref y, o.Min, o.Max, o.Format, o.Get, o.Set,
                              o.Enabled, o.MaxFn, false);
                    break;
                case Addons.Kind.Choice:
                    ChoiceRow(o.Label(), ref y, o.Choices(), o.GetIdx, o.SetIdx);
                    break;
            }

            if (o.Why != null) Why(o.Why);
        }

        /// <summary>
        /// Gives null when there is no URL or when a non-official addon's URL fails SafeLink;
        /// official addons skip that check.
        /// </summary>
        static string Open(Addon a, string url)
        {
            return url == null || (!a.Official && !SafeLink(url)) ? null : url;
        }

        /// <summary>
        /// Adds a link button right-aligned at the given offset and returns the offset for the next
        /// one: button width plus an 8 gap.
        /// </summary>
        static float Link(RectTransform head, string label, string url, float right)
        {
            var b = new GoldButton(head, "link", 120f, () => Application.OpenURL(url),
                                   30, true, TextStyles.Key);
            b.SetLabel(label);
            // A null URL leaves the button shown but disabled.
            b.SetEnabled(url != null);
            // Width is the measured label plus 32 of padding, so short labels give short buttons.
            float w = Ui.Measure(b.Text, label).x + 32f;
            b.SetWidth(w);
            Ui.Place(b.Root, 1f, .5f, -right, 0f, w, 30f);
            return right + w + 8f;
        }

        void OverviewTab(ref float y)
        {
            _indent = 0f;
            Intro(Loc.OverviewIntro, ref y);
            HudEditCard(ref y);

            // Two columns share the inner width less one gap, floored to whole units; cards are
            // 130 tall.
            float cw = Mathf.Floor((_innerW - CardGap) / 2f), ch = 130f, top = y;
            for (int i = 0; i < Feats.Length; i++)
            {
                Feat f = Feats[i];
                // Even indices start a row in the left column; index 2 moves top down by ch +
                // CardGap and places that card at x 0.
                int col = i & 1;
                if (col == 0 && i > 0) top += ch + CardGap;
                y = top;
                FeatCard(f, i, col * (cw + CardGap), top, cw, ch);
            }
            // The cursor ends one row height below the last row's top, even when there are no
            // features.
            y = top + ch + CardGap;
        }

        // 'Edit HUD': opens the HUD editor, closing this page when it does.
        void HudEditCard(ref float y)
        {
            string title = Loc.OverviewHudTitle, sub = Loc.OverviewHudHint;
            Begin(Kind.Card, title + " " + sub, y);
            RectTransform row = Deco(Ui.TL(_list.Content, "hudedit", 0f, y, _innerW, 96f));
            Ui.Skinned(row, Skin.Sliced(32, Styles.SkillRow), Styles.SkillRow.Pad, true); // The list's common card look
            // Text width leaves three paddings (left, between, right) and the button's width.
            float px = 20f, bw = 260f, w = _innerW - px * 3f - bw;
            var pt = TextStyle.SemiBold(20f, Palette.Parchment);
            TextMeshProUGUI t = Ui.Label(row, "t", pt, 0f, px, 16f + pt.Baseline(1.3f), w,
                                         TextAlignmentOptions.TopLeft);
            t.text = title;
            var ps = TextStyle.Body(14f, Palette.Linen);
            TextMeshProUGUI s = Ui.Label(row, "d", ps, 0f, px, 48f + ps.Baseline(1.4f), w,
                                         TextAlignmentOptions.TopLeft);
            s.text = sub;
            s.textWrappingMode = TextWrappingModes.Normal;
            s.overflowMode = TextOverflowModes.Ellipsis;
            // Room for two lines of the hint, which then ends in an ellipsis.
            s.rectTransform.sizeDelta = new Vector2(w, ps.Size * 1.45f * 2f);
            s.raycastTarget = false;
            // The settings page closes only when HudEditor.Show reports true.
            var btn = new GoldButton(row, "btn", bw, () => { if (HudEditor.Show()) Close(); },
                                     44, true, TextStyles.Key);
            btn.SetLabel(Loc.HudEditBtn);
            Ui.Place(btn.Root, 1f, .5f, -px, 0f, bw, 44f);
            // Moves past the 96-unit card plus a 14-unit gap.
            y += 110f;
        }

        // One switch card per feature in the overview's two-column grid: title, blurb,
        // switch, and a Configure link that jumps to its section.
        void FeatCard(Feat f, int i, float x, float top, float cw, float ch)
        {
            string title = f.Title();
            string blurb = Loc.CardText(f.Card);
            Begin(Kind.Card, title + " " + blurb, top);
            RectTransform card = Deco(Ui.TL(_list.Content, "fc" + i, x, top, cw, ch));
            Ui.Skinned(card, Skin.Sliced(32, Styles.SkillRow), Styles.SkillRow.Pad, true); // The list's common card look

            float px = CardPad;
            var ht = TextStyle.SemiBold(18f, Palette.Parchment);
            // The title width leaves room for the 40-wide switch and a RowPad beside it.
            TextMeshProUGUI t = Ui.Label(card, "t", ht, 0f, px, CardGap + ht.Baseline(1.3f), cw - px * 2f - 40f - RowPad,
                                         TextAlignmentOptions.TopLeft);
            t.text = title;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            var bt = TextStyle.Body(14f, Palette.Linen);
            TextMeshProUGUI b = Ui.Label(card, "d", bt, 0f, px, 48f + bt.Baseline(1.4f), cw - px * 2f,
                                         TextAlignmentOptions.TopLeft);
            b.text = blurb;
            b.textWrappingMode = TextWrappingModes.Normal;
            b.overflowMode = TextOverflowModes.Ellipsis;
            b.rectTransform.sizeDelta = new Vector2(cw - px * 2f, bt.Size * 1.45f * 2f);
            b.raycastTarget = false;

            var sw = new SwitchBox(card, "sw", f.Set);
            Ui.Place(sw.Root, 1f, 1f, -px, -14f, 40f, ChipH);

            // The 'Configure' link under the blurb, gold, hovering parchment.
            var gt = TextStyle.SemiBold(14f, Palette.Gold, 1f);
            TextMeshProUGUI link = Ui.Label(card, "go", gt, 0f, px, ch - CardGap - gt.Size * 1.3f + gt.Baseline(1.3f), 220f,
                                            TextAlignmentOptions.TopLeft);
            link.text = Loc.OverviewConfigure + "  ›";
            float w = Mathf.Ceil(Ui.Measure(link, link.text).x) + 8f;
            link.rectTransform.sizeDelta = new Vector2(w, gt.Size * 1.5f);
            // The hit area is a little larger than the label on every side, so the link is easier
            // to hover and click.
            RectTransform hit = Ui.TL(card, "hit", px - 4f, ch - CardGap - gt.Size * 1.6f, w + 8f, gt.Size * 1.8f);
            ((Graphic)Ui.Img(hit, null, Palette.Clear)).raycastTarget = true;
            var hz = hit.gameObject.AddComponent<UIInputHandler>();
            hz.m_onPointerEnter = _ => link.color = Palette.Parchment;
            hz.m_onPointerExit = _ => link.color = Palette.Gold;
            // The section name is computed when the link is clicked, not when the card is built.
            hz.m_onLeftClick = _ => GoTo(f.Tab, f.Sec());

            // Registered like other rows; the blurb label is passed as Desc only when the feature
            // has a Why text.
            var r = new Row
            {
                Root = card, Switch = sw,
                GetOn = f.Get, Enabled = f.Enabled, Label = t,
                Raw = title, Why = f.Why, Desc = f.Why != null ? b : null, DescText = blurb,
            };
            _rows.Add(r);
        }

        // Jumps to a section: in place if its tab is already shown, otherwise switches tab first.
        void GoTo(int tab, string section)
        {
            // Does nothing, not even the click sound, while the view is not usable.
            if (!Usable) return;
            Click.Play();
            EndCapture();
            _goSec = section;
            // Already on that tab: the jump happens right away and _goSec is consumed.
            if (_tab == tab) { ApplyGo(); return; }
            // The previous tab is kept for SwitchTab once _tab already names the target.
            int from = _tab;
            _tab = tab;
            _fadeNext = true;
            PaintTabs();          // The tab goes gold first, like a click on the tab itself
            SwitchTab(from);
        }

        void ApplyGo()
        {
            if (_goSec == null) return;
            string key = Norm(_goSec);
            // Cleared before the search, so a section that is not found leaves nothing pending.
            _goSec = null;
            // Names are compared after Norm on both sides; the first matching section wins.
            for (int i = 0; i < _sections.Count; i++)
                if (Norm(_sections[i].Text) == key) { JumpTo(i); return; }
        }

        // The rules notice, shown only while a policy is in force.
        void PolicyNote(ref float y)
        {
            // Nothing is added and y is unchanged when no policy is on.
            if (!Policy.On) return;

            Begin(Kind.Static, "", y);
            var lt = TextStyle.Body(14f, Palette.Linen);
            _policyInfo = Ui.Label(_list.Content, "policy",
                                   lt,
                                   0f, 0f, y + lt.Baseline(1.35f),
                                   _innerW,
                                   TextAlignmentOptions.TopLeft);
            _policyInfo.richText = true;
            _policyInfo.textWrappingMode = TextWrappingModes.Normal;
            // Server mode and host mode each have their own text; any other mode shows the no-mod
            // text.
            string txt = Policy.State == Policy.Mode.Server
                             ? Loc.ServerRules
                             : Policy.State == Policy.Mode.Host ? Loc.HostRules : Loc.NoModRules;
            // The colour tag only works because rich text is switched on just above.
            _policyInfo.text = "<color=#E6C77C>" + txt + "</color>";
            _heads.Add(_policyInfo.rectTransform);
            float h = Ui.Measure(_policyInfo, _policyInfo.text, _innerW).y;
            _policyInfo.rectTransform.sizeDelta = new Vector2(_innerW, h + 4f);
            // Advances at least one line's height, even when the measured text is shorter.
            y += Mathf.Max(h, lt.Size * 1.35f) + LinkGap;
        }

        /// <summary>
        /// Deactivates the object at once because Unity's Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        static void Gone(GameObject go)
        {
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
    }
}
