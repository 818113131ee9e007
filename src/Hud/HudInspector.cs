/*
 * Builds and drives a floating option card for one HUD element: a fixed head (name, reset, close),
 * an element picker, a tab strip and a scroll box of rows. `Bind` stores the target and calls
 * `Rebuild`, which reads the target's options, works out which tabs exist, rebuilds the tab strip
 * or strips, and calls `Blocks`. `Blocks` creates one row per option of the active tab through
 * `Make` and derives the content height from them. `Tick`, run each frame, eases position and
 * height toward their targets and repaints every row from its option's getters, so outside changes
 * such as a reset show up without a rebuild. `Typing`, `Blur`, `SelectOpen` and `CloseSelect` let
 * the owner see and close open fields one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;
// Per-element inspector - one card near the element, listing that element's options.
// The head carries the element's name, a reset button and a close button. `Dim` fades the card
// while another picker claims the mouse. `MaxHeight` caps its drawn height.
// The options are grouped into tabs; rows are data-driven blocks clipped by a ScrollBox viewport.
public sealed class HudInspector {
		/// <summary>
		/// Card width; the side padding on both sides plus the inner width add up to it: 20 + 320 +
		/// 20 = 360.
		/// </summary>
		const float W = 360f;
		const float PadX = 20f; const float InnerW = 320f;
		const float Top = 18f;
		/// <summary>
		/// Shared by every instance; the first constructor creates them.
		/// </summary>
		static TextStyle _secStyle, _labStyle;
		public readonly RectTransform Root;
		readonly RectTransform _head, _tabRow;
		readonly TextMeshProUGUI _name;
		readonly GoldButton _reset;
		/// <summary>
		/// Current target; null until `Bind`, and while it is null `Rebuild` does nothing.
		/// </summary>
		EditTarget _t;
		List<EditOption> _opts;
		/// <summary>
		/// Rows of the active tab only; `Blocks` destroys and refills it on every tab change and
		/// rebuild.
		/// </summary>
		readonly List<Block> _blocks = new List<Block>(16);
		/// <summary>
		/// `_tabIds` holds the tab ids the target has, in `TabOrder` order; `_tab` is the active id
		/// and survives a rebind when the new target also has that tab.
		/// </summary>
		int[] _tabIds;
		int _tab;
		/// <summary>
		/// `_tabs2` exists only when there are more than four tabs; `_tabsY` and `_tabsH` are the
		/// strip's top and height in card space.
		/// </summary>
		OwnerSwitch _tabs, _tabs2; ElementSelect _select; int _idx; float _tabsY, _tabsH = 28f;
		/// <summary>
		/// Indices into `HudEditor.Targets` whose `IsTab` matches the current tab mode, handed to
		/// the element picker.
		/// </summary>
		readonly List<int> _map = new List<int>(12);
		public Action<int> OnPick;
		readonly ScrollBox _scroll;
		/// <summary>
		/// `_top0` is where rows start, just under the tab strip; `_contentH` is the stacked row
		/// height plus the bottom margin.
		/// </summary>
		float _top0, _contentH;
		/// <summary>
		/// `_h` is the wanted height; `_hCur` is the eased one that is drawn, -1 until the first
		/// `Blocks` sets it directly.
		/// </summary>
		float _h = 200f, _hCur = -1f;
		public float MaxHeight = float.MaxValue;
		/// <summary>
		/// `_pos` is the eased anchored position, `_target` the one `MoveTo` last asked for.
		/// </summary>
		Vector2 _pos, _target;
		bool _placed;
		readonly CanvasGroup _cg;
		// look, content, caption, colors, behavior, attach
		static readonly int[] TabOrder = { EditOption.TabLook, EditOption.TabContent, EditOption.TabCaption, EditOption.TabColors, EditOption.TabBehavior, EditOption.TabAttach };
		/// <summary>
		/// Builds the chrome once and leaves the card inactive; rows only appear after `Bind`.
		/// </summary>
		public HudInspector(RectTransform host) {
			if ((object)_secStyle == null) {
				_secStyle = TextStyle.Display(12f, Palette.Gold, 3f);
				_labStyle = TextStyle.Body(13f, Palette.Linen);
			}
			Root = Ui.Place(Ui.Node(host, "inspector"), 0f, 0f, 0f, 0f, W, _h);
			Ui.Panel(Root, Skin.Sliced(48, Styles.Glass78), Styles.Glass78, false);
			_cg = Root.gameObject.GetComponent<CanvasGroup>() ?? Root.gameObject.AddComponent<CanvasGroup>();
			_head = Ui.TL(Root, "head", PadX, Top, InnerW, 34f);
			var ts = TextStyles.PanelTitle;
			// Centres a 1.1-line-height title vertically in the 34 px head band.
			_name = Ui.Label(_head, "name", ts, 0f, 0f, (34f - ts.Size * 1.1f) * 0.5f + ts.Baseline(1.1f), 186f, TextAlignmentOptions.TopLeft);
			_name.textWrappingMode = TextWrappingModes.NoWrap;
			_name.enableAutoSizing = true; _name.fontSizeMin = 11f; _name.fontSizeMax = ts.Size;
			_name.overflowMode = TextOverflowModes.Ellipsis;
			// Reset only touches the target; the rows pick up the new values on the next `Tick`,
			// since they read the getters each frame.
			_reset = new GoldButton(_head, "reset", 92f, () => { _t?.Reset(); }, 28, true, TextStyles.Key);
			// Sits 34 px in from the right edge, which leaves room for the 28 px close square.
			Ui.Place(_reset.Root, 1f, .5f, -34f, 0f, 92f, 28f);
			Close = Ui.Place(Ui.Node(_head, "close"), 1f, .5f, 0f, 0f, 28f, 28f);
			var cb = Skin.Sliced(28, Styles.Tb, Styles.Tb.Pad);
			Ui.Skinned(Close, cb, Styles.Tb.Pad, true);
			// A clear image makes the whole square clickable; the icon does not take raycasts, so
			// clicks land on the square.
			Ui.Img(Close, null, Palette.Clear).raycastTarget = true;
			Ui.Icon(Close, "x", Icons.Get("x"), Palette.Brass, .5f, .5f, 0f, 0f, 14f).raycastTarget = false;
			var hx = Close.gameObject.AddComponent<UIInputHandler>();
			hx.m_onLeftClick = h => { Click.Play(); OnClose?.Invoke(); };
			Tooltip.Bind(hx, Close, () => Tips.Text(_closeTip, Loc.HudEdCloseTip));
			_tabRow = Ui.TL(Root, "tabs", PadX, 62f, InnerW, 28f);
			_scroll = new ScrollBox(Root, "scroll", InnerW, 100f, 96f);
			// Starts at the same y as the tab row; `Rebuild` then moves the tab row down to 106
			// below it.
			_select = new ElementSelect(Root, PadX, 62f, InnerW);
			_select.OnPick = i => OnPick?.Invoke(i);
			Root.gameObject.SetActive(false);
		}
		/// <summary>
		/// True while any row's text box or typed-value field has focus.
		/// </summary>
		public bool Typing { get { for (int i = 0; i < _blocks.Count; i++) if (_blocks[i].Box != null && _blocks[i].Box.Focused || _blocks[i].Num != null && _blocks[i].Num.Focused) return true; return false; } }
		/// <summary>
		/// Closes only the first open field it finds and reports true, so each call peels off one
		/// layer. A typed-value field is closed without applying the text.
		/// </summary>
		public bool Blur() {
			for (int i = 0; i < _blocks.Count; i++) {
				if (_blocks[i].Box != null && _blocks[i].Box.Focused) { _blocks[i].Box.Blur(); return true; }
				if (_blocks[i].Num != null && _blocks[i].Num.Root.gameObject.activeSelf) { _blocks[i].Num.Blur(); CloseNum(_blocks[i], false); return true; }
			}
			return false;
		}
		public bool SelectOpen { get { if (_select != null && _select.Open) return true; for (int i = 0; i < _blocks.Count; i++) if (_blocks[i].Sel != null && _blocks[i].Sel.Open) return true; return false; } }
		/// <summary>
		/// Closes the header picker first, then at most one row picker; returns false when none was
		/// open.
		/// </summary>
		public bool CloseSelect() {
			if (_select != null && _select.Close()) return true;
			for (int i = 0; i < _blocks.Count; i++) if (_blocks[i].Sel != null && _blocks[i].Sel.Close()) return true;
			return false;
		}
		public float Width => W;
		// the drawn height, capped by MaxHeight.
		public float Height => Mathf.Min(_h, MaxHeight);
		public readonly RectTransform Close;
		public Action OnClose;
		/// <summary>
		/// Meant to be called every frame: alpha steps toward 0.22 or 1 at 6 per second, so a full
		/// fade takes about 0.13 s. Raycasts and interaction change only when the state flips.
		/// </summary>
		public void Dim(bool on) {
			float a = on ? .22f : 1f;
			if (_cg.alpha != a) _cg.alpha = Mathf.MoveTowards(_cg.alpha, a, Time.unscaledDeltaTime * 6f);
			if (_cg.blocksRaycasts == on) { _cg.blocksRaycasts = !on; _cg.interactable = !on; }
		}
		/// <summary>
		/// The first call or a snap jumps straight to the spot; otherwise `Tick` eases toward it.
		/// </summary>
		public void MoveTo(Vector2 pos, bool snap) {
			_target = pos;
			if (snap || !_placed) { _placed = true; _pos = pos; Root.anchoredPosition = pos; }
		}
		public void Bind(EditTarget t, int index) { _t = t; _idx = index; Rebuild(); }
		/// <summary>
		/// Reads the options afresh, then rebuilds the picker map, the tab ids, the tab strips and
		/// finally the rows, in that order.
		/// </summary>
		public void Rebuild() {
			if (_t == null) return;
			_name.text = _t.Name;
			_reset.SetLabel(Loc.ResetBtn);
			_opts = _t.Options();
			var all = HudEditor.Targets; _map.Clear();
			for (int i = 0; i < all.Length; i++) if (all[i].IsTab == HudEditor.TabMode) _map.Add(i);
			_select.SetCurrent(_t.Name);
			_select.Bind(all, _map, _idx);
			_tabsY = 106f;
			_tabRow.anchoredPosition = new Vector2(PadX, -_tabsY);
			// the tabs this element actually has, in a fixed order.
			var ids = new List<int>(4);
			// Distinct tab ids in the order the options first use them.
			for (int i = 0; i < _opts.Count; i++) if (!ids.Contains(_opts[i].Tab)) ids.Add(_opts[i].Tab);
			// Orders tabs by their place in `TabOrder`; an id not listed there gets -1 and sorts
			// first.
			ids.Sort((x, y) => Array.IndexOf(TabOrder, x).CompareTo(Array.IndexOf(TabOrder, y)));
			_tabIds = ids.ToArray();
			// Keeps the previous tab when the new target has it. This expects at least one option,
			// since it reads `_tabIds[0]`.
			if (Array.IndexOf(_tabIds, _tab) < 0) _tab = _tabIds[0];
			// The old strips are destroyed before the new ones are made, so only one set lives
			// under `_tabRow`.
			if (_tabs != null) UnityEngine.Object.Destroy(_tabs.Root.gameObject);
			if (_tabs2 != null) UnityEngine.Object.Destroy(_tabs2.Root.gameObject);
			_tabs2 = null;
			var names = new string[_tabIds.Length];
			for (int i = 0; i < names.Length; i++) names[i] = TabName(_tabIds[i]);
			// up to four tabs share one row; more wrap to two rows, the longer first.
			int split = names.Length > 4 ? (names.Length + 1) / 2 : names.Length;
			var top = new string[split]; Array.Copy(names, top, split);
			// Two rows need 60 px: a 28 px row, a 32 px step and another 28 px row.
			_tabsH = split < names.Length ? 60f : 28f;
			// Choosing on one row clears the other row's highlight and rebuilds the rows for the
			// new tab.
			_tabs = new OwnerSwitch(_tabRow, "tabs", top, i => { _tab = _tabIds[i]; _tabs2?.Deselect(); Blocks(); }, InnerW);
			if (split >= names.Length) {
				_tabRow.sizeDelta = new Vector2(InnerW, _tabsH);
				Ui.Place(_tabs.Root, 0f, 1f, 0f, 0f, _tabs.Width, 28f);
			} else {
				var bot = new string[names.Length - split]; Array.Copy(names, split, bot, 0, bot.Length);
				// Bottom-row picks are offset by `split` to index the full id list.
				_tabs2 = new OwnerSwitch(_tabRow, "tabs2", bot, i => { _tab = _tabIds[split + i]; _tabs.Deselect(); Blocks(); }, InnerW);
				_tabRow.sizeDelta = new Vector2(InnerW, _tabsH);
				Ui.Place(_tabs.Root, 0f, 1f, 0f, 0f, _tabs.Width, 28f);
				Ui.Place(_tabs2.Root, 0f, 1f, 0f, -32f, _tabs2.Width, 28f);
			}
			int cur = Array.IndexOf(_tabIds, _tab);
			if (cur < split) { _tabs.SetIdx(cur, false); _tabs2?.Deselect(); }
			else { _tabs.Deselect(); _tabs2.SetIdx(cur - split, false); }
			Blocks();
		}
		// click a value to type it: opens a small field over the value label; Enter (or a click away)
		// commits, clamped to the option's range. Values shown as percent are typed as percent.
		void OpenNum(Block b) {
			// Typed-value entry for slider rows: the field opens over the value label.
			var o = b.O;
			// Created on the first open and reused afterwards; Enter commits through `Submitted`.
			if (b.Num == null) {
				b.Num = new SearchBox(b.Root, "num", 96f); b.Num.SetLimit(8);
				Ui.Place(b.Num.Root, 1f, 1f, 0f, 4f, 96f, 32f);
				var blk = b;
				b.Num.Submitted += v => CloseNum(blk, true);
			}
			float v = o.GetF();
			// Treated as percent only when the range tops out at 10 or less and the format ends in
			// "%". For example, Max 1 with Fmt(0.5) = "50%" shows 50.
			float show = o.Max <= 10f && o.Fmt != null && o.Fmt(v).EndsWith("%") ? v * 100f : v;
			b.Num.Root.gameObject.SetActive(true);
			b.Val.gameObject.SetActive(false);
			// Values within 0.001 of a whole number show without decimals (49.9996 shows "50");
			// others use up to two decimals with invariant formatting.
			b.Num.SetText(Mathf.Abs(show - Mathf.Round(show)) < 1e-3f ? Mathf.Round(show).ToString() : show.ToString("0.##", CultureInfo.InvariantCulture));
			b.Num.Focus();
		}
		/// <summary>
		/// Returns early when the field is missing or hidden, so a commit from `Submitted` followed
		/// by the focus-loss commit in `Tick` does nothing twice.
		/// </summary>
		static void CloseNum(Block b, bool apply) {
			if (b.Num == null || !b.Num.Root.gameObject.activeSelf) return;
			var o = b.O;
			// Accepts a comma decimal and strips "%" and "px": "12,5%" parses as 12.5. Text that
			// fails to parse leaves the value unchanged, but the field still closes.
			if (apply && float.TryParse(b.Num.Text.Replace(',', '.').Replace("%", "").Replace("px", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) {
				// Undoes the percent display: a typed 50 is stored as 0.5.
				if (o.Max <= 10f && o.Fmt != null && o.Fmt(o.GetF()).EndsWith("%")) v /= 100f;
				// Clamped to the range but not snapped to `Step`, unlike slider drags.
				o.SetF(Mathf.Clamp(v, o.Min, o.Max));
				b.F = float.NaN;   // the Tick sync repaints slider + label once the real value lands
			}
			b.Num.Root.gameObject.SetActive(false);
			b.Val.gameObject.SetActive(true);
		}
		/// <summary>
		/// Centres a single line of 1.3 line height inside a band of the given height.
		/// </summary>
		static TextMeshProUGUI Text(RectTransform parent, string name, TextStyle st, float ax, float x, float band, float width, TextAlignmentOptions align) => Ui.Label(parent, name, st, ax, x, (band - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f), width, align);

		// tab id -> its label on the tab strip.
		static string TabName(int tab) { switch (tab) { case EditOption.TabColors: return Loc.HudSecColors; case EditOption.TabCaption: return Loc.HudSecCaption; case EditOption.TabContent: return Loc.HudTabContent; case EditOption.TabLook: return Loc.HudTabLook; case EditOption.TabBehavior: return Loc.HudTabBehavior; default: return Loc.HudTabAttach; } }
		// one block per option of the active tab, stacked.
		void Blocks() {
			// Row pickers are disposed explicitly before their objects are destroyed.
			for (int i = 0; i < _blocks.Count; i++) { _blocks[i].Sel?.Dispose(); UnityEngine.Object.Destroy(_blocks[i].Root.gameObject); }
			_blocks.Clear();
			// A single strip starts rows at 106 + 28 + 6 = 140; a double strip starts them at 106
			// + 60 + 6 = 172.
			float y = _tabsY + _tabsH + 6f; bool first = true; _top0 = y;
			for (int i = 0; i < _opts.Count; i++) {
				var o = _opts[i];
				if (o.Tab != _tab) continue;
				var b = Make(o);
				// sections get a larger break than regular rows; a section right under the tab strip
				// a smaller one.
				b.Before = o.Kind == EditKind.Section ? (first ? 10f : 16f) : 8f;
				// The position is measured from `_top0` because rows live inside the scroll
				// content.
				y += b.Before; b.Root.anchoredPosition = new Vector2(0f, -(y - _top0));
				// one-shot staggered entrance per tab visit.
				b.Born = Time.unscaledTime + _blocks.Count * .035f; b.Group.alpha = 0f;
				y += b.Height; first = false; _blocks.Add(b);
			}
			// the bottom margin equals the side one.
			_contentH = y - _top0 + PadX; _h = _top0 + _contentH;
			_scroll.ScrollTop();
			Viewport(Height);
			// The first build sets the height directly instead of easing up from -1.
			if (_hCur < 0f) { _hCur = Height; Root.sizeDelta = new Vector2(W, _hCur); }
		}
		void Viewport(float shown) {
			// Viewport height is the shown height minus the row top and 14, but at least 60: 360
			// shown with a `_top0` of 140 gives 206.
			float h = Mathf.Max(60f, shown - _top0 - 14f);
			_scroll.Place(PadX, _top0, InnerW, h, 8f);
			_scroll.SetContentHeight(_contentH);
		}

		/// <summary>
		/// One row's state; only the widgets for its option's kind are set, and the rest stay null.
		/// </summary>
		sealed class Block {
			public EditOption O;
			public RectTransform Root;
			public float Height, Before;
			public float Born;
			// data-driven widgets.
			public SwitchBox Master;
			public ChipGroup Chips; public ElementSelect Sel;
			public OwnerSwitch Seg;
			public SliderBar Slider;
			public ColorPick Pick;
			public SearchBox Box, Num;        // text options; `Num` is the typed-value field a value label opens
			public TextMeshProUGUI Val;
			public CanvasGroup Group;
			public float Intro = -1f;         // -1 until first Tick, then the entrance progress
			public string Hex = "\0";
			/// <summary>
			/// Last index painted; -1 forces the first paint.
			/// </summary>
			public int Idx = -1;
			/// <summary>
			/// Last value painted; NaN never equals any value, so it forces a repaint.
			/// </summary>
			public float F = float.NaN;
		}
		/// <summary>
		/// Picks the widgets by option kind. Each branch sets `Height`, which sizes the row and
		/// drives the stacking in `Blocks`.
		/// </summary>
		Block Make(EditOption o) {
			var b = new Block { O = o };
			b.Root = Ui.TL(_scroll.Content, "b", 0f, 0f, InnerW, 30f);
			// per-block group: drives the entrance fade and the disabled dim.
			b.Group = b.Root.gameObject.AddComponent<CanvasGroup>();
			if (o.Kind == EditKind.Section) {
				Text(b.Root, "t", _secStyle, 0f, 0f, 26f, 264f, TextAlignmentOptions.TopLeft).text = o.Label();
				Ui.Img(Ui.TL(b.Root, "rule", 0f, 29f, InnerW, 1f), null, Palette.BrassLine24);
				// A section gets an on/off switch only when its option has a getter.
				if (o.GetB != null) {
					b.Master = new SwitchBox(b.Root, "m", v => o.SetB(v));
					Ui.Place(b.Master.Root, 1f, 1f, 0f, -2f, 40f, 22f);
				}
				b.Height = 32f;      // section blocks: more breathing room than the rest.
			} else if (o.Kind == EditKind.Toggles) {
				var names = new string[o.Items.Length];
				for (int i = 0; i < o.Items.Length; i++) names[i] = o.Items[i].Label();
				// Each chip flips its own item independently of the others.
				b.Chips = new ChipGroup(b.Root, "c", names, InnerW, i => o.Items[i].Set(!o.Items[i].Get()));
				b.Height = b.Chips.Height;
			} else if (o.Kind == EditKind.Chips) {
				b.Chips = new ChipGroup(b.Root, "c", o.Names(), InnerW, o.SetI);
				b.Height = b.Chips.Height;
			} else if (o.Kind == EditKind.Select) {
				b.Sel = new ElementSelect(b.Root, 0f, 0f, InnerW, Root);
				b.Sel.OnPick = i => o.SetI(i);
				b.Height = 34f;      // generous: an element select is the row's whole point.
			} else if (o.Kind == EditKind.Seg) {
				float os = 0f;
				// the label rides a line above the switcher.
				if (o.Label != null) { Label(b.Root, o.Label(), 0f); os = 22f; }
				// a switcher too cramped for its names falls back to a flowing chip row.
				b.Seg = new OwnerSwitch(b.Root, "s", o.Names(), k => o.SetI(k), InnerW);
				// Cramped switcher: replaced by chips, with `Idx` reset so `Tick` paints the
				// current pick.
				if (b.Seg.Cramped) {
					UnityEngine.Object.Destroy(b.Seg.Root.gameObject);
					b.Seg = null;
					b.Chips = new ChipGroup(b.Root, "c", o.Names(), InnerW, o.SetI);
					b.Chips.Root.anchoredPosition = new Vector2(0f, -os);
					b.Idx = -1; b.Height = os + b.Chips.Height;
				} else {
					Ui.Place(b.Seg.Root, 0f, 1f, 0f, -os, b.Seg.Width, 28f);
					b.Height = os + 28f;
				}
			} else if (o.Kind == EditKind.Text) {
				float tOs = 0f;
				if (o.Label != null) { Label(b.Root, o.Label(), 0f); tOs = 24f; }
				b.Box = new SearchBox(b.Root, "tx", InnerW);
				b.Box.Root.anchoredPosition = new Vector2(0f, -tOs);
				b.Box.SetPlaceholder(o.Label == null ? Loc.HudCapHint : "");
				// Defaults to 40 characters when the option sets no limit.
				b.Box.SetLimit(o.Limit > 0 ? o.Limit : 40);
				// Every edit is written through immediately; a null text is stored as "".
				b.Box.Changed += v => o.SetS(v ?? "");
				b.Height = tOs + 32f;
			} else if (o.Kind == EditKind.Color) {
				Label(b.Root, o.Label(), 0f);
				b.Pick = new ColorPick(b.Root, "cp", InnerW, v => o.SetS(v));
				Ui.Place(b.Pick.Root, 0f, 1f, 0f, -24f, InnerW, 104f);   // roomier header (swatch + hex field)
				b.Height = 128f;
			} else {
				Label(b.Root, o.Label(), 0f);
				var vs = TextStyles.StatValue;
				b.Val = Text(b.Root, "v", vs, 1f, 0f, PadX, 90f, TextAlignmentOptions.TopRight);
				b.Val.raycastTarget = true;   // the click the value label opens the typing field with
				// Drags snap to `Step`: with a step of 0.25, a drag to 0.6 gives round(2.4) = 2,
				// so 0.5 is stored.
				b.Slider = new SliderBar(b.Root, "sl", InnerW, o.Min, o.Max, v => { o.SetF(Mathf.Round(v / o.Step) * o.Step); });
				var vh = b.Val.gameObject.AddComponent<UIInputHandler>();
				var blk = b;
				vh.m_onLeftClick = h => OpenNum(blk);
				Tooltip.Bind(vh, b.Val.rectTransform, () => Tips.Text(_numTip, Loc.HudEdTypeValue));
				Ui.Place(b.Slider.Root, 0f, 1f, 0f, -24f, InnerW, 22f);
				b.Height = 46f;      // title row + generous slider band
			}
			b.Root.sizeDelta = new Vector2(InnerW, b.Height);
			return b;
		}
		static void Label(RectTransform parent, string text, float x) { Text(parent, "l", _labStyle, 0f, x, PadX, 220f, TextAlignmentOptions.TopLeft).text = text; }
		readonly Tip _closeTip = new Tip();
		readonly Tip _numTip = new Tip();
	#region tick
		/// <summary>
		/// Exponential easing keeps the speed frame-rate independent; the position snaps once
		/// within 0.2 px (a squared distance of 0.04).
		/// </summary>
		public void Tick() {
			if (_pos != _target) {
				_pos = Vector2.Lerp(_pos, _target, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
				if ((_pos - _target).sqrMagnitude < .04f) _pos = _target;
				Root.anchoredPosition = _pos;
			}
			float want = Height;
			if (_hCur != want) {
				// Height eases at rate 14 and snaps within 0.4 px; `Viewport` follows so rows clip
				// against the animated height.
				_hCur = Mathf.Lerp(_hCur, want, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
				if (Mathf.Abs(_hCur - want) < .4f) _hCur = want;
				Root.sizeDelta = new Vector2(W, _hCur);
				Viewport(_hCur);
			}
			// Nothing more to drive before the first `Rebuild`.
			if (_tabs == null) return;
			_select.Tick(Root);
			_tabs.Tick(); _tabs2?.Tick();
			_scroll.Tick(Root);
			for (int i = 0; i < _blocks.Count; i++) {
				var b = _blocks[i]; var o = b.O;
				// disabled rows dim and stop taking clicks.
				bool en = o.Enabled == null || o.Enabled();
				// Once a row has fully appeared, its entrance progress stays at 1 without
				// re-reading the clock.
				float appear = b.Intro < 1f ? Mathf.Clamp01((Time.unscaledTime - b.Born) / .16f) : 1f;
				float am = appear * (en ? 1f : .38f);
				b.Intro = appear;
				// only touch the group when its alpha changes.
				if (b.Group.alpha != am) { b.Group.alpha = am; b.Group.blocksRaycasts = en; }
				if (o.Kind == EditKind.Section) { b.Master?.Set(o.GetB(), false); b.Master?.Tick(); continue; }   // state + press
				if (o.Kind == EditKind.Toggles) {
					for (int j = 0; j < o.Items.Length; j++) b.Chips.Set(j, o.Items[j].Get(), o.Items[j].Enabled == null || o.Items[j].Enabled());
				} else if (o.Kind == EditKind.Chips || o.Kind == EditKind.Seg && b.Chips != null) {
					int v = o.GetI();
					// Chips are repainted only when the selected index changes.
					if (v != b.Idx) { b.Idx = v; int n = o.Names().Length; for (int j = 0; j < n; j++) b.Chips.Set(j, j == v, true); }
				} else if (o.Kind == EditKind.Select) {
					var names = o.Names(); int sel = o.GetI();
					b.Sel.BindNames(names, sel);
					// The index is clamped into the names range before the current label is shown.
					b.Sel.SetCurrent(names[Mathf.Clamp(sel, 0, names.Length - 1)]);
					b.Sel.Tick(Root);
				} else if (o.Kind == EditKind.Text) {
					b.Box.Tick(false);
					// Outside text is not pushed into the box while the user is typing in it.
					if (!b.Box.Focused && b.Box.Text != o.GetS()) b.Box.SetText(o.GetS());
				} else if (o.Kind == EditKind.Color) { b.Pick.Sync(o.GetS());
				} else if (o.Kind == EditKind.Seg) {
					int v = o.GetI();
					if (v != b.Idx) { b.Idx = v; b.Seg.SetIdx(v, false); }
					b.Seg.Tick();
				} else {
					// value typing field: drive it, and commit once it has lost focus.
					if (b.Num != null && b.Num.Root.gameObject.activeSelf) {
						b.Num.Tick(false);
						// Losing focus commits the typed value, just like Enter.
						if (!b.Num.Focused) CloseNum(b, true);
					}
					float v = o.GetF();
					// The slider and label repaint only when the value changes; the NaN set by
					// `CloseNum` forces a repaint.
					if (v != b.F) {
						b.F = v;
						b.Slider.Set(v);
						b.Val.text = o.Fmt != null ? o.Fmt(v) : v.ToString("0.##", CultureInfo.InvariantCulture);
					}
				}
			}
		}
	#endregion
}
