/*
 * Builds one operation page of the enchant-table screen by creating its own widgets under a host
 * and mirroring the widgets, labels and lists it finds on a source panel component. The
 * constructor picks a build routine by key, and each routine lays out some mix of item list,
 * center column, right-hand card and result list. Open, Close and TickClose drive a slide-and-fade
 * in and out through a shared CanvasGroup and the root's anchored position. Tick forwards
 * per-frame updates to every child view that exists, copies source label text across, and re-runs
 * LayoutCenter whenever the measured heights of the center blocks change. The page starts
 * inactive, and a faded Close only completes when TickClose keeps being called.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EnchantTable
{
    // Per-operation page body: the original layout (item list left, cost + verb
    // in the middle) refit into a 1048x752 slot.
    internal sealed class PageView
    {
        /// <summary>
        /// Page size and body band: the title and rule take the top 68 px, so BodyH = H − Y0 = 752
        /// − 68 = 684.
        /// </summary>
        public const float W = 1048f, H = 752f, Y0 = 68f, BodyH = 684f;
        /// <summary>
        /// Three columns with 10 px gutters: left 0–340, center 350–650, right 660–1048, so the
        /// right edge meets W exactly.
        /// </summary>
        public const float XL = 0f, WL = 340f, XC = 350f, WC = 300f, XR = 660f, WR = 388f;
        /// <summary>
        /// Inner is the center column's content width after padding both sides: 300 − 2·16 = 268.
        /// </summary>
        private const float Pad = 16f, Inner = WC - 2 * Pad;
        public readonly RectTransform Root;
        public readonly string Key;
        private readonly CanvasGroup _group;
        /// <summary>
        /// Source component fetched from the page; the El.Get and Lbl.Field lookups below read
        /// named fields from it.
        /// </summary>
        private readonly Component _panel;
        private readonly TextMeshProUGUI _title;
        private StarsView _stars;
        private ListView _items, _out;
        private InfoView _info;
        private CostView _cost;
        private ToggleList _modes, _picker;
        private ScrollBox _pickBox;
        private bool _pickCenter;
        private DropList _drop;
        private Callout _warn;
        private ActionView _action;
        private Medallion _med;
        private RectTransform _cardC;
        private TextMeshProUGUI _capR;
        private Lbl _capSrc;
        /// <summary>
        /// Last non-empty caption copied, so an empty source caption leaves the previous text in
        /// place.
        /// </summary>
        private string _capLast;
        /// <summary>
        /// Fade-in progress from 0 to 1, eased into alpha and slide offset in Tick.
        /// </summary>
        private float _a;
        public bool Shown { get; private set; }
        // upgrade skin
        private bool _upgrade;
        private ListView _features;
        private Image _bigIcon;
        private TextMeshProUGUI _bigName;
        private Lbl _srcName;
        private Image _srcIcon;
        private StarsView _bigStars;
        private Lbl _bonusSrc;
        private CanvasGroup _bonusGroup;
        private TextMeshProUGUI _bonus;
        /// <summary>
        /// _closing holds while a fade-out is running under TickClose; _wait is the delay before a
        /// slide-in starts.
        /// </summary>
        private bool _closing;
        private float _wait;

        public PageView(RectTransform host, string key, RectTransform page, string title)
        {
            Key = key;
            _panel = page.GetComponent(El.Panel);
            Root = Ui.TL(host, key, 0, 0f, W, H);
            // One CanvasGroup carries the alpha for both fade-in and fade-out.
            _group = Root.gameObject.AddComponent<CanvasGroup>();

            _title = Kit.Label(Root, "title", TextStyle.Display(30f, Palette.Gold, 6f), 0, 0, 560f,
                44f, TextAlignmentOptions.MidlineLeft);
            _title.text = title;
            // A 1 px brass-to-clear rule at y 54, just under the 44 px title; raycasts are off so
            // it never catches clicks.
            Ui.Img(Ui.TL(Root, "rule", 0, 54f, W, 1f), Skin.HGradient(256, Palette.Brass75, Palette.Clear),
                Color.white).raycastTarget = false;
            // Header stars appear only if the panel has a LevelDisplay object with a status
            // component; otherwise _stars stays null and Tick skips it.
            var lv = El.Get<GameObject>(_panel, "LevelDisplay");
            var star = lv != null ? lv.GetComponent(El.Status) : null;
            if (star != null) _stars = new StarsView(Root, star, 758, 10f, 240f, true);

            // Each known key selects its layout; any other key falls through to the upgrade
            // layout.
            switch (key)
            {
                case "SacrificeContent": BuildSacrifice(); break;
                case "ConvertContent": BuildConvert(); break;
                case "EnchantContent": BuildEnchant(); break;
                case "AugmentContent": BuildAugment(); break;
                case "DisenchantContent": BuildDisenchant(page); break;
                case "RuneContent": BuildRune(page); break;
                case "StashContent": BuildStash(page); break;
                default: BuildUpgrade(); break;
            }
            // Hidden until Open activates it.
            Root.gameObject.SetActive(false);
        }

        private static Lbl Find(Transform t, string name)
        {
            // Returns null when the parent is null or has no child with that name, so callers must
            // tolerate a missing label.
            var ch = t != null ? t.Find(name) : null;
            return ch != null ? Lbl.On(ch.gameObject) : null;
        }

        private ListView Items(string title, string field)
        {
            // Yields null when the panel lacks the field; Open and Tick reach the lists through
            // null-conditional calls.
            var src = El.Get<Component>(_panel, field);
            return src == null ? null : new ListView(Root, title, src, XL, Y0, WL, BodyH, false, null);
        }

        // The shared center column: selector, cost, verb (+ medallion).
        private void Center(bool withMed)
        {
            _cardC = Ui.TL(Root, "cardC", XC, Y0, WC, BodyH);
            Kit.Plate(_cardC, Kit.CardBox, 48);
            // The cost and warning are created at y 0 only as a starting point; LayoutCenter moves
            // them on the first Tick.
            _cost = new CostView(_cardC, _panel, Pad, 0f, Inner);
            // The verb button sits at a fixed y of 684 − 70 = 614, below the cost block, which
            // LayoutCenter ends at 600.
            _action = new ActionView(_cardC, _panel, Pad, BodyH - 70f, Inner);
            if (withMed) _med = new Medallion(_cardC, 150f, 100f);
            var wr = Lbl.Field(_panel, "Warning");
            if (wr != null) _warn = new Callout(_cardC, wr, Pad, 0f, Inner);
            // The bonus label copies the source Bonus text; TickBonus takes its alpha from the
            // source's CanvasGroup.
            var bn = Lbl.Field(_panel, "Bonus");
            if (bn != null)
            {
                _bonusSrc = bn;
                _bonusGroup = bn.GetComponent<CanvasGroup>();
                _bonus = Kit.Label(_cardC, "bonus", TextStyle.SemiBold(15f, Palette.Gold, 0f), 0, 0,
                    WC, 24f, TextAlignmentOptions.Midline);
                _bonus.richText = true;
            }
        }

        // Effects / result card with a caption.
        private void RightInfo(Lbl info, string capName, string fallbackCap)
        {
            var card = Ui.TL(Root, "cardR", XR, Y0, WR, BodyH);
            Kit.Plate(card, Kit.CardBox, 48);
            // The caption shows fallbackCap until the named source label yields non-empty text,
            // which Tick then copies in.
            _capR = Kit.Label(card, "cap", Kit.Cap, 18f, 12f, WR - 36f, 22f, TextAlignmentOptions.MidlineLeft);
            _capR.fontStyle = FontStyles.UpperCase;
            _capR.text = fallbackCap;
            _capSrc = capName != null ? Find(_panel.transform, capName) : null;
            _info = new InfoView(card, info, 18f, 44f, WR - 36f, BodyH - 58f);
        }

        // ---- op skins

        private void BuildSacrifice()
        {
            _items = Items(Loc.TableItems, "AvailableItems");
            // Without a SacrificeProducts field the right column stays empty.
            var outSrc = El.Get<Component>(_panel, "SacrificeProducts");
            if (outSrc != null)
            {
                _out = new ListView(Root, Loc.TableResult, outSrc, XR, Y0, WR, BodyH, false, null);
            }
            Center(true);
            var tBreak = El.Get<Toggle>(_panel, "SacrificeToggle");
            var tIdent = El.Get<Toggle>(_panel, "IdentifyToggle");
            // Mode toggles come from two named panel fields; the drop list reuses the same top
            // slot, and LayoutCenter stacks both.
            _modes = new ToggleList(_cardC, Pad, Pad, Inner, 40f, 6f,
                new List<Toggle> { tBreak, tIdent }, null, false);
            _drop = new DropList(_cardC, Drp.Field(_panel, "IdentifyStyle"),
                El.Get<GameObject>(_panel, "IdentifyStylePanel"), Pad, Pad, Inner, 34f, 6f);
        }

        private void BuildConvert()
        {
            // Multi-select with the select-all row shown.
            El.Set(El.Get<Component>(_panel, "AvailableItems"), "Multiselect", true);
            var all = El.Get<Toggle>(El.Get<Component>(_panel, "AvailableItems"), "SelectAllToggle");
            // Activates the select-all row only when it is inactive.
            if (all != null && !all.gameObject.activeSelf) all.gameObject.SetActive(true);
            _items = Items(Loc.TableItems, "AvailableItems");
            var prodSrc = El.Get<Component>(_panel, "Products");
            if (prodSrc != null)
            {
                _out = new ListView(Root, Loc.TableResult, prodSrc, XR, Y0, WR, BodyH, false, null);
            }
            Center(true);
            var btns = El.Get<List<Toggle>>(_panel, "ModeButtons");
            _modes = new ToggleList(_cardC, Pad, Pad, Inner, 40f, 6f, btns, null, false);
        }

        private void BuildEnchant()
        {
            _items = Items(Loc.TableItems, "AvailableItems");
            RightInfo(Lbl.Field(_panel, "EnchantInfo"), "ProductsLabel", Loc.TableEffects);
            Center(true);
            var btns = El.Get<List<Toggle>>(_panel, "RarityButtons");
            _modes = new ToggleList(_cardC, Pad, Pad, Inner, 36f, 6f, btns, null, true);
        }

        private void BuildAugment()
        {
            _items = Items(Loc.TableItems, "AvailableItems");
            RightInfo(Lbl.Field(_panel, "AvailableEffectsText"), "ProductsLabel", Loc.TableEffects);
            Center(true);
            var el = El.Get<RectTransform>(_panel, "EnchantList");
            // In this layout the picker sits in the center column flow, and LayoutCenter caps its
            // height at 220.
            _pickCenter = true;
            _pickMax = 220f;
            _pickBox = new ScrollBox(_cardC, "pick", Inner, _pickMax, 60f);
            _picker = new ToggleList(_pickBox.Content, 0, 0, 260f, 42f, 6f, null, el, false);
        }

        private void BuildDisenchant(RectTransform page)
        {
            _items = Items(Loc.TableItems, "AvailableItems");
            RightInfo(Find(page, "ProductsLabel"), null, Loc.TableResult);
            Center(true);
        }

        private void BuildRune(RectTransform page)
        {
            _items = Items(Loc.TableItems, "AvailableItems");
            // Effects card on top with the results list docked below it.
            var card = Ui.TL(Root, "cardR", XR, Y0, WR, WL);
            Kit.Plate(card, Kit.CardBox, 48);
            var cap = Kit.Label(card, "cap", Kit.Cap, 18f, 12f, WR - 36f, 22f, TextAlignmentOptions.MidlineLeft);
            cap.fontStyle = FontStyles.UpperCase;
            cap.text = Loc.TableEffects;
            var el = El.Get<RectTransform>(_panel, "EnchantList");
            // The picker box fits inside the card: 44 + 282 = 326 of 340. It is not in the center
            // flow, so LayoutCenter leaves it alone.
            _pickMax = 282f;
            _pickBox = new ScrollBox(card, "pick", WR - 32f, _pickMax, 60f);
            _pickBox.Place(16f, 44f, WR - 32f, _pickMax, 6f);
            _picker = new ToggleList(_pickBox.Content, 0, 0, 344f, 42f, 6f, null, el, false);
            var res = El.Get<Component>(_panel, "AvailableRunes");
            if (res != null) _out = new ListView(Root, Loc.TableRunes, res, XR, 418f, WR, 334f, false, null);
            Center(true);
            // A ModeSelectors child on the page takes precedence; otherwise the etch and extract
            // buttons are used as the two modes.
            var mode = page.transform.Find("ModeSelectors");
            if (mode != null)
                _modes = new ToggleList(_cardC, Pad, Pad, Inner, 40f, 6f, null, mode, false);
            else
                _modes = new ToggleList(_cardC, Pad, Pad, Inner, 40f, 6f,
                    new List<Toggle> { El.Get<Toggle>(_panel, "RuneEtchButton"), El.Get<Toggle>(_panel, "RuneExtractButton") }, null, false);
        }

        private void BuildUpgrade()
        {
            _upgrade = true;
            var list = El.Get<Transform>(_panel, "ListContainer");
            _features = new ListView(Root, Loc.TableFeatures, _panel, XL, Y0, WL, BodyH, true, list);
            // One wide card covers the center and right columns: 350 + 698 = 1048.
            _cardC = Ui.TL(Root, "cardC", XC, Y0, 698f, BodyH);
            Kit.Plate(_cardC, Kit.CardBox, 48);
            const float cw = 698f;
            // Icon centered horizontally: 698 / 2 − 40 = 309 for an 80 px icon.
            _bigIcon = Ui.Img(Ui.TL(_cardC, "big", cw * 0.5f - 40f, 28f, 80f, 80f), null, Color.white);
            _bigIcon.preserveAspect = true;
            _bigIcon.raycastTarget = false;
            _bigName = Kit.Label(_cardC, "name", TextStyle.Display(22f, Palette.Parchment, 4f), 20f, 120f,
                cw - 40f, 32f, TextAlignmentOptions.Midline);
            _srcName = Lbl.Field(_panel, "SelectedFeatureText");
            _srcIcon = El.Get<Image>(_panel, "SelectedFeatureImage");
            var star = El.Get<Component>(_panel, "SelectedFeatureStatus");
            if (star != null) _bigStars = new StarsView(_cardC, star, cw * 0.5f - 80f, 158f, 160f, false);
            _info = new InfoView(_cardC, Lbl.Field(_panel, "SelectedFeatureInfoText"), 28f, 210f,
                cw - 56f, 230f);
            _cost = new CostView(_cardC, _panel, 28f, 0f, cw - 56f);
            // Button centered with width Inner: 349 − 134 = 215, at y 684 − 16 − 54 = 614, the
            // same line as the other layouts' verb.
            _action = new ActionView(_cardC, _panel, cw * 0.5f - 134f, BodyH - Pad - 54f, Inner);
        }

        // Materials card left, shardstones card right with capacity and hint below.
        private void BuildStash(RectTransform page)
        {
            // _stash makes LayoutCenter return early and makes Tick mirror the four captions.
            _stash = true;
            var mats = El.Get<Component>(_panel, "MaterialsList");
            var shards = El.Get<Component>(_panel, "ShardstonesList");
            const float lw = 650f;
            var cardL = Ui.TL(Root, "cardL", XL, Y0, lw, BodyH);
            Kit.Plate(cardL, Kit.CardBox, 48);
            _matCap = Kit.Label(cardL, "cap", Kit.Cap, 18f, 12f, lw - 36f, 22f, TextAlignmentOptions.MidlineLeft);
            _matCap.fontStyle = FontStyles.UpperCase;
            _matCapSrc = mats != null ? Find(mats.transform, "CostLabel") : null;
            if (mats != null)
                _cost = new CostView(cardL, mats, (Lbl)null, 18f, 44f, lw - 36f,
                    Mathf.FloorToInt((BodyH - 58f) / 60f), true, true);

            var cardR = Ui.TL(Root, "cardR", XR, Y0, WR, BodyH);
            Kit.Plate(cardR, Kit.CardBox, 48);
            _shardCap = Kit.Label(cardR, "cap", Kit.Cap, 18f, 12f, WR - 36f, 22f, TextAlignmentOptions.MidlineLeft);
            _shardCap.fontStyle = FontStyles.UpperCase;
            _shardCapSrc = shards != null ? Find(shards.transform, "CostLabel") : null;
            if (shards != null)
                _shardCost = new CostView(cardR, shards, (Lbl)null, 18f, 44f, WR - 36f, 5, true, true);

            // The hint runs from y 390 with height 684 − 360 − 30 − 16 − 54 − 14 = 170, ending at
            // 560, clear of the button at 614.
            const float capY = 360f;
            _stashCap = Kit.Label(cardR, "capacity", TextStyle.SemiBold(14f, Palette.Gold, 0f), 18f, capY,
                WR - 36f, 22f, TextAlignmentOptions.MidlineLeft);
            _stashCap.richText = true;
            _stashCapSrc = Lbl.Field(_panel, "CapacityLabel");
            _stashHint = Kit.Label(cardR, "hint", Kit.Small, 18f, capY + 30f, WR - 36f,
                BodyH - capY - 30f - Pad - 54f - 14f, TextAlignmentOptions.TopLeft);
            _stashHint.richText = true;
            _stashHint.textWrappingMode = TextWrappingModes.Normal;
            _stashHint.overflowMode = TextOverflowModes.Ellipsis;
            _stashHintSrc = Find(page, "HintLabel");
            // x 60 with width 268 leaves 60 px on each side of the 388 px card.
            _action = new ActionView(cardR, _panel, 60f, BodyH - 70f, Inner);
        }

        private static void Mirror(TextMeshProUGUI dst, Lbl src)
        {
            if (dst == null) return;
            // Clears the target when the source is missing or inactive in the hierarchy, and
            // writes only on change to avoid a text rebuild.
            var s = src != null && src.gameObject.activeInHierarchy ? Kit.Plain(src.Text) : "";
            if (dst.text != s) dst.text = s;
        }

        public bool Fading => _closing;

        /// <summary>
        /// A slide starts at progress 0 after a 0.09 s wait; a plain open starts at 0.6 and
        /// finishes sooner. Alpha is forced to 0 so Tick raises it, and the lists are reset.
        /// </summary>
        public void Open(bool slide)
        {
            Shown = true;
            _closing = false;
            _a = slide ? 0f : 0.6f;
            _wait = slide ? 0.09f : 0f;
            _group.alpha = 0f;
            Root.gameObject.SetActive(true);
            _items?.Reset();
            _out?.Reset();
            _features?.Reset();
        }

        public void Close(bool fade)
        {
            Shown = false;
            // A fade only runs when the root is already active; otherwise the page hides at once.
            if (fade && Root.gameObject.activeSelf)
            {
                _closing = true;
                return;
            }
            _closing = false;
            Root.gameObject.SetActive(false);
        }

        public void TickClose(float dt)
        {
            if (!_closing) return;
            // At 7 per second a full fade from alpha 1 takes about 0.14 s, while the page drifts
            // up to 14 px left.
            _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, dt * 7f);
            Root.anchoredPosition = new Vector2(-14f * (1f - _group.alpha), 0);
            if (_group.alpha <= 0f)
            {
                _closing = false;
                Root.gameObject.SetActive(false);
            }
        }

        private bool _stash;
        private CostView _shardCost;
        private TextMeshProUGUI _stashCap, _stashHint, _matCap, _shardCap;
        private Lbl _stashCapSrc, _stashHintSrc, _matCapSrc, _shardCapSrc;

        public void Tick(float dt, Component owner)
        {
            // The wait is used up before fade-in progress starts moving.
            if (_wait > 0f) _wait -= dt;
            else if (_a < 1f)
            {
                _a = Mathf.MoveTowards(_a, 1f, dt * 2.6f);
                // Cubic ease-out: at _a = 0.5, e = 1 − 0.5³ = 0.875, and the page sits (1 −
                // 0.875)·30 = 3.75 px right of its rest position. From 0 at 2.6 per second it
                // takes about 0.38 s.
                float e = 1f - (1f - _a) * (1f - _a) * (1f - _a);
                _group.alpha = e;
                Root.anchoredPosition = new Vector2((1f - e) * 30f, 0);
            }
            _stars?.Tick();
            _bigStars?.Tick();
            _items?.Tick(dt, owner);
            _out?.Tick(dt, owner);
            _features?.Tick(dt, owner);
            _info?.Tick(owner);
            _cost?.Tick(dt, owner);
            _shardCost?.Tick(dt, owner);
            if (_stash)
            {
                Mirror(_matCap, _matCapSrc);
                Mirror(_shardCap, _shardCapSrc);
                Mirror(_stashCap, _stashCapSrc);
                Mirror(_stashHint, _stashHintSrc);
            }
            _modes?.Tick(dt);
            _picker?.Tick(dt);
            TickPick(owner);
            _drop?.Tick(dt);
            _action?.Tick(dt);
            // The warning reports a change in its state, which forces a layout pass even when the
            // height sum below is unchanged.
            bool warnChanged = _warn != null && _warn.Tick();
            if (_capR != null && _capSrc != null)
            {
                string c = Kit.Plain(_capSrc.Text);
                // Only non-empty text that differs from the last copy is written.
                if (c.Length > 0 && c != _capLast)
                {
                    _capLast = c;
                    _capR.text = c;
                }
            }
            // The medallion is given the item list and whether the verb is busy.
            _med?.Tick(dt, _items, _action != null && _action.Busy);
            if (_bigName != null)
            {
                string s = _srcName != null ? Kit.Plain(_srcName.Text) : "";
                if (_bigName.text != s) _bigName.text = s;
                var sp = _srcIcon != null ? _srcIcon.sprite : null;
                if (_bigIcon.sprite != sp) _bigIcon.sprite = sp;
                // The icon is hidden when the source has no sprite.
                _bigIcon.enabled = sp != null;
            }
            TickBonus();
            // Heights are weighted by distinct factors, so a change in one block rarely cancels a
            // change in another. _sig starts at −1, so with non-negative heights the first Tick
            // always lays out.
            float sig = (_modes != null ? _modes.Height : 0f) * 3f
                + (_pickCenter && _picker != null ? Mathf.Min(_picker.Height, _pickMax) : 0f) * 7f
                + (_drop != null && _drop.Visible ? _drop.Height : 0f) * 11f
                + (_warn != null && _warn.On ? _warn.Height : 0f) * 13f
                + (_cost != null ? _cost.Height : 0f) * 17f;
            if (sig != _sig || warnChanged)
            {
                _sig = sig;
                LayoutCenter();
            }
        }

        /// <summary>
        /// The default pick cap is replaced by the augment (220) and rune (282) layouts.
        /// </summary>
        private float _sig = -1f, _pickMax = 230f;
        private float _pickLast = -1f;

        // Picker growth: the ScrollBox follows the picker's content height.
        private void TickPick(Component owner)
        {
            if (_pickBox == null) return;
            float ph = _picker.Height;
            if (ph != _pickLast)
            {
                _pickLast = ph;
                _pickBox.SetContentHeight(ph);
                // For the side picker the content is kept at least _pickMax tall, so a short list
                // stays pinned to the top of the box.
                if (!_pickCenter)
                    _pickBox.Content.sizeDelta = new Vector2(_pickBox.Content.sizeDelta.x,
                        Mathf.Max(ph, _pickMax)); // keep the side list anchored top
            }
            _pickBox.Tick(owner);
        }

        private void TickBonus()
        {
            if (_bonus == null) return;
            // With no source CanvasGroup the alpha is 0, so the bonus is invisible.
            float a = _bonusGroup != null ? _bonusGroup.alpha : 0f;
            var s = _bonusSrc != null ? Kit.Plain(_bonusSrc.Text) : "";
            if (_bonus.text != s) _bonus.text = s;
            _bonus.color = new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, a);
        }

        // Top-down: modes, picker, drop list and warning stack from the top; the
        // cost sits above the verb at the bottom and the medallion centers in the gap.
        private void LayoutCenter()
        {
            if (_stash) return;
            if (_upgrade)
            {
                // The upgrade cost is bottom-aligned to y 600, just above the button at 614.
                if (_cost != null)
                    _cost.Root.anchoredPosition = new Vector2(28f, -(600f - _cost.Height));
                return;
            }
            // Blocks stack from the 16 px top padding, and each adds its height plus a 10 px gap.
            float y = Pad;
            if (_modes != null)
            {
                _modes.Root.anchoredPosition = new Vector2(Pad, -y);
                y += _modes.Height + 10f;
            }
            // Capped pick field, placed in the column flow.
            if (_pickCenter && _pickBox != null)
            {
                // A 300 px picker is shown 220 px tall and scrolls; a minimum height of 1 keeps
                // the box from collapsing to zero.
                float ph = Mathf.Min(_picker.Height, _pickMax);
                _pickBox.Place(Pad, y, Inner, Mathf.Max(ph, 1f), 6f);
                y += ph + 10f;
            }
            if (_drop != null && _drop.Visible)
            {
                _drop.Root.anchoredPosition = new Vector2(Pad, -y);
                y += _drop.Height + 10f;
            }
            if (_warn != null && _warn.On)
            {
                _warn.Root.anchoredPosition = new Vector2(Pad, -y);
                y += _warn.Height + 10f;
            }
            // The cost bottom lands at 600; for example, an 80 px cost takes its top at 520.
            float bottom = 600f - (_cost != null ? _cost.Height : 0f);
            if (_cost != null)
                _cost.Root.anchoredPosition = new Vector2(Pad, -bottom);
            if (_med != null)
            {
                float avail = bottom - (y); // y = placed tops + gaps
                // Centers the 174 px medallion in the gap: with y = 120 and bottom = 520, avail =
                // 400 and yTop = 120 + 113 = 233. If the gap is smaller than 174, it sits at y.
                float yTop = y + Mathf.Max(0f, (avail - 174f) * 0.5f);
                _med.Root.anchoredPosition = new Vector2(91f, -yTop);
            }
            if (_bonus != null && _bonusSrc != null)
                _bonus.rectTransform.anchoredPosition = new Vector2(0, -(bottom - 34f));
        }
    }
}
