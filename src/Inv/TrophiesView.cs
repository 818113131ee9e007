/*
 * Replaces the game's trophy panel with a custom dialog that shows one card per owned trophy.
 * Apply hides the vanilla panel through a CanvasGroup while leaving it active, so its activeSelf
 * state still decides in Tick whether the dialog shows. Once shown, Tick compares the language
 * stamp and trophy count with cached values and rebuilds the cards only when one of them changes.
 * Cards are pooled by index through Get, and cards past the current count are hidden. Each card's
 * Key lets a rebuild skip refilling the icon and text when the same trophy lands in the same slot.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Components;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{

// ========================================================================
// TROPHIES
// ========================================================================
public sealed class TrophiesView
{
    private const float W = 1300f, H = 740f;
    private const int Cols = 7;
    private const float CardH = 150f, CardGap = 10f;

    private sealed class Card
    {
        public RectTransform Root;
        public Image Icon;
        public TextMeshProUGUI Name, Lore;
        public string Key;
        public Tip Tip = new Tip();
    }

    private readonly InventoryGui _gui;
    private readonly Dialog _dlg;
    private readonly ScrollBox _grid;
    private readonly TextMeshProUGUI _empty;
    private readonly List<Card> _cards = new List<Card>(64);
    private CanvasGroup _vanilla;
    private bool _applied;
    private string _lang;
    private int _count = -1;
    private readonly float _cardW;

    public TrophiesView(InventoryGui gui, Transform parent)
    {
        _gui = gui;
        _dlg = new Dialog(parent, "trophies", W, H, gui.OnCloseTrophies, false, true);

        // Card width is the inner width minus the 12 scroll margin and six 10 gaps, split over
        // seven columns; for example, an inner width of 1200 gives (1200 - 12 - 60) / 7 ≈ 161.1.
        _cardW = (_dlg.InnerW - 12f - (Cols - 1) * 10f) / Cols;
        _grid = new ScrollBox(_dlg.Panel, "grid", _dlg.InnerW - 12f, _dlg.ContentH, 160f);
        _grid.Place(28f, _dlg.ContentTop, _dlg.InnerW - 12f, _dlg.ContentH, 6f);

        var es = TextStyles.EmptyTitle;
        _empty = Ui.Label(_dlg.Panel, "empty", es, 0.5f, 0f,
            _dlg.ContentTop + _dlg.ContentH * 0.5f - CardGap + es.Baseline(1.3f),
            500f, TextAlignmentOptions.Top);
        _empty.gameObject.SetActive(false);
    }

    public void Apply(bool on)
    {
        // Repeated calls with the same value do nothing, so the CanvasGroup is touched only on a
        // real switch.
        if (_applied == on) return;
        _applied = on;
        if (_vanilla == null)
            _vanilla = _gui.m_trophiesPanel.GetComponent<CanvasGroup>()
                       ?? _gui.m_trophiesPanel.AddComponent<CanvasGroup>();
        // The vanilla panel stays active but invisible and ignores input.
        _vanilla.alpha = on ? 0f : 1f;
        _vanilla.blocksRaycasts = !on;
        _vanilla.interactable = !on;
        // Turning the view off restores the vanilla panel above and hides the custom dialog here.
        if (!on) _dlg.Show(false);
    }

    /// <summary>
    /// Tick asks for indices in order from zero, so when no pooled card exists the new one is the
    /// next in the list.
    /// </summary>
    private Card Get(int i)
    {
        if (i < _cards.Count)
        {
            var c = _cards[i];
            if (!c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(true);
            return c;
        }
        Card k = new Card();
        k.Root = Ui.TL(_grid.Content, "c" + i, 0f, 0f, _cardW, CardH);
        Ui.Skinned(k.Root, Skin.Sliced(150, Styles.SkillRow, -1), Styles.SkillRow.Pad, true);
        // A transparent hit target over the whole card; its real background never takes raycasts.
        Ui.Img(k.Root, null, Palette.Clear).raycastTarget = true;
        UIInputHandler h = k.Root.gameObject.AddComponent<UIInputHandler>();
        // The closure captures this card so each tooltip reads its own name and lore.
        Card own = k;
        Tooltip.Bind(h, k.Root, () => CardTip(own), false);

        var slot = Ui.TC(k.Root, "slot", 0f, 12f, 56f, 56f);
        Ui.Skinned(slot, Skin.Box(56, 56, Styles.SlotHas, -1), Styles.SlotHas.Pad, false);
        k.Icon = Ui.Icon(slot, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 40f);
        k.Icon.preserveAspect = true;

        var nm = TextStyles.CardName;
        k.Name = Ui.Label(k.Root, "n", nm, 0.5f, 0f, 76f + nm.Baseline(1.2f), _cardW - 16f,
            TextAlignmentOptions.Top);
        k.Name.overflowMode = TextOverflowModes.Ellipsis;

        var lore = TextStyles.CardDesc;
        // Lore starts below the name line, at the name size times 1.2 plus a 4 gap.
        k.Lore = Ui.Label(k.Root, "d", lore, 0.5f, 0f,
            76f + nm.Size * 1.2f + 4f + lore.Baseline(1.25f), _cardW - 20f,
            TextAlignmentOptions.Top);
        k.Lore.textWrappingMode = TextWrappingModes.Normal;
        k.Lore.overflowMode = TextOverflowModes.Ellipsis;
        // The height fits three lore lines plus 2, so longer lore ends in an ellipsis after the
        // third line.
        k.Lore.rectTransform.sizeDelta = new Vector2(_cardW - 20f, lore.Size * 1.25f * 3f + 2f);
        _cards.Add(k);
        return k;
    }

    private Tip CardTip(Card c) { return Tips.Text(c.Tip, c.Name.text, c.Lore.text); }

    public void Tick(Player player)
    {
        // Nothing runs until Apply(true).
        if (!_applied || player == null) return;

        bool shown = _gui.m_trophiesPanel.activeSelf;
        _dlg.Show(shown);
        _dlg.Tick();
        if (!shown) return;

        string lang = Loc.Stamp;
        if (lang != _lang)
        {
            _lang = lang;
            _dlg.SetTitle(Loc.Trophies, Loc.CloseBtn);
            _count = -1;                                         // rebuild the cards in the new language
            // Clearing every key forces each card to refill its icon and text in the new language.
            for (int k = 0; k < _cards.Count; k++) _cards[k].Key = null;
        }

        List<string> got = player.GetTrophies();
        // A count of -1 forces the first rebuild.
        if (got.Count != _count)
        {
            _count = got.Count;
            int n = 0, maxRow = -1;
            for (int i = 0; i < got.Count; i++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(got[i]);
                if (!prefab) continue;                           // a mod can remove a trophy
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                // Only trophies that have a card advance n, so skipped trophies leave no hole in
                // the pool.
                if (!drop) continue;

                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                Card c = Get(n++);
                // Each trophy ships its own wall position on the item, so the grid is
                // simply where the game says it is.
                int col = Mathf.Clamp(sh.m_trophyPos.x, 0, Cols - 1);
                int row = Mathf.Max(0, sh.m_trophyPos.y);
                if (row > maxRow) maxRow = row;
                c.Root.anchoredPosition = new Vector2(col * (_cardW + CardGap), -row * (CardH + CardGap));

                if (c.Key != got[i])
                {
                    c.Key = got[i];
                    c.Icon.sprite = drop.m_itemData.GetIcon();
                    string nm = Localization.instance.Localize(sh.m_name);
                    // Drops the seven-character " trophy" suffix from the localized name.
                    if (nm.EndsWith(" trophy")) nm = nm.Substring(0, nm.Length - 7);
                    c.Name.text = nm;
                    c.Lore.text = Localization.instance.Localize(sh.m_name + "_lore");
                    c.Tip.Version = int.MinValue;
                }
            }
            // Pooled cards beyond the ones placed are hidden, not destroyed.
            for (int i = n; i < _cards.Count; i++) _cards[i].Root.gameObject.SetActive(false);

            // Content height covers rows 0..maxRow without a trailing gap; for example, maxRow 2
            // gives 3 * 160 - 10 = 470, and no rows gives 0.
            _grid.SetContentHeight(maxRow < 0 ? 0f : (maxRow + 1) * (CardH + CardGap) - CardGap);
            _grid.ScrollTop();
            _empty.gameObject.SetActive(n == 0);
            if (n == 0) _empty.text = Loc.NoTrophies;
        }

        _grid.Tick(_gui);
    }
}
}
