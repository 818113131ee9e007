/*
 * Builds the right-hand detail card for the selected crafting row. BuildDetail picks a layout from
 * the recycle, improve and socket flags, then fills the header, description, sockets, enchant
 * strip, stats and set band in that order. A running height called parts passes through each
 * builder, and each one returns the height below its own block. Stat rows come from two pooled
 * lists: HideStats switches them off and StatAt reuses or grows them. SetText rebuilds the set
 * band whenever TickSetLink sees the hovered link change, and OnSetLink acts on the link id
 * TickSetLink last stored.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using Ui = LanlaNia.Components.Ui;

namespace LanlaNia.Inv
{
    // The right card: what the selected row produces and what it needs.
    public sealed partial class CraftView
    {
        /// <summary>
        /// Fills the whole card for one selection. item is a real item, or null when only a recipe
        /// is shown; q is the quality to show, variant the icon index and multi the craft
        /// multiplier. ghost turns off every item-specific mode. It finishes by sizing
        /// _detailContent to the summed height.
        /// </summary>
        void BuildDetail(Recipe recipe, ItemDrop.ItemData item, int q, int variant, int multi, bool ghost)
        {
            // Without an item the recipe's prefab data is described, so recipe must be non-null
            // whenever item is null.
            ItemDrop.ItemData d = item ?? recipe.m_item.m_itemData;
            // Improve and socket modes need a real, non-ghost item; the view flags alone don't
            // turn them on.
            bool imp = _imp && item != null && !ghost, sock = _sock && item != null && !ghost;
            if (imp)
            {
                // In improve mode the card describes the previewed result rather than the current
                // item. The cost goes into _impCost and its key into _impKey.
                d = Runeforging.Preview(item);
                Runeforging.Cost(item, _impCost);
                _impKey = Runeforging.CostKey(item);
            }
            ItemDrop.ItemData.SharedData shared = d.m_shared;
            // Amount shown: for example, a recipe yielding 3 with multi 2 gives 6, and a selection
            // with no recipe gives 1.
            int amount = recipe != null ? recipe.m_amount * multi : 1;
            // When variant is past the end of the shared icon list, the recipe's default icon is
            // used instead.
            _dIcon.SetIcon(item != null ? item.GetIcon() : (shared.m_icons.Length > variant ? shared.m_icons[variant] : recipe.m_item.m_itemData.GetIcon()));
            Color? fx;
            // A custom name overrides the shared name, and Loc.Item may also hand back a name
            // colour in fx.
            string dName = Loc.Item(Runeforging.CustomName(item) ?? shared.m_name, out fx);
            // A frame colour, checked on the preview in improve mode, wins over the colour
            // Loc.Item gave.
            if (Runeforging.Frame(imp ? d : item, out Color ef)) fx = ef;
            _dName.text = item != null ? dName + Ves.Suffix(item) : dName;
            TextStyle fxS = TextStyles.DetailName;
            _dName.color = fx ?? fxS.Color;
            TextStyle sub = TextStyles.DetailSub;

            // upg selects the quality-comparison layout. It needs the non-tab view, a real
            // non-ghost item and no socket mode; in recycle mode the item must also be above
            // quality 1.
            bool rec = _rec && item != null && !ghost, upg = !_tab && item != null && !ghost && (!rec || item.m_quality > 1) && !sock;
            // In recycle mode the shown quality is one below the item's, so quality 3 shows 2;
            // otherwise q is used.
            int cur = rec && item.m_quality > 1 ? item.m_quality - 1 : q;
            // Running height of the card content in pixels from its top; each section adds its own
            // height plus a gap.
            float parts = 0f;

            // The game's own tooltip, parsed into stat rows, notes and a description.
            string tip = ItemDrop.ItemData.GetTooltip(d, cur, true, Game.m_worldLevel, amount, false);
            // _dTip is a clone, so quality, stack and durability can be set for the skills text
            // without touching d.
            _dTip = d.Clone();
            _dTip.m_quality = Mathf.Max(1, cur);
            _dTip.m_stack = Mathf.Max(1, amount);
            if (item == null) _dTip.m_durability = _dTip.GetMaxDurability();   // an estimate, at full wear
            // Parse splits the tooltip into _damage, _other and _notes and returns the leftover
            // text in desc. It also takes CraftData.Set, which BuildSet and SetText read later.
            CraftData.Parse(tip, _damage, _other, _notes, out string desc, CraftData.Set, d);
            string cat = Tips.Category(d);
            // The notes and the amount are chained onto the category with dots, e.g. category ·
            // note · ×6.
            for (int i = 0; i < _notes.Count; i++) cat += " · " + _notes[i];
            if (amount > 1) cat += " · ×" + amount;

            // The variant button is shown only while the game's own variant button is active, and
            // only for a bare recipe.
            bool variants = _gui.m_variantButton.gameObject.activeSelf && !ghost && item == null;
            _variant.Root.gameObject.SetActive(variants);
            bool pinnable = _tab && recipe != null && item == null && !_rec && !_imp && !_sock;
            // pinX walks left from the card's right edge past each visible button, leaving 12 px
            // gaps.
            float pinX = _detailW;
            _pin.Root.gameObject.SetActive(pinnable);
            if (variants) { _variant.Root.anchoredPosition = new Vector2(pinX - _variant.Width, -12f); pinX -= _variant.Width + 12f; }
            if (pinnable)
            {
                _pin.SetIcon("star", Pinned(recipe));
                _pin.Root.anchoredPosition = new Vector2(pinX - _pin.Width, -12f);
                pinX -= _pin.Width + 12f;
            }

            // The name starts at x 74, so its width runs from there to the first button on the
            // right.
            float nameW = pinX - 74f;
            float nameSz = fxS.Size * 1.1f;
            // The name gets two lines only when its measured height passes 1.5 lines. For example,
            // at style size 20 nameSz is 22, so a measured 40 (over 33) gives a height of 44.
            float nameH = Ui.Measure(_dName, dName, nameW, 0f).y > nameSz * 1.5f ? nameSz * 2f : nameSz;
            _dName.rectTransform.sizeDelta = new Vector2(nameW, nameH + fxS.Size * 0.45f);

            // hasY is the header height, never less than 60 px, and top centres the name block
            // vertically within it.
            float hasY = 60f;
            _dSub.rectTransform.sizeDelta = new Vector2(nameW, _dSub.rectTransform.sizeDelta.y);
            _dLevel.rectTransform.sizeDelta = new Vector2(nameW - 80f, _dLevel.rectTransform.sizeDelta.y);
            if (upg)
            {
                int maxQ = shared.m_maxQuality;
                // In this layout the header holds the name, a 5 px gap, then a 13 px row of pips
                // or level text.
                float nameBot = nameH + 5f + 13f; hasY = Mathf.Max(60f, nameBot + 4f);
                float top = (hasY - nameBot) * 0.5f;
                _dName.rectTransform.anchoredPosition = new Vector2(74f, -(top + fxS.Baseline(1.1f) - fxS.Asc * fxS.Size));
                _dSub.gameObject.SetActive(false);
                _dPips.Root.gameObject.SetActive(!imp);
                // Recycle pips fill to cur and mark it; upgrade pips fill to the item's quality
                // and mark that instead. The upper bound is at least q, so a target past the
                // shared maximum still fits.
                if (!imp) { _dPips.Set(rec ? cur : item.m_quality, Mathf.Max(maxQ, q), rec ? -1 : item.m_quality, rec ? cur : -1); _dPips.Root.anchoredPosition = new Vector2(74f, -(top + nameH + 5f + 6f)); }
                _dLevel.gameObject.SetActive(true);
                // One hue for recycle and one for upgrade; it colours both the target quality and
                // the arrow in the level line.
                string hue = rec ? "#E2675C" : "#E6C77C";
                _dLevel.text = imp ? Runeforging.Line(item) : string.Format(Loc.LevelToOf, item.m_quality,
                    "<color=" + hue + ">" + cur + "</color>", Mathf.Max(maxQ, q)).Replace("→", "<color=" + hue + ">→</color>");
                // Without pips (improve mode) the level line starts at x 74; otherwise it starts
                // 10 px after the pips.
                _dLevel.rectTransform.anchoredPosition = new Vector2(74f + (imp ? 0f : _dPips.Width + 10f), -(top + nameH + 5f + sub.Baseline(1.3f) - sub.Asc * sub.Size));
            }
            else
            {
                // Without the comparison, the header holds the name, a 4 px gap and one category
                // line at 1.3 line height.
                float hasBot = nameH + 4f + sub.Size * 1.3f; hasY = Mathf.Max(60f, hasBot + 4f);
                float top = (hasY - hasBot) * 0.5f;
                _dName.rectTransform.anchoredPosition = new Vector2(74f, -(top + fxS.Baseline(1.1f) - fxS.Asc * fxS.Size));
                _dSub.gameObject.SetActive(true);
                _dSub.text = cat;
                _dSub.rectTransform.anchoredPosition = new Vector2(74f, -(top + nameH + 4f + sub.Baseline(1.3f) - sub.Asc * sub.Size));
                _dPips.Root.gameObject.SetActive(false);
                _dLevel.gameObject.SetActive(false);
            }
            parts += hasY + 14f;

#pragma warning disable CS0618
            // Description order: the shared text first, then any leftover tooltip text, then skill
            // lines.
            string text = Localization.instance.Localize(shared.m_description);
#pragma warning restore
            if (desc != null) text += "\n" + desc;
            if (!sock)
            {
                // Skill text is built from _dTip, so it follows the shown quality and amount;
                // socket mode leaves it out.
                string skills = Tips.PovText(_dTip, text);
                // On a blank description the skills replace the text instead of following a stray
                // newline.
                if (skills != null) text = text.Trim().Length > 0 ? text + "\n" + skills : skills;
            }
            text = CraftData.Unrepeat(text);
            // recipe is tested with Unity's object truth check, so a missing recipe adds no
            // ingredient note.
            if (recipe && recipe.m_requireOnlyOneIngredient) text += "\n" + Loc.Ingredient;

            TextStyle descStyle = TextStyles.Desc;
            // The comparison layout never shows the description, even when it has text.
            bool show = text.Trim().Length > 0 && !upg;
            _dDesc.gameObject.SetActive(show);
            if (show)
            {
                _dDesc.text = text;
                _dDesc.rectTransform.anchoredPosition = new Vector2(0f, -(parts + descStyle.Baseline(1.4f) - descStyle.Asc * descStyle.Size));
                // Height is measured at full card width once the text is set, with 6 px of slack
                // on the box and a 14 px gap below.
                float h = Ui.Measure(_dDesc, text, _detailW, 0f).y;
                _dDesc.rectTransform.sizeDelta = new Vector2(_detailW, h + 6f);
                parts += h + 14f;
            }

            parts = BuildSockets(parts, sock);

            // The enchant strip is created on first use and reused on every later build.
            if (_ench == null) _ench = new EnchantStrip(_detailContent, "ench", true);
            // The scroll lookup uses the shown data plus the recipe prefab's name, when a recipe
            // with an item exists.
            if (!ghost && Ves.ScrollFor(d, recipe && recipe.m_item ? recipe.m_item.gameObject.name : null, out var enchEntry))
            {
                _ench.Set(enchEntry, _detailW);
                _ench.Root.anchoredPosition = new Vector2(0f, -parts);
                parts += _ench.Height + 12f;
            }
            else _ench.Show(false);

            HideStats();
            // Improve compares the item at cur. Otherwise the baseline is the item's own quality
            // when recycling and cur - 1 when upgrading, so an upgrade to 3 compares against 2.
            if (upg) parts = imp ? BuildCompare(item, cur, parts) : BuildCompare(d, rec ? item.m_quality : cur - 1, parts);
            else parts = BuildStats(parts);
            parts = BuildSet(parts);

            // Content height becomes the summed parts, and the scroll position goes back to the
            // top.
            _detailContent.sizeDelta = new Vector2(_detailContent.sizeDelta.x, parts);
            _detailContent.anchoredPosition = Vector2.zero;

            // The durability note appears only for a plain upgrade of an item that uses
            // durability.
            _note.gameObject.SetActive(upg && !rec && !imp && shared.m_useDurability);

            // The step control appears only for a bare recipe in the tab view, and _stepOn keeps
            // the same flag.
            bool showStep = _tab && item == null && !ghost;
            _stepOn = showStep;
            _step.Root.gameObject.SetActive(showStep);

            // Label priority: recycle over socket, socket over improve, improve over upgrade, then
            // the plain requirement.
            _reqLabel.text = rec ? Loc.RecycleGives : sock ? Loc.RequiresSocket : imp ? Loc.RequiresImprove : upg ? Loc.RequiresUpgrade : Loc.Requires;
            _chipCount = -1;
        }

        // Slot readout, the gem mod's note and its add button.
        float BuildSockets(float y, bool sock)
        {
            // The note is the game's craft-type text with size tags stripped. It is used only when
            // the gem mod is on and that text is visible and non-empty.
            TMP_Text cl = _gui.m_itemCraftType;
            string note = Gems.On && cl && cl.gameObject.activeSelf && cl.text.Length > 0 ? SizeTags.Replace(cl.text, "") : null;
            Button more = sock ? Gems.SocketButton : null;
            var glyphs = sock ? Gems.Icons : null;
            int n = 0;
            // With neither sockets nor a note, any controls already built are hidden and y comes
            // back unchanged.
            if (!sock && note == null)
            {
                if (_sockLabel != null)
                {
                    _sockLabel.gameObject.SetActive(false);
                    _sockNote.gameObject.SetActive(false);
                    _sockBtn.Root.gameObject.SetActive(false);
                    for (int i = 0; i < _sockIcons.Length; i++) _sockIcons[i].gameObject.SetActive(false);
                }
                return y;
            }
            // The socket controls are created together on first need, so checking _sockLabel alone
            // is enough.
            if (_sockLabel == null)
            {
                TextStyle s = TextStyles.EqLabel;
                _sockLabel = Ui.Label(_detailContent, "socklabel", s, 0f, 0f, 0f, 300f, TextAlignmentOptions.TopLeft);
                _sockNote = Ui.Label(_detailContent, "socknote", TextStyles.Desc, 0f, 0f, 0f, 300f, TextAlignmentOptions.TopLeft);
                _sockNote.textWrappingMode = TextWrappingModes.Normal;
                _sockNote.richText = true;
                _sockBtn = new Tb(_detailContent, "sockbtn", "gear", Gems.OpenWindow);
                for (int i = 0; i < _sockIcons.Length; i++)
                {
                    _sockIcons[i] = Ui.Img(Ui.TL(_detailContent, "sock" + i, 0f, 0f, 30f, 30f), null, Color.white);
                    _sockIcons[i].preserveAspect = true;
                    _sockIcons[i].raycastTarget = false;
                }
            }
            for (int i = 0; i < _sockIcons.Length; i++)
            {
                // A gem glyph is mirrored only when it exists and is active. n counts the mirrored
                // icons, which are placed 34 px apart from the left edge.
                bool on = glyphs != null && i < glyphs.Length && glyphs[i] && glyphs[i].activeSelf;
                _sockIcons[i].gameObject.SetActive(on);
                if (on)
                {
                    var img = glyphs[i].GetComponent<Image>();
                    _sockIcons[i].sprite = img ? img.sprite : null;
                    _sockIcons[i].rectTransform.anchoredPosition = new Vector2(n * 34f, -(y + 22f)); n++;
                }
            }
            TextStyle st = TextStyles.EqLabel;
            _sockLabel.gameObject.SetActive(sock);
            if (sock)
            {
                _sockLabel.text = Loc.SocketsLabel + (n > 0 ? " · " + n : "");
                _sockLabel.rectTransform.anchoredPosition = new Vector2(0f, -(y + st.Baseline(1.3f) - st.Asc * st.Size));
                // With icons, the label row plus TabsH leaves room for the 30 px icon row; without
                // them only 6 px follows.
                y += 22f + (n > 0 ? TabsH : 6f);
            }
            _sockNote.gameObject.SetActive(note != null);
            if (note != null)
            {
                TextStyle ns = TextStyles.Desc;
                _sockNote.text = note;
                _sockNote.rectTransform.anchoredPosition = new Vector2(0f, -(y + ns.Baseline(1.4f) - ns.Asc * ns.Size));
                float h = Ui.Measure(_sockNote, note, _detailW, 0f).y;
                _sockNote.rectTransform.sizeDelta = new Vector2(_detailW, h + 6f);
                y += h + 12f;
            }
            // The add button copies the gem mod's own button: it is shown only while that button
            // is active and takes its label, or the sockets label if there is none.
            bool shown = more && more.gameObject.activeSelf;
            _sockBtn.Root.gameObject.SetActive(shown);
            if (shown)
            {
                var t = more.GetComponentInChildren<TMP_Text>();
                _sockBtn.SetLabel(t ? t.text : Loc.SocketsLabel);
                _sockBtn.Root.anchoredPosition = new Vector2(0f, -y);
                y += RowStep;
            }
            return y;
        }

        // Stat rows are pooled so that they don't have to be destroyed.
        void HideStats()
        {
            // Only active rows are switched off, so rows that are already hidden cost no SetActive
            // call.
            for (int i = 0; i < _stats.Count; i++) if (_stats[i].Root.gameObject.activeSelf) _stats[i].Root.gameObject.SetActive(false);
            for (int i = 0; i < _cmp.Count; i++) if (_cmp[i].Root.gameObject.activeSelf) _cmp[i].Root.gameObject.SetActive(false);
            // All headers go off here, and BuildStats or BuildCompare turns back on the ones they
            // use.
            _colA.gameObject.SetActive(false); _colB.gameObject.SetActive(false); _cmpHead.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns pooled row i, re-activating it, or builds a new row and appends it. Callers ask
        /// for indices in order from 0, so a new row lands at index i. Comparison rows get current,
        /// arrow and delta labels; plain rows get a small value label.
        /// </summary>
        StatUi StatAt(List<StatUi> list, int i, bool cmp)
        {
            if (i < list.Count) { StatUi s = list[i]; if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true); return s; }
            var n = new StatUi();
            n.Root = Ui.TL(_detailContent, (cmp ? "cmp" : "st") + i, 0f, 0f, 100f, StatH);
            n.Root.gameObject.SetActive(true);
            RectTransform line = Ui.BL(n.Root, "l", 0f, 0f, 100f, 1f);
            line.anchorMax = new Vector2(1f, 0f);   // across the card, not under the label
            line.sizeDelta = new Vector2(0f, 1f);
            n.Line = Ui.Img(line, _dash, Color.white);
            n.Line.type = Image.Type.Tiled;

            TextStyle label = TextStyles.StatLabel, value = TextStyles.StatValue, small = TextStyles.StatSmall;
            // o centres a 1.3-height line in a 26 px row. For example, label size 14 gives (26 -
            // 18.2) / 2 = 3.9, plus the baseline offset.
            float o = (26f - label.Size * 1.3f) * 0.5f + label.Baseline(1.3f);
            n.Label = Ui.Label(n.Root, "l", label, 0f, 0f, o, 100f, TextAlignmentOptions.TopLeft);
            n.Label.overflowMode = TextOverflowModes.Ellipsis;
            n.Value = Ui.Label(n.Root, "v", value, 1f, 0f, o, 100f, TextAlignmentOptions.TopRight);
            if (cmp)
            {
                // Comparison rows give the value a fixed 120 px width beside the current, arrow
                // and delta labels.
                n.Value.rectTransform.sizeDelta = new Vector2(120f, n.Value.rectTransform.sizeDelta.y);
                n.Cur = Ui.Label(n.Root, "c", TextStyles.CmpCur, 1f, 0f, o, 80f, TextAlignmentOptions.TopRight);
                n.Arrow = Ui.Label(n.Root, "a", TextStyles.CmpCur, 1f, 0f, o, 20f, TextAlignmentOptions.Top);
                n.Arrow.text = "→"; n.Arrow.color = Palette.Hex(0x8C8070);
                n.Delta = Ui.Label(n.Root, "d", TextStyles.CmpDelta, 1f, 0f, o, 60f, TextAlignmentOptions.TopRight);
            }
            else n.Small = Ui.Label(n.Root, "s", small, 1f, 0f, o, 100f, TextAlignmentOptions.TopRight);
            list.Add(n);
            return n;
        }

        // Damage or defence rows first, the other stats beneath them.
        float BuildStats(float y)
        {
            // One counter n runs across both blocks, so damage and other stats draw from a single
            // pool of rows.
            float w = _detailW; TextStyle head = TextStyles.CardLabel;
            int n = 0;
            float start = y, end = y;
            if (_damage.Count > 0)
            {
                _colA.gameObject.SetActive(true);
                bool def = false, dmg = false;
                // The heading names both damage and defence only when the rows mix defence labels
                // with other labels.
                for (int i = 0; i < _damage.Count; i++) { if (CraftData.IsDefense(_damage[i].Label)) def = true; else dmg = true; }
                _colA.text = dmg && def ? Loc.DamageDef : def ? Loc.Defense : Loc.Damage;
                _colA.rectTransform.anchoredPosition = new Vector2(0f, -(y + head.Baseline(1.3f) - head.Asc * head.Size));
                _colA.rectTransform.sizeDelta = new Vector2(w, _colA.rectTransform.sizeDelta.y);
                float yy = y + head.Size * 1.3f + 4f;
                for (int i = 0; i < _damage.Count; i++) yy = PlaceStat(StatAt(_stats, n++, false), _damage[i], 0f, w, yy);
                end = yy;
            }
            if (_other.Count > 0)
            {
                float x = 0f;
                // A 10 px gap separates the blocks when both exist. x stays 0, so the blocks stack
                // instead of sitting side by side.
                y = end + (_damage.Count > 0 ? 10f : 0f);
                // _colB is used only when the damage block has already taken _colA.
                var h = _damage.Count > 0 ? _colB : _colA; h.gameObject.SetActive(true); h.text = Loc.Stats;
                h.rectTransform.anchoredPosition = new Vector2(x, -(y + head.Baseline(1.3f) - head.Asc * head.Size));
                h.rectTransform.sizeDelta = new Vector2(w, h.rectTransform.sizeDelta.y);
                float yy = y + head.Size * 1.3f + 4f;
                for (int i = 0; i < _other.Count; i++) yy = PlaceStat(StatAt(_stats, n++, false), _other[i], x, w, yy);
                if (yy > end) end = yy;
            }
            // When nothing was placed the start comes back untouched; otherwise the bottom plus 4
            // px.
            return end != start ? end + 4f : start;
        }

        // The set band: its name, how many pieces are worn, the pieces and the bonuses.
        float BuildSet(float y)
        {
            SetInfo s = CraftData.Set;
            bool show = s.Any;
            // The three set controls are toggled together, and only when their visibility actually
            // changes.
            if (_setHead.gameObject.activeSelf != show) { _setHead.gameObject.SetActive(show); _setCount.gameObject.SetActive(show); _setBody.gameObject.SetActive(show); }
            if (!show) return y;
            TextStyle head = TextStyles.CardLabel;
            y += 8f;
            _setHead.rectTransform.anchoredPosition = new Vector2(0f, -(y + head.Baseline(1.3f) - head.Asc * head.Size));
            _setHead.rectTransform.sizeDelta = new Vector2(_detailW - 130f, _setHead.rectTransform.sizeDelta.y);
            // full needs a known size: 3 of 3 worn shows 3 / 3 in Moss, 2 of 3 shows it in Brass,
            // and size 0 shows no count.
            bool full = s.Size > 0 && s.Have >= s.Size;
            _setCount.text = s.Size > 0 ? s.Have + " / " + s.Size : "";
            _setCount.color = full ? Palette.Moss : Palette.Brass;
            TextStyle hs = TextStyle.SemiBold(13f, Palette.Brass, 0f);
            // The count is shifted by half the size gap between hs and the heading style.
            _setCount.rectTransform.anchoredPosition = new Vector2(_detailW - 120f, -(y + head.Baseline(1.3f) - head.Asc * head.Size) + (hs.Size - head.Size) * 0.5f);
            y += head.Size * 1.3f + 6f;

            // Hover is cleared so the body is first drawn unhighlighted; TickSetLink finds the
            // hover again on its next check.
            _setHover = -1; _setHoverId = null;
            string text = SetText();
            _setBody.text = text;
            TextStyle s2 = TextStyle.Body(14f, Palette.Linen);
            _setBody.rectTransform.anchoredPosition = new Vector2(0f, -(y + s2.Baseline(1.3f) - s2.Asc * s2.Size));
            float h = Ui.Measure(_setBody, text, _detailW, 0f).y;
            _setBody.rectTransform.sizeDelta = new Vector2(_detailW, h + 6f);
            return y + h + 10f;
        }

        // Whether the grid has a row by this name.
        bool PieceRow(string name)
        {
            // Exact, case-sensitive name match with a linear scan over every grid row.
            for (int i = 0; i < _rows.Count; i++) if (_rows[i].Name == name) return true;
            return false;
        }

        // The set's name, its pieces and its bonuses as rich text. Link IDs: "s" the set, "x" clear the filter, "p<n>" a piece.
        string SetText()
        {
            // Reuses the _setSb builder, cleared by setting Length to 0, and reads the hover id
            // TickSetLink stored.
            SetInfo s = CraftData.Set;
            string h = _setHoverId;
            var b = _setSb;
            b.Length = 0;
            // on means the grid is currently filtered to this very set.
            bool on = _setId != null && _setId == s.Id;
            // Only a set with an Id gets the "s" link, so a set without one can't be clicked or
            // filtered.
            if (s.Id != null) b.Append("<link=\"s\">");
            b.Append("<size=116%><color=")
                .Append(h == "s" | on ? "#F2D98F" : "#E6C77C").Append('>');
            if (h == "s" | on) b.Append("<u>").Append(s.Name).Append("</u>");
            else b.Append(s.Name);
            b.Append("</color></size>");
            if (s.Id != null) b.Append("</link>");
            // While filtered, a clear link follows the name; otherwise hovering the name shows the
            // filter hint instead.
            if (on) b.Append("   <link=\"x\"><size=86%><color=").Append(h == "x" ? "#EDE6D6" : "#9A9080")
                .Append(">× ").Append(Loc.SetClear).Append("</color></size></link>");
            else if (s.Id != null && h == "s") b.Append("   <size=86%><color=#9A9080>")
                .Append(Loc.SetFilter).Append("</color></size>");

            // A piece is linked only when the grid has a row by its name. Colour priority runs
            // hovered, then worn (PieceOn), then in the grid, then absent.
            if (s.Pieces.Count > 0)
            {
                b.Append("\n<size=90%>");
                for (int i = 0; i < s.Pieces.Count; i++)
                {
                    if (i > 0) b.Append("<color=#5E574C>  ·  </color>");
                    string p = s.Pieces[i];
                    bool row = PieceRow(p);
                    // hot compares the hovered id with this piece's own id, so hovering p2 lights
                    // only the third piece.
                    bool hot = row && h != null && h.Length > 1 && h[0] == 'p' && h == "p" + i;
                    if (row) b.Append("<link=\"p").Append(i).Append("\">");
                    b.Append(hot ? "<color=#F2D98F><u>" : s.PieceOn[i] ? "<color=#EDE6D6>" : row ? "<color=#A89C88>" : "<color=#6F665A>")
                        .Append(p).Append(hot ? "</u></color>" : "</color>");
                    if (row) b.Append("</link>");
                }
                b.Append("</size>");
            }

            // A blank line at 40% height separates the pieces from the bonuses.
            b.Append("\n<line-height=40%> </line-height>");
            for (int i = 0; i < s.Bonus.Count; i++)
            {
                bool earnt = s.BonusOn[i];
                b.Append('\n');
                // A non-null BonusN is shown in brackets and the bonus follows as plain text.
                // Without one, SplitStat may split the bonus into label and value, with sev
                // choosing the value colour once earned. Unearned bonuses are dim throughout.
                string n = s.BonusN[i];
                if (n != null) b.Append(earnt ? "<color=#8FBF6A>" : "<color=#8C8070>").Append('(').Append(n).Append(")</color> ");
                if (n == null && CraftData.SplitStat(s.Bonus[i], out string lbl, out string v, out int sev))
                    b.Append("<indent=2.1em><color=").Append(earnt ? "#CFC6B4" : "#7A7064").Append('>').Append(lbl).Append("</color>   <color=")
                        .Append(!earnt ? "#7A7064" : sev == 2 ? "#E0705F" : sev == 1 ? "#8FD18A" : "#E6C77C").Append('>').Append(v).Append("</color></indent>");
                else
                    b.Append("<indent=2.1em>").Append(earnt ? "<color=#EDE6D6>" : "<color=#9A9080>").Append(s.Bonus[i]).Append("</color></indent>");
            }
            return b.ToString();
        }

        // Tracks which link of the set text the pointer is over and redraws the text when that changes.
        void TickSetLink()
        {
            // Nothing is tracked while the set band is hidden.
            if (!_setBody.gameObject.activeInHierarchy) return;
            if (_canvas == null) _canvas = _gui.GetComponentInParent<Canvas>();
            // Overlay canvases need no camera for screen-point tests; other render modes use the
            // canvas camera.
            Camera cam = _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Vector3 m = ZInput.pointerPosition;
            // A link counts only when the pointer is inside both the body and the detail viewport,
            // so links scrolled out of view aren't hit.
            int link = RectTransformUtility.RectangleContainsScreenPoint(_setBody.rectTransform, m, cam)
                && RectTransformUtility.RectangleContainsScreenPoint(_detailView, m, cam) ? TMP_TextUtilities.FindIntersectingLink(_setBody, m, cam) : -1;
            // The text is rebuilt only when the hovered link index changes, not on every tick.
            if (link == _setHover) return;
            _setHover = link;
            // The id comes from the link info of the last draw; an index at or beyond linkCount
            // gives null.
            _setHoverId = link >= 0 && link < _setBody.textInfo.linkCount ? _setBody.textInfo.linkInfo[link].GetLinkID() : null;
            _setBody.text = SetText();
        }

        // A click on a link: the set name toggles the set filter, "x" clears it, a piece opens its recipe.
        void OnSetLink()
        {
            // Uses the id TickSetLink stored rather than a fresh hit test.
            if (!Plugin.Active) return;
            string id = _setHoverId;
            if (id == null) return;
            SetInfo s = CraftData.Set;
            if (id == "s")
            {
                if (_setId == s.Id) ClearSet(); else SetFilter(s.Id);   // a link toggles, like a category
            }
            else if (id == "x") ClearSet();
            else if (id[0] == 'p' && int.TryParse(id.Substring(1), out int i) && i < s.Pieces.Count)
            {
                // Piece ids are "p" plus an index, and an index past the piece list is ignored.
                string name = s.Pieces[i];
                int best = -1;
                // Among rows with the piece's name, the one with the lowest State wins, so states
                // 2 and 0 pick the 0 row.
                for (int k = 0; k < _rows.Count; k++) if (_rows[k].Name == name && (best < 0 || _rows[k].State < _rows[best].State)) best = k;
                if (best < 0) return;   // not a thing the grid has
                // A hidden piece row gets the set filter applied once and is then checked again;
                // if it is still hidden, nothing happens.
                if (!_rows[best].Visible && s.Id != null) SetFilter(s.Id);
                if (!_rows[best].Visible) return;
                var r = _rows[best];
                // A row with a recipe index is selected through the game's recipe selection,
                // dropping any ghost. A row without one becomes the ghost.
                if (r.Index >= 0)
                {
                    if (_ghost != null) { _ghost = null; _selIndex = -2; }
                    CraftState.SetActiveGroup(_gui, 3, true);
                    CraftState.SetRecipe(_gui, r.Index, false);
                }
                else { _ghost = r; _selIndex = -2; }
            }
            // Hover is cleared because the layout may have changed under the pointer, and the text
            // is redrawn at once.
            _setHover = -1; _setHoverId = null; _setBody.text = SetText();
        }

        void SetFilter(string id)
        {
            // Category, kind and sub filters are reset so the grid shows the set across all
            // categories; relayout comes before refiltering.
            _setId = id;
            _cat = -1; ResetKind(); _cats.SetOn(0);
            _subSig = int.MinValue; SyncSubs();
            LayoutFrame(); Filter();
            _selIndex = -2;
        }

        void ClearSet()
        {
            // Returns early when no set is filtered, so no refilter happens for nothing.
            if (_setId == null) return;
            _setId = null;
            Filter();
            _selIndex = -2;
        }

        /// <summary>
        /// A row's set name comes from its item, or from the recipe prefab's data when it has no
        /// item.
        /// </summary>
        static string SetOf(Row r) => (r.Item ?? r.Recipe.m_item.m_itemData).m_shared.m_setName;
    }
}
