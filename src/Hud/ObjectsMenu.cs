/*
 * Shows a pop-up list of HudEditor.Targets, filtered to the current tab mode and the search text.
 * Clicking a pickable row closes it and reports the target's index through OnPick, while each
 * row's eye button flips that target's Shown flag. Toggle and Close only change state, and the
 * fade, row rebuilds and outside-click closing all happen in later Tick calls. Rows are rebuilt
 * when the query changes, an eye is clicked, the tab mode switches, or a periodic signature of all
 * targets' flags differs from the one the rows were built from. Dock sets the anchor and the side
 * the panel grows toward.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;

/// <summary>
/// Searchable pop-up list for picking which HUD object the next edit acts on, with a toggle to
/// show or hide each one.
/// </summary>
public sealed class ObjectsMenu
{
    const float W = 360, RowH = 34f, NoteH = 48, MaxH = 420, Pad = 10, EyeW = 30f;

    // The note shown under a row, or null when there is none.
    static string Note(EditTarget t) =>
        !t.Available ? string.Format(Loc.HudNeedsMod, t.NeedMod)
        : !t.Present ? Loc.HudObjOff
        : !t.Shown ? Loc.HudObjHidden
        : null;

    /// <summary>
    /// Receives the index into the full Targets array, not the filtered row position.
    /// </summary>
    public System.Action<int> OnPick;
    public bool Open => _open;
    public RectTransform Button;
    public RectTransform Pop => _pop;

    /// <summary>
    /// Shared by all instances and created by the first constructor.
    /// </summary>
    static TextStyle _item, _note;
    static readonly BoxStyle Solid = new(10, Palette.Rgba(29, 24, 21, 1), Palette.Rgba(19, 15, 12, 1), Palette.BrassLine32);

    readonly RectTransform _pop;
    readonly CanvasGroup _group;
    readonly SearchBox _search;
    readonly ScrollBox _scroll;
    readonly TextMeshProUGUI _empty;
    readonly List<GameObject> _rows = new(32);
    /// <summary>
    /// Indices into Targets of the rows currently listed, in display order.
    /// </summary>
    readonly List<int> _list = new(32);
    readonly Tip _eyeTip = new();
    Vector2 _anchor;

    // Which side of the button the list opens on.
    bool _above;
    /// <summary>
    /// _dirty asks for a Refill on the next Tick while open. _t is open progress from 0 to 1.
    /// </summary>
    bool _open, _dirty;
    float _t;
    string _query = "";
    /// <summary>
    /// Index of the highlighted target. The default of -1 highlights nothing.
    /// </summary>
    int _current = -1;

    public ObjectsMenu(RectTransform host)
    {
        if (_item == null)
        {
            _item = TextStyle.Medium(14, Palette.Linen);
            _note = TextStyle.Body(11.5f, Palette.Rgba(169, 156, 134, 1));
        }

        _pop = Ui.Place(Ui.Node(host, "objects"), 0, 0, 0, 0, W, 200);
        Ui.Panel(_pop, Skin.Sliced(48, Solid), Solid, true);
        _group = _pop.gameObject.AddComponent<CanvasGroup>();
        Ui.Img(_pop, null, Palette.Clear).raycastTarget = true; // the panel also catches stray clicks between rows

        _search = new SearchBox(_pop, "q", W - Pad * 2, "search");
        _search.Root.anchoredPosition = new Vector2(Pad, -Pad);

        _scroll = new ScrollBox(_pop, "list", W - Pad * 2, RowH, 68);
        _empty = Ui.Label(_pop, "empty", _item, 0.5f, 0, NoteH + (RowH - _item.Size * 1.3f) * 0.5f + _item.Baseline(1.3f), W - Pad * 2, TextAlignmentOptions.Top);
        _empty.color = Palette.Rgba(169, 156, 134, 0.8f);

        // Only trims and flags the query, and the rebuild happens in Tick.
        _search.Changed += v => { _query = (v ?? "").Trim(); _dirty = true; };
        _pop.gameObject.SetActive(false);
    }

    public void Toggle(int current)
    {
        // A second Toggle while open closes the menu instead.
        if (_open) { Close(); return; }

        _open = true;
        _current = current;
        _query = "";
        _dirty = true;
        _search.SetPlaceholder(Loc.SetSearch);
        _search.Clear();
        _pop.gameObject.SetActive(true);
        _pop.SetAsLastSibling();
        _group.blocksRaycasts = true;
        // Fades in from where it was while it is still closing.
        if (_t <= 0) _group.alpha = 0;

        _search.Focus();
    }

    /// <summary>
    /// Returns false when already closed. The object stays active so Tick can fade it out, but it
    /// stops taking clicks at once.
    /// </summary>
    public bool Close()
    {
        if (!_open) return false;
        _open = false;
        _search.Blur();
        _group.blocksRaycasts = false;
        return true;
    }

    public void Dock(Vector2 at, bool above)
    {
        _anchor = at;
        _above = above;
        // Grows away from the screen edge: above the button when it sits low, below when high.
        _pop.pivot = new Vector2(0, above ? 0 : 1);
        // Re-applies the current eased offset, so docking mid-animation does not jump.
        Apply(1 - (1 - _t) * (1 - _t));
    }

    /// <summary>
    /// At e = 0 the panel sits Pad (10) units toward the button, and at e = 1 it sits exactly on
    /// the anchor.
    /// </summary>
    void Apply(float e)
    {
        // Eases up into place rather than snapping the instant the button is pressed.
        _pop.anchoredPosition = _anchor + new Vector2(0, (_above ? -1f : 1f) * (1 - e) * Pad);
    }

    #region Rows

    /// <summary>
    /// Folds the tab mode and three flags per target into one hash, so flipping a flag normally
    /// changes the result.
    /// </summary>
    int Signature(EditTarget[] all)
    {
        int s = HudEditor.TabMode ? 7 : 3;
        for (int i = 0; i < all.Length; i++) s = s * 31 + (all[i].Available ? 1 : 0) + (all[i].Present ? 2 : 0) + (all[i].Shown ? 4 : 0);
        return s;
    }

    void Refill(EditTarget[] all)
    {
        // Records the signature and tab mode the rows were built from, for Tick to compare
        // against.
        _dirty = false;
        _sig = Signature(all);
        _tab = HudEditor.TabMode;
        // Rows are destroyed and rebuilt on every refill, not pooled.
        for (int i = 0; i < _rows.Count; i++) UnityEngine.Object.Destroy(_rows[i]);
        _rows.Clear();
        _list.Clear();

        string q = _query.ToLowerInvariant();
        float y = 0;
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            // Offer only the objects of the active mode.
            if (t.IsTab != _tab) continue;
            // Case-insensitive substring match: both sides are lowercased and then compared
            // ordinally.
            if (q.Length > 0 && t.Name.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;

            string note = Note(t);
            Row(all, i, note, y);
            _list.Add(i);
            // A row with a note takes NoteH (48) instead of RowH (34).
            y += note == null ? RowH : NoteH;
        }

        _empty.gameObject.SetActive(_list.Count == 0);
        if (_list.Count == 0) _empty.text = string.Format(Loc.SetNoResults, _query);

        // Five plain rows give 170. Fifteen give 510, which clamps to 420 and scrolls. No rows
        // still leaves 34 for the empty label. The NoteH above the list holds the search box.
        float viewport = Mathf.Clamp(y, RowH, MaxH);
        _scroll.Place(Pad, NoteH, W - Pad * 2, viewport);
        _scroll.SetContentHeight(y);
        _pop.sizeDelta = new Vector2(W, NoteH + viewport + Pad);
    }

    /// <summary>
    /// real is the index into all, captured by the click handler for OnPick.
    /// </summary>
    void Row(EditTarget[] all, int real, string note, float y)
    {
        var t = all[real];
        float h = note == null ? RowH : NoteH;
        float w = W - Pad * 2;
        var row = Ui.TL(_scroll.Content, "r", 0, y, w, h);

        // The current object's row stays highlighted; the others highlight on hover.
        bool current = real == _current;
        var hover = Skin.Sliced(34, Styles.RowHover);
        // The current row uses the RowOn sprite and starts visible, while the others carry the
        // hover sprite hidden.
        var hl = Ui.Skinned(row, current ? Skin.Sliced(34, Styles.RowOn) : hover, Styles.RowOn.Pad, true);
        hl.enabled = current;
        Ui.Img(row, null, Palette.Clear).raycastTarget = true;

        // Pickable = settable AND present.
        bool pickable = t.Available && t.Present;

        bool on = t.Available && t.Present && t.Shown;
        var label = Ui.Label(row, "t", _item, 0, Pad + 2, (note == null ? (RowH - _item.Size * 1.3f) * 0.5f : 6) + _item.Baseline(1.3f), w - 24 - EyeW, TextAlignmentOptions.TopLeft);
        label.text = t.Name;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        // Gold marks the current target, linen one that is shown, and a dim tone one that is
        // hidden or unavailable.
        label.color = current ? Palette.Gold : on ? Palette.Linen : Palette.Rgba(169, 156, 134, 0.55f);

        if (note != null)
        {
            var subLabel = Ui.Label(row, "n", _note, 0, Pad + 2, 26 + _note.Baseline(1.3f), w - 24 - EyeW, TextAlignmentOptions.TopLeft);
            subLabel.text = note;
            subLabel.textWrappingMode = TextWrappingModes.NoWrap;
            subLabel.overflowMode = TextOverflowModes.Ellipsis;
        }

        var input = row.gameObject.AddComponent<UIInputHandler>();
        // Hover highlighting applies only to rows that are pickable and not current.
        input.m_onPointerEnter = _ => { if (!current && pickable) hl.enabled = true; };
        input.m_onPointerExit = _ => { if (!current) hl.enabled = false; };
        input.m_onLeftClick = _ =>
        {
            // Unpickable rows ignore clicks. The menu closes before OnPick runs.
            if (!pickable || !Plugin.Active) return;
            Click.Play();
            Close();
            OnPick?.Invoke(real);
        };

        // A separate hit area, so clicking the eye hides the element without also closing the menu
        // to make that choice — which is what clicking anywhere on the row does.
        if (t.Available && t.Present)
        {
            var button = Ui.TR(row, "eye", 4, (h - 26) * 0.5f, 26, 26);
            Ui.Img(button, null, Palette.Clear).raycastTarget = true;
            var eye = Ui.Icon(button, "i", Icons.Get(on ? "eye" : "eyeoff"), on ? Palette.Brass : Palette.Ash, 0.5f, 0.5f, 0, 0, 16);
            eye.preserveAspect = true;

            var tap = button.gameObject.AddComponent<UIInputHandler>();
            tap.m_onLeftClick = _ =>
            {
                if (!Plugin.Active) return;
                Click.Play();
                // Writes Shown on the captured target, and the dirty flag rebuilds the rows next
                // Tick so note, colour and icon follow.
                t.Shown = !t.Shown;
                _dirty = true;
            };
            Tooltip.Bind(tap, button, () => Tips.Text(_eyeTip, t.Shown ? Loc.HudObjHide : Loc.HudObjShow, null), false);
        }
        _rows.Add(row.gameObject);
    }
    #endregion

    int _sig;
    bool _tab;

    public void Tick(Component owner)
    {
        // _t moves toward its goal at 8 per second, about 0.125 s end to end, with a quadratic
        // ease. At 0 the panel is deactivated.
        if (_t != (_open ? 1f : 0f))
        {
            _t = Mathf.MoveTowards(_t, _open ? 1f : 0f, Time.unscaledDeltaTime * 8);
            float e = 1 - (1 - _t) * (1 - _t);
            _group.alpha = e;
            Apply(e);
            if (_t <= 0) _pop.gameObject.SetActive(false);
        }

        // A closed menu only finishes its fade. It does not refresh rows or watch clicks.
        if (!_open) return;

        var all = HudEditor.Targets;
        if (all == null) { Close(); return; }
        // The signature is checked only on every 16th frame, which catches flag changes made
        // elsewhere without hashing every frame.
        if (_dirty || _tab != HudEditor.TabMode || ((Time.frameCount & 15) == 0 && Signature(all) != _sig)) Refill(all);

        _search.Tick(true);
        _scroll.Tick(owner);

        // A press outside the list and its button closes it.
        CraftView.Probe = true;
        bool down = ZInput.GetMouseButtonDown(0);
        CraftView.Probe = false;
        if (!down) return;

        Vector2 mouse = ZInput.pointerPosition;
        // A null camera is what Unity expects for a screen-space overlay canvas.
        if (RectTransformUtility.RectangleContainsScreenPoint(_pop, mouse, null)) return;
        if (Button && RectTransformUtility.RectangleContainsScreenPoint(Button, mouse, null)) return;
        Close();
    }
}
