/*
 * Builds the crafting detail panel's lower half each tick: stat rows, a side-by-side comparison
 * against the same item at another quality, the requirement chips with their tooltips, and the
 * main button's progress, enabled state and label. PlaceStat and BuildCompare lay out pooled
 * StatUi rows and share Fit, which sizes each row to its label's wrapped height. TickRequirements
 * reuses chips by index through Chip, so _chips, _chipNames and _chipTips grow together and
 * ChipTip can look a chip up by the same index. Any chip, width, column or visibility change sets
 * a flag that ends in BottomHeight and Resize. Several results are cached by recipe, multiplier,
 * language or frame count to avoid recomputing every frame.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Splatform;
using static LanlaNia.Core.Loc;

namespace LanlaNia.Inv
{
    public sealed partial class CraftView
    {
        public static bool Dirty = true;
        static readonly int SlotUpdate = Perf.SubSlot("craft.update");
        static readonly int SlotStation = Perf.SubSlot("craft.station");
        static readonly int SlotLayout = Perf.SubSlot("craft.layout");
        static readonly Color GrayTint = new Color(1f, 1f, 1f, 0.55f);
        static readonly Color DimIcon = new Color(0.42f, 0.42f, 0.42f, 0.55f);
        static readonly HashSet<string> Pins = new HashSet<string>();
        static readonly List<string> SubTmp = new List<string>(16);
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Matches opening and closing size rich-text tags with any attribute, such as
        /// "&lt;size=120%&gt;" and "&lt;/size&gt;".
        /// </summary>
        static readonly Regex SizeTags = new Regex("</?size[^>]*>", RegexOptions.Compiled);
        static readonly Dictionary<BoxStyle, Sprite> QSprites = new Dictionary<BoxStyle, Sprite>(2);
        sealed class QChip
        {
            public RectTransform Root;
            public Image Bg, Icon, Bar;
            public TextMeshProUGUI Count;
            public int Index;
            public bool Hover;
        }
        sealed class QBtn
        {
            public RectTransform Root;
            public Image Bg, Icon;
            public bool Hover;
        }

        sealed class Row
        {
            public Recipe Recipe;
            public ItemDrop.ItemData Item;
            public int Index;
            public int State;
            public string Name;
            public Color? NameColor;
            public string Search;
            public string Sub;
            public Color SubColor;
            public bool Visible;
            public int Cat, Kind, Biome;
            public bool Why;
            public int Q;
        }

        sealed class RecipeInfo
        {
            public string Name, Counted, Search;
            public Color? NameColor;
            public int Cat, Kind, Biome;
        }

        sealed class StatUi
        {
            public RectTransform Root;
            public TextMeshProUGUI Label, Value, Small;
            public TextMeshProUGUI Cur, Arrow, Delta;
            public Image Line;
        }

        /// <summary>
        /// Lays one stat at vertical offset y and returns the offset below it. Sub stats are
        /// indented by SubIndent and narrowed by the same amount. The label colour is Brass for
        /// headings, the small style for a sub stat with no value, and the plain label colour
        /// otherwise.
        /// </summary>
        float PlaceStat(StatUi u, Stat s, float x, float w, float y)
        {
            if (s.Sub) { x += SubIndent; w -= SubIndent; }
            // Only plain rows, neither heading nor sub, get the line; it is assigned only when the
            // state differs.
            bool acc = !s.Head && !s.Sub;
            if (u.Line.enabled != acc) u.Line.enabled = acc;
            u.Label.color = s.Head ? Core.Palette.Brass
                : s.Sub && string.IsNullOrEmpty(s.Value) ? TextStyles.StatSmall.Color
                : TextStyles.StatLabel.Color;

            u.Root.anchoredPosition = new Vector2(x, -y);
            u.Root.sizeDelta = new Vector2(w, StatH);

            Color col = s.Tint ?? TextStyles.StatValue.Color;
            float vw = Ui.Measure(u.Value, s.Value).x;
            // A wordy value can't share a row with its label — it goes on its
            // own line under the label.
            if (vw > w * 0.5f && string.IsNullOrEmpty(s.Small))
            {
                // The value shares the label's text component here, so its colour travels inline
                // as an RGBA hex tag and the separate value text is blanked.
                string one = s.Label + "\n<color=#" + ColorUtility.ToHtmlStringRGBA(col) + ">" + s.Value + "</color>";
                u.Label.richText = true;
                u.Label.text = one;
                u.Value.text = "";
                u.Small.gameObject.SetActive(false);
                // The joined text contains a newline, so Fit always wraps it and returns a taller
                // row.
                return y + Fit(u, one, w);
            }
            u.Label.text = s.Label;
            u.Value.text = s.Value;
            u.Value.color = col;

            bool hasSmall = !string.IsNullOrEmpty(s.Small);
            u.Small.gameObject.SetActive(hasSmall);
            float smallW = 0f;
            if (hasSmall)
            {
                u.Small.text = s.Small;
                // The extra 4 keeps a gap between the small text and the value beside it.
                smallW = Ui.Measure(u.Small, s.Small).x + 4f;
                u.Small.rectTransform.anchoredPosition
                    = new Vector2(0f, u.Small.rectTransform.anchoredPosition.y);
            }
            // The value is always re-offset, by 0 when there is no small text, so a reused row
            // drops any earlier offset.
            u.Value.rectTransform.anchoredPosition
                = new Vector2(-smallW, u.Value.rectTransform.anchoredPosition.y);
            // The label gets what is left after the value, the small text and a 12 gap, never
            // under 20. For example, w 220, vw 60 and smallW 30 give 118.
            return y + Fit(u, s.Label, Mathf.Max(20f, w - vw - smallW - 12f));
        }

        // One line when it fits; otherwise wraps and takes the height it needs
        // to show whole.
        static float Fit(StatUi u, string text, float w)
        {
            // Text counts as single only with no newline and a measured width within w. Single
            // lines ellipsize; wrapped text is allowed to overflow so nothing is cut.
            TextMeshProUGUI l = u.Label;
            bool single = text.IndexOf('\n') < 0 && Ui.Measure(l, text).x <= w;
            l.textWrappingMode = single ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            l.overflowMode = single ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            // One line of label is taken as 1.3 times the label font size.
            float line = TextStyles.StatLabel.Size * 1.3f;
            float h = single ? line : Ui.Measure(l, text, w).y;
            l.rectTransform.sizeDelta = new Vector2(w, h + 4f);
            float rowH = single ? StatH : Mathf.Ceil(StatH - line + h + 2f);
            u.Root.sizeDelta = new Vector2(u.Root.sizeDelta.x, rowH);
            return rowH;
        }

        /// <summary>
        /// Shows each stat of the current lists beside the value parsed from the item's tooltip at
        /// quality from, with an arrow and a delta. It returns the offset below the last row.
        /// </summary>
        float BuildCompare(ItemDrop.ItemData item, int from, float y)
        {
            // The parsed tooltip fills the second lists, which supply the current-side values
            // looked up below.
            CraftData.Parse(ItemDrop.ItemData.GetTooltip(item, from, true, Game.m_worldLevel), _damage2, _other2,
                _notes, out string require);
            _cmpHead.gameObject.SetActive(true);
            _cmpHead.anchoredPosition = new Vector2(0f, -y);

            // Rows follow this item's damage and other stats; a stat the other
            // tooltip lacks shows a dash.
            float dW = 0f, vW = 0f;
            int rowN = 0;
            TextStyle look = TextStyles.StatValue, cur = TextStyles.CmpCur;
            // Group 0 pairs the damage lists, group 1 the other stats, so rows run damage first.
            for (int group = 0; group < 2; group++)
            {
                var mine = group == 0 ? _damage : _other;
                var theirs = group == 0 ? _damage2 : _other2;
                for (int i = 0; i < mine.Count; i++)
                {
                    Stat s = mine[i];
                    string was = "—";
                    for (int j = 0; j < theirs.Count; j++)
                        if (theirs[j].Label == s.Label) { was = theirs[j].Value; break; }

                    // Rows come from the _cmp pool in order across both groups, so rowN ends as
                    // the number of rows to place.
                    StatUi u = StatAt(_cmp, rowN++, true);
                    u.Label.text = s.Label;
                    u.Cur.text = was;
                    u.Value.text = s.Value;
                    string dd = CraftData.Delta(was, s.Value);
                    u.Delta.text = dd == null ? "—" : dd;
                    // A null or empty delta is grey. A leading '−' (the Unicode minus sign, not a
                    // hyphen) is red, and anything else is green.
                    u.Delta.color = dd == null || dd.Length == 0 ? Core.Palette.Hex(0x8C8070)
                        : dd[0] == '−' ? Core.Palette.Blood : Core.Palette.Moss;

                    // dW tracks the widest value, 4 gap and delta, so every row's arrow and
                    // current column line up.
                    float w = Ui.Measure(u.Value, s.Value).x + 4f + Ui.Measure(u.Delta, u.Delta.text).x;
                    if (w > dW) dW = w;
                    float cw = Ui.Measure(u.Cur, was).x;
                    if (cw > vW) vW = cw;
                }
            }
            dW = Mathf.Ceil(dW);
            vW = Mathf.Ceil(vW);

            _cmpAfter.rectTransform.anchoredPosition = new Vector2(0f, _cmpAfter.rectTransform.anchoredPosition.y);
            // The header over the current column sits past the delta block, a 12 gap, the 16-wide
            // arrow and another 12 gap, matching the Cur placement per row.
            _cmpNow.rectTransform.anchoredPosition = new Vector2(
                -(dW + 12f + 16f + 12f), _cmpNow.rectTransform.anchoredPosition.y);

            // Rows start below a 22-high header plus a 2 gap.
            float cy = y + 22f + 2f;
            for (int i = 0; i < rowN; i++)
            {
                StatUi u = _cmp[i];
                u.Root.anchoredPosition = new Vector2(0f, -cy);
                u.Root.sizeDelta = new Vector2(_detailW, StatH);
                float dw = Ui.Measure(u.Delta, u.Delta.text).x;
                u.Delta.rectTransform.anchoredPosition = new Vector2(0f, u.Delta.rectTransform.anchoredPosition.y);
                u.Delta.rectTransform.sizeDelta = new Vector2(dw + 2f, u.Delta.rectTransform.sizeDelta.y);
                // Each value sits just left of its own delta, by that delta's width plus 4. The
                // arrow and current columns use the shared maximum instead.
                u.Value.rectTransform.anchoredPosition = new Vector2(-(dw + 4f), u.Value.rectTransform.anchoredPosition.y);
                u.Arrow.rectTransform.anchoredPosition = new Vector2(
                    -(dW + 12f), u.Arrow.rectTransform.anchoredPosition.y);
                u.Arrow.rectTransform.sizeDelta = new Vector2(16f, u.Arrow.rectTransform.sizeDelta.y);
                u.Cur.rectTransform.anchoredPosition = new Vector2(
                    -(dW + 12f + 16f + 12f), u.Cur.rectTransform.anchoredPosition.y);

                // The label width is what the columns leave. For example, _detailW 300, dW 70 and
                // vW 40 give 300 - 70 - 40 - 40 - 16 = 134, never under 20.
                cy += Fit(u, u.Label.text, Mathf.Max(20f, _detailW - dW - 40f - vW - 16f));
            }
            return cy + 4f;
        }

        /// <summary>
        /// Fills chips from one source: improvement costs, recycling returns or recipe costs. It
        /// then adds the station chip, arranges the chips into columns and resizes the panel when
        /// anything changed.
        /// </summary>
        void TickRequirements(Player player, CraftingStation station, Recipe recipe, ItemDrop.ItemData item,
            int q, int multi, bool ghost, bool upgrader)
        {
            int shown = 0;
            bool stationShown = false;
            bool grew = false;
            if (_imp && item != null && !ghost)
            {
                // What the upgrade costs at the next tier.
                bool free = Mods.Runeforging.Free(player);
                // Flips sign about every 0.31 seconds; each chip receives the same phase in this
                // tick.
                bool marquee = Mathf.Sin(Time.time * 10f) > 0f;
                if (Mods.Runeforging.CostKey(item) != _impKey) _dRecipe = null;
                for (int i = 0; i < _impCost.Count; i++)
                {
                    ItemDrop.ItemData.SharedData sh = _impCost[i].Item.m_itemData.m_shared;
                    int need = _impCost[i].Amount;
                    int have = Core.Stock.Count(player, sh.m_name);
                    ReqChip chip = Chip(shown);
                    _chipNames[shown++] = sh.m_name;
                    float w0 = chip.Width;
                    // A cost counts as met when stock covers it or the free check passes.
                    chip.Fill(_impCost[i].Item.m_itemData.GetIcon(), sh.m_name, need, have, have >= need || free,
                        marquee, Core.Loc.Have, Core.Stock.FromChests(player, sh.m_name));
                    if (chip.Width != w0) grew = true;
                }
            }
            else if (recipe)
            {
                Inventory inv = player.GetInventory();
                // Costs are waived by the no-workbench global key or the no-cost cheat.
                bool free = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                            || player.NoCostCheat();
                bool marquee = Mathf.Sin(Time.time * 10f) > 0f;

                // With recycling on, the chips show what the item gives back
                // instead of what it costs — one chip per material.
                Piece.Requirement[] reqs = recipe.m_resources;
                // Starts at 99 and only falls as the cost loop finds a scarcer material.
                _maxN = 99;
                bool recycle = _rec && item != null && Recycling.Own;
                if (recycle)
                {
                    // With Recycling.Own, one gain chip is made per entry that Recycling.Gains
                    // fills.
                    Recycling.Gains(item, recipe, _gains);
                    for (int c = 0; c < _gains.Count; c++)
                    {
                        ItemDrop.ItemData.SharedData sh = _gains[c].Key.m_itemData.m_shared;
                        ReqChip chip = Chip(shown);
                        _chipNames[shown++] = sh.m_name;
                        float w0 = chip.Width;
                        chip.Gain(_gains[c].Key.m_itemData.GetIcon(), sh.m_name, _gains[c].Value);
                        if (chip.Width != w0) grew = true;
                    }
                    // Emptying reqs stops the cost loops adding chips; the station chip below
                    // still runs.
                    reqs = Array.Empty<Piece.Requirement>();
                }
                else if (_rec && item != null)
                {
                    for (int i = 0; i < reqs.Length; i++)
                    {
                        Piece.Requirement r = reqs[i];
                        // Upgrader resources and entries without an item give nothing back.
                        if (!r.m_resItem || r.m_upgraderResource) continue;
                        int back = Recycle.Amount(r, q);
                        if (back > 0)
                        {
                            ItemDrop.ItemData.SharedData sh = r.m_resItem.m_itemData.m_shared;
                            ReqChip chip = Chip(shown);
                            _chipNames[shown++] = sh.m_name;
                            float w0 = chip.Width;
                            chip.Gain(r.m_resItem.m_itemData.GetIcon(), sh.m_name, back);
                            if (chip.Width != w0) grew = true;
                        }
                        // One-ingredient recipes stop after the first requirement with an item,
                        // even when it returns 0.
                        if (recipe.m_requireOnlyOneIngredient) break;
                    }
                    reqs = Array.Empty<Piece.Requirement>();
                }

                // requireOnlyOneIngredient: any one of the costs will do
                bool any = false;
                // any becomes true when some requirement with a positive amount is in stock for
                // all multi batches. Every chip then counts as met and _maxN is left alone.
                if (recipe.m_requireOnlyOneIngredient)
                    for (int i = 0; i < reqs.Length; i++)
                    {
                        Piece.Requirement r0 = reqs[i];
                        if (r0.m_resItem && r0.GetAmount(q) > 0
                            && Core.Stock.Count(player, r0.m_resItem.m_itemData.m_shared.m_name) >= r0.GetAmount(q) * multi)
                        { any = true; break; }
                    }

                for (int i = 0; i < reqs.Length; i++)
                {
                    Piece.Requirement r = reqs[i];
                    if (!r.m_resItem) continue;
                    // At a station, only requirements whose upgrader flag matches the station's
                    // appear; with no station, upgrader resources are dropped.
                    if (station && station.m_upgrader != r.m_upgraderResource) continue;
                    if (!station && r.m_upgraderResource) continue;
                    // In one-ingredient recipes, materials the player hasn't learned stay hidden.
                    if (recipe.m_requireOnlyOneIngredient && !player.IsKnownMaterial(r.m_resItem.m_itemData.m_shared.m_name)) continue;

                    int need = r.GetAmount(q) * multi;
                    if (need <= 0) continue;

                    ItemDrop.ItemData.SharedData sh = r.m_resItem.m_itemData.m_shared;
                    int have = Core.Stock.Count(player, sh.m_name);

                    // Batches the player can make right now from the stock at hand.
                    if (!free && !any)
                    {
                        // need is a positive multiple of multi, so the per-batch amount is at
                        // least 1. For example, need 10 at multi 2 gives 5 per batch, and have 17
                        // allows 3.
                        int cookable = have / (need / multi);
                        if (cookable < _maxN) _maxN = cookable;
                    }

                    ReqChip chip = Chip(shown);
                    _chipNames[shown++] = sh.m_name;
                    float w = chip.Width;
                    chip.Fill(r.m_resItem.m_itemData.GetIcon(), sh.m_name, need, have,
                        have >= need || free || any, marquee, Core.Loc.Have, Core.Stock.FromChests(player, sh.m_name));
                    if (chip.Width != w) grew = true;
                }

                CraftingStation req = recipe.GetRequiredStation(q);
                if (req)
                {
                    // An upgrader outside recycling always asks for level 1.
                    int lvl = upgrader && !_rec ? 1 : recipe.GetRequiredStationLevel(q);
                    // The requirement is met by the upgrader case, by a station with the same name
                    // at or above the level, or by free.
                    bool at = (upgrader && !_rec || station && station.m_name == req.m_name && station.GetLevel(true) >= lvl) || free;
                    // The station text is reformatted only when the station or level changes.
                    if (req != _stStation || lvl != _stLvl)
                    {
                        _stStation = req;
                        _stLvl = lvl;
                        _stText = string.Format(StationLvl, Localization.instance.Localize(req.m_name), lvl);
                    }
                    // Built once and kept, apart from the pooled item chips.
                    if (_stChip == null) _stChip = new ReqChip(_panel, "stchip", false, true);
                    float w = _stChip.Width;
                    bool was = _stChip.Root.gameObject.activeSelf;
                    _stChip.Station(req.m_icon, _stText, at, marquee);
                    // A chip that was inactive before this call counts as growth too.
                    if (_stChip.Width != w || !was) grew = true;
                    stationShown = true;
                }
            }

            // The station chip hides when there is no station to show; the
            // rest reflow.
            if (!stationShown && _stChip != null && _stChip.Root.gameObject.activeSelf)
            {
                _stChip.Show(false);
                grew = true;
            }
            // Surplus pooled chips are hidden, not removed, ready for reuse.
            for (int i = shown; i < _chips.Count; i++) _chips[i].Show(false);

            // More than six chips switch every shown chip to the tight form.
            bool tight = shown > 6;
            for (int i = 0; i < shown; i++)
            {
                ReqChip o = _chips[i];
                if (o.IsTight != tight) { o.Tight(tight); grew = true; }
            }

            // Natural size on one row when they all fit; otherwise even
            // columns over as few rows as it takes.
            int cols = 1;
            float even = 0f, fit = 0f;
            if (shown > 0)
            {
                float wide = 0f, fitW = 0f;
                for (int i = 0; i < shown; i++)
                {
                    wide = Mathf.Max(wide, _chips[i].Natural);
                    fitW += _chips[i].Natural + (i > 0 ? ChipGap : 0f);
                }
                // With ChipGap 6 and three 80-wide chips, fitW is 252. In a width of 300 each then
                // gains floor(48 / 3) = 16.
                if (!tight && fitW <= _detailW) { cols = shown; fit = Mathf.Floor((_detailW - fitW) / shown); }
                else
                {
                    // For example, 7 tight chips, width 300, widest 90 and gap 6 give floor(306 /
                    // 96) = 3 per row, 3 rows, 3 columns and a column width of floor(288 / 3) =
                    // 96.
                    int perRow = Mathf.Max(tight ? 1 : 2, Mathf.FloorToInt((_detailW + ChipGap) / (wide + ChipGap)));
                    int rows = (shown + perRow - 1) / perRow;
                    // Columns are rebalanced so the rows come out as even as possible.
                    cols = (shown + rows - 1) / rows;
                    even = Mathf.Floor((_detailW - (cols - 1) * ChipGap) / cols);
                }
            }
            // A change in column count or width forces a resize.
            if (cols != _cols || even != _colW) { _cols = cols; _colW = even; grew = true; }

            float left = 0f;
            for (int i = 0; i < shown; i++)
            {
                ReqChip o = _chips[i];
                float w0 = o.Width;
                // Even columns use the shared width. Otherwise the last chip takes the remaining
                // width and the others get their natural width plus the spread.
                float w = even > 0f ? even
                    : i == shown - 1 ? _detailW - left
                    : Mathf.Floor(o.Natural + fit);
                left += w + ChipGap;
                o.Limit(0f);
                o.Stretch(w);
                if (o.Width != w0) grew = true;
            }

            // If any chip wants the short form, all of them take it.
            bool wantShort = false;
            // A single chip asking for the short form switches all of them, keeping the row
            // consistent.
            for (int i = 0; i < shown; i++) wantShort |= _chips[i].WantsShort;
            for (int i = 0; i < shown; i++) _chips[i].Short(wantShort);

            // In socket mode the label hides when there is nothing under it.
            bool label = (!_sock || shown > 0) || stationShown;
            if (_reqLabel.gameObject.activeSelf != label) _reqLabel.gameObject.SetActive(label);

            // Bottom height and Resize run only when the chip count changed or something grew.
            if (shown != _chipCount || grew)
            {
                _chipCount = shown;
                _bottomH = BottomHeight();
                Resize();
            }
        }

        /// <summary>
        /// Returns the pooled chip at i, creating it when i equals the pool size. The parallel name
        /// and tooltip lists grow with it, so callers must ask for consecutive indexes.
        /// </summary>
        ReqChip Chip(int i)
        {
            if (i < _chips.Count) return _chips[i];
            ReqChip o = new ReqChip(_panel, "chip" + i, true, false);
            _chips.Add(o);
            _chipNames.Add(null);
            _chipTips.Add(new Tip());
            int idx = i;
            Tooltip.Bind(o.Root, () => ChipTip(idx));
            return o;
        }

        /// <summary>
        /// Builds the tooltip for chip i from the chip's recorded material name. It returns null
        /// when there is no name or no local player.
        /// </summary>
        Tip ChipTip(int i)
        {
            string name = _chipNames[i];
            Tip model = _chipTips[i];
            Player player = Player.m_localPlayer;
            if (name == null || !player) return null;
            int inv = Core.Stock.Own(player.GetInventory(), name);
            Core.Stock.Sources(player, name, _srcChests, _srcCounts);
            int room = inv;
            Sprite pic = _chips[i].Icon;
            // The hash folds in the name, inventory count, icon, each source chest and count, and
            // Core.Loc.Stamp. Integer overflow wraps, which C# does by default.
            int h = (name.GetHashCode() * 31 + inv) * 31
                    + (pic ? pic.GetInstanceID() : 0);
            for (int c = 0; c < _srcCounts.Count; c++)
            {
                h = h * 31 + _srcCounts[c] + _srcChests[c].GetInstanceID();
                room += _srcCounts[c];
            }
            h ^= Core.Loc.Stamp.GetHashCode();
            // An unchanged hash returns the existing model without rebuilding its rows.
            if (model.Version == h) return model;
            model.Reset(Localization.instance.Localize(name), h);
            model.VneiKey = name;
            model.Icon = pic;
            if (pic) model.Width = 296f;
            // room is the inventory count plus every chest count, the total shown in the header.
            model.Sub = string.Format(HaveN, room);
            model.AddRow(ReqFromInv, inv.ToString());
            if (_srcChests.Count > 0)
            {
                model.AddRow(ReqFromChests, (room - inv).ToString());
                for (int c = 0; c < _srcChests.Count; c++)
                    model.AddRow("· " + Localization.instance.Localize(_srcChests[c].m_name),
                        _srcCounts[c].ToString());
            }
            else if (Core.Stock.On)
            {
                model.AddRow(ReqFromChests, "0");
            }
            return model;
        }

        /// <summary>
        /// Sets the button's progress, enabled state and label. Improvement progress takes
        /// precedence, then the craft timer, then the idle state.
        /// </summary>
        void TickButton(Player player, CraftingStation station, Recipe recipe, ItemDrop.ItemData item,
            int q, int multi, bool ghost, bool upgrader)
        {
            /* Improve runs on the station timer */
            if (_imp && Mods.Runeforging.Progress(_gui, station, out float imp))
            {
                _button.SetProgress(imp);
                _button.SetLabel(ImprovingNow);
                return;
            }

            float timer = CraftState.CraftTimer(_gui);
            // With QueueMode and no item selected, a running timer shows no progress bar.
            bool queueRun = QueueMode && item == null;
            if (timer >= 0f && !queueRun)
            {
                // For example, craft duration 3, skill factor 0.5 and max decrease 0.5 give 3 ×
                // 0.75 = 2.25. A timer of 1.125 then shows half progress.
                float total = upgrader ? _gui.m_upgraderDuration + q * _gui.m_upgraderDurationPerLevel
                    : CraftState.MultiCrafting(_gui) ? _gui.m_multiCraftDuration : _gui.m_craftDuration;
                if (station && station.m_craftingSkill != Skills.SkillType.None)
                    total *= 1f - player.GetSkillFactor(station.m_craftingSkill) * _gui.m_craftDurationSkillMaxDecrease;
                // A non-positive total shows full progress rather than dividing by zero.
                _button.SetProgress(total > 0f ? timer / total : 1f);
                _button.SetLabel(_rec ? RecyclingNow : q > 1 || upgrader ? UpgradingNow : CraftingNow);
                return;
            }
            // -1 is passed when no progress applies.
            _button.SetProgress(-1f);

            /* Turns red when the crafted output has no room in the inventory */
            bool fits = true;
            // The room check applies only to plain crafting of a normal recipe with no item
            // selected.
            if (_tab && !_rec && !_imp && !_sock && item == null && !ghost && recipe && !recipe.m_requireOnlyOneIngredient)
            {
                // The CanAddItem result is reused for up to 10 frames and refreshed at once when
                // the recipe or multiplier changes.
                if (recipe != _roomRecipe || multi != _roomMulti || Time.frameCount - _roomFrame >= 10)
                {
                    _roomRecipe = recipe;
                    _roomMulti = multi;
                    _roomFrame = Time.frameCount;
                    _room = player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * multi);
                }
                fits = _room;
            }

            // The improvement branch never sets _craftOk, so it stays false there.
            _craftOk = false;
            if (_imp && item != null && !ghost)
                _button.SetEnabled(!Mods.Runeforging.IsMax(item) && Mods.Runeforging.CanAfford(player, _impCost)
                    && (!station || station.CheckUsable(player, false)));
            else if (_rec && Recycling.Own)
                _button.SetEnabled(_craftOk = !ghost && recipe && item != null && Recycling.Reason(item) == null);
            else if (queueRun && timer >= 0f)
                _button.SetEnabled(_craftOk = !ghost && recipe && fits && Have(player, recipe));
            else
                _button.SetEnabled(_craftOk = !ghost && recipe
                    && _gui.m_craftButton.interactable && fits);
            string lang = Localization.instance.GetSelectedLanguage();
            // Cached localized labels are cleared when the selected language changes and rebuilt
            // on next use.
            if (lang != _lblLang)
            {
                // Previously cached translations from the old language are stale.
                // Recompute on next use.
                _lblLang = lang;
                _lblSock = null;
                _lblUpg = null;
            }
            // Socket, improve, recycle and upgrader labels apply only with an item selected.
            // RecycleDown is used for quality above 1 when Recycling.Own is off.
            string label = _sock && item != null ? (_lblSock ?? (_lblSock = Localization.instance.Localize("$jc_add_socket_button")))
                : _imp && item != null ? ImproveBtn
                : _rec && item != null ? (item.m_quality > 1 && !Recycling.Own ? RecycleDown : RecycleBtn)
                : upgrader && item != null ? (_lblUpg ?? (_lblUpg = Localization.instance.Localize("$inventory_upgraderbutton")))
                : q > 1 ? TabUpgrade
                : multi > 1 ? MultiLabel(multi) : TabCraft;
            // No room overrides every other label.
            _button.SetLabel(fits ? label : CraftNoRoom);
        }

        /// <summary>
        /// Rebuilds the TabCraft text with " ×" and the count only when the multiplier or that text
        /// changes.
        /// </summary>
        string MultiLabel(int multi)
        {
            string tab = TabCraft;
            if (multi != _lblMulN || tab != _lblMulTab)
            {
                _lblMulN = multi;
                _lblMulTab = tab;
                _lblMul = tab + " ×" + multi;
            }
            return _lblMul;
        }

        // Cached for a few frames and keyed on the recipe, so a different
        // recipe never gets the old result.
        bool Have(Player player, Recipe recipe)
        {
            // The cached answer lasts fewer than 10 frames and only for the same recipe.
            if (recipe == _okRecipe && Time.frameCount - _okFrame < 10) return _okHave;
            _okRecipe = recipe;
            _okFrame = Time.frameCount;
            // Passes the fixed arguments false, 1, 1 whatever the current quality and multiplier
            // are.
            return _okHave = player.NoCostCheat()
                          || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                          || player.HaveRequirements(recipe, false, 1, 1);
        }
    }
}
