/*
 * Draws a replacement for the base texts dialog and mirrors that dialog's state every frame. Apply
 * hides the base dialog through a CanvasGroup but leaves it active, and Tick does nothing until
 * Apply(true) has run. Each Tick reads the base dialog's topic list and selection by reflection.
 * It rebuilds rows when the count or language changes, then picks one of three modes (0 plain, 1
 * magic, 2 stats) and shows the body. Clicking a row calls the base dialog's own select method,
 * and the next Tick picks up the result from the selection markers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanlaNia.Components.Ui;
using Object = UnityEngine.Object;

namespace LanlaNia.Inv;

// Texts dialog: topic list on the left, body on the right. Three shapes: plain texts (topic and
// text area of the base dialog), inventory stats (rendered by the shared stats panel), and EpicLoot
// magic pages, composed from the children of the mod's text area. When a magic page asks for a
// search bar, the bar's text is forwarded to the mod's own search field.
public sealed class TextsView
{
    private const float W = 1100;
    private const float H = 660;
    private const float ListW = 300;
    private const int RowH = 40;
    private const float RowGap = 4;
    private const float SearchW = 230;

    /// <summary>
    /// Probe results are static and shared by every instance; after the first call the lookup never
    /// runs again, even if it failed.
    /// </summary>
    private static bool _probed;
    private static Type _magicInfo;
    private static FieldInfo _pages, _pagesSearch, _searchInput, _showSearch;

    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
    private static readonly Action<TextsDialog, TextsDialog.TextInfo> SelectText = AccessTools.MethodDelegate<Action<TextsDialog, TextsDialog.TextInfo>>(AccessTools.Method(typeof(TextsDialog), "OnSelectText"));
    /// <summary>
    /// Matches opening tags with or without a value and closing tags, so "&lt;size=20&gt;",
    /// "&lt;size&gt;" and "&lt;/size&gt;" are all removed.
    /// </summary>
    private static readonly Regex SizeTag = new Regex(@"</?size(=[^>]*)?>", RegexOptions.Compiled);

    /// <summary>
    /// Shared scratch buffer; Compose clears it on entry and returns a copy through ToString.
    /// </summary>
    private static readonly StringBuilder Sb = new StringBuilder(2048);

    private static readonly int SlotSelect = Perf.Slot("texts.select");
    private static readonly int SlotPresent = Perf.Slot("texts.present");
    private static readonly int SlotStats = Perf.Slot("texts.stats");

    private readonly InventoryGui _gui;
    private readonly Dialog _dlg;
    private readonly ScrollBox _list;
    private readonly ScrollBox _body;
    private readonly StatsPanel _stats;
    private readonly SearchBox _search;
    private readonly RectTransform _divider;
    private readonly TextMeshProUGUI _topic, _text;
    private readonly Sprite _rowOn, _rowHover;

    private CanvasGroup _vanilla;
    private bool _applied;
    private string _lang;
    private string _lastText;
    private float _textW, _topicH;
    /// <summary>
    /// _mkey and _stable hold back a magic page until its key stays the same for one extra frame,
    /// so it is presented once per settled state.
    /// </summary>
    private int _mkey, _stable;
    private bool _wasOpen;
    private string _statsTopic;
    private Transform _content;
    private readonly List<Row> _rows = new List<Row>(16);
    /// <summary>
    /// A value of -1 forces the row rebuild and repaint on the next Tick.
    /// </summary>
    private int _count = -1, _sel = -1;
    /// <summary>
    /// _selMode starts at -2 so the first Tick with no selection (-1) still counts as a change.
    /// </summary>
    private int _mode = -1, _selMode = -2;

    // Set while the search bar has focus.
    public static bool Typing;

    public TextsView(InventoryGui gui, Transform parent)
    {
        _gui = gui;
        // Closing the custom dialog goes through the base dialog's OnClose, which deactivates it;
        // Tick then follows that state.
        _dlg = new Dialog(parent, "texts", W, H, () => _gui.m_textsDialog.OnClose(), false, true);
        _rowOn = Skin.Sliced(RowH, Styles.RowOn);
        _rowHover = Skin.Sliced(RowH, Styles.RowHover);

        float top = _dlg.ContentTop, ch = _dlg.ContentH;
        _list = new ScrollBox(_dlg.Panel, "list", ListW, ch, 132);
        _list.Place(28, top, ListW, ch, 6);
        _divider = TL(_dlg.Panel, "div", 28 + ListW + 18, top, 1, ch);
        Img(_divider, null, Palette.Rgba(214, 178, 110, 0.16f));

        float textX = 28 + ListW + 41;
        // With ListW 300, textX is 369 and the text column is 1072 - 369 - 12 = 691 wide.
        _textW = 1072 - textX - 12;
        var ts = TextStyles.TextTopic;
        _topic = Label(_dlg.Panel, "topic", ts, 0, textX, top + ts.Baseline(1.1f), _textW, TextAlignmentOptions.TopGeoAligned);
        _topic.overflowMode = TextOverflowModes.Ellipsis;
        _topicH = _topic.rectTransform.sizeDelta.y;
        // The body starts below one topic line at 1.1 line height plus a 14 gap.
        float bodyTop = top + ts.Size * 1.1f + 14;
        _body = new ScrollBox(_dlg.Panel, "body", _textW, ch - (bodyTop - top), 120);
        _body.Place(textX, bodyTop, _textW, ch - (bodyTop - top), 6);
        _text = Label(_body.Content, "t", TextStyles.TextBody, 0, 0, TextStyles.TextBody.Baseline(1.45f), _textW, TextAlignmentOptions.TopGeoAligned);
        _text.textWrappingMode = TextWrappingModes.Normal;
        _text.richText = true;
        _text.lineSpacing = 8;
        _stats = new StatsPanel(_dlg.Panel, textX, bodyTop, _textW, ch - (bodyTop - top));

        _search = new SearchBox(_dlg.Panel, "search", SearchW, "search");
        // The search box is right-aligned to the text column; y is negated because positions are
        // measured downward from the top.
        _search.Root.anchoredPosition = new Vector2(textX + _textW - SearchW, -(top - 2));
        _search.Changed += OnSearch;
        _search.Root.gameObject.SetActive(false);
    }

    // EpicLoot types resolved by name so the mod stays an optional dependency.
    private static bool Probe()
    {
        if (_probed) return _magicInfo != null;
        _probed = true;
        var pg = TypeLookup.Find("EpicLoot.Compendium.MagicPages");
        var ti = TypeLookup.Find("EpicLoot.Compendium.MagicTextInfo");
        var sf = TypeLookup.Find("EpicLoot.Compendium.MagicSearchField");
        if (pg == null || ti == null || sf == null) return false;
        _pages = AccessTools.Field(pg, "instance");
        _pagesSearch = AccessTools.Field(pg, "Search");
        _searchInput = AccessTools.Field(sf, "Input");
        _showSearch = AccessTools.Field(ti, "ShowSearchBar");
        // All four fields must exist; otherwise pages are treated as plain text.
        if (_pages == null || _pagesSearch == null || _searchInput == null || _showSearch == null) return false;
        _magicInfo = ti;
        return true;
    }

    private static bool IsMagic(TextsDialog.TextInfo info)
        => Probe() && _magicInfo.IsInstanceOfType(info);

    private static InputField MagicInput()
    {
        var p = _pages.GetValue(null);
        // `!o` also catches a Unity object that has been destroyed but is still referenced.
        if (p == null || (p is UnityEngine.Object o && !o)) return null;
        var sb = _pagesSearch.GetValue(p);
        return sb == null ? null : _searchInput.GetValue(sb) as InputField;
    }

    private void OnSearch(string q)
    {
        if (_mode != 1 || !Probe()) return;
        var input = MagicInput();
        // Writes only on a difference, so an unchanged query does not reassign the field's text.
        if (input && input.text != q) input.text = q;
    }

    private Transform Content()
    {
        // The cached transform is reused while it is alive; the path lookup runs again after it is
        // destroyed or when it was never found.
        if (_content) return _content;
        return _content = _gui.m_textsDialog.transform.Find("Texts_frame/EpicLootMagicTextArea/ScrollArea/Content");
    }

    // Visible children in order: children at 30pt or larger are skipped, size tags are stripped,
    // and headings set in an outline font are enlarged.
    private static string Compose(Transform content)
    {
        Sb.Clear();
        for (int i = 0; i < content.childCount; i++)
        {
            var child = content.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            var m = child.GetComponent<TextMeshProUGUI>();
            // Children without a text component are skipped, and so are those at 30pt or more
            // (29.9 is kept, 30 is dropped).
            if (!m || m.fontSize >= 30) continue;
            string t = SizeTag.Replace(m.text, "");
            if (m.font && m.font.name.IndexOf("Outline", StringComparison.Ordinal) >= 0)
            {
                // A heading gets a blank line before it unless it is the first entry.
                if (Sb.Length > 0) Sb.Append('\n');
                Sb.Append("<size=125%>").Append(t).Append("</size>\n");
            }
            else Sb.Append(t).Append('\n');
        }
        return Sb.ToString();
    }

    public bool Applied => _applied;

    public void Apply(bool on)
    {
        // Repeated calls with the same value do nothing.
        if (_applied == on) return;
        _applied = on;
        if (_vanilla == null)
        {
            _vanilla = _gui.m_textsDialog.GetComponent<CanvasGroup>() ?? _gui.m_textsDialog.gameObject.AddComponent<CanvasGroup>();
        }
        // Alpha 0 only hides the base dialog, so its activeSelf still reports open/closed for
        // Tick.
        _vanilla.alpha = on ? 0 : 1;
        _vanilla.blocksRaycasts = !on;
        _vanilla.interactable = !on;
        // Turning on does not show the custom dialog here; Tick shows it when the base dialog is
        // active.
        if (!on) _dlg.Show(false);
    }

    /// <summary>
    /// Rows are pooled, so an index below the pool size reactivates an existing row instead of
    /// creating one.
    /// </summary>
    private Row Get(int i)
    {
        if (i < _rows.Count)
        {
            var r0 = _rows[i];
            if (!r0.Root.gameObject.activeSelf) r0.Root.gameObject.SetActive(true);
            return r0;
        }
        var r = new Row();
        // Rows are stacked every RowH + RowGap = 44 units; row 3 sits at y 132.
        r.Root = TL(_list.Content, "r" + i, 0, i * (RowH + RowGap), ListW, RowH);
        r.Bg = Img(Stretch(r.Root, "bg"), _rowOn);
        r.Bg.type = Image.Type.Sliced;
        r.Bg.enabled = false;
        // A clear image across the whole row lets the row receive pointer events.
        Img(r.Root, null, Palette.Clear).raycastTarget = true;
        var ns = TextStyles.RowName;
        // Centres the name vertically: the text block height at 1.3 line spacing is subtracted
        // from RowH and halved.
        r.Name = Label(r.Root, "n", ns, 0, 14, (RowH - ns.Size * 1.3f) * 0.5f + ns.Baseline(1.3f), 272, TextAlignmentOptions.TopGeoAligned);
        r.Name.overflowMode = TextOverflowModes.Ellipsis;
        var h = r.Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => { r.Hover = true; Paint(r); };
        h.m_onPointerExit = _ => { r.Hover = false; Paint(r); };
        // Reads r.Index at click time, so a pooled row whose index changed still selects
        // correctly.
        h.m_onLeftClick = _ => Select(r.Index);
        _rows.Add(r);
        return r;
    }

    private void Paint(Row r)
    {
        bool on = r.Index == _sel;
        // Selection takes priority over hover; neither state hides the background.
        var sp = on ? _rowOn : r.Hover ? _rowHover : null;
        if (sp == null) { if (r.Bg.enabled) r.Bg.enabled = false; }
        else { r.Bg.sprite = sp; if (!r.Bg.enabled) r.Bg.enabled = true; }
        r.Name.color = on ? Palette.Parchment : r.Hover ? Palette.Parchment : Palette.Linen;
    }

    private void Select(int i)
    {
        if (!Plugin.Active) return;
        var list = Texts(_gui.m_textsDialog);
        // An index outside the current base list is ignored.
        if (i < 0 || i >= list.Count) return;
        var t0 = Perf.Begin();
        // Selection goes through the base method; the custom view learns of it from m_selected on
        // the next Tick.
        SelectText(_gui.m_textsDialog, list[i]);
        Perf.End(SlotSelect, t0);
    }

    public void Tick()
    {
        if (!_applied) return;
        bool open = _gui.m_textsDialog.gameObject.activeSelf;
        _dlg.Show(open);
        _dlg.Tick();
        if (!open)
        {
            // State is reset only on the frame the dialog closes, not on every closed frame.
            if (_wasOpen)
            {
                _wasOpen = false;
                _mode = -1;
                _lastText = null;
                Typing = false;
                _search.Blur();
                _search.Clear();
                _stats.Show(false);
            }
            return;
        }
        _wasOpen = true;

        // A language change clears _mode and _count, so the stats topic, rows and body are all
        // rebuilt in the new language.
        string stamp = Loc.Stamp;
        if (stamp != _lang)
        {
            _lang = stamp;
            _statsTopic = Localization.instance.Localize("$inventory_stats");
            _mode = -1;
            _search.SetPlaceholder(Loc.TextsSearch);
            _dlg.SetTitle(Loc.Texts, Loc.CloseBtn);
            _count = -1;
        }

        var list = Texts(_gui.m_textsDialog);
        if (list.Count != _count)
        {
            _count = list.Count;
            for (int i = 0; i < list.Count; i++)
            {
                var r = Get(i);
                r.Index = i;
                r.Name.text = Localization.instance.Localize(list[i].m_topic);
                Paint(r);
            }
            for (int i = list.Count; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
            // Content height is count × 44 − 4, so 5 rows give 216 and 0 rows give 0 instead of
            // −4.
            _list.SetContentHeight(Mathf.Max(0f, list.Count * (RowH + RowGap) - RowGap));
            // Clears the selection so the rebuilt rows are repainted by the check below.
            _sel = -1;
        }

        int sel = -1;
        for (int i = 0; i < list.Count; i++)
            if (list[i].m_selected && list[i].m_selected.activeSelf) { sel = i; break; }
        if (sel != _sel)
        {
            _sel = sel;
            for (int i = 0; i < _rows.Count && i < list.Count; i++) Paint(_rows[i]);
            _lastText = null;
        }

        var info = sel >= 0 ? list[sel] : null;
        // The stats check comes before the magic check and compares m_topic with the localized
        // stats topic.
        int mode = info == null ? 0 : info.m_topic == _statsTopic ? 2 : IsMagic(info) ? 1 : 0;
        // Only read in mode 1, where info is an instance of the magic type, so the cast reads that
        // type's field.
        bool magic = mode == 1 && (bool)_showSearch.GetValue(info);
        // A change of mode or selected topic resets the debounce, search text and layout.
        if (mode != _mode || sel != _selMode)
        {
            _mode = mode;
            _selMode = sel;
            _lastText = null;
            _mkey = int.MinValue;
            _stable = 0;
            _stats.Show(mode == 2);
            _body.SetActive(mode != 2);
            _search.Root.gameObject.SetActive(magic);
            _search.Clear();
            // With the search shown, the topic narrows to 691 − 230 − 16 = 445.
            float tw = magic ? _textW - SearchW - 16 : _textW;
            if (_topic.rectTransform.sizeDelta.x != tw) _topic.rectTransform.sizeDelta = new Vector2(tw, _topicH);
            if (mode == 2)
            {
                _topic.text = info.m_topic;
                var t0 = Perf.Begin();
                _stats.Refresh();
                Perf.End(SlotStats, t0);
            }
        }

        if (mode == 1)
        {
            var content = Content();
            if (content)
            {
                // The key changes with the selected topic, the number of children or the search
                // text. Frame 1 with a new key stores it. Frame 2 with the same key presents
                // (_stable becomes 1). Frame 3 moves _stable to 2 and nothing repeats.
                int key = (sel * 31 + content.childCount) * 31 + _search.Text.GetHashCode();
                if (key != _mkey) { _mkey = key; _stable = 0; }
                else if (_stable < 2 && ++_stable == 1) Present(Localization.instance.Localize(info.m_topic), Compose(content));
            }
        }
        else if (mode == 0)
        {
            string body = _gui.m_textsDialog.m_textArea ? _gui.m_textsDialog.m_textArea.text : "";
            // A reference comparison keeps the check cheap; a new string with equal content is
            // presented again.
            if (!ReferenceEquals(body, _lastText))
            {
                _lastText = body;
                Present(_gui.m_textsDialog.m_textAreaTopic ? _gui.m_textsDialog.m_textAreaTopic.text : "", body);
            }
        }

        _list.Tick(_gui);
        _body.Tick(_gui);
        _stats.Tick(_gui);

        if (magic)
        {
            // Any mouse click, Escape or Enter is passed to the search box as a reason to give up
            // focus.
            bool esc = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)
                       || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Return)
                       || ZInput.GetKeyDown(KeyCode.KeypadEnter);
            _search.Tick(esc);
            Typing = _search.Focused;
            // Sets the craft view's flag too but never clears it here.
            if (Typing) CraftView.Typing = true;
        }
        else if (Typing)
        {
            Typing = false;
        }
    }

    private void Present(string topic, string body)
    {
        var t0 = Perf.Begin();
        _topic.text = topic;
        _text.text = body;
        // The label gets 8 units of padding and the scroll content 12 beyond the measured text
        // height.
        float h = Measure(_text, body, _textW).y;
        _text.rectTransform.sizeDelta = new Vector2(_textW, h + 8);
        _body.SetContentHeight(h + 12);
        // Each new body starts scrolled to the top.
        _body.ScrollTop();
        Perf.End(SlotPresent, t0);
    }

    private sealed class Row
    {
        public RectTransform Root;
        public Image Bg;
        public TextMeshProUGUI Name;
        public int Index;
        public bool Hover;
    }
}
