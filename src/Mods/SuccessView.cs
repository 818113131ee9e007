/*
 * Replaces the game's enchant and augment result dialog with a custom modal. The static Requested
 * calls store the vanilla dialog and the item, and the next Tick hands them to Open. Open makes
 * the vanilla dialog invisible but leaves it alive, then fills the slot, the category, the
 * description and the stat rows from the item's tooltip; for augments it adds one button per
 * active vanilla effect-choice button. Picks and Cancel act through the vanilla buttons or
 * methods, so the game applies the result itself. _want tracks whether the modal should be
 * visible. Tick clears it once the vanilla dialog goes inactive, and returns a modal lifted under
 * the table to its home parent after it closes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Mods.EnchantTable;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Modal dialog shown over the enchanting table when an enchant or augment finishes: the item,
    /// its tooltip stats and, for augments, the effect choices. The vanilla dialog stays open but
    /// invisible and is driven through its own buttons; while the table is up the dialog is lifted
    /// under it, centred and scaled to cover it.
    /// </summary>
    public sealed class SuccessView
    {
        /// <summary>
        /// Dialog width and item slot size. MaxList caps the stat list for enchants; augments use a
        /// 260 cap so the choice buttons still fit.
        /// </summary>
        const float W = 460f;
        const int Cell = 64;
        const float MaxList = 420f;
        const float RowGap = 7f;

        // Set by the patch hooks; Tick opens the dialog on its next run.
        static MonoBehaviour _pending;
        /// <summary>
        /// These are static, so a second request before the next Tick replaces the first.
        /// </summary>
        static ItemDrop.ItemData _pendingItem;
        static bool _pendingAugment;
        /// <summary>
        /// The mode of the currently open dialog, read later by Cancel and Relocalize.
        /// </summary>
        bool _augment;

        readonly InventoryGui _gui;
        readonly Dialog _dlg;
        readonly Slot _slot;
        readonly TextMeshProUGUI _desc;
        readonly TextMeshProUGUI _sub;
        readonly ScrollBox _list;
        readonly float _innerW;
        /// <summary>
        /// Pooled choice buttons are never removed, only hidden. Button i forwards to _targets[i].
        /// </summary>
        readonly List<GoldButton> _choices = new List<GoldButton>(6);
        readonly List<Button> _targets = new List<Button>(6);
        /// <summary>
        /// Pooled stat rows, reused across opens. Rows beyond the current count are hidden.
        /// </summary>
        readonly List<RowUi> _rows = new List<RowUi>(24);
        readonly Tip _tip = new Tip();
        /// <summary>
        /// Strips rich-text tags from vanilla choice labels. For example, "&lt;b&gt;Fire&lt;/b&gt;
        /// +5%" becomes "Fire +5%"; a "&lt;" that is not followed by a letter or "#" is kept.
        /// </summary>
        static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
        /// <summary>
        /// Scratch list: the first choice pass measures each height here, and the second pass
        /// places the buttons with it.
        /// </summary>
        static readonly List<float> Heights = new List<float>(6);
        /// <summary>
        /// CanvasGroup on the vanilla dialog that keeps it invisible and ignores clicks while its
        /// buttons stay invokable.
        /// </summary>
        CanvasGroup _hidden;
        MonoBehaviour _dialog;
        readonly Transform _home;
        /// <summary>
        /// Set while the modal is parented under the enchanting table; Tick uses it to decide when
        /// to Drop.
        /// </summary>
        Transform _table;
        /// <summary>
        /// The Loc.Stamp value at the last title update; Tick compares it to refresh captions after
        /// a language change.
        /// </summary>
        string _lang;
        /// <summary>
        /// True while the modal should be visible and still accept one pick or cancel. Clearing it
        /// before forwarding makes a click act only once.
        /// </summary>
        bool _want;

        public bool Shown => _dlg.Shown;

        public SuccessView(InventoryGui gui, Transform parent)
        {
            _gui = gui;
            _home = parent;
            _dlg = new Dialog(parent, "enchanted", W, 300f, Cancel, false, contentCanvas: true);
            _innerW = _dlg.InnerW - 12f;
            _slot = new Slot(_dlg.Panel, "item", 28f, _dlg.ContentTop, Cell, 40);

            // The text column starts right of the slot: 28 + 64 + 14 = 106.
            const float textX = 28f + Cell + 14f;
            _sub = Ui.Label(
                _dlg.Panel, "sub", TextStyles.TipSub, 0f, textX, _dlg.ContentTop + TextStyles.TipSub.Baseline(1.3f), _innerW - Cell - 14f
            );
            _desc = Ui.Label(_dlg.Panel, "desc", TextStyles.Desc, 0f, textX, 0f, _innerW - Cell - 14f);
            _desc.textWrappingMode = TextWrappingModes.Normal;

            // Item stats: the tooltip's rows in a scrolling box, hidden when the item has none.
            _list = new ScrollBox(_dlg.Panel, "rows", _innerW, 100f, 60f);
        }

        /// <summary>Queues the enchant result dialog for the item; Tick opens it.</summary>
        public static void Requested(MonoBehaviour dialog, ItemDrop.ItemData item)
        {
            _pending = dialog;
            _pendingItem = item;
            _pendingAugment = false;
        }

        /// <summary>
        /// Queues the augment dialog: the same layout plus the dialog's effect choices, with Keep
        /// as the footer button instead of Close.
        /// </summary>
        public static void RequestedAugment(MonoBehaviour dialog, ItemDrop.ItemData item)
        {
            _pending = dialog;
            _pendingItem = item;
            _pendingAugment = true;
        }

        /// <summary>
        /// Returns pooled button i, creating it on first use. The lambda captures the index copy,
        /// so each button keeps its own index.
        /// </summary>
        GoldButton Choice(int i)
        {
            if (i < _choices.Count)
            {
                return _choices[i];
            }
            int idx = i;
            GoldButton b = new GoldButton(
                _dlg.Panel, "ch" + i, 100f, () => Pick(idx), 40, true, TextStyles.BtnDarkText
            );
            _choices.Add(b);
            return b;
        }

        void Pick(int i)
        {
            // Ignores clicks after a pick or close, and indices with no live vanilla target.
            if (!Plugin.Active || !_want || i >= _targets.Count || !_targets[i])
            {
                return;
            }
            // forwards to the vanilla choice button
            _want = false;
            _targets[i].onClick.Invoke();
        }

        RowUi Row(int i)
        {
            if (i < _rows.Count)
            {
                return _rows[i];
            }
            RowUi row = new RowUi
            {
                Label = Ui.Label(
                    _list.Content, "l" + i, TextStyles.StatLabel, 0f, 0f, 0f, _innerW, TextAlignmentOptions.TopLeft
                ),
                Value = Ui.Label(
                    _list.Content, "v" + i, TextStyles.StatValue, 1f, 0f, 0f, _innerW, TextAlignmentOptions.TopRight
                ),
            };
            _rows.Add(row);
            return row;
        }

        void Open(MonoBehaviour dialog, ItemDrop.ItemData item, bool augment)
        {
            _dialog = dialog;
            _augment = augment;
            // The vanilla dialog stays active so its logic and buttons keep working; it is only
            // made transparent and non-interactive.
            _hidden = dialog.GetComponent<CanvasGroup>() ?? dialog.gameObject.AddComponent<CanvasGroup>();
            _hidden.alpha = 0f;
            _hidden.blocksRaycasts = false;
            _hidden.interactable = false;
            _lang = null;
            Relocalize(); // title + close caption for this open

            // Uses the rarity colour when EpicLoot.Rarity returns true, otherwise the default
            // dialog title colour.
            _dlg.Title.color = EpicLoot.Rarity(item, out Color rarity, true) ? rarity : TextStyles.DialogTitle.Color;
            _slot.Set(item);
            _sub.text = Tips.Category(item);

            // item stats mirror the tooltip sections; the block scrolls, hiding when the item has none.
            _tip.Version = int.MinValue;
            Tips.FromText(_tip, "", item.GetTooltip());
            // Falls back from body to title to an empty string, so the description never receives
            // null.
            string tooltip = _tip.Body ?? _tip.Title ?? "";
            // description sits next to the 64px slot, below the category line
            _desc.text = tooltip;
            float descTop = _dlg.ContentTop;
            TextStyle descStyle = TextStyles.Desc;
            // Top of the description, one category line below: TipSub size × 1.3 + 4.
            float stackTop = descTop + TextStyles.TipSub.Size * 1.3f + 4f;
            _desc.rectTransform.anchoredPosition = new Vector2(28f + Cell + 14f, -(stackTop + descStyle.Baseline(1.4f) - descStyle.Asc * descStyle.Size));
            float descH = tooltip.Length > 0 ? Ui.Measure(_desc, tooltip, _innerW - Cell - 14f).y : 0f;
            _desc.rectTransform.sizeDelta = new Vector2(_innerW - Cell - 14f, descH + 6f);
            // The left block is at least the slot height. With TipSub size 14, the offset is 22.2;
            // a 30px description gives 52.2, so 64 is used.
            float stackH = Mathf.Max(Cell, stackTop - descTop + descH);

            // one row per tooltip row (wrapping values on their own line)
            float ey = 0f;
            TextStyle labelStyle = TextStyles.StatLabel;
            TextStyle valueStyle = TextStyles.StatValue;
            TextStyle smallStyle = TextStyles.StatSmall;
            int ri = 0;
            for (int i = 0; i < _tip.Rows.Count; i++)
            {
                Tip.Row er = _tip.Rows[i];
                RowUi row = Row(ri++);
                bool mutedRow = er.Muted;
                TextStyle rs = mutedRow ? smallStyle : labelStyle;
                float rowInset = mutedRow ? 12f : 0f;
                row.Label.fontSize = rs.Size;
                row.Label.color = er.LabelColor ?? rs.Color;
                row.Label.text = er.Label;
                row.Label.gameObject.SetActive(true);
                bool hasValue = !string.IsNullOrEmpty(er.Value);
                row.Value.gameObject.SetActive(hasValue);
                float labelW = Ui.Measure(row.Label, er.Label).x;
                string valueText = !hasValue
                    ? ""
                    : string.IsNullOrEmpty(er.Small)
                        ? er.Value
                        : er.Value + " <size=" + smallStyle.Size + "><color=#" + ColorUtility.ToHtmlStringRGB(smallStyle.Color) + ">" + er.Small + "</color></size>";
                if (hasValue)
                {
                    row.Value.richText = true;
                    row.Value.color = er.ValueColor ?? valueStyle.Color;
                    row.Value.text = valueText;
                }
                float valueW = hasValue ? Ui.Measure(row.Value, valueText).x : 0f;
                // Chooses between two layouts. With _innerW 400, a 250px label plus the 8px gap
                // plus a 120px value (378) fits on one line; a 160px value (418) stacks below the
                // label.
                if (!hasValue || labelW + rowInset + 8f + valueW > _innerW)
                {
                    // label keeps its own line in full, the value stacks below it
                    row.Label.textWrappingMode = TextWrappingModes.Normal;
                    // A height of four lines leaves room for the label to wrap before it is
                    // measured.
                    row.Label.rectTransform.sizeDelta = new Vector2(_innerW - rowInset, rs.Size * 4f);
                    float labelH = Ui.Measure(row.Label, er.Label, _innerW - rowInset).y;
                    row.Label.rectTransform.anchoredPosition = new Vector2(rowInset, -(ey + rs.Baseline(1.3f) - rs.Asc * rs.Size));
                    // Advances by the measured label height, but never less than one line.
                    ey += Mathf.Max(labelH, rs.Size * 1.3f);
                    if (hasValue)
                    {
                        row.Value.alignment = TextAlignmentOptions.TopLeft;
                        row.Value.rectTransform.anchorMin = row.Value.rectTransform.anchorMax =
                            row.Value.rectTransform.pivot = new Vector2(0f, 1f);
                        row.Value.rectTransform.sizeDelta = new Vector2(_innerW - rowInset, valueStyle.Size * 2f);
                        row.Value.rectTransform.anchoredPosition = new Vector2(rowInset, -(ey + valueStyle.Baseline(1.3f) - valueStyle.Asc * valueStyle.Size));
                        ey += valueStyle.Size * 1.3f;
                    }
                }
                else
                {
                    // single-line readings keep label left, value right on one row
                    row.Label.textWrappingMode = TextWrappingModes.NoWrap;
                    // The label width stops 8px short of the right-aligned value, so they cannot
                    // overlap.
                    row.Label.rectTransform.sizeDelta = new Vector2(_innerW - rowInset - valueW - 8f, rs.Size * 2f);
                    row.Label.rectTransform.anchoredPosition = new Vector2(rowInset, -(ey + rs.Baseline(1.3f) - rs.Asc * rs.Size));
                    row.Value.alignment = TextAlignmentOptions.TopRight;
                    row.Value.rectTransform.anchorMin = row.Value.rectTransform.anchorMax =
                        row.Value.rectTransform.pivot = new Vector2(1f, 1f);
                    row.Value.rectTransform.sizeDelta = new Vector2(_innerW, valueStyle.Size * 2f);
                    row.Value.rectTransform.anchoredPosition = new Vector2(0f, -(ey + valueStyle.Baseline(1.3f) - valueStyle.Asc * valueStyle.Size));
                    ey += rs.Size * 1.3f;
                }
                // Muted rows sit closer together, 2px apart instead of 7px.
                ey += mutedRow ? 2f : 7f;
            }
            // Hides pooled rows left over from an earlier item with more rows.
            for (int i = ri; i < _rows.Count; i++)
            {
                _rows[i].Label.gameObject.SetActive(false);
                _rows[i].Value.gameObject.SetActive(false);
            }

            // augment: mirror the dialog's active effect choice buttons
            _targets.Clear();
            float choiceH = 0f;
            if (augment)
            {
                // Harmony's Traverse reads the vanilla dialog's non-public list by name; the null
                // check below covers a missing list.
                List<Button> src = Traverse.Create(dialog).Field("EffectChoiceButtons").GetValue<List<Button>>();
                if (src != null)
                {
                    for (int i = 0; i < src.Count; i++)
                    {
                        // Only active buttons are mirrored, so choice i always maps to the i-th
                        // visible vanilla button.
                        if (src[i] && src[i].gameObject.activeSelf)
                        {
                            _targets.Add(src[i]);
                        }
                    }
                }
                // each choice button sized to its own text
                Heights.Clear();
                // Each button's height plus a 10px gap goes into choiceH, plus 6px after the last,
                // so the dialog size is known before placement.
                for (int i = 0; i < _targets.Count; i++)
                {
                    Lbl lb = Lbl.In(_targets[i]);
                    string text = lb ? Tags.Replace(lb.Text, "").Trim() : "";
                    GoldButton btn = Choice(i);
                    btn.SetWidth(_dlg.InnerW);
                    float hh = btn.Prefer(text);
                    Heights.Add(hh);
                    choiceH += hh + 10f;
                }
                if (_targets.Count > 0)
                {
                    choiceH += 6f;
                }
            }

            // Clamps the content height. For example, ey 500 gives 420 for an enchant or 260 for
            // an augment, and ey 0 gives 0, which hides the list.
            float listH = Mathf.Min(augment ? 260f : MaxList, Mathf.Max(0f, ey));
            float listTop = descTop + stackH + 14f;
            _list.Place(28f, listTop, _innerW, listH, 6f);
            _list.SetContentHeight(ey);
            _list.ScrollTop();
            _list.SetActive(listH > 0f);

            // choice rows stack under the list, then the footer at the very bottom
            float cy = listTop + listH + 12f;
            for (int tc = 0; tc < _targets.Count; tc++)
            {
                GoldButton btn = Choice(tc);
                Button target = _targets[tc];
                Lbl lbl = Lbl.In(target);
                string text = lbl ? Tags.Replace(lbl.Text, "").Trim() : "";
                btn.Root.gameObject.SetActive(true);
                btn.SetWidth(_dlg.InnerW);
                btn.SetHeight(Heights[tc]);
                btn.SetLabel(text);
                // Takes the vanilla label colour but forces full opacity.
                btn.TextColor = lbl ? new Color(lbl.Color.r, lbl.Color.g, lbl.Color.b, 1f) : Palette.Parchment;
                btn.Text.color = btn.TextColor.Value;
                // Mirrors the vanilla button's interactable state, so a locked choice stays
                // unclickable.
                btn.SetEnabled(target.interactable);
                btn.Root.anchoredPosition = new Vector2(28f, -cy);
                cy += Heights[tc] + 10f;
            }
            for (int tc = _targets.Count; tc < _choices.Count; tc++)
            {
                _choices[tc].Root.gameObject.SetActive(false);
            }
            // Total height, for example: listTop 150, listH 200, no choices → 150 + 200 + 0 + 18 +
            // 50 + 28 = 446.
            _dlg.SetSize(W, listTop + listH + choiceH + 18f + 50f + 28f);
            if (augment)
            {
                // the footer holds only the full-width Keep button
                _dlg.Close.SetWidth(_dlg.InnerW);
                _dlg.LayoutFooter(null);
            }

            Transform table = TableView.Active ? TableView.UiRoot : null;
            if (table)
            {
                Lift(table);
            }
            // Enabled last; the next Tick shows the modal.
            _want = true;
        }

        /// <summary>Parents the dialog under the table, centred and scaled to cover it.</summary>
        void Lift(Transform table)
        {
            _table = table;
            RectTransform dr = _dlg.Root;
            dr.SetParent(table, false);
            dr.SetAsLastSibling();
            // Dividing by the scale makes the scaled modal cover the table exactly. A 1600×900
            // table at scale 1.25 gets a sizeDelta of 1280×720, which scales back to 1600×900.
            float scale = HudRoot.Scale * Prefs.Dialogs.Scale;
            Vector2 size = ((RectTransform)table).rect.size;
            dr.pivot = dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0.5f);
            dr.anchoredPosition = Vector2.zero;
            dr.localScale = new Vector3(scale, scale, 1f);
            dr.sizeDelta = size / scale;
        }

        /// <summary>Returns the dialog to its home parent, stretched over it.</summary>
        void Drop()
        {
            _table = null;
            RectTransform dr = _dlg.Root;
            // Zero offsets and unit anchors stretch the modal over the home parent again, at scale
            // 1.
            dr.SetParent(_home, false);
            dr.anchorMin = Vector2.zero;
            dr.anchorMax = Vector2.one;
            dr.pivot = new Vector2(0.5f, 0.5f);
            dr.offsetMin = dr.offsetMax = Vector2.zero;
            dr.localScale = Vector3.one;
        }

        void Cancel()
        {
            // Only the first cancel is acted on; a pick also clears _want and blocks it.
            if (!_want)
            {
                return;
            }
            _want = false;
            // the vanilla dialog may already be gone
            if (!_dialog)
            {
                return;
            }
            if (_augment)
            {
                // keep via the first choice, or the dialog's own close when none is pickable
                if (_targets.Count > 0 && _targets[0] && _targets[0].interactable)
                {
                    _targets[0].onClick.Invoke();
                }
                else
                {
                    Traverse.Create(_dialog).Method("OnClose").GetValue();
                }
                return;
            }
            // For enchants, hiding the vanilla dialog ends it; _want is already false, so the next
            // Tick hides the modal.
            _dialog.gameObject.SetActive(false);
        }

        void Relocalize()
        {
            _lang = Loc.Stamp;
            _dlg.SetTitle(_augment ? Loc.AugmentTitle : Loc.Enchanted, _augment ? Loc.AugmentKeep : Loc.CloseBtn);
        }

        public void Tick()
        {
            // A pending dialog that was destroyed tests false and is never opened. Requests made
            // while the plugin is inactive are dropped.
            if (_pending)
            {
                if (Plugin.Active)
                {
                    Open(_pending, _pendingItem, _pendingAugment);
                }
                _pending = null;
                _pendingItem = null;
            }
            // Closes once the plugin stops or the vanilla dialog is gone or inactive, for example
            // after a forwarded pick.
            if (_want && (!Plugin.Active || !_dialog || !_dialog.gameObject.activeInHierarchy))
            {
                _want = false;
            }
            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown)
            {
                // After closing, a lifted modal returns to its home parent, so the next open
                // starts from there.
                if (_table)
                {
                    Drop();
                }
                return;
            }
            if (_table)
            {
                if (TableView.Active)
                {
                    Tooltip.Attach(_table);
                }
                // Re-raised every tick, because other table panels may be added above it.
                _dlg.Root.SetAsLastSibling(); // stays above the table's other panels
            }
            if (_lang != Loc.Stamp)
            {
                Relocalize();
            }
            _list.Tick(_gui);
        }

        sealed class RowUi
        {
            public TextMeshProUGUI Label, Value;
        }
    }
}
