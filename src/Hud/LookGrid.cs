/*
 * Builds and runs a hair and beard picker card: a tab row, a name line, a scrolling grid of
 * picture tiles and two chevron buttons. Tick runs each frame while the card is up. It reads the
 * customizer's private style lists and refills the HairBake when they change, starts the bake
 * after a short wait, and feeds it the player's body, skin, hair colour and chosen styles. It then
 * lays out and paints the tiles. Hovering a tile previews a style on the live player, leaving a
 * tile restores the chosen style, and clicking commits it. When the Valkyrie mod owns the head,
 * tiles come from ValkyrBake if it has pictures; otherwise the chevrons step the game's own
 * picker.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Hud
{
    /// The two-tab character card: tabs, 4-wide tile grid, chevrons. Tick
    /// repaints state and drives the bake.
    public sealed class LookGrid
    {
        /// <summary>
        /// One grid row or column pitch is TileS + TileGap = 104. The same pitch is handed to the
        /// ScrollBox in the constructor.
        /// </summary>
        public const float TileS = 96f, TileGap = 8f;
        public const int GridCols = 4;
        /// <summary>
        /// The grid starts this far below the top given to Place. The tabs fill 0 to 40 and the
        /// pick line fills 46 to 72.
        /// </summary>
        public const float Head = 80f;                        // tabs + pick line

        /// <summary>
        /// These sprites are static, so every LookGrid shares them and only the first constructor
        /// builds them. Arrow reads _tileOff, so they must exist before the chevrons are made.
        /// </summary>
        static Sprite _tileOff, _tileHover, _tileOn;

        public readonly HairBake Bake = new HairBake();

        readonly RectTransform _card, _tabRow;
        readonly MenuRow _tabHair, _tabBeard;
        readonly TextMeshProUGUI _pick;
        readonly ScrollBox _grid;
        readonly List<Tile> _tiles = new List<Tile>(48);
        readonly float _pad, _inner;
        PlayerCustomizaton _pc;
        Player _p;
        float _top, _avail;
        bool _beardTab;
        bool _listed, _shownBeard;
        List<ItemDrop> _hairList, _beardList;
        int _hairN, _beardN;                                  // count check - newly-gated items surface on open
        /// <summary>
        /// These read the customizer's private lists and the player's skin colour by field name.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerCustomizaton, List<ItemDrop>> HairsRef =
            AccessTools.FieldRefAccess<PlayerCustomizaton, List<ItemDrop>>("m_hairs");
        static readonly AccessTools.FieldRef<PlayerCustomizaton, List<ItemDrop>> BeardsRef =
            AccessTools.FieldRefAccess<PlayerCustomizaton, List<ItemDrop>>("m_beards");
        static readonly AccessTools.FieldRef<Player, Vector3> SkinRef =
            AccessTools.FieldRefAccess<Player, Vector3>("m_skinColor");
        /// <summary>
        /// Frames to skip before starting the bake. Show sets it to 2.
        /// </summary>
        int _wait;
        /// <summary>
        /// Both are null until the first Tick with no hover. Leave falls back to "" when they are
        /// null.
        /// </summary>
        string _chosenHair, _chosenBeard;
        /// <summary>
        /// -1 means no stop is scheduled. Both Show and Tick clear it.
        /// </summary>
        float _stopAt = -1f;
        int _hover = -1;
        /// <summary>
        /// Tile count from the last Layout. Setting it to -1 forces a Layout on the next Tick.
        /// </summary>
        int _shownCount = -1;

        readonly ValkyrBake _valk = new ValkyrBake();         // Valkyrie cut list - replaces the bake when it applies
        int _valkChosen = -1;
        readonly RectTransform _left, _right;                 // foreign-skin chevrons
        bool _foreign;                                        // this is a Valkyrie, not the stock row
        bool _valkPics;                                       // and its tiles carry the mod's own head pictures
        bool _shownForeign;
        HairBake.Sheet Cur { get { return _foreign ? _valk.Sheet : (_beardTab ? Bake.Beard : Bake.Hair); } }

        /// <summary>
        /// The y just below the grid. Layout sets it, and it is set to _top + Head when only the
        /// chevrons are shown.
        /// </summary>
        public float Bottom { get; private set; }

        sealed class Tile
        {
            public RectTransform Root;
            public Image Bg;
            public RawImage Pic;
            public bool Hover;
            public bool Ready;
            /// <summary>
            /// 0 is idle, 1 hovered and 2 chosen. -1 means nothing is painted yet, so the next
            /// Paint always writes the tile.
            /// </summary>
            public int State = -1;
        }

        public LookGrid(RectTransform card, float pad, float inner)
        {
            _card = card; _pad = pad; _inner = inner;
            if (_tileOff == null)
            {
                _tileOff = Skin.Sliced(24, Styles.TabBox);
                _tileHover = Skin.Sliced(24, Styles.TabBoxHover);
                _tileOn = Skin.Sliced(24, Styles.TabBoxOn);
            }
            _tabRow = Ui.TL(card, "tabs", pad, 0, inner, 40f);
            _tabHair = new MenuRow(_tabRow, "hair", () => Tab(false), true);
            _tabBeard = new MenuRow(_tabRow, "beard", () => Tab(true), true);
            _pick = Ui.Text(Ui.TL(card, "pick", pad, 0, inner, 26),
                TextStyle.Display(19f, Palette.Parchment, 2f), TextAlignmentOptions.Center);
            _pick.textWrappingMode = TextWrappingModes.NoWrap;
            _pick.overflowMode = TextOverflowModes.Ellipsis;
            // The 300 height is only a start; Layout re-places the box with its real height.
            _grid = new ScrollBox(card, "grid", inner, 300f, TileS + TileGap);
            _left = Arrow(card, "hl", "chev", () => Step(-1));
            _right = Arrow(card, "hr", "chevr", () => Step(+1));
        }

        static RectTransform Arrow(RectTransform card, string name, string icon, Action click)
        {
            // A gate asset over the plain slab - the same chevrons the drawer carries.
            var r = Ui.TL(card, name, 0, 0, 34f, 34f);
            var bg = Ui.Img(r, _tileOff, Color.white);
            bg.type = Image.Type.Sliced; bg.raycastTarget = true;
            Ui.Icon(r, "i", Icons.Get(icon), Palette.Gold, 0.5f, 0.5f, 0, 0, 16);
            var h = r.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = x => bg.sprite = _tileHover;
            h.m_onPointerExit = x => bg.sprite = _tileOff;
            h.m_onLeftClick = x => click();
            // The chevrons stay hidden until Tick finds a Valkyrie head without pictures.
            r.gameObject.SetActive(false);
            return r;
        }

        void Step(int dir)
        {
            // Before the first successful List, _pc is null and clicks do nothing.
            if (!_pc) return;
            Click.Play();
            if (dir < 0) _pc.OnHairLeft(); else _pc.OnHairRight();      // the game's pickers, which cycle either list
        }

        public void Place(float top, float avail)
        {
            _top = top; _avail = avail;
            _tabRow.anchoredPosition = new Vector2(_pad, -top);
            _pick.rectTransform.anchoredPosition = new Vector2(_pad, -(top + 46f));
            _left.anchoredPosition = new Vector2(_pad, -(top + 42f));
            _right.anchoredPosition = new Vector2(_pad + _inner - 34f, -(top + 42f));
            // Forces Layout on the next Tick so the grid height is recomputed for the new space.
            _shownCount = -1;                                 // height depends on the totals, not the clip
        }

        public void Labels()
        {
            _tabHair.Set(Loc.NcHairstyle, 20f, Palette.Parchment, 40f);
            _tabBeard.Set(Loc.NcBeard, 20f, Palette.Parchment, 40f);
            Pair(_tabHair, _tabBeard);
        }

        // The two tabs read as one centered group.
        public static void Pair(MenuRow a, MenuRow b)
        {
            const float g = 36f;
            // Example: widths 100 and 60 give x0 = -(100+60+36)/2 = -98. a is centred at -48,
            // spanning -98 to 2, and b at 68, spanning 38 to 98, so the pair is symmetric about 0.
            float x0 = -(a.Width + b.Width + g) * 0.5f;
            a.At(x0 + a.Width * 0.5f, 0f);
            b.At(x0 + a.Width + g + b.Width * 0.5f, 0f);
        }

        public void Show()
        {
            _hover = -1;
            // Hair opens first.
            _beardTab = false;
            _stopAt = -1f;
            _wait = 2;                                        // first frames show the row we just left
            // This matches what Tab(false) does, so the hair sheet is the bake's front.
            Bake.Front = Bake.Hair;
            _grid.ScrollTop();
            Labels();
        }

        /// This card hid. Nothing reads its state once the menu is out, so the
        /// bake stops - after a short beat, so a quick close-and-reopen keeps it.
        public void Hidden()
        {
            // If the bake never started, there is nothing to stop.
            if (!Bake.Ready) return;
            // The first hidden call schedules a stop one second ahead, and a later call past that
            // time stops both bakes. Any Tick in between clears _stopAt, so only an unbroken
            // second of hiding stops them.
            if (_stopAt < 0f) _stopAt = Time.unscaledTime + 1f;
            else if (Time.unscaledTime >= _stopAt) { Bake.Stop(); _valk.Stop(); }
        }

        /// The picker's lists can change while open; a new list or a new count
        /// refills the bake.
        bool List(PlayerCustomizaton pc)
        {
            if (!pc) return false;
            var h = HairsRef(pc);
            var b = BeardsRef(pc);
            if (h == null || b == null) return false;
            // Same customizer, same list objects and same counts means nothing changed. The count
            // check catches items added to the existing lists.
            if (_listed && pc == _pc && h == _hairList && b == _beardList && h.Count == _hairN && b.Count == _beardN) return true;
            _hairList = h; _beardList = b; _hairN = h.Count; _beardN = b.Count;
            _pc = pc;
            // Both sheets refill together with the same tool tier. Resetting _shownCount relayouts
            // the grid.
            Bake.SetItems(Bake.Hair, h, pc.m_hairToolTier);
            Bake.SetItems(Bake.Beard, b, pc.m_hairToolTier);
            _listed = true;
            _shownCount = -1;
            Labels();
            return true;
        }

        public void Tab(bool beard)
        {
            // Body model 1 has no beard tab, so the call leaves the current tab as it is.
            if (beard && _p && _p.GetPlayerModel() == 1) return;          // this body has no beards
            // Leave picks beard or hair from _beardTab, so the preview must be reverted before the
            // tab flips.
            if (_hover >= 0) Leave(_hover);
            _beardTab = beard;
            Bake.Front = beard ? Bake.Beard : Bake.Hair;
            _grid.ScrollTop();
        }

        void Layout()
        {
            var s = Cur;
            int n = s.Names.Count;
            // 4 to a row.
            int rows = (n + GridCols - 1) / GridCols;
            float contentH = Mathf.Max(0f, rows * (TileS + TileGap) - TileGap);
            // The grid is as tall as it reaches, clipped to the space left.
            float gy = _top + Head;
            // The grid is never shorter than one tile. With 0 names it is still 96. With _avail
            // 300 and 304 content it is min(304, 220) = 220.
            float gridH = Mathf.Max(TileS, Mathf.Min(contentH, _avail - Head));
            _grid.Place(_pad, gy, _inner, gridH, 6f);
            _grid.SetContentHeight(contentH);
            Bottom = gy + gridH;

            while (_tiles.Count < n) _tiles.Add(NewTile(_tiles.Count));
            for (int i = 0; i < _tiles.Count; i++)
            {
                var t = _tiles[i];
                bool on = i < n;
                if (t.Root.gameObject.activeSelf != on) t.Root.gameObject.SetActive(on);
                if (on)
                {
                    // Every tile shows the same render texture, cropped to its own UV cell.
                    t.Pic.texture = s.Rt;
                    t.Pic.uvRect = s.Uv(i);
                    // The picture stays hidden until Paint sees this cell's frame done, and State
                    // -1 forces a repaint.
                    t.Ready = false; t.Pic.enabled = false; t.State = -1;
                }
            }
            _shownCount = n;
            _shownBeard = _beardTab;
            _shownForeign = _foreign;
        }

        Tile NewTile(int i)
        {
            // Example: i = 5 gives column 1 and row 1, so the offset is 104 by 104.
            int col = i % GridCols, row = i / GridCols;
            var root = Ui.TL(_grid.Content, "t" + i, col * (TileS + TileGap), row * (TileS + TileGap), TileS, TileS);
            var bg = Ui.Img(Ui.Stretch(root, "bg", 0), _tileOff, Color.white);
            bg.type = Image.Type.Sliced; bg.raycastTarget = true;
            var picT = Ui.Stretch(root, "pic", -4);
            var pic = picT.gameObject.AddComponent<RawImage>();
            pic.raycastTarget = false;            // the root catches the pointer
            var h = root.gameObject.AddComponent<UIInputHandler>();
            // Each closure captures its own i, so the handlers report the tile's index.
            h.m_onPointerEnter = x => Enter(i);
            h.m_onPointerExit = x => Leave(i);
            h.m_onLeftClick = x => Choose(i);
            return new Tile { Root = root, Bg = bg, Pic = pic };
        }

        string NameAt(int i)
        {
            var s = Cur;
            // Out of range gives null, which Enter and Choose treat as a no-op.
            return i < 0 || i >= s.Names.Count ? null : s.Names[i];
        }

        /// A tile is hovered - put that style on the live player.
        public void Enter(int i)
        {
            var name = NameAt(i);
            if (_p == null || name == null) return;
            _hover = i;
            _tiles[i].Hover = true;
            // Valkyrie style ids are indexed in step with the sheet's names.
            if (_foreign) Mods.Valkyr.SetStyle(_pc, _valk.Styles[i]);
            else if (_beardTab) _p.SetBeard(name);
            else _p.SetHair(name);                        // the game's own renderer + synced model
        }

        public void Leave(int i)
        {
            if (i < _tiles.Count) _tiles[i].Hover = false;
            // An exit from a tile other than the hovered one only clears its flag.
            if (_hover != i) return;
            _hover = -1;
            if (_p == null) return;
            if (_foreign) Mods.Valkyr.SetStyle(_pc, _valkChosen);
            else if (_beardTab) _p.SetBeard(_chosenBeard ?? "");
            else _p.SetHair(_chosenHair ?? "");
        }

        public void Choose(int i)
        {
            var name = NameAt(i);
            if (_p == null || name == null) return;
            Click.Play();
            // A Valkyrie pick stores the mod's style id and leaves _chosenHair untouched.
            if (_foreign) { _valkChosen = _valk.Styles[i]; Mods.Valkyr.SetStyle(_pc, _valkChosen); return; }
            if (_beardTab) { _chosenBeard = name; _p.SetBeard(name); }
            else { _chosenHair = name; _p.SetHair(name); }
        }

        static string Display(string prefab)
        {
            // Returns empty with no name or no ObjectDB. An unknown prefab shows its raw prefab
            // name.
            if (string.IsNullOrEmpty(prefab) || !ObjectDB.instance) return "";
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var id = go ? go.GetComponent<ItemDrop>() : null;
            return id ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : prefab;
        }

        /// -- per-frame
        public void Tick(PlayerCustomizaton pc, Player p, GameObject prefab, Vector3 pos, Camera main, float dt)
        {
            // Any Tick cancels a stop that Hidden scheduled.
            _stopAt = -1f;
            _p = p;
            // If the lists cannot be read, nothing is updated this frame.
            if (p == null || !List(pc)) return;

            // -- A body whose head the Valkyrie mod owns. With the mod's own
            //    pictures it gets its own grid; without them, the chevrons.
            bool foreign = !_beardTab && Mods.Valkyr.OwnsHair(pc);
            bool valkpics = foreign && _valk.List(pc);
            // A mode change drops the preview and forces a Layout for the new set.
            if (foreign != _foreign || valkpics != _valkPics)
            {
                if (_hover >= 0) Leave(_hover);
                _foreign = foreign; _valkPics = valkpics;
                // The non-short-circuit | on two bools gives the same result as ||.
                _grid.SetActive(!foreign | valkpics);         // the chevrons take the grid's place without pictures
                _left.gameObject.SetActive(foreign && !valkpics);
                _right.gameObject.SetActive(foreign && !valkpics);
                _shownCount = -1;
            }
            string v;
            if (valkpics)
            {
                // The cut the player wears tints its own tile.
                if (_hover < 0) _valkChosen = Mods.Valkyr.Style(pc);
                _valk.Tick(pc, p);
                // Relayout when the count changes or when switching from the stock grid.
                if (_shownCount != _valk.Sheet.Names.Count || !_shownForeign) Layout();
                int vi = _hover >= 0 ? _hover : _valk.IndexOf(_valkChosen);
                var vn = vi >= 0 && vi < _valk.Sheet.Names.Count ? _valk.Sheet.Names[vi] : "";
                if (_pick.text != vn) _pick.text = vn;
                _tabHair.Selected = true;
                _tabBeard.Selected = false; _tabBeard.SetEnabled(p.GetPlayerModel() != 1);
                _tabHair.Tick(dt); _tabBeard.Tick(dt);
                _grid.Tick(_card);
                Paint();
                return;
            }
            if (foreign)
            {
                // No pictures - the name is whatever the game's picker shows.
                Bottom = _top + Head;
                var n = pc.m_selectedHair ? pc.m_selectedHair.text : "";
                if (_pick.text != n) _pick.text = n;
                _tabHair.Selected = true;
                _tabBeard.Selected = false; _tabBeard.SetEnabled(p.GetPlayerModel() != 1);
                _tabHair.Tick(dt); _tabBeard.Tick(dt);
                return;
            }
            // The bake starts only after _wait frames. If Start fails, it is retried on the next
            // Tick.
            if (!Bake.Ready)
            {
                if (_wait > 0) { _wait--; return; }
                if (!Bake.Start(prefab, pos, main)) return;
            }

            bool beardB = p.GetPlayerModel() == 1;
            // If the body changes to model 1 while the beard tab is open, the card falls back to
            // hair.
            if (beardB && _beardTab) Tab(false);
            if (_hover < 0)
            {
                // Whatever the player has on.
                _chosenHair = Or(p.GetHair(), Bake.Hair);
                _chosenBeard = Or(p.GetBeard(), Bake.Beard);
            }
            Bake.Follow(p.GetPlayerModel(), SkinRef(p), p.GetHairColor(), _chosenHair, _chosenBeard);
            Bake.Tick();

            // Relayout on a count change, a tab change, or a return from Valkyrie mode.
            if (_shownCount != Cur.Names.Count || _shownBeard != _beardTab || _shownForeign) Layout();

            // The name line shows the hovered style if there is one, else the chosen one, through
            // its localized item name.
            v = Display(_hover >= 0 ? NameAt(_hover) : (_beardTab ? _chosenBeard : _chosenHair));
            if (_pick.text != v) _pick.text = v;
            _tabHair.Selected = !_beardTab;
            _tabBeard.Selected = _beardTab;
            _tabBeard.SetEnabled(!beardB);
            _tabHair.Tick(dt); _tabBeard.Tick(dt);
            _grid.Tick(_card);
            Paint();
        }

        /// <summary>
        /// Example: "" with names A and B gives A. An empty sheet keeps "".
        /// </summary>
        static string Or(string name, HairBake.Sheet s) { return string.IsNullOrEmpty(name) && s.Names.Count > 0 ? s.Names[0] : name; }

        void Paint()
        {
            var s = Cur;                                               // the set on screen
            // Only Valkyrie mode uses an index. Its chosen name is looked up through the style id.
            int cur = _foreign ? _valk.IndexOf(_valkChosen) : -1;
            string chosen = _foreign ? (cur >= 0 && cur < s.Names.Count ? s.Names[cur] : null)
                                     : (_beardTab ? _chosenBeard : _chosenHair);
            for (int i = 0; i < _shownCount && i < _tiles.Count; i++)
            {
                var t = _tiles[i];
                // A tile appears when its frame lands, not when the loop completes.
                bool done = !t.Ready && i < s.Done.Length && s.Done[i];
                if (done) { t.Ready = true; t.Pic.enabled = true; }
                // The chosen style outranks hover, so a hovered chosen tile stays in the "on"
                // state.
                int st = s.Names[i] == chosen ? 2 : (t.Hover ? 1 : 0);
                // An unchanged state skips the sprite and colour writes.
                if (st == t.State) continue;
                t.State = st;
                t.Bg.sprite = st == 2 ? _tileOn : (st == 1 ? _tileHover : _tileOff);
                // Idle tiles are dimmed to 0.86 grey. Hovered and chosen tiles show at full
                // brightness.
                t.Pic.color = st == 0 ? new Color(0.86f, 0.86f, 0.86f, 1) : Color.white;
            }
        }

        /// <summary>
        /// Disposes both the stock bake and the Valkyrie bake.
        /// </summary>
        public void Dispose() { Bake.Dispose(); _valk.Dispose(); }
    }
}
