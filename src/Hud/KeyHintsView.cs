/*
 * Mirrors the game's key hints into its own bottom-right rows. Tick runs each frame: it spots a
 * new KeyHints instance, hides the vanilla hints, and walks the six hint groups to collect every
 * active hint. Each hint is parsed once into a cached Item made of a label and parts. The hints'
 * live texts, sprites and active states are then folded into a signature. Layout runs only when
 * that signature, the pad state or MaxWidth changes, and it reuses pooled rows, keycaps, plus
 * signs and icons.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Redraws the vanilla key hints as rows of label and keycaps anchored bottom-right,
    // wrapping onto a new line once a line would pass MaxWidth.
    public sealed class KeyHintsView
    {
        // An anchored icon: a rounded chip in the button colour with a glyph on top, so a hint
        // reads as the same object it stands for everywhere else in the menu.
        private sealed class IconCap
        {
            public RectTransform Root;
            public UnityEngine.UI.Image Img;
            public UnityEngine.UI.Image Bg;
        }

        /// <summary>
        /// One drawn hint: a label followed by pooled keycaps, plus signs and icons. Width is the
        /// span from the label's left edge to the end of the last shown part.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public readonly List<Keycap> Keys = new List<Keycap>(3);
            public readonly List<TextMeshProUGUI> Plus = new List<TextMeshProUGUI>(2);
            public readonly List<IconCap> Icons = new List<IconCap>(2);
            public float Width;
        }

        /// <summary>
        /// One input in a vanilla hint. It holds either a text (a key or a "+") or an image drawn
        /// as an icon.
        /// </summary>
        private sealed class Part
        {
            public TMP_Text Text;       // null for an anchored icon.
            public UnityEngine.UI.Image Icon;
            public bool Plus;
        }

        /// <summary>
        /// A vanilla hint as parsed by Parse. Label is the first child whose name starts with
        /// "Text", and Parts are its inputs in child order.
        /// </summary>
        private sealed class Item
        {
            public Transform Root;
            public TMP_Text Label;
            public readonly List<Part> Parts = new List<Part>(4);
        }

        /// <summary>
        /// Right and Bottom are the root's margins. Bottom is also the vertical step between
        /// wrapped lines. Gap separates hints and InnerGap separates the parts inside one hint.
        /// </summary>
        private const float Right = 32, Bottom = 32, Gap = 28, InnerGap = 6, LineGap = 8;
        private const int KeyH = 24;

        private readonly RectTransform _root;
        /// <summary>
        /// Parse results keyed by the vanilla hint transform. The cache is cleared whenever the
        /// KeyHints instance changes, because the cached transforms belong to the old one.
        /// </summary>
        private readonly Dictionary<Transform, Item> _items = new Dictionary<Transform, Item>(64);
        private readonly List<Item> _active = new List<Item>(12);
        /// <summary>
        /// Eight entries per active item, in _active order: the label text and then Token for parts
        /// 0 to 6.
        /// </summary>
        private readonly List<object> _sig = new List<object>(48);
        private readonly List<Row> _rows = new List<Row>(12);
        private KeyHints _kh;
        private CanvasGroup _vanilla;
        private bool _applied, _dirty = true, _alone;
        private float _lastMax;

        // The width a line of hints may reach before wrapping.
        public float MaxWidth = 1200f;
        /// <summary>
        /// Starts at -2, which neither the "pad off" value -1 nor the first pad version is assumed
        /// to match, so the first Tick is counted as a change.
        /// </summary>
        private int _padVer = -2;
        /// <summary>
        /// The six vanilla group objects, refilled from each new KeyHints instance in a fixed
        /// order.
        /// </summary>
        private readonly GameObject[] _groups = new GameObject[6];

        /// <summary>
        /// The root sits at the bottom-right margins with zero width and a height of one key row.
        /// Every row is placed relative to it.
        /// </summary>
        public KeyHintsView(Transform root) =>
            _root = Ui.BR(root, "keyhints", Right, Bottom, 0f, KeyH);

        public void Apply(bool on)
        {
            // Repeated calls with the same value do nothing. A real change marks the layout dirty
            // so the next Tick redraws it.
            if (_applied == on) return;
            _applied = on;
            if (on) _root.gameObject.SetActive(!_alone);
            else
            {
                _root.gameObject.SetActive(false);
                // Hand the vanilla hints back rather than leaving them hidden.
                if (_vanilla) _vanilla.alpha = 1f;
            }
            _dirty = true;
        }

        public void Tick()
        {
            var kh = KeyHints.instance;
            if (kh != _kh)
            {
                _kh = kh;
                _items.Clear();
                _vanilla = null;
                if (kh)
                {
                    _groups[0] = kh.m_buildHints;
                    _groups[1] = kh.m_combatHints;
                    _groups[2] = kh.m_inventoryHints;
                    _groups[3] = kh.m_inventoryWithContainerHints;
                    _groups[4] = kh.m_fishingHints;
                    _groups[5] = kh.m_barberHints;
                    // The vanilla hints are hidden through a CanvasGroup instead of being
                    // deactivated. Their objects stay active, so the activeSelf checks and text
                    // reads below still see them. Turning off raycast blocking stops the invisible
                    // hints from catching the pointer.
                    _vanilla = kh.GetComponent<CanvasGroup>() ?? kh.gameObject.AddComponent<CanvasGroup>();
                    _vanilla.blocksRaycasts = false;
                }
                _dirty = true;
            }
            // Without a KeyHints instance there is nothing to read, and the rows keep whatever was
            // last laid out.
            if (!kh) return;
            // Any write into a CanvasGroup rebuilds that whole subtree, so the alpha is only
            // written when it differs.
            if (_vanilla.alpha != 0f) _vanilla.alpha = 0f;
            var settings = InventoryGuiPatches.Settings;
            bool standalone = settings != null && settings.Standalone;
            if (standalone != _alone)
            {
                _alone = standalone;
                // The root is shown only while the view is applied and not in standalone mode.
                // Apply(true) turns the root on only when standalone was off at the last check, and
                // this line keeps it in step whenever the standalone flag flips.
                _root.gameObject.SetActive(_applied && !standalone);
            }
            // In standalone mode the vanilla hints stay hidden and nothing is scanned or laid out.
            if (standalone) return;

            _active.Clear();
            // Each group is walked three levels deep: group, then bar child, then hint. A hint
            // counts only when it and its bar child are activeSelf, inside an active group.
            for (int g = 0; g < _groups.Length; g++)
            {
                var go = _groups[g];
                if (!go || !go.activeSelf) continue;
                var bar = go.transform;
                for (int c = 0; c < bar.childCount; c++)
                {
                    var child = bar.GetChild(c);
                    if (!child.gameObject.activeSelf) continue;
                    for (int i = 0; i < child.childCount; i++)
                    {
                        var hint = child.GetChild(i);
                        if (hint.gameObject.activeSelf) _active.Add(Parse(hint));
                    }
                }
            }

            // A change smaller than half a unit is ignored. This keeps float jitter in MaxWidth
            // from forcing a relayout every frame.
            if (Mathf.Abs(MaxWidth - _lastMax) > 0.5f) { _lastMax = MaxWidth; _dirty = true; }
            // -1 stands for "pad off". Turning the pad on or off, or a change in its version,
            // forces a relayout.
            int pv = Core.Pad.On ? Core.Pad.Version : -1;
            if (pv != _padVer) { _padVer = pv; _dirty = true; }

            // Each frame only the texts are read back and compared; the layout is redone only
            // when one of them changed.
            bool changed = _dirty || _active.Count * 8 != _sig.Count;
            int s = 0;
            for (int i = 0; i < _active.Count && !changed; i++)
            {
                var it = _active[i];
                changed |= _sig[s++] != (it.Label ? (object)it.Label.text : null);
                for (int p = 0; p < 7; p++) changed |= _sig[s++] != Token(it, p);
            }
            if (!changed) return;

            _dirty = false;
            _sig.Clear();
            for (int i = 0; i < _active.Count; i++)
            {
                var it = _active[i];
                _sig.Add(it.Label ? (object)it.Label.text : null);
                for (int p = 0; p < 7; p++) _sig.Add(Token(it, p));
            }
            Layout();
        }

        // A part only counts while its object is active, so a prompt deactivating is seen as a change.
        private static object Token(Item it, int p)
        {
            if (p >= it.Parts.Count) return null;
            var part = it.Parts[p];
            if (part.Text)
            {
                if (!part.Text.gameObject.activeInHierarchy) return null;
                return part.Text.text;
            }
            if (!part.Icon || !part.Icon.gameObject.activeInHierarchy) return null;
            return part.Icon.sprite;
        }

        private Item Parse(Transform t)
        {
            // The hint's child structure is read only once per transform. Later frames rely on
            // Token and Layout to pick up changes to text and active state.
            if (_items.TryGetValue(t, out var cached)) return cached;
            var item = new Item { Root = t };
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                var tmp = c.GetComponent<TMP_Text>();
                var n = c.name;
                // Only the first Text child is taken as the label.
                if (tmp && n.StartsWith("Text"))
                {
                    if (!item.Label) item.Label = tmp;
                }
                else if (tmp && n == "plus") item.Parts.Add(new Part { Text = tmp, Plus = true });
                else
                {
                    var key = c.Find("Key");
                    var keyTmp = key ? key.GetComponent<TMP_Text>() : null;
                    if (keyTmp) item.Parts.Add(new Part { Text = keyTmp });
                    else
                    {
                        // A child with no key text is read as a sprite and redrawn as an icon.
                        var img = c.GetComponent<UnityEngine.UI.Image>();
                        // An image that also carries text is skipped. Children that match none of
                        // these cases are ignored.
                        if (img && !tmp) item.Parts.Add(new Part { Icon = img });
                    }
                }
            }
            _items[t] = item;
            return item;
        }

        private void Layout()
        {
            // X is how far left along the current line the next row starts, and Y is the current
            // line's height above the bottom.
            float X = 0, Y = 0;
            int r = 0;
            // Items are walked from last to first, so the last vanilla hint sits rightmost and
            // earlier hints extend to the left. Items without a label get no row.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var it = _active[i];
                if (!it.Label) continue;
                var row = GetRow(r++);
                var s = it.Label.text; row.Label.text = s;
                // Parts start after the label's measured width plus InnerGap. For example, a
                // 50-wide label places the first part at x = 56.
                float x = Ui.Measure(row.Label, s).x + InnerGap;
                int k = 0, p = 0, ic = 0;
                for (int q = 0; q < it.Parts.Count; q++)
                {
                    var part = it.Parts[q];
                    if (part.Plus)
                    {
                        if (!part.Text.gameObject.activeInHierarchy) continue;
                        var pl = GetPlus(row, p++);
                        pl.rectTransform.anchoredPosition = new Vector2(x, pl.rectTransform.anchoredPosition.y);
                        x += Ui.Measure(pl, "+").x + InnerGap;
                        continue;
                    }
                    if (part.Text)
                    {
                        if (!part.Text.gameObject.activeInHierarchy) continue;
                        var key = GetKey(row, k++);
                        // An inline sprite is a controller face; anything else is keycap text.
                        var hint = part.Text.text;
                        // Hint texts containing "<sprite" are turned into a controller glyph and
                        // its tint by Core.Pad.FromHint. Any other text is mapped through
                        // Plugin.PhysicalKey and given the key colour.
                        if (hint != null && hint.IndexOf("<sprite", System.StringComparison.Ordinal) >= 0)
                        {
                            key.Set(Core.Pad.FromHint(hint, out var tint));
                            key.Tint(tint);
                        }
                        else { key.Set(Plugin.PhysicalKey(hint)); key.Tint(TextStyles.Key.Color); }
                        key.Root.anchoredPosition = new Vector2(x, 0f);
                        // Each key advances x by its own width after Set, not by a fixed amount.
                        // With the label above and a 26-wide key, x goes from 56 to 88.
                        x += key.Root.sizeDelta.x + InnerGap;
                        continue;
                    }
                    if (!part.Icon || !part.Icon.gameObject.activeInHierarchy) continue;
                    var cap = GetIcon(row, ic++);
                    cap.Img.sprite = part.Icon.sprite;
                    cap.Root.anchoredPosition = new Vector2(x, 0f);
                    // An icon cap is KeyH wide, so it advances x by KeyH plus InnerGap, which is
                    // 30.
                    x += 30f;
                }
                // Pooled parts beyond what this hint used are hidden, so a shorter hint shows none
                // of a longer one's leftovers.
                for (int j = k; j < row.Keys.Count; j++) row.Keys[j].Root.gameObject.SetActive(false);
                for (int j = p; j < row.Plus.Count; j++) row.Plus[j].gameObject.SetActive(false);
                for (int j = ic; j < row.Icons.Count; j++) row.Icons[j].Root.gameObject.SetActive(false);
                // The trailing InnerGap is dropped. In the example, x = 88 gives a width of 82.
                row.Width = x - InnerGap;
                row.Root.sizeDelta = new Vector2(row.Width, KeyH);
                // Greedy packing: the next row goes on the next line when it would push past MaxWidth.
                if (X > 0 && X + row.Width > MaxWidth)
                {
                    X = 0;
                    Y += Bottom;
                }
                // The position is negative because rows grow leftward from the root's right edge.
                row.Root.anchoredPosition = new Vector2(-X, Y);
                X += row.Width + Gap;
                if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
            }
            // Rows beyond those used this pass are hidden but kept in the pool.
            for (int i = r; i < _rows.Count; i++)
                if (_rows[i].Root.gameObject.activeSelf) _rows[i].Root.gameObject.SetActive(false);
        }

        private Row GetRow(int i)
        {
            if (i < _rows.Count) return _rows[i];
            var row = new Row { Root = Ui.BR(_root, "hint" + i, 0f, 0f, 100f, KeyH) };
            var st = TextStyles.Hint;
            row.Label = Ui.Label(row.Root, "label", st,
                0f, 0f, (KeyH - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f), 300f, TextAlignmentOptions.TopLeft);
            _rows.Add(row);
            return row;
        }

        private static Keycap GetKey(Row row, int i)
        {
            if (i < row.Keys.Count)
            {
                var k = row.Keys[i];
                // Variant 1 draws plain keycaps. The variant is applied every time a keycap is
                // handed out, whether it is new or reused.
                k.SetPlain(Core.Prefs.Hints.Variant.Value == 1);
                if (!k.Root.gameObject.activeSelf) k.Root.gameObject.SetActive(true);
                return k;
            }
            var cap = new Keycap(row.Root, "key" + i, KeyH, 26f, 8f, Styles.Key, TextStyles.Key);
            // New keycaps start 26 wide and KeyH high at the row's origin. Layout moves them into
            // place later.
            Ui.Place(cap.Root, 0f, 0f, 0f, 0f, 26f, KeyH);
            cap.SetPlain(Core.Prefs.Hints.Variant.Value == 1);
            row.Keys.Add(cap);
            return cap;
        }

        private static TextMeshProUGUI GetPlus(Row row, int i)
        {
            if (i < row.Plus.Count)
            {
                var p = row.Plus[i];
                if (!p.gameObject.activeSelf) p.gameObject.SetActive(true);
                return p;
            }
            var st = TextStyles.Plus;
            var t = Ui.Label(row.Root, "plus" + i, st, 0f, 0f, (KeyH - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f), 20f, TextAlignmentOptions.TopLeft);
            t.text = "+";
            row.Plus.Add(t);
            return t;
        }

        private static IconCap GetIcon(Row row, int i)
        {
            if (i < row.Icons.Count)
            {
                var c = row.Icons[i];
                // Variant 1 drops the chip background, which matches the plain keycaps.
                c.Bg.enabled = Core.Prefs.Hints.Variant.Value != 1;
                if (!c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(true);
                return c;
            }
            var root = Ui.BL(row.Root, "icon" + i, 0f, 0f, KeyH, KeyH);
            var bg = Ui.Skinned(root, Skin.Box(KeyH, KeyH, Styles.Key), Styles.Key.Pad, false);
            // The glyph is inset inside the cap and keeps its own aspect.
            var img = Ui.Icon(root, "img", null, Core.Palette.Parchment, 0.5f, 0.5f, 0f, 0f, KeyH - 6f);
            img.preserveAspect = true;
            var c2 = new IconCap { Root = root, Img = img, Bg = bg };
            row.Icons.Add(c2);
            return c2;
        }
    }
}
