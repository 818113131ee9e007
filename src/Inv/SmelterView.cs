/*
 * Builds and drives the configuration window for one smelter-type station, fireplace or fuelled
 * cooking station: an ordered list of ore rows, an optional fuel row, and a single rule panel that
 * unfolds under whichever row's gear was clicked. Each Open overload records the station, fills
 * _order and calls Begin, which sets the texts and runs Layout. Every later action (toggle, move,
 * rule bump, eject, drag) changes the saved prefs and calls Layout again, which places the pooled
 * rows and sizes the dialog. Tick must run each frame: it closes the window on Escape, distance or
 * a lost station, runs the drag, eases rows toward their target heights and refreshes counts every
 * 0.4 seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// Configuration window of a smelter, kiln, windmill, fireplace or fuelled
    /// cooking station:
    ///   • ORES section: a row per recipe. Its gear opens the rules (keep / cap / stop)
    ///     for that item only.
    ///   • FUEL section: a single row with the fuel icon, its rules and the
    ///     quantity (fuel in the station + chest supply).
    public sealed class SmelterView
    {
        /// <summary>
        /// Layout units are panel pixels. Rows are 52 tall with a 6 gap, so consecutive rows start
        /// 58 apart. Btn is both the square button size and the left margin of rows and headings,
        /// and MoveSpeed sets how fast rows ease toward their place in Tick.
        /// </summary>
        const float W = 560f, RowH = 52f, RowGap = 6.0f, Btn = 28f;
        const float HeadH = 26f, MoveSpeed = 9f;
        const int IconSize = 44;
        // Rule lines (one for each field that applies).
        const float LineH = 30f, DetPad = 8f;
        // Rule ceiling.
        const int MaxRule = 999;

        /// <summary>
        /// Last constructed view; IsOpen reads it and Unload clears it.
        /// </summary>
        static SmelterView _instance;

        /// <summary>
        /// True only while a view exists and wants to be shown, even before the dialog has finished
        /// appearing.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._want;

        readonly Dialog _dlg;
        /// <summary>
        /// Rows keyed by item prefab name, kept across openings and hidden rather than destroyed
        /// when they are not listed.
        /// </summary>
        readonly Dictionary<string, Row> _pool = new Dictionary<string, Row>(12);
        /// <summary>
        /// Ore prefab names in display order; filled by SmelterPrefs.Ordered and rewritten by Move
        /// and by dragging before being saved.
        /// </summary>
        readonly List<string> _order = new List<string>(10);
        /// <summary>
        /// Rows placed by the last Layout, ores first and then fuel; Counts and the animation in
        /// Tick walk only these.
        /// </summary>
        readonly List<Row> _shown = new List<Row>(12);
        /// <summary>
        /// Scratch map from chest name to how many chests share it, reused by RowTip.
        /// </summary>
        readonly Dictionary<string, int> _names = new Dictionary<string, int>(6);

        /// <summary>
        /// Whether the up/down buttons are visible; it mirrors Pad.On and is rechecked in Tick.
        /// </summary>
        bool _arrows;
        readonly TextMeshProUGUI _headOre, _headFuel;
        /// <summary>
        /// Three rule lines: keep, cap and stop. The fuel row uses only the first two.
        /// </summary>
        readonly Line[] _lines = new Line[3];
        RectTransform _det;
        static Sprite _arrowBg;

        public bool Shown => _dlg.Shown;

        // Station being configured: only one of these is set, _station mirrors it.
        Smelter _smelter;
        Fireplace _fire;
        CookingStation _cook;
        Component _station;
        /// <summary>
        /// Loc.Stamp at the last Relocalize; a different stamp seen in Tick triggers relabelling
        /// and a snapped layout.
        /// </summary>
        string _lang;
        /// <summary>
        /// Set by Begin and cleared by Cancel and by Tick's closing checks. The dialog follows it
        /// on every Tick.
        /// </summary>
        bool _want;
        /// <summary>
        /// Fuel item of whichever station is set, or null. A destroyed station tests false through
        /// Unity's object comparison.
        /// </summary>
        ItemDrop FuelDrop => _smelter ? _smelter.m_fuelItem
            : _fire ? _fire.m_fuelItem
            : _cook ? _cook.m_fuelItem : null;

        // Rule line of the detail panel, and a small icon button.
        sealed class Line { public RectTransform Root; public TextMeshProUGUI Label, Value; public Arrow Minus, Plus; }
        sealed class Arrow
        {
            public RectTransform Root;
            public Image Bg, Icon;
            /// <summary>
            /// Lit marks a gear whose item has rules. Enabled blocks clicks and dims the icon.
            /// </summary>
            public bool Hover, Lit, Enabled = true;
            public Tip Tip;
        }

        /// <summary>
        /// One pooled list row, with its widgets and its animated height.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Slot Icon;
            public TextMeshProUGUI Name, Count;
            public Arrow Up, Down, Rules, Eject;
            public Image Badge;                 // gear ⚙ over the icon: rules in force
            public SwitchBox On;
            public string Item, Shared;                // prefab / shared name (for rules / count)
            public bool Fuel;
            /// <summary>
            /// Y is the drawn height below the panel top, and TargetY is where Layout wants the
            /// row. NaN means never placed, so the first Fill snaps it.
            /// </summary>
            public float Y = float.NaN, TargetY;
            public Tip Tip;
        }

        public SmelterView(Transform parent)
        {
            _instance = this;
            // Cancel is handed to the dialog, so closing it only clears _want and the next Tick
            // hides the dialog.
            _dlg = new Dialog(parent, "smelter", W, 300, Cancel, false, true);
            _headOre = Head("ho");
            _headFuel = Head("hf");
            BuildDetail();
        }

        /// <summary>Rule panel: keep / cap / stop lines with minus and plus buttons.</summary>
        void BuildDetail()
        {
            float w = 504f;
            // The rule panel is built once and starts hidden; FillDetail shows and sizes it, and
            // Tick positions it.
            _det = Ui.TL(_dlg.Panel, "det", Btn, 0, w, 106);
            Ui.Img(_det, Skin.Sliced(52, Styles.SlotEmpty), new Color(1f, 1f, 1f, 0.55f)).type = Image.Type.Sliced;
            _det.gameObject.SetActive(false);
            for (int i = 0; i < _lines.Length; i++)
            {
                // Copy of the loop index. Without it, every lambda below would see the loop
                // variable's final value, 3.
                int field = i;
                var l = new Line();
                TextStyle ls = TextStyles.Legend, vs = TextStyles.SkillName;
                l.Root = Ui.TL(_det, "l" + i, 0, DetPad + i * LineH, w, LineH);
                l.Label = Ui.Label(l.Root, "t", ls, 0f, 16f, (LineH - ls.Size * 1.3f) * 0.5f + ls.Baseline(1.3f), w - 190f,
                                   TextAlignmentOptions.TopLeft);
                // Detail buttons pass y = 1, so they sit near the top of the 30-pixel line instead
                // of being centred for a 52-pixel row.
                l.Minus = MakeArrow(l.Root, "m", "minus", w - 150f, () => Bump(field, -1), 1f);
                l.Value = Ui.Label(l.Root, "v", vs, 0f, w - 118f, (LineH - vs.Size * 1.3f) * 0.5f + vs.Baseline(1.3f), 64f,
                                   TextAlignmentOptions.Top);
                l.Plus = MakeArrow(l.Root, "p", "plus", w - 44f, () => Bump(field, 1), 1f);
                _lines[i] = l;
            }
        }

        TextMeshProUGUI Head(string name)
        {
            var t = Ui.Label(_dlg.Panel, name, TextStyles.SkillName, 0f, Btn, 0f, 504f, TextAlignmentOptions.TopLeft);
            t.color = Palette.Gold;
            return t;
        }

        /// <summary>
        /// Dropping the static reference makes IsOpen false.
        /// </summary>
        public static void Unload() { _instance = null; }

        /// <summary>Opens the window for a smelter, kiln or windmill.</summary>
        public void Open(Smelter smelter)
        {
            if (!smelter || !Plugin.Active) return;
            _smelter = smelter; _fire = null; _cook = null; _station = smelter;
            // Refills _order with this smelter's recipe inputs in their saved order.
            SmelterPrefs.Ordered(smelter, _order);

            // Unless all are shown, hide the ores the player has not discovered yet.
            if (!Plugin.SmelterShowAll.Value)
                for (int i = _order.Count - 1; i >= 0; i--)
                {
                    // Walking backwards lets RemoveAt drop an entry without skipping the next one.
                    // Items whose shared name cannot be resolved are kept, and nothing is removed
                    // when there is no local player.
                    string shared = SharedOf(_order[i]);
                    Player pl = Player.m_localPlayer;
                    if (shared.Length > 0 && pl && !pl.IsKnownMaterial(shared))
                        _order.RemoveAt(i);
                }
            Begin();
        }

        /// Fireplace: the same window with the fuel row only.
        public void Open(Fireplace fire)
        {
            if (!fire || !Plugin.Active) return;
            _smelter = null; _fire = fire; _cook = null; _station = fire;
            // An empty order leaves Layout with no ore rows and no ore heading.
            _order.Clear();
            Begin();
        }

        /// Cooking station that uses fuel (m_useFuel && m_fuelItem): the fuel row only.
        public void Open(CookingStation cook)
        {
            // Cooking stations that do not use fuel, or have no fuel item, are ignored, and the
            // window stays as it was.
            if (!cook || !Plugin.Active || !cook.m_useFuel || !cook.m_fuelItem) return;
            _smelter = null; _fire = null; _cook = cook; _station = cook;
            _order.Clear();
            Begin();
        }

        void Begin()
        {
            Relocalize();
            // _want is set only after a successful layout, so a failing layout does not open the
            // window from this call.
            try { Layout(true); }
            catch (Exception e) { Plugin.Log.LogError("Smelter window: " + e); return; }   // no window: do not remain on
            _want = true;
            // Zero makes the next Tick refresh counts at once.
            _countAt = 0f;
        }

        void Cancel() { _want = false; }

        void Relocalize()
        {
            _lang = Loc.Stamp;
            // The title uses the station's name token, localised when it is shown.
            string stationName = _smelter ? _smelter.m_name : _fire ? _fire.m_name : _cook ? _cook.m_name : "";
            string who = Localization.instance.Localize(stationName);
            _dlg.SetTitle(string.Format(Loc.SmelterTitle, who), Loc.Cancel);
            _headOre.text = Loc.SmelterSecMaterials;
            _headFuel.text = Loc.SmelterSecFuel;
        }

        static Sprite ArrowBg
        {
            // Built once and shared by every arrow of every view.
            get { return _arrowBg ? _arrowBg : (_arrowBg = Skin.Sliced(28, new BoxStyle(7, Color.white, Palette.Clear))); }
        }

        /// <param name="click">Action when pressing.</param>
        /// <param name="x">Horizontal position from left.</param>
        /// <param name="y">Y position from top; negative centres it in a row.</param>
        /// <param name="icon">Icon name.</param>
        Arrow MakeArrow(RectTransform parent, string name, string icon, float x,
                        Action click, float y = -1f, Func<Tip> tip = null)
        {
            var a = new Arrow();
            // A negative y centres the button in a row: (52 - 28) / 2 = 12 pixels from the top.
            a.Root = Ui.TL(parent, name, x, y < 0 ? (RowH - Btn) * 0.5f : y, Btn, Btn);
            // The background starts fully transparent; PaintArrow raises its alpha to 0.2 on
            // hover.
            a.Bg = Ui.Img(a.Root, ArrowBg, new Color(1f, 0.82f, 0.4f, 0f));
            a.Bg.type = Image.Type.Sliced; a.Bg.raycastTarget = true;
            a.Icon = Ui.Icon(a.Root, "i", Icons.Get(icon), Palette.Brass,
                             0.5f, 0.5f, 0f, 0f, 16);
            // The icon ignores raycasts, so hits fall on the background and its events reach the
            // handler on Root.
            a.Icon.raycastTarget = false;
            var h = a.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = (_) => { a.Hover = true; PaintArrow(a); };
            h.m_onPointerExit = (_) => { a.Hover = false; PaintArrow(a); };
            // Disabled buttons swallow the click without a sound.
            h.m_onLeftClick = (_) => { if (!a.Enabled) return; Click.Play(); click(); };
            if (tip != null) Tooltip.Bind(h, a.Root, tip);
            return a;
        }

        static void PaintArrow(Arrow a)
        {
            // Disabled wins over hover and lit. The background highlight shows only when the
            // button is enabled and hovered.
            a.Icon.color = !a.Enabled ? Palette.Rgba(217, 183, 109, 0.22f)
                         : a.Hover || a.Lit ? Palette.Gold : Palette.Brass;
            a.Bg.color = new Color(1f, 0.82f, 0.4f, a.Enabled && a.Hover ? 0.20f : 0f);
        }

        static void SetArrow(Arrow a, bool enabled) { a.Enabled = enabled; PaintArrow(a); }

        /// <summary>Row of an item: created once, 4 action arrows (rules, up, down,
        /// eject) + switch + count. fuel=true→ it is the fuel row.</summary>
        Row GetRow(string key, bool fuel)
        {
            Row r;
            // Rows are pooled by prefab name and reused across openings; a pooled row whose Fuel
            // role differs is rebuilt, since its buttons are fixed when first made.
            if (_pool.TryGetValue(key, out r))
            {
                if (r.Fuel == fuel) return r;
                r.Root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(r.Root.gameObject);
                _pool.Remove(key);
            }

            r = new Row { Fuel = fuel, Item = key };
            // The pool size is used only to give each row a distinct object name.
            r.Root = Ui.TL(_dlg.Panel, "r" + _pool.Count, Btn, 0, 504, RowH);
            Ui.Img(r.Root, Skin.Sliced(52, Styles.SlotEmpty), Color.white).type = Image.Type.Sliced;
            // Transparent full-size image that catches the pointer, so the whole row can show its
            // tooltip.
            var hit = Ui.Img(Ui.Stretch(r.Root, "hit"), null, Palette.Clear);
            hit.raycastTarget = true;

            r.Icon = new Slot(r.Root, "icon", 4, 4, IconSize, 30);
            // The badge sits over the icon's top corner; Fill turns it on when the item has any
            // rule.
            r.Badge = Ui.Icon(r.Root, "badge", Icons.Get("gear"), Palette.Gold, 0f, 1f, 31f, -32f, 13f);
            r.Badge.raycastTarget = false; r.Badge.gameObject.SetActive(false);

            const TextAlignmentOptions n = TextAlignmentOptions.TopLeft;
            TextStyle ns = TextStyles.SkillName, cs = TextStyles.Legend;
            r.Name = Ui.Label(r.Root, "n", ns, 0f, 60f, (RowH - ns.Size * 1.3f) * 0.5f + ns.Baseline(1.3f), 196f, n);
            r.Name.overflowMode = TextOverflowModes.Ellipsis;
            r.Count = Ui.Label(r.Root, "c", cs, 0f, 262f, (RowH - cs.Size * 1.3f) * 0.5f + cs.Baseline(1.3f),
                               74f, n);

            // From right to left: switch | ⚙ rules | eject | ▲▼.
            float rx = 504f - 40f - 14 - Btn - 6, right = 504f - 40f - 12;
            r.Rules = MakeArrow(r.Root, "rules", "gear", rx, () => OpenRules(r.Item),
                                tip: () => ArrowTip(r.Rules, Loc.SmelterRules, Loc.SmelterRulesHint));
            r.Eject = MakeArrow(r.Root, "eject", "down", rx - Btn - 4, () => DoEject(r),
                                tip: () => ArrowTip(r.Eject, Loc.SmelterEject, Loc.SmelterEjectHint));
            // Only ore rows get up/down buttons. Fuel rows keep Up and Down null, which Fill and
            // Tick check.
            if (!fuel)
            {
                r.Up = MakeArrow(r.Root, "up", "up", rx - 96, () => Move(r.Item, -1));
                r.Down = MakeArrow(r.Root, "down", "down", rx - 64, () => Move(r.Item, 1));
                r.Up.Root.gameObject.SetActive(_arrows);
                r.Down.Root.gameObject.SetActive(_arrows);
            }
            // The switch ignores its new value and calls Toggle with the item.
            r.On = new SwitchBox(r.Root, "on", v => Toggle(r.Item));
            r.On.Root.anchoredPosition = new Vector2(right, -15f);

            Tooltip.Bind(hit.gameObject.AddComponent<UIInputHandler>(), r.Root,
                         () => RowTip(r));

            _pool[key] = r;
            return r;
        }

        Tip RowTip(Row r)
        {
            Player p = Player.m_localPlayer;
            // No tooltip without a player, a station or a resolved shared name.
            if (!p || !_station || string.IsNullOrEmpty(r.Shared)) return null;
            var sb = new StringBuilder(96);
            sb.Append(Loc.SmelterBag).Append(": ").Append(Stock.Own(p.GetInventory(), r.Shared, -1));
            // Nearby chests, numbered when several share a name.
            var chests = SmelterPatches.Chests(_station);
            // The first pass counts how many chests share each localised name, and the second pass
            // numbers them. Example: two chests named Chest holding 0 and 5 give the single line
            // "Chest 2: 5", because numbering also counts chests that hold none.
            _names.Clear();
            for (int i = 0; i < chests.Count; i++)
                if (!Docks.Is(chests[i]))
                {
                    string nm = Localization.instance.Localize(chests[i].GetHoverName());
                    int c; _names[nm] = _names.TryGetValue(nm, out c) ? c + 1 : 1;
                }
            var seen = new Dictionary<string, int>(_names.Count);
            for (int i = 0; i < chests.Count; i++)
                if (!Docks.Is(chests[i]))
                {
                    string nm = Localization.instance.Localize(chests[i].GetHoverName());
                    int k = seen.TryGetValue(nm, out k) ? k + 1 : 1; seen[nm] = k;
                    int n = Stock.Own(chests[i].GetInventory(), r.Shared, -1);
                    if (n > 0) sb.Append('\n').Append(nm)
                        .Append(_names[nm] > 1 ? " " + k : "").Append(": ").Append(n);
                }
            // Rule lines follow a blank line only when Any is true, and only values above zero are
            // listed.
            var rl = SmelterPrefs.RuleOf(_station, r.Item);
            if (rl.Any)
            {
                sb.Append('\n');
                if (rl.Keep > 0) sb.Append('\n').Append(Loc.SmelterRuleKeep).Append(' ').Append(rl.Keep);
                if (rl.Cap > 0) sb.Append('\n').Append(r.Fuel ? Loc.SmelterRuleFuelCap : Loc.SmelterRuleCap).Append(' ').Append(rl.Cap);
                if (rl.Stop > 0) sb.Append('\n').Append(Loc.SmelterRuleStop).Append(' ').Append(rl.Stop);
            }
            if (!r.Fuel) sb.Append("\n\n").Append(Loc.SmelterDrag);
            // The Tip object is made once per row and refilled on each hover.
            var t = r.Tip ?? (r.Tip = new Tip());
            return Tips.Text(t, Loc.Item(r.Shared), sb.ToString());
        }

        static Tip ArrowTip(Arrow a, string title, string body)
        { var t = a.Tip ?? (a.Tip = new Tip()); return Tips.Text(t, title, body); }

        // ── Actions ──

        string _open;        // item prefab with its rules deployed, or null

        void OpenRules(string item)
        {
            // Clicking the same gear again closes the panel; another gear moves it to that item.
            _open = _open == item ? null : item;
            Layout(false);
        }

        void DoEject(Row r)
        {
            if (!_station || !r.Eject.Enabled) return;
            // Eject reports how many items came out, and the message is shown only for a positive
            // count.
            int n = SmelterPatches.Eject(_station, r.Item, r.Fuel);
            Player p = Player.m_localPlayer;
            if (n > 0 && p)
                p.Message(MessageHud.MessageType.TopLeft,
                          string.Format(Loc.SmelterEjected, Loc.Item(r.Shared), n));
            // Refreshes amounts and the eject button at once instead of waiting for the 0.4 s
            // refresh.
            Counts();
        }

        static int Next(int v, int dir)
        {
            // Adaptive step: 1 below 10, 5 below 50, 10 below 200, 50 above.
            int effective = v + (dir > 0 ? 0 : -1);
            int step = effective < 10 ? 1 : effective < 50 ? 5 : effective < 200 ? 10 : 50;
            return Mathf.Clamp(v + dir * step, 0, MaxRule);
        }

        void Bump(int field, int dir)
        {
            // Needs an open rule panel. Field 0 is keep, 1 is cap and 2 is stop, matching the line
            // index.
            if (!_station || _open == null) return;
            var rl = SmelterPrefs.RuleOf(_station, _open);
            // StepKeys.Mult sets how many adaptive steps one click applies.
            int steps = StepKeys.Mult;
            for (int i = 0; i < steps; i++)
                if (field == 0) rl.Keep = Next(rl.Keep, dir);
                else if (field == 1) rl.Cap = Next(rl.Cap, dir);
                else rl.Stop = Next(rl.Stop, dir);
            // The rule is saved with the current order, and Layout then shows the new values
            // through FillDetail.
            SmelterPrefs.SetRule(_station, _order, _open, rl);
            Layout(false);
        }

        void FillDetail()
        {
            // The panel shows only when the open item's row exists and is active, so an unlisted
            // item hides it.
            Row r = _open != null && _pool.TryGetValue(_open, out r) && r.Root.gameObject.activeSelf ? r : null;
            _det.gameObject.SetActive(r != null);
            if (r == null) return;
            var rl = SmelterPrefs.RuleOf(_station, r.Item);
            // Fuel rules have no stop line, and the third label stays empty.
            int n = r.Fuel ? 2 : 3;
            string[] labels = r.Fuel
                ? new[] { Loc.SmelterRuleFuelKeep, Loc.SmelterRuleFuelCap, "" }
                : new[] { Loc.SmelterRuleKeep, Loc.SmelterRuleCap, Loc.SmelterRuleStop };
            int[] vals = { rl.Keep, rl.Cap, rl.Stop };
            // Height: three lines give 3·30 + 8·2 = 106, and two lines give 76.
            _det.sizeDelta = new Vector2(_det.sizeDelta.x, LineH * n + DetPad * 2);
            for (int i = 0; i < _lines.Length; i++)
            {
                Line l = _lines[i];
                l.Root.gameObject.SetActive(i < n);
                if (i >= n) continue;
                l.Label.text = labels[i];
                // Zero means the rule is off; it is shown with the off text in a dim colour.
                l.Value.text = vals[i] > 0 ? vals[i].ToString() : Loc.SmelterRuleOff;
                l.Value.color = vals[i] > 0 ? Palette.Gold
                                            : Palette.Rgba(169, 156, 134, 0.7f);
                // Minus is disabled at zero and plus at 999, the same bounds Next clamps to.
                SetArrow(l.Minus, vals[i] > 0);
                SetArrow(l.Plus, vals[i] < MaxRule);
            }
        }

        /// <summary>Moves an ore one place up or down in the order (arrow buttons).</summary>
        void Move(string item, int dir)
        {
            int i = _order.IndexOf(item), j = i + dir;
            // Out-of-range moves, such as up from the first row, do nothing.
            if (!_station || i < 0 || j < 0 || j >= _order.Count) return;
            _order[i] = _order[j]; _order[j] = item;
            // Saved with null as the item argument, as after a drag.
            SmelterPrefs.Set(_station, _order, null);
            Layout(false);
        }

        void Toggle(string item)
        {
            if (!_station) return;
            // Turning an item on while station feeding is off also switches the
            // feature and its automation on.
            if (!Plugin.Smelters.Value && !SmelterPrefs.Enabled(_station, item))
            {
                Plugin.Smelters.Value = true;
                Plugin.SmelterAuto.Value = true;
            }
            // The item is passed to SmelterPrefs.Set with the current order, then Layout refreshes
            // the switch and the name colour.
            SmelterPrefs.Set(_station, _order, item);
            Layout(false);
        }

        string SharedOf(string prefab)
        {
            // Matches by the GameObject name of each recipe input, then checks the fuel item. An
            // unknown prefab gives an empty string, which makes RowTip show nothing.
            if (_smelter)
                for (int i = 0; i < _smelter.m_conversion.Count; i++)
                {
                    ItemDrop d = _smelter.m_conversion[i].m_from;
                    if (d && d.gameObject.name == prefab) return d.m_itemData.m_shared.m_name;
                }
            ItemDrop fuel = FuelDrop;
            if (fuel && fuel.gameObject.name == prefab) return fuel.m_itemData.m_shared.m_name;
            return "";
        }

        Sprite IconOf(string prefab)
        {
            // Same search as SharedOf, returning the inventory icon or null.
            if (_smelter)
                for (int i = 0; i < _smelter.m_conversion.Count; i++)
                {
                    ItemDrop d = _smelter.m_conversion[i].m_from;
                    if (d && d.gameObject.name == prefab) return d.m_itemData.GetIcon();
                }
            ItemDrop fuel = FuelDrop;
            if (fuel && fuel.gameObject.name == prefab) return fuel.m_itemData.GetIcon();
            return null;
        }

        // ── Layout (sets the dialog height) ──
        void Layout(bool snap)
        {
            if (!_station) return;
            // Ore rows follow the order; fireplaces and cooking stations have none.
            int n = _order.Count;
            ItemDrop fuelDrop = FuelDrop;
            string fuelName = fuelDrop ? fuelDrop.gameObject.name : null;
            // top walks down the panel as headings, rows and the rule panel are placed.
            float top = _dlg.ContentTop;

            _headOre.gameObject.SetActive(n > 0);
            _headOre.rectTransform.anchoredPosition = new Vector2(Btn, -top);
            if (n > 0) top += HeadH;
            // Kept for drag hit-testing and TestPoint, which assume rows every 58 pixels from
            // here.
            _oreTop = top;

            // Close the rules when their item is no longer listed.
            if (_open != null && !_order.Contains(_open) && _open != fuelName) _open = null;
            _shown.Clear();

            // Hide pooled rows that are no longer listed.
            foreach (var kv in _pool)
            {
                // A pooled fuel row shows only for the current station's fuel item, and an ore row
                // only when it is listed, even if it was pooled for another station.
                bool show = kv.Value.Fuel ? kv.Key == fuelName : _order.Contains(kv.Key);
                if (kv.Value.Root.gameObject.activeSelf != show) kv.Value.Root.gameObject.SetActive(show);
            }

            for (int i = 0; i < n; i++)
            {
                Row r = GetRow(_order[i], false);
                if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
                // Rows below an open ore's row drop by DetailH(false) = 3·30 + 16 + 6 = 112 to
                // make room for its panel. Example: with the second ore open, the third row's
                // target is top + 2·58 + 112.
                Fill(r, i, n, top + i * (RowH + RowGap)
                     + (_open != null && _order.IndexOf(_open) >= 0 && i > _order.IndexOf(_open)
                        ? DetailH(false) : 0), snap);
                _shown.Add(r);
            }
            top += n * (RowH + RowGap) + DetailAfterOre();

            bool hasFuel = fuelName != null;   // Furnace, hearth or charcoal kiln
            _headFuel.gameObject.SetActive(hasFuel);
            if (hasFuel)
            {
                _headFuel.rectTransform.anchoredPosition = new Vector2(Btn, -top);
                top += HeadH;
                Row r = GetRow(fuelName, true);
                if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
                Fill(r, 0, 1, top, snap);
                _shown.Add(r);
                top += RowH + RowGap;
            }

            // An open fuel panel adds 2·30 + 16 + 6 - 2 = 80 below the fuel row.
            if (_open != null && _open == fuelName) top += DetailH(true) - 2f;
            // The last gap is taken back, then a fixed 18 + 50 + 28 = 96 pixels is added below the
            // rows.
            _dlg.SetSize(W, top - RowGap + 18f + 50f + Btn);
            FillDetail();
            Counts();
            // The first shown row's switch becomes the dialog's PadDefault, or none when no row is
            // shown.
            _dlg.PadDefault = _shown.Count > 0 ? _shown[0].On.Root : null;
        }

        /// <summary>
        /// Height of the rule panel plus one gap.
        /// </summary>
        float DetailH(bool fuel) { return (fuel ? 2 : 3) * LineH + DetPad * 2 + RowGap; }
        float DetailAfterOre()
        { return _open != null && _order.Contains(_open) ? DetailH(false) : 0; }
        void Fill(Row r, int i, int n, float y, bool snap)
        {
            r.TargetY = y;
            // With snap, the row is placed at once; otherwise Tick eases Y toward TargetY.
            if (snap || float.IsNaN(r.Y)) { r.Y = y; r.Root.anchoredPosition = new Vector2(Btn, -y); }
            r.Shared = SharedOf(r.Item);
            bool on = SmelterPrefs.Enabled(_station, r.Item);
            r.Name.text = Loc.Item(r.Shared);
            // Items that are switched off get a dimmed name.
            r.Name.color = on ? Palette.Parchment : Palette.Rgba(169, 156, 134, 0.55f);
            r.Icon.SetIcon(IconOf(r.Item));
            r.Rules.Lit = SmelterPrefs.RuleOf(_station, r.Item).Any;
            PaintArrow(r.Rules);
            if (r.Badge.gameObject.activeSelf != r.Rules.Lit) r.Badge.gameObject.SetActive(r.Rules.Lit);
            r.On.Set(on, false);
            // Up is disabled on the first ore and Down on the last.
            if (r.Up != null) { SetArrow(r.Up, i > 0); SetArrow(r.Down, i < n - 1); }
        }

        /// <summary>
        /// Next unscaled time at which Tick refreshes counts.
        /// </summary>
        float _countAt;

        /// <summary>Loaded amounts (or fuel level) plus chest supply. Refreshed
        /// periodically too, since stock changes without any event here.</summary>
        void Counts()
        {
            if (!_station) return;
            for (int i = 0; i < _shown.Count; i++)
            {
                Row r = _shown[i];
                // Supply of this item in nearby chests, looked up by shared name.
                int ch = SmelterPatches.InChests(_station, r.Shared);
                string t; int n;
                if (r.Fuel)
                {
                    ZNetView nv = _smelter ? View(_smelter)
                                : _fire ? FireView(_fire) : CookView(_cook);
                    // The display rounds the fuel up while n rounds it down. Example: 2.3 units
                    // show as 3/10 and n = 2 keeps eject enabled, while 0.4 shows 1/10 and leaves
                    // eject disabled because no whole unit is there.
                    int f = nv && nv.IsValid() ? Mathf.CeilToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel)) : 0;
                    int cap = _smelter ? _smelter.m_maxFuel
                            : _fire ? Mathf.RoundToInt(_fire.m_maxFuel) : _cook.m_maxFuel;
                    n = nv && nv.IsValid() ? Mathf.FloorToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel)) : 0;
                    // Fuel in the station / capacity, then "+ N" for the chest supply.
                    t = f + "/" + cap + (ch > 0 ? " + " + ch : "");
                }
                else
                {
                    // Ore rows use the amount of this item loaded in the smelter.
                    n = SmelterPatches.Loaded(_smelter, r.Item);
                    t = n + (ch > 0 ? " + " + ch : "");
                }
                // Nothing loaded: nothing to eject.
                if (r.Eject.Enabled != n > 0) SetArrow(r.Eject, n > 0);
                if (r.Count.text != t) r.Count.text = t;
            }
        }

        // ── Reordering by dragging (like in the game menu) ──

        /// Test input standing in for the mouse; null uses the real one.
        public static Vector2? TestPointer;
        /// <summary>
        /// Held and pressed overrides for the primary button; null reads ZInput.
        /// </summary>
        public static bool? TestHeld;
        public static bool? TestDown;

        // Camera of the root canvas (null for an overlay canvas).
        Camera _cam;

        /// <summary>Screen point over ore row i, near its name, for driving a drag
        /// from tests through <see cref="TestPointer"/>.</summary>
        public Vector2 TestPoint(int i)
        {
            // Pointer is called only so that _cam is resolved and cached; its result is discarded.
            float x, y;
            Pointer(out x, out y);
            RectTransform pr = _dlg.Panel;
            // x is 40 pixels into the row, inside the drag grab area, and y is the middle of row
            // i. Both are converted from top-down panel coordinates back to local rect space, then
            // to the screen.
            return RectTransformUtility.WorldToScreenPoint(_cam, pr.TransformPoint(
                new Vector2(pr.rect.xMin + Btn + 40f, pr.rect.yMax - (_oreTop + i * (RowH + RowGap) + RowH * 0.5f))));
        }

        /// <summary>Position of the pointer (test or real) inside the panel: x from the left, y down from the top.</summary>
        bool Pointer(out float x, out float y)
        {
            RectTransform pr = _dlg.Panel;
            // The camera is looked up once; overlay canvases convert with a null camera.
            if (!_cam)
            {
                Canvas c = pr.GetComponentInParent<Canvas>();
                Canvas root = c ? c.rootCanvas : null;
                _cam = root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            }
            Vector2 p;
            // Points that cannot be mapped into the panel return false with zeros, and DragTick
            // then skips the frame.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    pr, TestPointer ?? (Vector2)ZInput.pointerPosition, _cam, out p))
            { x = y = 0f; return false; }
            // Gives x from the left edge and y growing downward, matching the top values used by
            // Layout.
            x = p.x - pr.rect.xMin;
            y = pr.rect.yMax - p.y;
            return true;
        }

        /// <summary>
        /// Row being dragged, or null. _grabDy is how far into the row it was grabbed, so the row
        /// keeps that offset under the pointer.
        /// </summary>
        Row _drag;
        float _grabDy;

        /// <summary>Panel y where the first ore row starts (set by <see cref="Layout"/>).</summary>
        float _oreTop;

        void DragTick()
        {
            // Releasing ends a drag and saves the order that was rearranged live; nothing is saved
            // if nothing was dragged.
            bool held = TestHeld ?? ZInput.GetMouseButton(0);
            if (!held)
            {
                if (_drag != null)
                {
                    _drag = null;
                    SmelterPrefs.Set(_station, _order, null);   // save the new order
                    Layout(false);
                }
                return;
            }
            float x, y;
            if (!Pointer(out x, out y)) return;
            int n = _order.Count;
            float step = RowH + RowGap;

            if (_drag == null)
            {
                // A drag starts only on the press frame, not while a button is already held.
                if (!(TestDown ?? ZInput.GetMouseButtonDown(0))) return;
                // Grab only on the left part of the row: the right holds its buttons.
                if (n < 2 || _open != null || x < Btn || x > Btn + 318) return;
                // Rows are assumed to be 58 apart from _oreTop, which holds only while the rule
                // panel is closed, hence the _open check. Example: y - _oreTop = 130 gives row 2,
                // 14 pixels in. A value of 55 would fall in row 0's gap past its 52 pixels and is
                // ignored.
                int i0 = Mathf.FloorToInt((y - _oreTop) / step);
                if (i0 < 0 || i0 >= n || (y - _oreTop) - i0 * step > RowH) return;
                _drag = GetRow(_order[i0], false);
                _grabDy = y - (_oreTop + i0 * step);
                // Drawn last, so it passes over the rows it crosses.
                _drag.Root.SetAsLastSibling();
                Tooltip.Hide();
                return;
            }

            // The row's top follows the pointer minus the grab offset, clamped between the first
            // and last slot, and rounding picks the nearest slot. Example: with 3 ores, c -
            // _oreTop = 80 gives 80/58 ≈ 1.38, so slot 1.
            float c = Mathf.Clamp(y - _grabDy, _oreTop, _oreTop + (n - 1) * step);
            int slot = Mathf.Clamp(Mathf.RoundToInt((c - _oreTop) / step), 0, n - 1);
            int from = _order.IndexOf(_drag.Item);

            _drag.Y = _drag.TargetY = c;
            _drag.Root.anchoredPosition = new Vector2(Btn, -c);
            // Layout retargets every row, including the dragged one, so its position is restored
            // afterwards.
            if (from >= 0 && slot != from)
            {
                _order.RemoveAt(from);
                _order.Insert(slot, _drag.Item);
                float keepC = _drag.Y;
                Layout(false);                       // the others slide to their new places
                _drag.Y = _drag.TargetY = keepC;     // the held one stays under the pointer
            }
        }

        // ── Cycle ──
        static readonly AccessTools.FieldRef<Smelter, ZNetView> View =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        public void Tick(bool applied)
        {
            if (_want)
            {
                CraftView.Probe = true;          // our own Cancel
                bool esc = ZInput.GetKeyDown(KeyCode.Escape);
                CraftView.Probe = false;
                Player p = Player.m_localPlayer;
                // The window closes on Escape, when the plugin is inactive, when the station or
                // player is gone, or when the player is more than 14 units away.
                if (esc || !Plugin.Active || !_station || !p
                    || Vector3.Distance(p.transform.position, _station.transform.position) > 14f)
                    _want = false;
            }
            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown) return;
            // A language change rebuilds the texts and snaps rows into place.
            if (_lang != Loc.Stamp) { Relocalize(); Layout(true); }

            // Up/down buttons follow Pad.On; pooled fuel rows have none to toggle.
            if (Pad.On != _arrows)
            {
                _arrows = Pad.On;
                foreach (var kv in _pool)
                    if (kv.Value.Up != null)
                    { kv.Value.Up.Root.gameObject.SetActive(_arrows); kv.Value.Down.Root.gameObject.SetActive(_arrows); }
            }
            if (_station) DragTick();

            // Capped at 0.05 s, so after a stall a row moves at most 1 - e^(-0.45) ≈ 36% of the
            // way in one frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Position of the rule card (it is below its row, no spring of its own).
            if (_det.gameObject.activeSelf && _open != null && _pool.TryGetValue(_open, out var row))
                _det.anchoredPosition = new Vector2(Btn, -(row.Y + RowH + 4));

            for (int i = 0; i < _shown.Count; i++)
            {
                Row r = _shown[i];
                r.On.Tick();
                // The held row is moved by DragTick, and rows already at their target are skipped.
                if (r == _drag || r.Y == r.TargetY) continue;
                // Within 0.3 pixels the row snaps to its target, so the easing ends.
                r.Y = Mathf.Abs(r.TargetY - r.Y) < 0.3f
                    ? r.TargetY : Mathf.Lerp(r.Y, r.TargetY, 1f - Mathf.Exp(-dt * MoveSpeed));
                r.Root.anchoredPosition = new Vector2(Btn, -r.Y);
            }

            // Counts are refreshed every 0.4 s of unscaled time.
            if (Time.unscaledTime >= _countAt) { _countAt = Time.unscaledTime + 0.4f; Counts(); }
        }
    }
}
