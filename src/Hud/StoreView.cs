using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods.EpicMerchant;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
	/// <summary>
	/// The merchant as one panel: the trader's wares in a list with a buy button and a quantity
	/// row, and below them your valuables to sell, one by one or all at once. Epic Merchant's
	/// pages are placed beside it when they are up.
	/// </summary>
	public sealed class StoreView
	{
		static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
		static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> Selected = AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");

		/// <summary>Vanilla selects by <i>index</i>, so a clicked row hands its index to the vanilla
		/// method and buying goes through the stock <c>OnBuyItem</c>.</summary>
		static readonly Action<StoreGui, int, bool> SelectItem = AccessTools.MethodDelegate<Action<StoreGui, int, bool>>(
			AccessTools.Method(typeof(StoreGui), "SelectItem"));

		const float W0 = 380f, Pad = 22f;
		const float RowH = 48f, RowStep = 52f;
		const float ListH = 312f;
		const float Cell = 50f, CellGap = 8f, CellH = 68f;
		const int MaxCellRows = 2;
		const float QtyH = 46f;

		static StoreView _instance;
		public static bool Open => _instance is { _shown: true };

		readonly StoreGui _gui;
		public static void Tick(StoreGui gui)
		{
			if (_instance == null || _instance._gui != gui)
			{
				if (!Prefs.Store.Active) return;
				_instance = new StoreView(gui);
			}
			_instance.Update();
		}

		public static void Destroyed(StoreGui gui)
		{
			if (_instance != null && _instance._gui == gui) _instance = null;
		}

		/// <summary>
		/// A name that is blank or still starts with '[' or '$' is treated as unlocalized and the
		/// next source is tried.
		/// </summary>
		static bool NoName(string s) => string.IsNullOrWhiteSpace(s) || s[0] == '[' || s[0] == '$';

		/// <summary>The trader's own name, else its character's, else its prefab name spelled out.</summary>
		public static string TraderName(Trader t)
		{
			if (!t) return "";
			string n = string.IsNullOrWhiteSpace(t.m_name) ? "" : Localization.instance.Localize(t.m_name);
			if (!NoName(n)) return n;
			Character c = t.GetComponentInParent<Character>();
			n = c && !string.IsNullOrWhiteSpace(c.m_name) ? Localization.instance.Localize(c.m_name) : "";
			if (!NoName(n)) return n;
			string prefab = Utils.GetPrefabName(t.gameObject);
			if (prefab.Equals("BogWitch", StringComparison.OrdinalIgnoreCase)) return Loc.NpcBogWitch;
			// Underscores become spaces and a space goes between a lowercase letter and the
			// capital after it, so "Haldor_Trader" reads "Haldor Trader".
			return Regex.Replace(prefab.Replace('_', ' ').Trim(), "(?<=[a-z])(?=[A-Z])", " ");
		}

		readonly RectTransform _root;
		readonly CanvasGroup _group;
		CanvasGroup _vanilla; // the hosted panel — blocking it is what makes it ours
		readonly TextMeshProUGUI _title, _sub, _coins, _goods, _sellHead, _total, _empty;
		readonly Image _coinIcon, _totalCoin;
		readonly ScrollBox _list;
		readonly GoldButton _buy, _sellAll;
		float _w = W0;
		int _sig = int.MinValue;
		bool _picked;
		Transform _mpT, _tpT;
		float _findAt;
		readonly RectTransform _rule, _grid;
		int _lastClick = -1;
		readonly List<Row> _rows = new(24);
		readonly List<SellCell> _cells = new(16);
		readonly List<ItemDrop.ItemData> _valuables = new(16);
		readonly List<ItemDrop.ItemData> _tmp = new(32);
		readonly Sprite _rowOn, _rowHover, _frame;
		bool _shown;
		float _poll, _anim, _lastClickTime;
		Trader _trader;
		Canvas _canvas;
		Transform _epic;
		float _listY, _delta, _qtyCut;
		int _qty = 1;
		bool _qtyOn;
		int _lastQty = -1;
		Trader.TradeItem _lastSel, _lastLabelSel;
		RectTransform _qRow;
		TextMeshProUGUI _qVal;
		RectTransform[] _below;
		float[] _belowY;
		readonly List<Mini> _minis = new(4);
		Mini _mMinus, _mPlus, _mMax, _mReset;
		RectTransform _qPlate;
		int _qShown = -1;
		static Sprite _miniOff, _miniOn;

		/// <summary>
		/// Columns that fit the inner width, each cell plus one gap; never fewer than five. At
		/// width 380: (336 + 8) / 58 = 5.93, so 5; at 540: (496 + 8) / 58 = 8.69, so 8.
		/// </summary>
		int Cols => Mathf.Max(5, Mathf.FloorToInt((_w - 2 * Pad + CellGap) / (Cell + CellGap)));

		StoreView(StoreGui gui)
		{
			_gui = gui;
			_rowOn = Skin.Sliced(48, Styles.RowOn);
			_rowHover = Skin.Sliced(48, Styles.RowHover);
			_frame = Skin.Box(44, 44, Styles.SlotHas, 0);
			_root = Ui.Node(gui.transform, "LanlaNia_Store");
			_root.anchorMax = _root.anchorMin = new Vector2(0.5f, 0.5f);
			_root.pivot = new Vector2(1, 1);
			_root.sizeDelta = new Vector2(_w, 600f);
			_group = Ui.Group(_root);
			_group.blocksRaycasts = true;
			_group.interactable = true;
			Ui.Panel(_root, Skin.Sliced(64, Styles.Panel), Styles.Panel);
			Ui.Img(_root, null, Palette.Clear).raycastTarget = true;
			_root.gameObject.AddComponent<UIInputHandler>();

			float inner = _w - 2 * Pad, y = Pad;
			TextStyle t = TextStyle.Display(24, Palette.Gold, 6f);
			_title = Ui.Label(_root, "t", t, 0, Pad, Pad + t.Baseline(1.1f), inner - 140f, TextAlignmentOptions.TopLeft);
			_title.overflowMode = TextOverflowModes.Ellipsis; // a long trader name would run under the coin count
			TextStyle s = TextStyle.SemiBold(11f, Palette.Brass, 3f);
			_sub = Ui.Label(_root, "s", s, 0, Pad, Pad + t.Size * 1.1f + 2f + s.Baseline(1.3f), inner, TextAlignmentOptions.TopLeft);
			_sub.fontStyle = FontStyles.UpperCase;
			TextStyle ck = TextStyle.Bold(20f, Palette.Gold);
			_coins = Ui.Label(_root, "c", ck, 1, -Pad, 26f + ck.Baseline(1.2f), 120f, TextAlignmentOptions.TopRight);
			_coinIcon = Ui.Icon(_root, "ci", null, Color.white, 1, 1, -Pad, -28f, 24f);
			_coinIcon.preserveAspect = true;

			TextStyle head = TextStyles.CardLabel;
			y = Pad + t.Size * 1.1f + 2 + s.Size * 1.3f + 16f;
			_goods = Ui.Label(_root, "g", head, 0, Pad, y + head.Baseline(1.3f), inner, TextAlignmentOptions.TopLeft);
			y += head.Size * 1.3f + 6f;
			_list = new ScrollBox(_root, "list", inner - 10f, ListH, 52 * 2f);
			_listY = y;
			_list.Place(Pad, y, inner - 10f, ListH, 7f);
			y += ListH + 12f;
			_buy = new GoldButton(_root, "buy", inner, Buy, 44) { Root = { anchoredPosition = new Vector2(Pad, -y) } };
			BuildQty(Pad, y - QtyH, inner);
			y += 62f;
			_rule = Ui.TL(_root, "rule", Pad, y, inner, 1);
			Ui.Img(_rule, Skin.HGradient(128, Palette.Brass55, Palette.Clear));
			y += 12f;
			_sellHead = Ui.Label(_root, "sh", head, 0, Pad, y + head.Baseline(1.3f), inner, TextAlignmentOptions.TopLeft);
			TextStyle tot = TextStyle.SemiBold(13f, Palette.Gold, 0);
			_total = Ui.Label(_root, "tot", tot, 1, -(Pad + 18f), y + (head.Size * 1.3f - tot.Size * 1.3f) * 0.5f + tot.Baseline(1.3f), 200f, TextAlignmentOptions.TopRight);
			_totalCoin = Ui.Icon(_root, "tc", null, Color.white, 1, 1, -Pad, -(y + 1f), 15f);
			_totalCoin.preserveAspect = true;
			y += head.Size * 1.3f + 8f;
			_grid = Ui.TL(_root, "grid", Pad, y, inner, CellH);
			_empty = Ui.Label(_root, "empty", TextStyle.Body(14f, Palette.Hex(0x8C8070)), 0, Pad, 0, inner, TextAlignmentOptions.TopLeft);
			_empty.textWrappingMode = TextWrappingModes.Normal;
			_sellAll = new GoldButton(_root, "sellall", inner, SellAll, 40, true, TextStyles.BtnDarkText);
			_below = new[] // what the epic merchant panel's height pushes down
			{
				_buy.Root, _qRow, _rule, _sellHead.rectTransform, _total.rectTransform, _totalCoin.rectTransform, _grid
			};
			_belowY = new float[_below.Length];
			for (int i = 0; i < _below.Length; i++) _belowY[i] = _below[i].anchoredPosition.y;
			_root.gameObject.SetActive(false);
		}

		int Coins()
		{
			Player p = Player.m_localPlayer;
			return p && _gui.m_coinPrefab ? p.GetInventory().CountItems(_gui.m_coinPrefab.m_itemData.m_shared.m_name) : 0;
		}

		void Relocalize()
		{
			_goods.text = Loc.StoreGoods;
			_sellHead.text = Loc.StoreSell;
			_sub.text = Loc.StoreTrader;
			_sellAll.SetLabel(Loc.StoreSellAll);
			_empty.text = Loc.StoreNoValuables;
		}

		void Update()
		{
			bool wanted = Prefs.Store.Active && _gui.m_rootPanel.activeSelf && TraderRef(_gui) != null;
			if (_vanilla == null)
			{
				_vanilla = _gui.m_rootPanel.GetComponent<CanvasGroup>();
				if (!_vanilla) _vanilla = _gui.m_rootPanel.AddComponent<CanvasGroup>();
			}
			// The vanilla panel is hidden and ignores input while this one stands in for it.
			bool block = Prefs.Store.Active;
			// The vanilla group is only touched when its state disagrees with the setting:
			// blocksRaycasts equal to block means it is still visible while it should be hidden,
			// or the reverse, so this runs once per change rather than every frame.
			if (_vanilla.blocksRaycasts == block)
			{
				_vanilla.alpha = block ? 0f : 1f;
				_vanilla.blocksRaycasts = _vanilla.interactable = !block;
			}
			if (wanted != _shown)
			{
				_shown = wanted;
				_root.gameObject.SetActive(wanted);
				if (wanted)
				{
					_anim = 0;
					_sig = int.MinValue;
					_trader = null;
					for (int i = 0; i < _rows.Count; i++) _rows[i].Hover = false;
					_qty = 1;
					_lastSel = null;
					_picked = false;
					// Vanilla only remembers a trade item after the click that chose it, and a
					// second open would still buy the old choice under a fresh button — deselect.
					try { SelectItem(_gui, -1, false); } catch (Exception) { }
					Relocalize();
				}
			}

			// Epic merchant panel and mine side by side instead of stacked.
			Transform host = _root.parent;
			if (!_mpT || !_tpT)
			{
				if (Time.unscaledTime >= _findAt)
				{
					_findAt = Time.unscaledTime + 1f;
					if (!_mpT) _mpT = host.Find("MerchantPanel");
					if (!_tpT) _tpT = host.Find("TemperPanel");
				}
			}
			Transform m = _mpT, temp = _tpT;
			RectTransform epic = MerchantView.Tick(_gui, m, _shown);
			RectTransform temper = TemperView.Tick(_gui, temp, _shown);
			RectTransform showing = epic != null ? epic : temper;
			if (!_shown) return;
			if (m && m.gameObject.activeInHierarchy && !showing && Plugin.OverrideEpicMerchant.Value) EpicSkin.Tick(m);
			if (temp && temp.gameObject.activeInHierarchy && !temper && Plugin.OverrideEpicMerchant.Value) EpicSkin.Tick(temp);
			_epic = showing != null ? showing
				: m && m.gameObject.activeInHierarchy ? m
				: temp && temp.gameObject.activeInHierarchy ? temp
				: null;
			// Kept after the merchant panels; only the tooltip layer sits above it.
			Transform last = host.GetChild(host.childCount - 1);
			// If the tooltip layer is last, the panel goes just under it at childCount - 2;
			// otherwise it takes the last slot, so it is drawn above the merchant pages every
			// frame they are re-added.
			if (last != _root && last.name != "LanlaNia_Tooltip") _root.SetAsLastSibling();
			else if (last != _root && _root.GetSiblingIndex() != host.childCount - 2) _root.SetSiblingIndex(host.childCount - 2);
			Tooltip.Attach(host); // always above every page, beside or on its own
			// Both are one widget, so they grow together — fit them to the screen, then take my side.
			if (showing)
			{
				if (!_canvas) _canvas = _gui.GetComponentInParent<Canvas>();
				RectTransform cr = _canvas ? (RectTransform)_canvas.rootCanvas.transform : null;
				if (cr)
				{
					float sc = HudRoot.Scale * Prefs.Store.Scale * MerchantView.Zoom;
					float tw = temper ? 920f : 760f;
					float th = 660f;
					float byWidth = cr.rect.width * 0.96f / ((_w + 12f + tw) * sc);
					float byHeight = cr.rect.height * 0.94f / (Mathf.Max(th, _root.sizeDelta.y) * sc);
					// The fit is the smallest of 1, the width ratio and the height ratio, kept
					// between 0.5 and 1, and is shared by both panels so they scale as one.
					MerchantView.Fit = Mathf.Clamp(Mathf.Min(1f, byWidth, byHeight), 0.5f, 1f);
				}
			}
			bool sellOnly = !showing && _epic == null;
			SetWidth(sellOnly ? 540f : W0); // no merchant pages beside it: room for a wider sell grid
			float s = showing ? MerchantView.Scale()
				: sellOnly ? HudRoot.Scale * Prefs.Store.Scale * 1.1f
				: HudRoot.Scale * Prefs.Store.Scale;
			// On its own the panel is enlarged, then shrunk to fit the screen's height and width.
			if (sellOnly)
			{
				if (!_canvas) _canvas = _gui.GetComponentInParent<Canvas>();
				RectTransform cr = _canvas ? (RectTransform)_canvas.rootCanvas.transform : null;
				s = HudRoot.Scale * Prefs.Store.Scale * 1.1f;
				float fit = 1f;
				if (cr) fit = Mathf.Clamp(Mathf.Min(1f, cr.rect.height * 0.94f / (_root.sizeDelta.y * s),
					cr.rect.width * 0.96f / (_w * s)), 0.5f, 1f);
				s *= fit;
			}
			if (_root.localScale.x != s) _root.localScale = new Vector3(s, s, 1);
			((RectTransform)_gui.m_rootPanel.transform).GetWorldCorners(Corners); // bottom-left, top-left, top-right, bottom-right
			Vector3 at = Corners[2];
			if (!_canvas) _canvas = _gui.GetComponentInParent<Canvas>();
			Canvas cv = _canvas;
			// On an overlay canvas, keep the panel's left edge on screen.
			float s0 = _root.lossyScale.x, right = at.x - _root.sizeDelta.x * s0, margin = 16f * s0;
			// The pivot is the top-right corner, so the left edge is the corner x less the scaled
			// width; it is pushed right until it keeps a 16-unit margin.
			if (cv && cv.renderMode == RenderMode.ScreenSpaceOverlay && right < margin) at.x += margin - right;
			if (showing)
			{
				float w0 = temper ? 920f : 760f, ph = 660f;
				RectTransform cr = cv ? (RectTransform)cv.rootCanvas.transform : (RectTransform)_gui.transform;
				Vector3 c = cr.TransformPoint(cr.rect.center);
				float width = (_w + 12f + w0) * s0;
				// The panel, a 12-unit gap and the merchant page are centred as one width; the
				// pivot sits _w in from the left of that span.
				at.x = c.x - width * 0.5f + _w * s0;
				at.y = c.y + ph * s0 * 0.5f; // vertically centred on the whole widget
				Vector3 em = new Vector3(at.x + 12f * s0, at.y, at.z);
				if (temper) TemperView.Place(showing, em);
				else MerchantView.Place(showing, em);
			}
			if (sellOnly)
			{
				RectTransform cr = cv ? (RectTransform)cv.rootCanvas.transform : (RectTransform)_gui.transform;
				Vector3 c = cr.TransformPoint(cr.rect.center);
				// Centred on the canvas; the pivot is the panel's top-right corner.
				at.x = c.x + _w * s0 * 0.5f;
				at.y = c.y + _root.sizeDelta.y * s0 * 0.5f;
			}
			_root.position = at;
			Align(_epic);
			if (_anim < 1f)
			{
				_anim = Mathf.Min(1, _anim + Time.unscaledDeltaTime / 0.15f);
				_group.alpha = _anim;
			}
			_list.Tick(_root);

			_poll -= Time.unscaledDeltaTime;
			if (_poll <= 0f)
			{
				_poll = 0.2f; // trader selection changes with no notification
				// The signature folds in the trader, the coins, the language stamp, the trade list
				// length and each valuable with its stack, so any change here forces a rebuild.
				int sig = Signature();
				if (sig != _sig) { _sig = sig; Rebuild(); }
			}

			Trader.TradeItem sel = Selected(_gui);
			for (int i = 0; i < _rows.Count; i++) if (_rows[i].Root.gameObject.activeSelf) Paint(_rows[i], sel);

			int coinN = Coins();
			bool stackable = sel != null && sel.m_prefab != null && string.IsNullOrEmpty(sel.m_buyKey) && sel.m_prefab.m_itemData.m_shared.m_maxStackSize > 1;
			// A new selection starts the quantity at one again, so a count chosen for a cheap item
			// never carries over to a dear one.
			if (!ReferenceEquals(sel, _lastSel)) { _lastSel = sel; _qty = 1; }
			if (stackable != _qtyOn)
			{
				_qtyOn = stackable;
				_qRow.gameObject.SetActive(stackable);
				// The quantity row takes its height from the list, not from the rows below, so the
				// buy button and the sell area keep their place when it appears.
				_qtyCut = stackable ? QtyH : 0; // qty sits above buy, so it takes the list's slot
				RelayList();
			}
			if (stackable)
			{
				// The quantity is clamped every frame, because coins can drop between frames and
				// the cap drops with them.
				_qty = Mathf.Clamp(_qty, 1, CapQty(sel, coinN));
				if (_qty != _qShown) { _qShown = _qty; _qVal.text = _qty.ToString(); }
				for (int i = 0; i < _minis.Count; i++)
				{
					Sprite sp = _minis[i].Hover ? MiniOn() : MiniOff();
					if (_minis[i].Bg.sprite != sp) _minis[i].Bg.sprite = sp;
				}
			}
			int take = stackable ? _qty : 1;
			if (sel != null && (take != _lastQty || !ReferenceEquals(sel, _lastLabelSel)))
			{
				_lastQty = take; _lastLabelSel = sel;
				_buy.SetLabel(take > 1 ? Loc.StoreBuy + " ×" + take + "  ·  " + sel.m_price * take : Loc.StoreBuy + "  ·  " + sel.m_price);
			}
			// The button is enabled only when the whole quantity is affordable, not just one unit.
			_buy.SetEnabled(sel != null && sel.m_price * take <= coinN);
		}

		int Signature()
		{
			Trader t = TraderRef(_gui);
			Player p = Player.m_localPlayer;
			int h = t ? t.GetInstanceID() : 0;
			h = h * 31 + Coins();
			h = h * 31 + Loc.Stamp.GetHashCode();
			if (t) h = h * 31 + t.GetAvailableItems().Count;
			if (p)
			{
				_tmp.Clear();
				p.GetInventory().GetValuableItems(_tmp);
				for (int i = 0; i < _tmp.Count; i++) h = h * 31 + _tmp[i].GetHashCode() * 7 + _tmp[i].m_stack;
			}
			return h;
		}

		void Rebuild()
		{
			Trader t = TraderRef(_gui);
			if (!t) return;
			if (!ReferenceEquals(t, _trader)) { _trader = t; _title.text = TraderName(t); }
			Sprite coin = _gui.m_coinPrefab ? _gui.m_coinPrefab.m_itemData.GetIcon() : null;
			_coinIcon.sprite = coin;
			_totalCoin.sprite = coin;
			int coins = Coins();
			_coins.text = coins.ToString();
			_coins.rectTransform.anchoredPosition = new Vector2(-(Pad + 30f), _coins.rectTransform.anchoredPosition.y);

			List<Trader.TradeItem> items = t.GetAvailableItems();
			for (int i = 0; i < items.Count; i++) Fill(RowAt(i), items[i], i, coin, coins);
			for (int i = items.Count; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
			_list.SetContentHeight(Mathf.Max(0f, items.Count * RowStep - 4f));

			// A selection not made in this panel is dropped.
			if (Selected(_gui) != null && !_picked) SelectItem(_gui, -1, false);
			Trader.TradeItem sel = Selected(_gui);
			_buy.SetLabel(sel != null ? Loc.StoreBuy + "  ·  " + sel.m_price : Loc.StoreBuy);
			_lastQty = -1; // the next Update writes the label for the current quantity

			BuildSell();
		}

		Row RowAt(int i)
		{
			if (i < _rows.Count)
			{
				Row ro = _rows[i];
				if (!ro.Root.gameObject.activeSelf) ro.Root.gameObject.SetActive(true);
				return ro;
			}
			Row r = new Row();
			float rw = _w - 2 * Pad - 10f;
			r.Root = Ui.TL(_list.Content, "r" + i, 0, i * RowStep, rw, RowH);
			r.Bg = Ui.Img(Ui.Stretch(r.Root, "bg"), _rowOn);
			r.Bg.type = Image.Type.Sliced;
			r.Bg.enabled = false;
			Ui.Img(r.Root, null, Palette.Clear).raycastTarget = true;

			RectTransform fr = Ui.Node(r.Root, "fr");
			Ui.Img(Ui.Place(fr, 0, 0.5f, 6, 0, 38f, 38f), _frame);
			r.Icon = Ui.Icon(r.Root, "i", null, Color.white, 0, 0.5f, 10, 0, 30f);
			r.Icon.preserveAspect = true;
			TextStyle tn = TextStyles.RowName;
			r.Name = Ui.Label(r.Root, "n", tn, 0, 54f, (RowH - tn.Size * 1.3f) * 0.5f + tn.Baseline(1.3f), rw - 54f - 110f, TextAlignmentOptions.TopLeft);
			r.Name.overflowMode = TextOverflowModes.Ellipsis;
			r.Name.richText = true; // the quantity follows the name in its own colour
			TextStyle tp = TextStyle.Bold(15f, Palette.Gold);
			r.Price = Ui.Label(r.Root, "p", tp, 1f, -34f, (RowH - tp.Size * 1.3f) * 0.5f + tp.Baseline(1.3f), 90f, TextAlignmentOptions.TopRight);
			r.Coin = Ui.Icon(r.Root, "c", null, Color.white, 1, 0.5f, -12, 0, 18f);
			r.Coin.preserveAspect = true;

			UIInputHandler ih = r.Root.gameObject.AddComponent<UIInputHandler>();
			Row rr = r;
			ih.m_onPointerEnter = delegate { rr.Hover = true; };
			ih.m_onPointerExit = delegate { rr.Hover = false; };
			ih.m_onLeftClick = delegate { OnRow(rr); };
			Tooltip.Bind(ih, r.Root, delegate { return RowTip(rr); });
			_rows.Add(r);
			return r;
		}

		void Fill(Row r, Trader.TradeItem it, int index, Sprite coin, int coins)
		{
			r.Item = it;
			r.Index = index;
			r.Root.anchoredPosition = new Vector2(0, -index * RowStep);
			Sprite ic = it.m_icon ? it.m_icon : it.m_prefab ? it.m_prefab.m_itemData.GetIcon() : null;
			r.Icon.sprite = ic;
			r.Icon.enabled = ic != null;
			// The localized name may come with a tone of its own, used while the item is affordable.
			string n = Loc.Item(it.m_prefab ? it.m_prefab.m_itemData.m_shared.m_name : it.m_name, out Color? tone);
			r.Name.text = it.m_stack > 1 ? n + "  <color=#9A9080>×" + it.m_stack + "</color>" : n;
			bool afford = it.m_price <= coins;
			r.Name.color = afford ? tone ?? TextStyles.RowName.Color : Palette.Hex(0x8C8070);
			r.Icon.color = afford ? Color.white : new Color(1, 1, 1, 0.5f);
			r.Price.text = it.m_price.ToString();
			r.Price.color = afford ? Palette.Gold : Palette.Hex(0xB0705F);
			r.Coin.sprite = coin;
			r.Coin.color = afford ? Color.white : new Color(1, 1, 1, 0.45f);
		}

		/// <summary>The row's background: selected, under the pointer, or none.</summary>
		void Paint(Row r, Trader.TradeItem sel)
		{
			Sprite want = r.Item != null && r.Item == sel ? _rowOn : r.Hover ? _rowHover : null;
			if (want == null)
			{
				if (r.Bg.enabled) r.Bg.enabled = false;
				return;
			}
			if (r.Bg.sprite != want) r.Bg.sprite = want;
			if (!r.Bg.enabled) r.Bg.enabled = true;
		}

		Tip RowTip(Row r)
		{
			Trader.TradeItem it = r.Item;
			if (it == null) return null;
			// A tooltip set on the trade item itself wins over the prefab's.
			if (!string.IsNullOrEmpty(it.m_tooltip)) return Tips.FromText(r.Tip, it.m_prefab ? it.m_prefab.m_itemData.m_shared.m_name : it.m_name, it.m_tooltip);
			return it.m_prefab ? Tips.FromText(r.Tip, it.m_prefab.m_itemData.m_shared.m_name, it.m_prefab.m_itemData.GetTooltip(it.m_stack)) : null;
		}

		void OnRow(Row r)
		{
			if (!Plugin.Active || r.Item == null) return;
			Click.Play();
			_picked = true;
			SelectItem(_gui, r.Index, false);
			_buy.SetLabel(Loc.StoreBuy + "  ·  " + r.Item.m_price);
			_lastQty = -1; // the next Update writes the label for the current quantity

			// Double-click buys — the habit from every inventory slot.
			float now = Time.unscaledTime;
			// A second click on the same row within 0.35 s buys; _lastClick is reset so a third
			// click starts a new pair instead of buying again.
			if (_lastClick == r.Index && now - _lastClickTime < 0.35f) { _lastClick = -1; Buy(); return; }
			_lastClick = r.Index;
			_lastClickTime = now;
		}

		void Buy()
		{
			if (!Plugin.Active) return;
			Trader.TradeItem sel = Selected(_gui);
			// Only the first unit's price is checked here; the loop checks each later unit again.
			if (sel == null || sel.m_price > Coins()) return;
			int n = _qtyOn ? _qty : 1;
			// One OnBuyItem per unit wanted, re-reading the selection each time since buying can
			// shift the list.
			for (int i = 0; i < n; i++)
			{
				sel = Selected(_gui);
				if (sel == null || sel.m_price > Coins()) break;
				int before = Coins();
				// The amount this purchase hands over, clamped to the stack the prefab allows.
				Notices.Bought = sel.m_prefab ? Mathf.Min(sel.m_stack, sel.m_prefab.m_itemData.m_shared.m_maxStackSize) : 0;
				_gui.OnBuyItem();
				// If the coin count did not change, the vanilla buy did not go through, and the
				// loop stops rather than retrying the same failure n times.
				if (Coins() == before) break; // nothing was paid — don't try the rest
			}
			// Cleared after the loop so a later buy made outside this panel does not report a
			// stale amount.
			Notices.Bought = 0;
			_qty = 1;
			// Forcing the signature to a value it cannot match and the poll timer to zero makes
			// the next Update rebuild the list and the sell grid at once.
			_sig = int.MinValue;
			_poll = 0f;
		}

		void BuildQty(float x, float y, float inner)
		{
			_qRow = Ui.TL(_root, "qty", x, y, inner, QtyH - 8f);
			_qPlate = Ui.TL(_qRow, "plate", 0, 0, 60f, QtyH - 8f);
			Ui.Img(_qPlate, MiniOff()).type = Image.Type.Sliced;
			TextStyle qs = TextStyle.Bold(18f, Palette.Gold);
			_qVal = Ui.Label(_qPlate, "v", qs, 0.5f, 0, (QtyH - 8f - qs.Size * 1.3f) * 0.5f + qs.Baseline(1.3f), 200f, TextAlignmentOptions.Top);
			_mMinus = AddMini(_qRow, "m", "−", null, () => Step(-1));
			_mPlus = AddMini(_qRow, "p", "+", null, () => Step(1));
			_mMax = AddMini(_qRow, "x", Loc.StoreMax, null, MaxQty);
			_mReset = AddMini(_qRow, "r", null, Icons.Get("reset"), delegate { _qty = 1; });
			LayoutQty(inner);
			_qRow.gameObject.SetActive(false); // only for a known stackable pick
		}

		void LayoutQty(float inner)
		{
			// minus | plate | plus | max | reset: three fixed flanks, the rest split 2:3 between the
			// count plate and the max button.
			float gap = 8f, h = QtyH - 8f, flank = QtyH;
			// With the default inner width of 336: rest = 336 - 138 - 32 = 166, the plate gets
			// round(66.4) = 66 and the max button 100.
			float rest = inner - 3 * flank - 4 * gap;
			float plate = Mathf.Round(rest * 0.4f), edge = rest - plate;
			float p = 0;
			_mMinus.Root.anchoredPosition = new Vector2(p, 0); _mMinus.Root.sizeDelta = new Vector2(flank, h); p += flank + gap;
			_qPlate.anchoredPosition = new Vector2(p, 0); _qPlate.sizeDelta = new Vector2(plate, h); p += plate + gap;
			_mPlus.Root.anchoredPosition = new Vector2(p, 0); _mPlus.Root.sizeDelta = new Vector2(flank, h); p += flank + gap;
			_mMax.Root.anchoredPosition = new Vector2(p, 0); _mMax.Root.sizeDelta = new Vector2(edge, h); p += edge + gap;
			_mReset.Root.anchoredPosition = new Vector2(p, 0); _mReset.Root.sizeDelta = new Vector2(flank, h);
		}

		static Sprite MiniOff() => _miniOff ?? (_miniOff = Skin.Sliced(38, new BoxStyle(9f, new Color(0, 0, 0, 0.3f), Palette.Rgba(214, 178, 110, 0.22f), 1f)));
		static Sprite MiniOn() => _miniOn ?? (_miniOn = Skin.Sliced(38, Styles.RowHover));

		Mini AddMini(RectTransform host, string name, string label, Sprite icon, Action click)
		{
			Mini m = new Mini();
			float h = QtyH - 8f;
			m.Root = Ui.TL(host, name, 0, 0, QtyH, h);
			m.Bg = Ui.Img(m.Root, MiniOff());
			m.Bg.type = Image.Type.Sliced;
			m.Bg.raycastTarget = true;
			if (icon != null)
			{
				Image ic = Ui.Icon(m.Root, "i", icon, Palette.Gold, 0.5f, 0.5f, 0f, 0f, 18f);
				ic.preserveAspect = true; // without it the sprite fills the box, stretched to its size
				ic.raycastTarget = false;
			}
			else
			{
				TextStyle st = TextStyle.SemiBold(16f, Palette.Gold, 0f);
				TextMeshProUGUI l = Ui.Label(m.Root, "l", st, 0.5f, 0, (h - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f), 200f, TextAlignmentOptions.Top);
				l.raycastTarget = false;
				l.text = label;
			}
			UIInputHandler ih = m.Root.gameObject.AddComponent<UIInputHandler>();
			Mini mm = m;
			ih.m_onPointerEnter = delegate { mm.Hover = true; };
			ih.m_onPointerExit = delegate { mm.Hover = false; };
			ih.m_onLeftClick = delegate { Click.Play(); click(); };
			_minis.Add(m);
			return m;
		}

		int CapQty(Trader.TradeItem sel) => CapQty(sel, Coins());
		/// <summary>
		/// The cap is coins divided by price, kept between 1 and 99; a free item (price 0 or less)
		/// caps at 1. For example 250 coins at price 30 gives 8.
		/// </summary>
		static int CapQty(Trader.TradeItem sel, int coins) => sel != null && sel.m_price > 0 ? Mathf.Clamp(coins / sel.m_price, 1, 99) : 1;

		/// <summary>
		/// StepKeys.Mult sets the step size, so one click can move the count by more than one.
		/// </summary>
		void Step(int d) { _qty = Mathf.Clamp(_qty + d * StepKeys.Mult, 1, CapQty(Selected(_gui))); }
		void MaxQty() { _qty = CapQty(Selected(_gui)); }

		/// <summary>The list's own box, less the quantity row and plus whatever <see cref="Stretch"/>
		/// added.</summary>
		void RelayList()
		{
			float inner = _w - 2f * Pad;
			_list.Place(Pad, _listY, inner - 10f, ListH + _delta - _qtyCut, 7f);
		}

		void SetWidth(float w)
		{
			// Half a pixel of tolerance keeps the relayout, and the BuildSell it calls, from
			// running every frame on float noise.
			if (Mathf.Abs(w - _w) < 0.5f) return;
			_w = w;
			float inner = w - 2 * Pad;
			_title.rectTransform.sizeDelta = new Vector2(inner - 140f, _title.rectTransform.sizeDelta.y);
			_sub.rectTransform.sizeDelta = new Vector2(inner, _sub.rectTransform.sizeDelta.y);
			_goods.rectTransform.sizeDelta = new Vector2(inner, _goods.rectTransform.sizeDelta.y);
			_sellHead.rectTransform.sizeDelta = new Vector2(inner, _sellHead.rectTransform.sizeDelta.y);
			_buy.SetWidth(inner);
			_qRow.sizeDelta = new Vector2(inner, QtyH - 8f);
			LayoutQty(inner);
			_rule.sizeDelta = new Vector2(inner, 1);
			_grid.sizeDelta = new Vector2(inner, CellH);
			_sellAll.SetWidth(inner);
			RelayList();
			for (int i = 0; i < _rows.Count; i++)
			{
				_rows[i].Root.sizeDelta = new Vector2(_w - 2 * Pad - 10f, RowH);
				_rows[i].Name.rectTransform.sizeDelta = new Vector2(_w - 2 * Pad - 10f - 54f - 110f, _rows[i].Name.rectTransform.sizeDelta.y);
			}
			_root.sizeDelta = new Vector2(w, _root.sizeDelta.y);
			BuildSell(); // column count and bottom both follow the width
		}

		/// <summary>Grow the list and push everything below it down, instead of drawing over the buy
		/// button. Everything under the list is a direct child of the root at laid-out coordinates,
		/// so this is one relayout.</summary>
		void Stretch(float delta)
		{
			// Changes under a pixel are ignored so BuildSell does not rerun for every small change
			// in the epic panel's height.
			if (Mathf.Abs(delta - _delta) < 1f) return;
			_delta = delta;
			float inner = _w - 2 * Pad;
			_list.Place(Pad, _listY, inner - 10f, ListH + delta - _qtyCut, 7f);
			// Offsets are taken from the positions saved at construction, not the current ones, so
			// repeated stretches never add up.
			for (int i = 0; i < _below.Length; i++) _below[i].anchoredPosition = new Vector2(_below[i].anchoredPosition.x, _belowY[i] - delta);
			BuildSell();
		}

		static readonly Vector3[] Corners = new Vector3[4];
		static readonly Vector3[] EpicCorners = new Vector3[4];

		/// <summary>Top-aligns with the epic merchant panel and stretches to at least its height.</summary>
		void Align(Transform epic)
		{
			float parentH = _root.lossyScale.y;
			if (!epic || !epic.gameObject.activeInHierarchy || parentH <= 0f) { Stretch(0f); return; }
			// Its Frame child, where there is one, is the visible panel.
			Transform frame = epic.Find("Frame");
			((RectTransform)(frame ? frame : epic)).GetWorldCorners(EpicCorners);
			float top = EpicCorners[1].y; // top-left corner
			// The world height is divided by this panel's world scale so it can be compared with
			// sizeDelta in local units.
			float epicH = (EpicCorners[1].y - EpicCorners[0].y) / parentH; // measured in my local units
			Vector3 p = _root.position;
			if (Mathf.Abs(p.y - top) > 0.5f) _root.position = new Vector3(p.x, top, p.z); // off by a pixel accumulates
			// The stretch already applied is taken off, so the panel's own height is compared
			// without its earlier growth.
			float ownH = _root.sizeDelta.y - _delta;
			Stretch(Mathf.Max(0f, epicH - ownH)); // the epic panel sets a floor, ours still fits its own height
		}

		/// <summary>Valuables out, already priced — value times stack is the vanilla sell rate and
		/// leaves nothing to recompute at click time. Only what the inventory holds.</summary>
		void BuildSell()
		{
			_valuables.Clear();
			Player p = Player.m_localPlayer;
			string coin = _gui.m_coinPrefab ? _gui.m_coinPrefab.m_itemData.m_shared.m_name : null;
			if (p)
			{
				_tmp.Clear();
				p.GetInventory().GetValuableItems(_tmp);
				// Coins count as valuables too; they are left out so the panel never offers to
				// sell coins for coins.
				for (int i = 0; i < _tmp.Count; i++) if (_tmp[i].m_shared.m_name != coin) _valuables.Add(_tmp[i]);
			}
			int cols = Cols, capacity = cols * MaxCellRows;

			// At most MaxCellRows rows are shown; the total still counts every valuable.
			int total = 0;
			for (int i = 0; i < _valuables.Count; i++) total += _valuables[i].m_shared.m_value * _valuables[i].m_stack;
			// Cells beyond two rows are not shown, but the total and Sell All still cover every
			// valuable.
			int shown = Mathf.Min(_valuables.Count, capacity);
			for (int i = 0; i < shown; i++)
			{
				SellCell c = CellAt(i);
				ItemDrop.ItemData it = _valuables[i];
				c.Item = it;
				c.Root.anchoredPosition = new Vector2((i % cols) * (Cell + CellGap), -(i / cols) * (CellH + 4f));
				c.Icon.sprite = it.GetIcon();
				c.Stack.text = it.m_stack > 1 ? it.m_stack.ToString() : "";
				c.Value.text = (it.m_shared.m_value * it.m_stack).ToString();
			}
			for (int i = shown; i < _cells.Count; i++) _cells[i].Root.gameObject.SetActive(false);

			bool any = _valuables.Count > 0;
			_total.gameObject.SetActive(any);
			_totalCoin.gameObject.SetActive(any);
			_total.text = total.ToString();
			_empty.gameObject.SetActive(!any);

			float y = -_grid.anchoredPosition.y;
			// Ceiling division: 7 items in 5 columns make 2 rows.
			int gridRows = any ? (shown + cols - 1) / cols : 0;
			float gridH = gridRows * (CellH + 4f);
			float bottom = y;
			if (any) bottom += gridH + 8f;
			else
			{
				TextStyle te = TextStyle.Body(14f, Palette.Hex(0x8C8070));
				float eh = Ui.Measure(_empty, _empty.text, _w - 2 * Pad).y;
				_empty.rectTransform.sizeDelta = new Vector2(_w - 2 * Pad, eh + 4); // the panel hasn't laid out this frame
				_empty.rectTransform.anchoredPosition = new Vector2(Pad, -(bottom + te.Baseline(1.3f) - te.Asc * te.Size));
				bottom += eh + 12f;
			}
			_sellAll.Root.gameObject.SetActive(any);
			if (any)
			{
				_sellAll.Root.anchoredPosition = new Vector2(Pad, -bottom);
				_sellAll.SetLabel(Loc.StoreSellAll + "  ·  " + total);
				bottom += 40f;
			}
			// The root's height follows the sell area, so Align and the fit scale read the height
			// set here.
			_root.sizeDelta = new Vector2(_w, bottom + Pad);
		}

		SellCell CellAt(int i)
		{
			if (i < _cells.Count) { SellCell ce = _cells[i]; if (!ce.Root.gameObject.activeSelf) ce.Root.gameObject.SetActive(true); return ce; }
			SellCell c = new SellCell();
			c.Root = Ui.TL(_grid, "v" + i, 0, 0, Cell, CellH);
			c.Frame = Ui.Img(Ui.TL(c.Root, "fr", 0, 0, Cell, Cell), _frame);
			Ui.Img(c.Root, null, Palette.Clear).raycastTarget = true;
			c.Icon = Ui.Icon(c.Root, "i", null, Color.white, 0.5f, 1, 0, -8f, 34f);
			c.Icon.preserveAspect = true;
			TextStyle ts = TextStyle.Bold(12f, Palette.Parchment);
			c.Stack = Ui.Label(c.Root, "s", ts, 1, -5, Cell - 5 - ts.Size * 1.2f + ts.Baseline(1.2f), 40f, TextAlignmentOptions.TopRight);
			TextStyle tv = TextStyle.SemiBold(12f, Palette.Gold, 0);
			c.Value = Ui.Label(c.Root, "val", tv, 0.5f, 0, Cell + 2f + tv.Baseline(1.2f), 58f, TextAlignmentOptions.Top);

			UIInputHandler ih = c.Root.gameObject.AddComponent<UIInputHandler>();
			SellCell cc = c;
			ih.m_onPointerEnter = delegate { cc.Frame.color = Palette.Rgba(255, 230, 170, 1f); };
			ih.m_onPointerExit = delegate { cc.Frame.color = Color.white; };
			ih.m_onLeftClick = delegate { if (Plugin.Active && cc.Item != null) { Click.Play(); Sell(cc.Item, true); } };
			Tooltip.Bind(ih, c.Root, delegate { return CellTip(cc); });
			_cells.Add(c);
			return c;
		}

		Tip CellTip(SellCell c)
		{
			if (c.Item == null) return null;
			return Tips.FromText(c.Tip, c.Item.m_shared.m_name, c.Item.GetTooltip() + "\n\n" + string.Format(Loc.StoreSellTip, c.Item.m_shared.m_value * c.Item.m_stack));
		}

		/// <summary>Sells one stack for its value, as vanilla <c>StoreGui.OnSell</c> does.
		/// <paramref name="effects"/> off so the sell-all effect plays once.</summary>
		bool Sell(ItemDrop.ItemData item, bool effects)
		{
			Player p = Player.m_localPlayer;
			Trader t = TraderRef(_gui);
			if (!p || !t || item == null || !_gui.m_coinPrefab) return false;
			Inventory inv = p.GetInventory();
			if (!inv.ContainsItem(item))
			{
				return false;
			}
			int coins = item.m_shared.m_value * item.m_stack;
			// Items worth nothing sell for nothing, so they are refused rather than removed for
			// zero coins.
			if (coins <= 0)
			{
				return false;
			}
			// The flag is read while the item is still in the inventory and passed on to the coins
			// added.
			bool been = inv.ItemCheated(item.m_shared.m_name); // checked before the removal
			inv.RemoveItem(item);
			inv.AddItem(_gui.m_coinPrefab.gameObject.name, coins, _gui.m_coinPrefab.m_itemData.m_quality,
				_gui.m_coinPrefab.m_itemData.m_variant, 0L, "", been);
			string name = Localization.instance.Localize(item.m_shared.m_name);
			string shown = item.m_stack <= 1 ? name : item.m_stack + "x" + name;
			if (effects) _gui.m_sellEffects.Create(_gui.transform.position, Quaternion.identity, null, 1f);
			p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", shown, coins.ToString()), 0, item.m_shared.m_icons[0]);
			t.OnSold();
			_sig = int.MinValue;
			_poll = 0f;
			return true;
		}

		void SellAll()
		{
			if (!Plugin.Active || _valuables.Count == 0) return;
			_tmp.Clear();
			// Sell removes items from the inventory, and a rebuild could refill _valuables, so the
			// loop runs over a copy.
			_tmp.AddRange(_valuables); // a copy, since selling changes the inventory
			bool any = false;
			for (int i = 0; i < _tmp.Count; i++) any |= Sell(_tmp[i], false);
			// The effect plays once for the whole batch, and only if at least one sale went
			// through.
			if (any) _gui.m_sellEffects.Create(_gui.transform.position, Quaternion.identity, null, 1f);
		}

		sealed class Row
		{
			public RectTransform Root;
			public Image Bg, Icon, Coin;
			public TextMeshProUGUI Name, Price;
			public Trader.TradeItem Item;
			public bool Hover;
			public int Index;
			public readonly Tip Tip = new Tip();
		}

		sealed class Mini
		{
			public RectTransform Root;
			public Image Bg;
			public bool Hover;
		}

		sealed class SellCell
		{
			public RectTransform Root;
			public Image Frame, Icon;
			public TextMeshProUGUI Stack, Value;
			public ItemDrop.ItemData Item;
			public readonly Tip Tip = new Tip();
		}
	}
}
