/*
 * Builds and runs an enchanting panel that sits in the inventory's right-hand column, holds one
 * chosen item and walks it through one enchant attempt. Request sets the static Wanted flag, and
 * Tick shows the panel only while the inventory is open. Select, reached from the SetupDragItem
 * postfix, stores the item and asks VesBridge.Preview for a VesPreview kept in _p. Layout reads
 * _item, _p and the state flags to stack every section from top to bottom and size the panel.
 * Press moves through idle, busy (Tick counts the timer down), Finish (the roll, then _done) and
 * back to a fresh selection.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;

namespace LanlaNia.Mods
{
    // Enchanting, the only screen the base never had. Pick an item, see what
    // the next level claims to give, spend the materials, keep the outcome.
    // It is plainly a replacement: every claim and every roll is VES's.
    public sealed class EnchantView
    {
        /// <summary>
        /// Public copy of the panel width; W below holds the same 700 for use inside the class.
        /// </summary>
        public const float Width = 700f;

        private const float W = 700f;
        private const float PadX = 22f;
        private const float PadTop = 22f;
        /// <summary>
        /// Vertical offset used both when the panel is built and in every InventoryView.RightAt
        /// call in Tick.
        /// </summary>
        private const float Top = 196f;

        /// <summary>
        /// Cell and Small serve both as slot sizes and as the sizes handed to Skin.Sliced and
        /// Skin.HGradient.
        /// </summary>
        private const int Cell = 64;
        private const int Small = 48;
        private const float BtnH = 44f;
        /// <summary>
        /// Width of the info button and of the blessing label column; it is also taken out of the
        /// requirement text width.
        /// </summary>
        private const float InfoW = 150f;

        /// <summary>
        /// Set by the constructor; Request and the drag postfix reach the live view through it.
        /// </summary>
        public static EnchantView Instance;

        /// <summary>
        /// Static so it can change before a view exists; Tick shows the panel only while this is
        /// true and the inventory is open.
        /// </summary>
        public static bool Wanted { get; private set; }
        public bool Shown => _shown;

        public static void Request(bool on)
        {
            // One gesture opens the bags beside it.
            if (on && Player.m_localPlayer && !InventoryGui.IsVisible())
                InventoryGui.instance.Show(null, 1);
            // The inventory is opened before this check, so asking again while already wanted
            // still reopens the bags.
            if (on == Wanted) return;
            Wanted = on;
            // Turning the request off drops the current item and stops any running VesBridge
            // activity through Reset.
            if (Instance != null && !on) Instance.Reset();
        }

        private readonly RectTransform _panel;
        private readonly CanvasGroup _group;
        private readonly RectTransform _ornament;
        private readonly Image _ruleL, _ruleR;
        private readonly RectTransform _diaL, _diaR;
        private readonly TextMeshProUGUI _title;

        // The item beside its state.
        private readonly Slot _slot;
        private readonly TextMeshProUGUI _name, _sub;

        // The claim of the next level.
        private readonly TextMeshProUGUI _nextHead, _next;

        // What must be spent, and the two switches around it.
        private readonly Slot _req;
        private readonly TextMeshProUGUI _reqName, _reqSub;
        private readonly SwitchBox _bless;
        private readonly TextMeshProUGUI _blessLabel;

        // The odds, and what a failure leaves behind in plain words.
        private readonly TextMeshProUGUI _chanceHead, _chance;
        private readonly RectTransform _chanceHit;
        private readonly Tip _chanceTip = new Tip();
        private readonly TextMeshProUGUI _failHead, _fail;
        private readonly Tip _nextTip = new Tip();

        private readonly TextMeshProUGUI _result;
        private readonly GoldButton _start, _info;

        /// <summary>
        /// The chosen item, or null. Tick resets when it leaves the local player's inventory before
        /// a roll has finished.
        /// </summary>
        private ItemDrop.ItemData _item;
        /// <summary>
        /// Reset sets this to default, so its flags read false and its strings null until the next
        /// preview.
        /// </summary>
        private VesPreview _p;
        private bool _useBless;
        /// <summary>
        /// _busy lasts while the timer runs, _done from Finish until the next Press, and _destroyed
        /// when the roll removed the item.
        /// </summary>
        private bool _busy, _done, _destroyed;
        private bool _shown;
        /// <summary>
        /// _timer counts down from _timerMax (VesBridge.Duration); progress is 1 - timer/max, e.g.
        /// max 3 with 1.5 left gives 0.5.
        /// </summary>
        private float _timer, _timerMax;
        /// <summary>
        /// Fade position, from 0 (hidden) to 1 (shown), advanced in Tick.
        /// </summary>
        private float _anim = 0f;
        private float _pop = 1f;          // item popped into the station, 0 to 1
        /// <summary>
        /// Unscaled time at which Tick previews the item again; each Refresh sets it half a second
        /// ahead.
        /// </summary>
        private float _refreshAt;
        private string _message;
        /// <summary>
        /// Loc.Stamp at the last Relocalize; Layout relocalizes whenever the stamp has moved on.
        /// </summary>
        private string _lang;
        /// <summary>
        /// Title text the rules were last aligned to by Ui.AlignRules; Relocalize sets it to null
        /// to force a new alignment.
        /// </summary>
        private string _aligned;
        private bool _success;

        /// <summary>
        /// Panel height, recomputed by every Layout from the stacked sections.
        /// </summary>
        private float _h = 300f;

        public EnchantView(RectTransform root)
        {
            Instance = this;

            // Built at full width with a starting height of 300; Layout sets the real height and
            // Tick sets the position.
            _panel = Ui.TR(root, "enchant", 32f, Top, W, _h);
            _group = Ui.Group(_panel);
            _group.blocksRaycasts = true;
            _group.interactable = true;
            Ui.Panel(_panel, Skin.Sliced(Cell, Styles.Panel), Styles.Panel);
            Ui.Img(Ui.Stretch(_panel, "inner", -5f), Skin.Sliced(Small, Styles.PanelInner), Color.white).type = Image.Type.Sliced;

            // A clear graphic with raycastTarget on, so the panel catches pointer input over its
            // area.
            Ui.Img(_panel, null, Palette.Clear).raycastTarget = true;

            // Title set in rules.
            _ornament = Ui.TL(_panel, "orn", PadX, PadTop, W - 2f * PadX, 28f);
            // The rules start 10 wide; Relocalize sets their real length from the measured title.
            _ruleL = Ui.Img(Ui.TL(_ornament, "rl", 0f, 13.5f, 10f, 1f), Skin.HGradient(Cell, Palette.Clear, Palette.Brass55), Color.white);
            _ruleR = Ui.Img(Ui.TR(_ornament, "rr", 0f, 13.5f, 10f, 1f), Skin.HGradient(Cell, Palette.Brass55, Palette.Clear), Color.white);
            _diaL = Diamond(_ornament, "dl");
            _diaR = Diamond(_ornament, "dr");
            var ts = TextStyles.CraftTitle;
            // Vertical offset centres one line of height Size*1.1 in the 28-high strip, then adds
            // the style's baseline for that line height.
            _title = Ui.Label(_ornament, "t", ts, 0.5f, 0f, (28f - ts.Size * 1.1f) * 0.5f + ts.Baseline(1.1f),
                300f, TextAlignmentOptions.Top);

            // The item, with a seat for the request.
            _slot = new Slot(_panel, "item", PadX, 0f, Cell, 44);
            _slot.SetGhost(Icons.Get("spark"), 28f, Palette.Brass30);
            Hover(_slot.Root, ItemTip);

            // The text column starts 80 from the pad, past the 64 icon plus a 16 gap; tw = 700 -
            // 102 - 22 = 576.
            float tx = PadX + 80f, tw = W - tx - PadX;
            _name = Ui.Label(_panel, "name", TextStyles.DetailName, 0f, PadX + 80f, 0f, tw, TextAlignmentOptions.TopLeft);
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _name.richText = true;
            _sub = Ui.Label(_panel, "sub", TextStyles.DetailSub, 0f, PadX + 80f, 0f, tw, TextAlignmentOptions.TopLeft);
            _sub.textWrappingMode = TextWrappingModes.Normal;

            // What the next level says.
            _nextHead = Ui.Label(_panel, "nh", TextStyles.CardLabel, 0f, PadX, 0f, W - 2f * PadX, TextAlignmentOptions.TopLeft);
            _next = Ui.Label(_panel, "next", TextStyles.Desc, 0f, PadX, 0f, W - 2f * PadX, TextAlignmentOptions.TopLeft);
            _next.textWrappingMode = TextWrappingModes.Normal;
            _next.richText = true;
            Hover(_next.rectTransform, NextTip);

            // What is spent, and the two switches.
            _req = new Slot(_panel, "req", PadX, 0f, Small, 32);
            _req.SetGhost(Icons.Get("feather"), 20f, Palette.Brass30);
            // 700 - 82 - 22 - 40 - 150 = 406, leaving room on the right for the switch and its
            // label column.
            float tw2 = W - (PadX + 60f) - PadX - 40f - InfoW;
            _reqName = Ui.Label(_panel, "rn", TextStyles.RowName, 0f, PadX + 60f, 0f, tw2, TextAlignmentOptions.TopLeft);
            _reqName.overflowMode = TextOverflowModes.Ellipsis;
            _reqName.richText = true;
            _reqSub = Ui.Label(_panel, "rs", TextStyles.RowSub, 0f, PadX + 60f, 0f, tw2, TextAlignmentOptions.TopLeft);

            // The switch is ignored while a roll runs or has finished; Refresh then previews again
            // and may override the new value.
            _bless = new SwitchBox(_panel, "bless", (bool v) => { if (_busy || _done) return; VesBridge.Play(VesBridge.Sound.Click); _useBless = v; Refresh(); });
            // Anchored top-right, so Layout's negative x offset is measured from the panel's right
            // edge.
            _bless.Root.anchorMin = _bless.Root.anchorMax = _bless.Root.pivot = new Vector2(1f, 1f);
            _blessLabel = Ui.Label(_panel, "bl", TextStyles.RowSub, 1f, -(PadX + 50f), 0f, InfoW, TextAlignmentOptions.TopRight);
            _blessLabel.textWrappingMode = TextWrappingModes.Normal;

            // The odds, and what a failure costs.
            _chanceHead = Ui.Label(_panel, "ch", TextStyles.CardLabel, 0f, PadX, 0f, 200f, TextAlignmentOptions.TopLeft);
            _chance = Ui.Label(_panel, "cv", TextStyle.Display(34f, Palette.Gold, 2f), 0f, PadX, 0f, 220f, TextAlignmentOptions.TopLeft);
            // An invisible 220 by 60 hit area over the chance heading and value, so the odds
            // tooltip opens anywhere on that block.
            _chanceHit = Ui.TL(_panel, "chit", PadX, 0f, 220f, 60f);
            Ui.Img(_chanceHit, null, Palette.Clear).raycastTarget = true;
            Hover(_chanceHit, ChanceTip);
            _failHead = Ui.Label(_panel, "fh", TextStyles.CardLabel, 0f, PadX + 230f, 0f, W - PadX - (PadX + 230f), TextAlignmentOptions.TopLeft);
            _fail = Ui.Label(_panel, "fail", TextStyles.Legend, 0f, PadX + 230f, 0f, W - PadX - (PadX + 230f), TextAlignmentOptions.TopLeft);
            _fail.textWrappingMode = TextWrappingModes.Normal;
            _fail.richText = true;

            // The outcome, then the action.
            _result = Ui.Label(_panel, "res", TextStyles.DetailSub, 0.5f, 0f, 0f, W - 2f * PadX, TextAlignmentOptions.Top);
            _result.textWrappingMode = TextWrappingModes.Normal;
            _result.richText = true;

            // The start button spans the inner width (656), or 496 when the info button is
            // present; that leaves 10 between it and the 150-wide info button.
            _start = new GoldButton(_panel, "start", W - 2f * PadX - (VesBridge.HasInfo ? 160f : 0f), () => Press());
            _info = new GoldButton(_panel, "info", InfoW, () => VesBridge.Info(_item), dark: true, textStyle: TextStyles.BtnDarkText);
            _info.Root.gameObject.SetActive(VesBridge.HasInfo);

            // Hidden until Tick shows it; Reset skips Layout while the panel is inactive.
            _panel.gameObject.SetActive(false);
            Reset();
        }

        /// <summary>
        /// A 6 by 6 square turned 45 degrees and anchored at the ornament's left middle; Relocalize
        /// sets its x.
        /// </summary>
        private static RectTransform Diamond(Transform parent, string name)
        {
            var d = Ui.Place(Ui.Node(parent, name), 0f, 0.5f, 0f, 0f, 6f, 6f);
            d.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(d, null, Palette.Brass);
            return d;
        }

        /// <summary>
        /// Reuses an existing graphic and input handler where present. The tip delegate runs on
        /// each pointer enter, so the tooltip reflects the state at that moment.
        /// </summary>
        private static void Hover(RectTransform rt, Func<Tip> tip)
        {
            var g = rt.GetComponent<Graphic>();
            if (g == null) Ui.Img(rt, null, Palette.Clear).raycastTarget = true; else g.raycastTarget = true;
            var h = rt.gameObject.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = x => Tooltip.Show(rt, tip);
            h.m_onPointerExit = x => Tooltip.Exit(rt);
        }

        private Tip ItemTip()
        {
            return _item == null ? null : LanlaNia.Inv.Tips.ForItem(_item, 4);
        }

        private Tip NextTip()
        {
            // The tooltip shows the full Next text, while the panel shows it without its first
            // line (see StripFirst).
            return string.IsNullOrEmpty(_p.Next) ? null : LanlaNia.Inv.Tips.FromText(_nextTip, Loc.VesNext, _p.Next);
        }

        private Tip ChanceTip()
        {
            // Joins chance text and failure text with a newline, using either one alone when the
            // other is empty; returns null when there is nothing to show.
            if (_item == null || _p.Maxed) return null;
            string s = _p.ChanceText;
            if (!string.IsNullOrEmpty(_p.FailText)) s = string.IsNullOrEmpty(s) ? _p.FailText : s + "\n" + _p.FailText;
            return string.IsNullOrEmpty(s) ? null : LanlaNia.Inv.Tips.FromText(_chanceTip, Loc.VesChance, s);
        }

        // ------------------------------------------------------------------
        // Picking an item is how you sit down at this station.
        // ------------------------------------------------------------------

        public void Select(ItemDrop.ItemData item)
        {
            // Taken only while idle, and only for an item currently in the local player's
            // inventory.
            if (_busy || item == null || Player.m_localPlayer == null || !Player.m_localPlayer.GetInventory().ContainsItem(item)) return;
            // The preview is taken without blessing and before Reset, and Reset clears the
            // message, so a blocked message is set after it.
            var p = VesBridge.Preview(item, false);
            Reset();
            // A blocked item is not kept: the panel stays empty with the reason shown in red,
            // since _done is false.
            if (!p.CanSelect)
            {
                _message = string.IsNullOrEmpty(p.Blocked) ? Loc.VesCannot : p.Blocked;
                _success = false;
                Layout();
                return;
            }
            VesBridge.Play(VesBridge.Sound.Click);
            _item = item;
            // Zero restarts the pop animation that Tick plays on the slot.
            _pop = 0f;
            Refresh();
        }

        /// <summary>
        /// Returns to the empty station: it stops VesBridge, clears the flags, timer, message and
        /// preview, and puts the ghost icon back in the slot.
        /// </summary>
        private void Reset()
        {
            VesBridge.Stop();
            _item = null;
            _busy = _done = _destroyed = false;
            _useBless = false;
            _timer = 0f;
            _message = null;
            _p = default(VesPreview);
            _slot.Clear();
            _slot.SetGhost(Icons.Get("spark"), 28f, Palette.Brass30);
            // -1 is the progress value every idle path passes to the start button.
            _start.SetProgress(-1f);
            if (_panel.gameObject.activeSelf) Layout();
        }

        private void Refresh()
        {
            if (_item == null) { Layout(); return; }
            _p = VesBridge.Preview(_item, _useBless);
            // Takes the preview's blessing decision, so the switch and the next Attempt follow
            // what the preview settled on.
            _useBless = _p.Bless;
            _slot.Set(_item);
            // Holds off the periodic re-preview in Tick for half a second.
            _refreshAt = Time.unscaledTime + 0.5f;
            Layout();
        }

        // The action button serves three roles.
        private void Press()
        {
            if (_item == null) return;
            if (_done)
            {
                // After the roll it offers the next one on the same piece,
                // which is what the station always has: the item goes back on
                // the bench unless the failure took it.
                VesBridge.Play(VesBridge.Sound.Click);
                // Select restores _useBless to false and previews unblessed, so the saved choice
                // is put back and Refresh previews again. A destroyed or rejected item leaves the
                // panel empty.
                bool b = _useBless;
                var keep = _destroyed ? null : _item;
                Reset();
                if (keep != null) { Select(keep); _useBless = b; Refresh(); }
                return;
            }
            if (_busy)
            {
                // Cancelling spends nothing, because Attempt runs only in Finish.
                _busy = false;
                VesBridge.Stop();
                _start.SetProgress(-1f);
                Refresh();
                return;
            }
            // A fresh preview just before starting, so CanAttempt reflects the inventory as it is
            // now.
            _p = VesBridge.Preview(_item, _useBless);
            if (!_p.CanAttempt) { Refresh(); return; }
            _busy = true;
            _timerMax = VesBridge.Duration;
            _timer = _timerMax;
            _message = null;
            // A zero or negative duration rolls at once, in this same call.
            if (_timerMax <= 0f) { Finish(); return; }
            VesBridge.Play(VesBridge.Sound.Run);
            Layout();
        }

        /// <summary>
        /// The level is read before Attempt so the announcement gets the before and after levels.
        /// An exception becomes a failed, non-destroying result whose message is the exception
        /// text.
        /// </summary>
        private void Finish()
        {
            _busy = false;
            _start.SetProgress(-1f);
            VesBridge.Stop();
            string msg;
            bool destroyed;
            int mLevel = Ves.Level(_item);
            try { _success = VesBridge.Attempt(_item, _useBless, out msg, out destroyed); }
            catch (Exception ex) { Plugin.Log.LogWarning("Valheim Enchantment System enchant attempt failed: " + ex.Message); msg = ex.Message; destroyed = false; _success = false; }
            Ves.Forget();
            // Counts as destroyed also when the item is no longer in the inventory, whatever
            // Attempt reported.
            _destroyed = destroyed || Player.m_localPlayer == null || !Player.m_localPlayer.GetInventory().ContainsItem(_item);
            _message = msg;
            _done = true;
            _pop = 0f;
            VesBridge.Play(_success ? VesBridge.Sound.Success : VesBridge.Sound.Fail);
            // For a destroyed item the old level is passed as the new one, since Ves.Level is not
            // read from it again.
            VesBridge.AnnounceOwn(_item, mLevel, _destroyed ? mLevel : Ves.Level(_item), _success, _destroyed);
            if (!_destroyed) _slot.Set(_item); else { _slot.Clear(); _slot.SetGhost(Icons.Get("spark"), 28f, Palette.Brass30); }
            Layout();
        }

        // ------------------------------------------------------------------
        // Layout, in measured order
        // ------------------------------------------------------------------

        private void Relocalize()
        {
            _lang = Loc.Stamp;
            _title.text = Loc.VesEnchant;
            _nextHead.text = Loc.VesNext;
            _chanceHead.text = Loc.VesChance;
            _failHead.text = Loc.VesOnFail;
            _blessLabel.text = Loc.VesBlessed;
            _info.SetLabel(Loc.VesInfo);

            // Centred rules measured from the words, so a longer heading
            // never runs into them.
            float inner = W - 2f * PadX;
            float w = Ui.Measure(_title, _title.text).x + 8f;
            _title.rectTransform.sizeDelta = new Vector2(w, _title.rectTransform.sizeDelta.y);
            float seg = (inner - w) * 0.5f - 14f - 6f - 14f;
            _ruleL.rectTransform.sizeDelta = new Vector2(seg, 1f);
            _ruleR.rectTransform.sizeDelta = new Vector2(seg, 1f);
            _diaL.anchoredPosition = new Vector2(seg + 14f + 3f, 0f);
            _diaR.anchoredPosition = new Vector2(inner - seg - 14f - 3f, 0f);
            _aligned = null;
        }

        // Start a label's cap at cap-top `top`.
        private static void Put(TextMeshProUGUI t, float x, float top, float lh = 1.3f)
        {
            float fs = t.fontSize;
            var asset = t.font;
            float asc = asset != null ? asset.faceInfo.ascentLine / asset.faceInfo.pointSize : 0.8f;
            float desc = asset != null ? asset.faceInfo.descentLine / asset.faceInfo.pointSize : -0.2f;
            float gap = (lh - (asc - desc)) * 0.5f;
            float baseline = gap * fs + asc * fs;
            t.rectTransform.anchoredPosition = new Vector2(x, -(top + baseline - asc * fs));
        }

        /// <summary>
        /// Stacks the sections from y = PadTop + 48 (70), hiding those that do not apply. It ends
        /// with the button row and bottom padding, and that total becomes the panel height.
        /// </summary>
        private void Layout()
        {
            if (_lang != Loc.Stamp) Relocalize();

            // False after the item is destroyed, so the panel shows its empty state beside the
            // result message.
            bool has = _item != null && !_destroyed;
            const float iconSize = 64f;
            float y = PadTop + 48f;

            // --- The item and its standing -------------------------------
            _slot.Root.anchoredPosition = new Vector2(PadX, -y);
            float tx = PadX + 80f, tw = W - tx - PadX;

            if (has)
            {
                _name.text = Loc.Item(_item.m_shared.m_name) + Ves.Suffix(_item);
                int lv = Ves.Level(_item);
                if (_p.Maxed) { _sub.text = Loc.VesMax; _sub.color = TextStyles.DetailSub.Color; }
                else
                {
                    // Level 3 shows "+3  →  +4".
                    _sub.text = "+" + lv + "  →  +" + (lv + 1);
                    _sub.color = Palette.Gold;
                }
            }
            else
            {
                _name.text = Loc.VesEmpty;
                _sub.text = Loc.VesPick;
                _sub.color = TextStyles.DetailSub.Color;
            }
            // Vertically centre the name + state block against the icon.
            float nh = Ui.Measure(_name, _name.text).y;
            float sh = Ui.Measure(_sub, _sub.text, tw).y;
            float total = nh + 4f + sh;
            // For name height 24 and state height 18, total is 46, so the block starts (64-46)/2 =
            // 9 below y. It is clamped at 0 when the text is taller than the icon.
            float tyTop = y + Mathf.Max(0f, (iconSize - total) * 0.5f);
            Put(_name, tx, tyTop, 1.3f);
            _sub.rectTransform.sizeDelta = new Vector2(tw, sh + 4f);
            Put(_sub, tx, tyTop + nh + 4f, 1.3f);
            y += iconSize + 18f;

            // --- What the next level claims ------------------------------
            bool showNext = has && !_done && !_p.Maxed && !string.IsNullOrEmpty(_p.Next);
            _nextHead.gameObject.SetActive(showNext);
            _next.gameObject.SetActive(showNext);
            if (showNext)
            {
                Put(_nextHead, PadX, y);
                y += 20f;

                // The first line is dropped on the panel; the tooltip still shows the whole text.
                string next = StripFirst(_p.Next);
                _next.text = next;
                float nH = Ui.Measure(_next, next, W - 2f * PadX).y;
                _next.rectTransform.sizeDelta = new Vector2(W - 2f * PadX, nH + 4f);
                Put(_next, PadX, y);
                y += nH + 16f;
            }

            // --- What is spent -------------------------------------------
            bool showReq = has && !_done && !_p.Maxed;
            _req.Root.gameObject.SetActive(showReq);
            _reqName.gameObject.SetActive(showReq);
            _reqSub.gameObject.SetActive(showReq);
            _bless.Root.gameObject.SetActive(showReq);
            _blessLabel.gameObject.SetActive(showReq);
            if (showReq)
            {
                _req.Root.anchoredPosition = new Vector2(PadX, -y);
                if (_p.ReqIcon != null) _req.SetIcon(_p.ReqIcon);
                else { _req.Clear(); _req.SetGhost(Icons.Get("feather"), 20f, Palette.Brass30); }

                _reqName.text = _p.ReqText;
                // Turns red when the requirement is missing or the materials are short.
                _reqName.color = _p.HasReq && _p.HasItems ? TextStyles.RowName.Color : Palette.Hex(0xE2675C);
                _reqSub.text = _useBless ? Loc.VesBlessed : Loc.VesScroll;
                float tx2 = PadX + 60f;
                Put(_reqName, tx2, y + 5f);
                Put(_reqSub, tx2, y + 27f);

                _bless.Set(_useBless, false);
                _bless.SetEnabled(!_busy);
                // The switch sits 13 down inside the 48-high requirement row, at the right edge.
                _bless.Root.anchoredPosition = new Vector2(-PadX, -(y + 13f));
                float gh = Ui.Measure(_blessLabel, _blessLabel.text, InfoW).y;
                _blessLabel.rectTransform.sizeDelta = new Vector2(InfoW, gh + 4f);
                // The label is centred vertically in the 48-high row, to the left of the switch.
                Put(_blessLabel, -(PadX + 50f), y + (48f - gh) * 0.5f);

                y += 48f + 18f;
            }

            // --- The odds and what a failure costs ------------------------
            bool showOdds = has && !_done && !_p.Maxed;
            _chanceHead.gameObject.SetActive(showOdds);
            _chance.gameObject.SetActive(showOdds);
            _chanceHit.gameObject.SetActive(showOdds);
            bool showFail = showOdds && !string.IsNullOrEmpty(_p.FailText);
            _fail.gameObject.SetActive(showFail);
            _failHead.gameObject.SetActive(showFail);
            if (showOdds)
            {
                Put(_chanceHead, PadX, y);
                _chance.text = _p.Chance.ToString("0.##") + "%";
                // The value prints with up to two decimals, e.g. 12.5 gives "12.5%". It is gold at
                // 50 or more, amber from 20 up to 50, and red below 20.
                _chance.color = _p.Chance >= 50d ? Palette.Gold : _p.Chance >= 20d ? Palette.Hex(0xE3A34D) : Palette.Hex(0xE2675C);
                Put(_chance, PadX, y + 18f, 1.1f);
                _chanceHit.anchoredPosition = new Vector2(PadX, -y);

                if (showFail)
                {
                    _fail.text = _p.FailText;
                    float fH = Ui.Measure(_fail, _fail.text, W - PadX - (PadX + 230f)).y;
                    _fail.rectTransform.sizeDelta = new Vector2(W - PadX - (PadX + 230f), fH + 4f);
                    Put(_failHead, PadX + 230f, y);
                    // The failure text is centred in the 37.4-high band under its heading; text
                    // taller than that starts right at the band top.
                    Put(_fail, PadX + 230f, y + 18f + Mathf.Max(0f, (37.4f - fH) * 0.5f));
                }
                // The odds block always advances 73.4, whatever the height of the failure text.
                y += (18f + 37.4f) + 18f;
            }

            bool showResult = !string.IsNullOrEmpty(_message);
            _result.gameObject.SetActive(showResult);
            if (showResult)
            {
                _result.text = _message;
                // Green only after a successful roll; every other message is red.
                _result.color = _done ? (_success ? Palette.Hex(0x8FD16A) : Palette.Hex(0xE2675C)) : Palette.Hex(0xE2675C);
                float rH = Ui.Measure(_result, _message, W - 2f * PadX).y;
                _result.rectTransform.sizeDelta = new Vector2(W - 2f * PadX, rH + 4f);
                Put(_result, 0f, y);
                y += rH + 16f;
            }

            // --- The action ----------------------------------------------
            _start.Root.anchoredPosition = new Vector2(PadX, -y);
            _info.Root.anchoredPosition = new Vector2(W - PadX - InfoW, -y);
            // Label precedence: done, then busy, then maxed with an item, then start.
            _start.SetLabel(_done ? Loc.VesDone : _busy ? Loc.VesCancel : (_p.Maxed && has) ? Loc.VesMax : Loc.VesStart);
            // Clickable after a roll, during a roll (to cancel), or when an item is held and the
            // preview allows an attempt.
            _start.SetEnabled(_done || _busy || (has && _p.CanAttempt));
            _info.SetEnabled(true);
            y += BtnH + PadTop;

            _h = y;
            _panel.sizeDelta = new Vector2(W, _h);
        }

        /// <summary>
        /// Returns the text after the first newline, trimmed, or the whole string when it has none;
        /// "A\n B " gives "B".
        /// </summary>
        private static string StripFirst(string s)
        {
            int i = s.IndexOf('\n');
            return i < 0 ? s : s.Substring(i + 1).Trim();
        }

        /// <summary>
        /// Called every frame with whether the inventory is open and whether the chest side is
        /// taking the right-hand space. Closing the inventory withdraws the request.
        /// </summary>
        public void Tick(bool open, bool chestRight)
        {
            if (!open && Wanted) Request(false);
            bool show = Wanted && open && !chestRight && Plugin.Active;
            if (show != _shown)
            {
                _shown = show;
                _group.blocksRaycasts = show;
                _group.interactable = show;
                _anim = Ui.Flip(_anim, show);
                if (show) { _panel.gameObject.SetActive(true); Layout(); } else Tooltip.Exit(_slot.Root);
            }
            float target = show ? 1f : 0f;
            if (_anim != target)
            {
                // Fades in at 5 per second with ease-out and out at 7 per second with ease-in,
                // then deactivates the panel at 0.
                _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (show ? 5f : 7f));
                _group.alpha = show ? 1f - (1f - _anim) * (1f - _anim) : _anim * _anim;
                if (!show && _anim <= 0f) { _panel.gameObject.SetActive(false); }
            }

            // The rest runs while the panel is active, including during fade-out.
            if (!_panel.gameObject.activeSelf) return;
            _bless.Tick();

            // Re-centre the rules only when the words change width.
            if (_aligned != _title.text && Ui.AlignRules(_title, (28f), _ruleL.rectTransform, _ruleR.rectTransform, _diaL, _diaR)) _aligned = _title.text;

            // Registers the panel in the right-hand column each frame and moves it only when the
            // slot position differs.
            InventoryView.RightPanelW = W;
            InventoryView.RightFixed = 0f;
            var rp = InventoryView.RightAt(1, Top);
            InventoryView.RightAdd(1, _panel);
            if (_panel.anchoredPosition != rp) _panel.anchoredPosition = rp;

            // The item drops into the station before the numbers settle.
            if (_pop < 1f)
            {
                // Over 0.3 seconds the slot scale rises from 1 to 1.12 at the midpoint and settles
                // back to 1.
                _pop = Mathf.Min(1f, _pop + Time.unscaledDeltaTime / 0.30f);
                float e = 1f + 0.12f * Mathf.Sin(_pop * Mathf.PI);
                _slot.Root.localScale = new Vector3(e, e, 1f);
            }

            // Selection, timer and key handling run only while the panel is meant to be visible.
            if (!show) return;
            var p = Player.m_localPlayer;
            if (_item != null && !_done
                && (p == null || !p.GetInventory().ContainsItem(_item)))
            { Reset(); return; }

            if (_busy)
            {
                _timer -= Time.deltaTime;
                if (_timer <= 0f) Finish();
                else _start.SetProgress(1f - _timer / _timerMax);
            }
            else if (_item != null && !_done && Time.unscaledTime >= _refreshAt) Refresh();

            // Space or Enter acts as the button, except while CraftView reports typing.
            if ((ZInput.GetKeyDown(KeyCode.Space, false) || ZInput.GetKeyDown(KeyCode.Return, false)
                || ZInput.GetKeyDown(KeyCode.KeypadEnter, false)) && _item != null && !CraftView.Typing)
                Press();
        }

        // ------------------------------------------------------------------
        // Picking an item is how you sit down here. A drag that nothing took
        // back has found a seat, so the piece is put straight back and the
        // station is given it.
        // ------------------------------------------------------------------

        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> Drag =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem", null, null));

        /// <summary>
        /// SetupDragItem starts a drag. While the panel is shown, this postfix hands the dragged
        /// item to Select and calls the same method through the Drag delegate with a null item to
        /// end the drag. That nested call re-enters this postfix and stops at the null check.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        private static class PickPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                var view = Instance;
                if (item == null || view == null || !view._shown || !Plugin.Active) return;
                view.Select(item);
                Drag(__instance, null, null, 1);
            }
        }
    }
}
