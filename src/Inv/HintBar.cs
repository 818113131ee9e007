/*
 * Builds and places a strip of key hints under the inventory, where each hint is a label followed
 * by one or two keycaps. Tick is meant to be called repeatedly with the open, chest and craft
 * state. It shows or hides the strip and rebuilds the hints only when the mode code, language
 * stamp, key-binding version or use-on target changes. After that it reapplies keycap style, scale
 * and position. A rebuild runs Build for keyboard or BuildPad and BuildPadCraft for gamepad; these
 * take pooled rows from Get, size them with Fill and its wrappers, and hand the running width to
 * Finish, which lays the rows out and sizes the panel.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

namespace LanlaNia.Inv
{
    /// <summary>The key-hint strip under the inventory.</summary>
    public sealed class HintBar
    {
        /// <summary>
        /// One pooled hint row: label, two keycaps and the join glyph between them; Width is the
        /// row width last computed by Fill and is what Finish uses for spacing.
        /// </summary>
        public sealed class Item
        {
            public RectTransform Root;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Plus;
            public readonly Keycap[] Keys = new Keycap[2];
            public float Width;
        }

        /// <summary>
        /// PadX is the inner padding at both ends of the bar and GapHint the space between hints.
        /// </summary>
        private const float Bottom = 24f, PadX = 20f, GapHint = 22f, GapKey = 6f;
        public const float H = 40f;

        private readonly RectTransform _root;
        private readonly List<Item> _items = new List<Item>(8);
        private string _lang;
        /// <summary>
        /// -1 never matches a real mode or key version, so the first visible Tick always builds.
        /// </summary>
        private int _mode = -1, _keyVersion = -1;
        /// <summary>
        /// Reset to -1 after every rebuild so freshly built or reused rows get the current keycap
        /// style.
        /// </summary>
        private int _variant = -1;
        private bool _shown;
        /// <summary>
        /// Display name of the current use-on target, null in chests or when nothing is hinted; a
        /// change forces a rebuild.
        /// </summary>
        private string _useOn;

        /// <summary>Offset the bar has been dragged by.</summary>
        public Vector2 Off;
        public RectTransform Panel { get { return _root; } }
        public bool Shown { get { return _shown; } }

        /// <summary>
        /// Hidden bars report Rect.zero, so callers get no area for them.
        /// </summary>
        public Rect ScreenFrame()
        {
            return _shown ? InventoryView.FrameOf(_root) : Rect.zero;
        }

        public HintBar(RectTransform parent)
        {
            // Starts inactive; Tick turns it on once the inventory is open.
            _root = Ui.BC(parent, "hints", 0f, Bottom, 100f, H);
            Ui.Panel(_root, Skin.Sliced(40, Styles.Pill), Styles.Pill);
            _root.gameObject.SetActive(false);
        }

        private Item Get(int i)
        {
            return Get(_root, _items, i);
        }

        /// <summary>
        /// Reuses row i from the pool, reactivating it if Finish hid it, or creates it; new rows
        /// are appended, so callers must ask for consecutive indices from 0 for row i to land at
        /// index i.
        /// </summary>
        public static Item Get(RectTransform root, List<Item> items, int i)
        {
            if (i < items.Count)
            {
                Item x = items[i];
                if (!x.Root.gameObject.activeSelf) x.Root.gameObject.SetActive(true);
                return x;
            }
            Item it = new Item();
            it.Root = Ui.TL(root, "h" + i, 0f, 0f, 100f, H);
            TextStyle ts = TextStyles.Hint;
            // The vertical offset centres a line of 1.3 times the font size inside the H-high row,
            // then shifts by the style's baseline.
            it.Text = Ui.Label(it.Root, "t", ts, 0f, 0f,
                (H - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f), 300f,
                TextAlignmentOptions.TopLeft);
            for (int k = 0; k < 2; k++)
            {
                it.Keys[k] = new Keycap(it.Root, "k" + k, 24, 26f, 8f, Styles.Key, TextStyles.Key);
                Ui.Place(it.Keys[k].Root, 0f, 0.5f, 0f, 0f, 26f, Bottom);
            }
            TextStyle ps = TextStyles.Plus;
            it.Plus = Ui.Label(it.Root, "p", ps, 0f, 0f, (H - ps.Size * 1.3f) * 0.5f + ps.Baseline(1.3f), PadX,
                TextAlignmentOptions.TopLeft);
            it.Plus.text = "+";
            items.Add(it);
            return it;
        }

        /// <summary>
        /// Lays out label, first keycap, optional join and second keycap left to right and returns
        /// the total width. Example: label 60 wide puts key one at 66; if that keycap is 26 wide x
        /// is 92, the join sits at 96, a 10-wide join puts key two at 110, and a 26-wide key gives
        /// width 136.
        /// </summary>
        public static float Fill(Item it, string text, string k1, string k2, string join = "+")
        {
            it.Text.text = text;
            float x = Ui.Measure(it.Text, text).x + 6f;
            it.Keys[0].Set(k1);
            it.Keys[0].Root.anchoredPosition = new Vector2(x, 0f);
            x += it.Keys[0].Root.sizeDelta.x;
            // A null second key hides both the join and the second keycap.
            bool two = k2 != null;
            it.Plus.gameObject.SetActive(two);
            it.Keys[1].Root.gameObject.SetActive(two);
            if (two)
            {
                if (it.Plus.text != join) it.Plus.text = join;
                x += 4f;
                it.Plus.rectTransform.anchoredPosition = new Vector2(x, it.Plus.rectTransform.anchoredPosition.y);
                x += Ui.Measure(it.Plus, join).x + 4f;
                it.Keys[1].Set(k2);
                it.Keys[1].Root.anchoredPosition = new Vector2(x, 0f);
                x += it.Keys[1].Root.sizeDelta.x;
            }
            it.Width = x;
            it.Root.sizeDelta = new Vector2(x, H);
            return x;
        }

        private float PadItem(ref int n, string text, Pad.Btn a, Pad.Btn? b = null)
        {
            return PadFill(Get(n++), text, a, b);
        }

        public static float PadFill(Item it, string text, Pad.Btn a, Pad.Btn? b = null, string join = "+")
        {
            // With b given, b is the held button and is shown first, then a; PadFill(it, text, A,
            // LT) reads LT + A. With one button only a is shown.
            float w = Fill(it, text, Pad.Label(b ?? a), b.HasValue ? Pad.Label(a) : null, join);
            it.Keys[0].Tint(Pad.Tint(b ?? a));
            it.Keys[1].Tint(Pad.Tint(a));
            return w;
        }

        public static float PadAction(Item it, string text, string action, string action2 = null, string join = "/")
        {
            // An action without a known label still gets a keycap showing "?".
            string first = Pad.LabelOf(action) ?? "?";
            string second = action2 != null ? Pad.LabelOf(action2) : null;
            float w = Fill(it, text, first, second, join);
            it.Keys[0].Tint(Pad.TintOf(action));
            if (second != null) it.Keys[1].Tint(Pad.TintOf(action2));
            return w;
        }

        //A chord reads left to right: modifier, then key - the modifier
        //paints its own button's palette.
        public static float PadChord(Item it, string text, Pad.Btn mod, string key)
        {
            float w = Fill(it, text, Pad.Label(mod), key);
            it.Keys[0].Tint(Pad.Tint(mod));
            it.Keys[1].Tint(TextStyles.Key.Color);
            return w;
        }

        //A plain text key (the nav cluster's Pad.UpDown and friends) keeps
        //the keyboard key's own gray instead of a button tint.
        public static float PadText(Item it, string text, string key)
        {
            float w = Fill(it, text, key, null);
            it.Keys[0].Tint(TextStyles.Key.Color);
            return w;
        }

        private void BuildPadCraft()
        {
            int n = 0;
            float x = PadX;
            // Falls back to 5 when no InventoryGui instance exists.
            int amount = InventoryGui.instance ? InventoryGui.instance.m_multiCraftAmount : 5;
            x += PadItem(ref n, Loc.TabCraft, Pad.Btn.A) + GapHint;
            x += PadItem(ref n, string.Format(Loc.HintCraft, amount), Pad.Btn.A, Pad.Btn.LS) + GapHint;
            // Rows needing a custom join or text key take Get(n++) directly; PadItem advances n
            // itself.
            x += PadText(Get(n++), Loc.HintPadRecipe, Pad.UpDown) + GapHint;
            x += PadText(Get(n++), Loc.HintPadCategory, Pad.LeftRight) + GapHint;
            x += PadFill(Get(n++), Loc.HintPadTab, Pad.Btn.RT, Pad.Btn.LT, "/") + GapHint;
            x += PadItem(ref n, Loc.Variant, Pad.Btn.X) + GapHint;
            x += PadItem(ref n, Loc.Repair, Pad.Btn.RS) + GapHint;
            x += PadItem(ref n, Loc.HintPadShowAll, Pad.Btn.View) + GapHint;
            x += PadFill(Get(n++), Loc.HintPadPanels, Pad.Btn.RB, Pad.Btn.LB, "/") + GapHint;
            // The last hint adds no trailing gap; the PadX below closes the right padding so the
            // total matches Finish's layout.
            x += PadItem(ref n, Loc.HintClose, Pad.Btn.B);
            x += PadX;
            Finish(n, x);
        }

        /// <summary>
        /// Gamepad hints for the inventory; chests add quick-move and put/take-all, the use-on hint
        /// appears only outside chests, and quick-stack and trash depend on plugin settings.
        /// </summary>
        private void BuildPad(bool chest)
        {
            int n = 0;
            float x = PadX;
            x += PadItem(ref n, Loc.HintMove, Pad.Btn.A) + GapHint;
            x += PadItem(ref n, Loc.HintUse, Pad.Btn.X) + GapHint;
            x += PadItem(ref n, Loc.HintSplit, Pad.Btn.A, Pad.Btn.LT) + GapHint;
            x += PadItem(ref n, Loc.HintPadDrop, Pad.Btn.A, Pad.Btn.RT) + GapHint;
            if (!chest && _useOn != null)
                x += PadItem(ref n, string.Format(Loc.HintUseOn, _useOn), Pad.Btn.X, Pad.Btn.LT) + GapHint;
            if (chest)
            {
                x += PadItem(ref n, Loc.HintQuickMove, Pad.Btn.X, Pad.Btn.LT) + GapHint;
                x += PadItem(ref n, Loc.HintPadPutAll, Pad.Btn.LB, Pad.Btn.LT) + GapHint;
                x += PadItem(ref n, Loc.HintPadTakeAll, Pad.Btn.RB, Pad.Btn.LT) + GapHint;
            }
            x += PadItem(ref n, Loc.HintLock, Pad.Btn.LS) + GapHint;
            x += PadItem(ref n, Loc.HintPadSort, Pad.Btn.RS) + GapHint;
            if (Plugin.QuickStackOn)
            {
                x += PadChord(Get(n++), Loc.RsQuickStackShort, Pad.Btn.LT, Pad.ArrowDown) + GapHint;
                x += PadChord(Get(n++), Loc.RsRestockShort, Pad.Btn.LT, Pad.ArrowUp) + GapHint;
            }
            if (Plugin.Trash.Value)
                x += PadItem(ref n, Loc.HintTrash, Pad.Btn.Y, Pad.Btn.LT) + GapHint;
            x += PadFill(Get(n++), Loc.HintPadPanels, Pad.Btn.RB, Pad.Btn.LB, "/") + GapHint;
            x += PadItem(ref n, Loc.HintClose, Pad.Btn.B);
            x += PadX;
            Finish(n, x);
        }

        /// <summary>
        /// Without ZenUse the hint shows the configured use-on key plus right mouse. Otherwise it
        /// reads the ZenUse chord: when Chords.Keys yields more than one key, element 1 is shown
        /// first as the modifier, then the main key.
        /// </summary>
        private float UseOnHint(Item it)
        {
            string text = string.Format(Loc.HintUseOn, _useOn);
            if (!ZenUse.On)
                return Fill(it, text, Plugin.KeyName(Plugin.UseOnTargetKey.Value),
                    Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse1)));
            KeyboardShortcut ks = ZenUse.Key;
            KeyCode[] all = Chords.Keys(ks);
            string mod = all.Length > 1 ? Plugin.KeyName(new KeyboardShortcut(all[1])) : null;
            string key = Plugin.KeyName(new KeyboardShortcut(ks.MainKey));
            return mod != null ? Fill(it, text, mod, key) : Fill(it, text, key, null);
        }

        /// <summary>
        /// Hides pooled rows past n, places rows from PadX on by each Width plus GapHint, and sizes
        /// the panel to the builder's total rounded up.
        /// </summary>
        private void Finish(int n, float x)
        {
            for (int i = n; i < _items.Count; i++)
                if (_items[i].Root.gameObject.activeSelf) _items[i].Root.gameObject.SetActive(false);
            float at = PadX;
            for (int i = 0; i < n; i++)
            {
                _items[i].Root.anchoredPosition = new Vector2(at, 0f);
                at += _items[i].Width + GapHint;
            }
            _root.sizeDelta = new Vector2(Mathf.Ceil(x), H);
        }

        private void Build(int mode)
        {
            //Text keys - recolor only.
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].Keys[0].Tint(TextStyles.Key.Color);
                _items[i].Keys[1].Tint(TextStyles.Key.Color);
            }
            // Left and right mouse names are resolved once per rebuild and reused across hints.
            string arrow = Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse0));
            string right = Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse1));
            int n = 0;
            float x = PadX;
            x += Fill(Get(n++), Loc.HintMove, arrow, null) + GapHint;
            x += Fill(Get(n++), Loc.HintUse, right, null) + GapHint;
            x += Fill(Get(n++), Loc.HintSplit, "Shift", arrow) + GapHint;
            // Mode 1 is chest and 2 is crafting; the use-on hint is left out in chests.
            if (mode != 1 && _useOn != null) x += UseOnHint(Get(n++)) + GapHint;
            if (mode == 1) x += Fill(Get(n++), Loc.HintQuickMove, "Ctrl", arrow) + GapHint;
            x += Fill(Get(n++), Loc.HintLock, Plugin.LockName, arrow) + GapHint;
            if (Plugin.Trash.Value)
                x += Fill(Get(n++), Loc.HintTrash, Plugin.KeyName(Plugin.TrashKey.Value), null) + GapHint;
            if (mode == 2)
            {
                // Same 5 fallback as the gamepad crafting hint when no InventoryGui instance
                // exists.
                int rows = InventoryGui.instance ? InventoryGui.instance.m_multiCraftAmount : 5;
                x += Fill(Get(n++), string.Format(Loc.HintCraft, rows), "Shift", null) + GapHint;
                x += Fill(Get(n++), Loc.HintSearch, Plugin.SearchName, null) + GapHint;
            }
            x += Fill(Get(n++), Loc.HintClose, "Esc", null);
            x += PadX;
            Finish(n, x);
        }

        public void Tick(bool open, bool chest, bool craft)
        {
            bool want = open;
            if (want != _shown)
            {
                _shown = want;
                _root.gameObject.SetActive(want);
            }
            if (!want) return;
            bool pad = Pad.On;
            bool wpad = pad && PadNav.Crafting;
            // Encodes the layout in one int: chest 1, craft 2, else 0, plus 10 + 20 × Pad.Version
            // and 5 more for gamepad crafting when a gamepad is active. Example: chest, gamepad
            // version 1, not crafting gives 1 + 10 + 20 = 31.
            int mode = (chest ? 1 : craft ? 2 : 0) + (pad ? 10 + Pad.Version * 20 + (wpad ? 5 : 0) : 0);
            string lang = Loc.Stamp;
            string use = chest ? null
                : UseOnTarget.TargetName(UseOnTarget.Hinted(Player.m_localPlayer));
            // An empty target name falls back to the generic use-target text.
            if (use != null && use.Length == 0) use = Loc.HintUseTarget;
            if (use != _useOn)
            {
                _useOn = use;
                // Clearing _mode guarantees the rebuild check below fires.
                _mode = -1;
            }
            if (mode != _mode || lang != _lang || _keyVersion != Plugin.KeyVersion)
            {
                _mode = mode;
                _lang = lang;
                _keyVersion = Plugin.KeyVersion;
                if (wpad) BuildPadCraft();
                else if (pad) BuildPad(chest);
                else Build(mode);
                _variant = -1;
            }
            int variant = Prefs.HintBar.Variant.Value;
            if (variant != _variant)
            {
                _variant = variant;
                for (int i = 0; i < _items.Count; i++)
                {
                    // Variant 1 switches every keycap, including hidden pooled ones, to the plain
                    // style.
                    _items[i].Keys[0].SetPlain(variant == 1);
                    _items[i].Keys[1].SetPlain(variant == 1);
                }
            }
            // Follows the inventory's slide by lowering the bar by SlideY.
            float y = Bottom - InventoryView.SlideY;
            float x = 0f;
            // When the panel plus 32 does not fit above the bar, the bar moves off-centre to the
            // lesser of half screen width minus 366 and half screen width minus 16 minus half its
            // own width.
            if (32f + InventoryView.PanelH > InventoryView.ScreenH - Bottom - H - 8f)
                x = Mathf.Min(InventoryView.ScreenWNow * 0.5f - 366f, InventoryView.ScreenWNow * 0.5f - 16f - _root.sizeDelta.x * 0.5f);
            float scale = Prefs.HintBar.Scale;
            // Scale and position are written only when they change.
            if (((Transform)_root).localScale.x != scale)
                ((Transform)_root).localScale = new Vector3(scale, scale, 1f);
            Vector2 want_ = new Vector2(x, y) + Off;
            if (_root.anchoredPosition != want_) _root.anchoredPosition = want_;
            // A zero-width frame is skipped, since Follow receives a ratio divided by that width;
            // Follow may adjust the drag offset Off through ref.
            Rect sw = InventoryView.FrameOf(_root);
            if (sw.width > 0f)
            {
                InventoryView.Follow(Prefs.HintBar,
                    sw, _root.rect.width * scale / sw.width, InventoryView.SlideY, ref Off);
            }
        }
    }
}
