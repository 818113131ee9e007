/*
 * Mirrors the game's achievements panel in a custom dialog. Apply fades out the vanilla children,
 * except the details view. Tick, while applied, shows the dialog only when the panel is open with
 * no details showing. It copies each list entry's icon, name and description into pooled cards
 * laid seven to a row, and rebuilds only when the list's count, its first entry or the language
 * stamp changes. Cards pass hover and left clicks on to the entry's own Button, so the vanilla
 * click handling still runs.
 */
using System;
using System.Collections.Generic;
using TMPro;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Dialog = LanlaNia.Components.Dialog;

namespace LanlaNia.Inv
{
    /* Replaces the vanilla achievements panel's contents with a grid of
       cards read from its list. The vanilla children are hidden by alpha. */

    public sealed class AchievementsView
    {
        const float W = 1300f, H = 780f, CardH = 196f, CardGap = 10f;
        const int Cols = 7;

        /// <summary>
        /// One pooled grid cell. Src and Button point at the vanilla entry it mirrors, and Hover
        /// with Clickable picks the background sprite in Paint.
        /// </summary>
        sealed class Card
        {
            public RectTransform Root;
            public Image Bg, Icon;
            public TextMeshProUGUI Name, Desc;
            public Button Button;
            public GameObject Src;
            public bool Hover, Clickable;
            public Tip Tip = new Tip();
        }

        readonly InventoryGui _gui;
        readonly Dialog _dlg;
        readonly ScrollBox _grid;
        readonly TextMeshProUGUI _cheat;
        readonly List<Card> _cards = new List<Card>(64);
        /// <summary>
        /// CanvasGroups on the vanilla children, gathered on the first Apply and reused after that.
        /// </summary>
        readonly List<CanvasGroup> _hidden = new List<CanvasGroup>(4);
        readonly Sprite _card, _cardHover;
        bool _applied;
        string _lang;
        /// <summary>
        /// -1 never equals a list count, so setting it forces the next Tick to rebuild.
        /// </summary>
        int _count = -1;
        GameObject _first;
        readonly float _cardW;

        public AchievementsView(InventoryGui gui, Transform parent)
        {
            _gui = gui;
            _dlg = new Dialog(parent, "achievements", W, H, gui.OnCloseAchievements);
            _dlg.Right.gameObject.SetActive(true);
            // Seven cards and six gaps share the inner width less 12; if InnerW were 1240, each
            // card would be (1240 - 12 - 60) / 7, about 166.9 wide.
            _cardW = (_dlg.InnerW - 12f - (Cols - 1f) * CardGap) / Cols;
            _card = Skin.Sliced(48, Theme.Styles.SkillRow);
            _cardHover = Skin.Sliced(48, Theme.Styles.RowHover);
            // The grid stops 34 units short of the content height, leaving room for the cheat
            // warning label beneath it.
            float gh = _dlg.ContentH - 34f;
            _grid = new ScrollBox(_dlg.Panel, "grid", _dlg.InnerW - 12f, gh, CardH + CardGap);
            _grid.Place(30f, _dlg.ContentTop, _dlg.InnerW - 12f, gh, 6f);
            TextStyle wrn = Theme.TextStyles.TipWarn;
            _cheat = Ui.Label(_dlg.Panel, "cheat", wrn, 0f, 30f, _dlg.ContentTop + gh + CardGap + wrn.Baseline(1.3f),
                _dlg.InnerW, TextAlignmentOptions.TopLeft);
            _cheat.textWrappingMode = TextWrappingModes.Normal;
            _cheat.rectTransform.sizeDelta = new Vector2(_dlg.InnerW, 40f);
        }

        public void Apply(bool on)
        {
            // Repeated calls with the same state do nothing, so callers may call it every frame.
            if (_applied == on) return;
            _applied = on;
            if (_hidden.Count == 0)
            {
                /* Hidden by alpha rather than deactivated. */
                Transform ch = _gui.m_achievementsPanel.transform;
                for (int i = 0; i < ch.childCount; i++)
                {
                    Transform t = ch.GetChild(i);
                    // The details child is left untouched, so the vanilla details view stays
                    // visible and clickable over the dialog.
                    if (t.name == "AchDetails") continue;
                    _hidden.Add(t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>());
                }
            }
            for (int i = 0; i < _hidden.Count; i++)
            {
                _hidden[i].alpha = on ? 0f : 1f;
                // Hidden children also stop taking raycasts, so pointer input reaches the dialog
                // instead of invisible vanilla widgets.
                _hidden[i].blocksRaycasts = !on;
                _hidden[i].interactable = !on;
            }
            // Turning on does not show the dialog here; Tick decides visibility from the panel's
            // state.
            if (!on) _dlg.Show(false);
        }

        Card Get(int i)
        {
            if (i < _cards.Count)
            {
                var c = _cards[i];
                // A card hidden by an earlier, shorter rebuild is switched back on when reused.
                if (!c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(true);
                return c;
            }
            var card = new Card();
            card.Root = Ui.TL(_grid.Content, "a" + i, 0f, 0f, _cardW, CardH);
            card.Bg = Ui.Skinned(card.Root, _card, Theme.Styles.SkillRow.Pad, true);
            // A clear image spanning the card makes its whole area receive pointer events, not
            // just the text and icon.
            Ui.Img(card.Root, null, Palette.Clear).raycastTarget = true;
            var h = card.Root.gameObject.AddComponent<UIInputHandler>();
            var cc = card;
            h.m_onPointerEnter = _ => { cc.Hover = true; Paint(cc); };
            h.m_onPointerExit = _ => { cc.Hover = false; Paint(cc); };
            // The click goes to the vanilla button only while the plugin is active and the
            // mirrored entry has a live Button.
            h.m_onLeftClick = _ => { if (Plugin.Active && cc.Clickable && cc.Button) cc.Button.onClick.Invoke(); };
            // The tooltip reads the card's current name and description when shown, so it follows
            // each refill.
            Tooltip.Bind(h, card.Root, () => CardTip(cc));
            card.Icon = Ui.Icon(card.Root, "i", null, Color.white, 0.5f, 1f, 0f, -12f, 80f);
            card.Icon.preserveAspect = true;
            TextStyle tn = Theme.TextStyles.CardName;
            card.Name = Ui.Label(card.Root, "n", tn, 0.5f, 0f, 100f + tn.Baseline(1.2f), _cardW - 16f, TextAlignmentOptions.Top);
            card.Name.overflowMode = TextOverflowModes.Ellipsis;
            TextStyle td = Theme.TextStyles.CardDesc;
            // The description starts below the name: 100, plus one name line at 1.2 spacing, plus
            // a 4-unit gap.
            card.Desc = Ui.Label(card.Root, "d", td, 0.5f, 0f, 100f + tn.Size * 1.2f + 4f + td.Baseline(1.25f), _cardW - 20f, TextAlignmentOptions.Top);
            card.Desc.textWrappingMode = TextWrappingModes.Normal;
            card.Desc.overflowMode = TextOverflowModes.Ellipsis;
            // The box holds four description lines at 1.25 spacing; longer text ends in an
            // ellipsis.
            card.Desc.rectTransform.sizeDelta = new Vector2(_cardW - 20f, td.Size * 1.25f * 4f + 2f);
            _cards.Add(card);
            return card;
        }

        void Paint(Card c)
        {
            // Only clickable cards show the hover sprite.
            c.Bg.sprite = c.Hover && c.Clickable ? _cardHover : _card;
        }

        Tip CardTip(Card c) => Tips.Text(c.Tip, c.Name.text, c.Desc.text);

        public void Tick()
        {
            if (!_applied) return;
            // A vanilla details view open on top hides the dialog.
            bool vis = _gui.m_achievementsPanel.gameObject.activeSelf
                       && !_gui.m_achievementsPanel.m_achievementDetails.activeSelf;
            _dlg.Show(vis);
            _dlg.Tick();
            if (!vis) return;
            string stamp = Loc.Stamp;
            // A language change retitles the dialog and forces a rebuild, because the card texts
            // come from the now-changed vanilla entries.
            if (stamp != _lang) { _lang = stamp; _dlg.SetTitle(Loc.Achievements, Loc.CloseBtn); _count = -1; }
            List<GameObject> src = _gui.m_achievementsPanel.m_achievementsList;
            GameObject first = src.Count > 0 ? src[0] : null;
            /* Rebuild the cards when the vanilla list changes. */
            if (src.Count != _count || first != _first)
            {
                _count = src.Count;
                _first = first;
                int n = 0;
                for (int i = 0; i < src.Count; i++)
                {
                    GameObject it = src[i];
                    // Destroyed or null entries are skipped, and only n advances per placed card,
                    // so the grid has no holes.
                    if (!it) continue;
                    Card c = Get(n);
                    // For example n = 9 gives column 2, row 1, placed at x = 2 * (cardW + 10) and
                    // y = -206.
                    int col = n % Cols, row = n / Cols;
                    n++;
                    c.Root.anchoredPosition = new Vector2(col * (_cardW + CardGap), -row * (CardH + CardGap));
                    c.Src = it;
                    Transform tr = it.transform;
                    // Children are looked up by name; a missing one leaves an empty sprite or text
                    // rather than failing.
                    Transform tIcon = tr.Find("icon"), tName = tr.Find("name"), tDesc = tr.Find("description");
                    c.Icon.sprite = tIcon ? tIcon.GetComponent<Image>().sprite : null;
                    c.Name.text = tName ? tName.GetComponent<TMP_Text>().text : "";
                    c.Desc.text = tDesc ? tDesc.GetComponent<TMP_Text>().text : "";
                    c.Button = it.GetComponent<Button>();
                    c.Clickable = c.Button != null;
                    c.Name.color = c.Clickable ? Palette.Parchment : Palette.Ash;
                    c.Tip.Version = int.MinValue;
                    Paint(c);
                }
                // Pooled cards beyond this rebuild's count are hidden, not destroyed.
                for (int i = n; i < _cards.Count; i++) _cards[i].Root.gameObject.SetActive(false);
                // Rounds up: 15 cards make 3 rows, so the content is 3 * 206 - 10 = 608 tall; no
                // cards gives height 0.
                int rows = (n + (int)Cols - 1) / (int)Cols;
                _grid.SetContentHeight(rows == 0 ? 0f : rows * (CardH + CardGap) - CardGap);
                _grid.ScrollTop();
                _dlg.Right.text = _gui.m_achievementsCompletionRateText ? _gui.m_achievementsCompletionRateText.text : "";
                _cheat.text = _gui.m_achievementsCheatedText ? _gui.m_achievementsCheatedText.text : "";
            }
            // Grid input runs only while no details view is open.
            if (!_gui.m_achievementsPanel.m_achievementDetails.activeSelf) _grid.Tick(_gui);
        }
    }
}
