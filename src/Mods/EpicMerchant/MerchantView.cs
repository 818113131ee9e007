using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TalmeVik.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EpicMerchant
{
	// The Epic Loot trader window: one column of wares, a detail card, a single confirm and the wallet. The vanilla panel stays
	// hidden underneath and its own buttons do the buying.
	internal sealed class MerchantView
	{
		public const float W = 760f;
		public const float H = 660f;
		private const float Pad = 26f;
		private const float RowH = 68f;
		private const float RowStep = RowH + 4f;
		private const float ListW = 330f;
		private const float DetW = 360f;
		private const float BodyTop = 158f;
		private const float BodyH = 400f;

		// Sorting order that lifts Epic Loot's abandon box above the window.
		private const int DialogOrder = 30000;

		private static class MerchantKit
		{
			public static readonly BoxStyle Abandon = new BoxStyle(10f, Palette.Rgba(0x5c, 0x18, 0x14, 0.35f), Palette.Rgba(0xd0, 0x6a, 0x5a, 0.5f), 1f);
		}

		private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
		private static readonly string[] TabKeys = { "$mod_epicloot_merchant_secretstash", "$mod_epicloot_merchant_gamble", "$mod_epicloot_merchant_treasuremaps", "$mod_epicloot_merchant_bounties" };
		private static readonly int[][] TabPanels = { new[] { 0 }, new[] { 1 }, new[] { 2 }, new[] { 3, 4 } };

		// Epic Loot's wallet counters: coins, forest, iron bounty and gold bounty tokens.
		private static readonly string[] WalletKeys = { "CoinsCount", "ForestTokensCount", "IronBountyTokensCount", "GoldBountyTokensCount" };
		public static float Fit = 1f;
		public static float Zoom = 1.12f;

		private static MerchantView _view;
		private static bool _failed;
		private static Sprite _ringSprite;

		private sealed class Tab { public RectTransform Root; public TextMeshProUGUI Label, Count; public bool Hover; public float On, W; }
		private sealed class Chip { public RectTransform Root; public Image Icon; public TextMeshProUGUI Text; }

		// One wares row: a snapshot of what it draws, and the panel element its click presses.
		private sealed class RowV
		{
			public RectTransform Root;
			public CanvasGroup Group;
			public Image Bg, Icon, Rar, Ring, Frame;
			public GameObject Sel;
			public Color RarColor;
			public bool RarOn;
			public TextMeshProUGUI Name, State;
			public readonly Chip[] Chips = new Chip[4];
			public bool Hover, Header;
			public Component Elem;
			public int Panel, Kind, Index;
			public bool Afford = true;
		}

		private readonly List<RowV> _rows = new List<RowV>(24);
		private readonly List<object> _panels = new List<object>(5);
		private readonly Tab[] _tabs = new Tab[4];
		private readonly Chip[] _dChipPool = new Chip[4];
		private readonly Chip[] _wallet = new Chip[4];

		private readonly StoreGui _gui;
		private readonly RectTransform _root;
		private readonly RectTransform _detIn;
		private readonly RectTransform _ul;
		private readonly CanvasGroup _group;
		private readonly TextMeshProUGUI _eyebrow, _title, _timer, _empty;
		private readonly ScrollBox _list, _detail;
		private readonly SuccessCard _succ;
		private readonly Image _dIcon, _dRar, _dRing, _dFrame;
		private readonly TextMeshProUGUI _dName, _dBody, _dNote;
		private readonly RectTransform _dChips;
		private readonly GoldButton _main;
		private readonly RectTransform _abandon;
		private readonly Image _abandonIcon;
		private readonly Sprite _rowOn, _rowHover, _frame;

		private Component _mp;
		private Transform _dlg;
		private ConfirmDialog _ask;
		private bool _on;
		private float _open, _stag, _ulW;
		private int _tab, _focus = -1;
		private float _ulX = -1f;
		private float _poll;
		private int _sig = int.MinValue, _detSig = int.MinValue;
		private string _lang;
		private float _ls = 1f;
		private bool _autoSel, _clearSel;
		private RowV _picked;
		private Vector3 _base;
		private readonly List<Component> _buf = new List<Component>(16);

		private MerchantView(StoreGui gui)
		{
			_gui = gui;
			_rowOn = Skin.Sliced(68, Styles.RowOn, -1);
			_rowHover = Skin.Sliced(68, Styles.RowHover, -1);
			_frame = Skin.Box(52, 52, Styles.SlotHas, 0);

			_root = Ui.Node(gui.transform, "LanlaNia_Merchant");
			_root.anchorMax = _root.anchorMin = new Vector2(0.5f, 0.5f);
			_root.pivot = new Vector2(0f, 1f);
			_root.sizeDelta = new Vector2(W, H);
			_group = Ui.Group(_root);
			_group.blocksRaycasts = true;
			_group.interactable = true;
			Ui.Panel(_root, Skin.Sliced(64, Styles.Panel, -1), Styles.Panel, true);

			Image catcher = Ui.Img(_root, null, Palette.Clear);
			catcher.raycastTarget = true;
			_root.gameObject.AddComponent<UIInputHandler>();

			TextStyle eb = TextStyle.SemiBold(12, Palette.Brass, 3f);
			TextStyle tl = TextStyle.Display(30, Palette.Gold, 7f);
			_eyebrow = Ui.Label(_root, "e", eb, 0f, Pad, Pad + eb.Baseline(1.3f), 380f, TextAlignmentOptions.TopLeft);
			_eyebrow.fontStyle = FontStyles.UpperCase;
			_title = Ui.Label(_root, "t", tl, 0f, Pad, Pad + eb.Size * 1.3f + 4f + tl.Baseline(1.1f), 460f, TextAlignmentOptions.TopLeft);
			_title.overflowMode = TextOverflowModes.Ellipsis;
			TextStyle ts = TextStyle.Body(13, Palette.Hex(0x9fc3d8));
			_timer = Ui.Label(_root, "tm", ts, 1f, -Pad, 30f + ts.Baseline(1.3f), 240f, TextAlignmentOptions.TopRight);

			TextStyle tb = TextStyle.SemiBold(15, Palette.Linen, 1f);
			TextStyle tbCount = TextStyle.SemiBold(11, Palette.Brass, 0f);
			for (int i = 0; i < 4; i++)
			{
				Tab T = new Tab();
				T.Root = Ui.TL(_root, "tab" + i, Pad, 102f, 120f, 38f);
				Image thit = Ui.Img(T.Root, null, Palette.Clear);
				thit.raycastTarget = true;
				T.Label = Ui.Label(T.Root, "l", tb, 0f, 0f, (38f - tb.Size * 1.3f) * 0.5f + tb.Baseline(1.3f), 220f, TextAlignmentOptions.TopLeft);
				T.Count = Ui.Label(T.Root, "c", tbCount, 0f, 0f, 4f + tbCount.Baseline(1.3f), 40f, TextAlignmentOptions.TopLeft);
				int idx = i;
				UIInputHandler h = T.Root.gameObject.AddComponent<UIInputHandler>();
				Tab tt = T;
				h.m_onPointerEnter = doV => { tt.Hover = true; };
				h.m_onPointerExit = doV => { tt.Hover = false; };
				h.m_onLeftClick = doV => SetTab(idx);
				_tabs[i] = T;
			}

			// A hairline under the tabs, and the underline that follows the current one.
			Ui.Img(Ui.TL(_root, "rule", Pad, 142f, W - Pad * 2f, 1f), Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white);
			_ul = Ui.TL(_root, "ul", Pad, 140f, 40f, 3f);
			Ui.Img(_ul, Skin.Sliced(3, new BoxStyle(1.5f, Palette.Gold, Palette.Clear, 0f), -1), Color.white).type = Image.Type.Sliced;

			// The wares column and the card, each its own panel so the catalogue reads as a surface and the detail as another.
			Ui.Skinned(Ui.TL(_root, "lbox", Pad - 4f, 152f, ListW + 8f, BodyH + 12f), Skin.Sliced(40, new BoxStyle(10f, new Color(0f, 0f, 0f, 0.26f), Palette.Rgba(0xd6, 0xb2, 0x6e, 0.1f), 1f), -1), 0, true);
			_list = new ScrollBox(_root, "list", ListW - 10f, BodyH, 144f);
			_list.Place(Pad, BodyTop, ListW - 10f, BodyH, 6f);

			float rx = Pad + ListW + 18f;
			Ui.Skinned(Ui.TL(_root, "dbox", rx, 152f, DetW, BodyH + 12f), Skin.Sliced(40, new BoxStyle(10f, new Color(0f, 0f, 0f, 0.2f), Palette.Rgba(0xd6, 0xb2, 0x6e, 0.08f), 1f), -1), 0, true);
			_detIn = Ui.TL(_root, "detIn", 0f, 0f, W, H);
			_dFrame = Ui.Img(Ui.TL(_detIn, "df", rx + 16f, 170f, RowStep, RowStep), _frame, Color.white);
			_dFrame.raycastTarget = false;
			_dRar = Ui.Img(Ui.TL(_detIn, "dr", rx + 17f, 171f, 70f, 70f), Slot.RarSprite(70, 0), Color.white);
			_dRar.raycastTarget = false; _dRar.enabled = false;
			_dRing = Ui.Img(Ui.TL(_detIn, "drg", rx + 16f, 170f, RowStep, RowStep), RingSprite(), Color.white);
			_dRing.type = Image.Type.Sliced; _dRing.raycastTarget = false; _dRing.enabled = false;
			_dIcon = Ui.Img(Ui.TL(_detIn, "di", rx + Pad, 180f, 52f, 52f), null, Color.white);
			_dIcon.preserveAspect = true;
			_dIcon.raycastTarget = false;
			TextStyle nm = TextStyle.Medium(18, Palette.Parchment);
			_dName = Ui.Label(_detIn, "dn", nm, 0f, rx + 102f, 170f + nm.Baseline(1.2f), DetW - 118f, TextAlignmentOptions.TopLeft);
			_dName.richText = true;
			_dName.textWrappingMode = TextWrappingModes.Normal;
			_dName.rectTransform.sizeDelta = new Vector2(DetW - 118f, 50f);
			_dChips = Ui.TL(_detIn, "dch", rx + 102f, 216f, DetW - 118f, Pad);
			for (int i = 0; i < 4; i++) _dChipPool[i] = MakeChip(_dChips, i);

			_detail = new ScrollBox(_detIn, "det", DetW - 32f, 200f, 40f);
			_detail.Place(rx + 16f, 256f, DetW - 32f, 200f, 6f);
			TextStyle bd = TextStyle.Body(14, Palette.Linen);
			_dBody = Ui.Label(_detail.Content, "b", bd, 0f, 0f, bd.Baseline(1.4f), DetW - 32f, TextAlignmentOptions.TopLeft);
			_dBody.richText = true;
			_dBody.textWrappingMode = TextWrappingModes.Normal;
			TextStyle bn = TextStyle.Body(12, Palette.Hex(0x8c8070));
			_dNote = Ui.Label(_root, "dnote", bn, 0f, rx + 16f, 462f + bn.Baseline(1.3f), DetW - 32f, TextAlignmentOptions.TopLeft);
			_dNote.textWrappingMode = TextWrappingModes.Normal;
			_dNote.rectTransform.sizeDelta = new Vector2(DetW - 32f, 24f);

			_main = new GoldButton(_root, "main", DetW - 32f, MainClick, 48, false, null);
			_main.Root.anchoredPosition = new Vector2(rx + 16f, -500f);
			// The abandon control: a trash mark, shown on the bounty tab only.
			_abandon = Ui.TL(_root, "ab", rx + DetW - 16f - 48f, 500f, 48f, 48f);
			Image ab = Ui.Img(_abandon, Skin.Sliced(48, MerchantKit.Abandon, -1), Color.white);
			ab.type = Image.Type.Sliced;
			ab.raycastTarget = true;
			_abandonIcon = Ui.Icon(_abandon, "i", Icons.Get("trash"), Palette.Hex(0xe2675c), 0.5f, 0.5f, 0f, 0f, 22);
			_abandon.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = doV => AbandonClick();

			// The wallet, along the foot.
			float wy = H - 76f;
			for (int i = 0; i < 4; i++) _wallet[i] = MakeChip(Ui.TL(_root, "w" + i, Pad, wy, 110f, 28f), i, true);

			_empty = Ui.Label(_list.Content, "empty", TextStyle.Body(14, Palette.Hex(0x8c8070)), 0f, 8f, 8f, ListW - 30f, TextAlignmentOptions.TopLeft);
			_empty.textWrappingMode = TextWrappingModes.Normal;

			// The success card, in the detail's place after a buy. Built after everything it stands over so it paints above and
			// takes the clicks.
			_succ = new SuccessCard(_root, rx, 152f, DetW, BodyH + 12f, MainClick, CanBuyAgain);

			_root.gameObject.SetActive(false);
		}

		// A sliced outline ring, shared by the rows and the detail card.
		internal static Sprite RingSprite()
		{
			return _ringSprite ?? (_ringSprite = Skin.Sliced(24, new BoxStyle(9f, Palette.Clear, Color.white, 1.5f), 0));
		}

		// Rarity by the look the player chose: a tinted gradient or an outline ring.
		internal static void Rarity(Image grad, Image ring, bool on, Color c)
		{
			bool outline = Plugin.RarityLook.Value == Plugin.RarityStyle.Outline;
			grad.enabled = on && !outline;
			ring.enabled = on && outline;
			if (on)
			{
				grad.color = new Color(c.r, c.g, c.b, Slot.RarAlpha);
				ring.color = new Color(c.r, c.g, c.b, 0.85f);
			}
		}

		private Chip MakeChip(RectTransform host, int i, bool wallet = false)
		{
			Chip C = new Chip();
			float sz = wallet ? 28f : 24f;
			C.Root = wallet ? host : Ui.TL(host, "c" + i, 0f, 0f, 60f, sz);
			C.Icon = Ui.Icon(C.Root, "i", null, Color.white, 0f, 0.5f, 0f, 0f, wallet ? Pad : 20f);
			C.Icon.preserveAspect = true;
			TextStyle ts = wallet ? TextStyle.Bold(18, Palette.Gold) : TextStyle.SemiBold(14, Palette.Gold, 0f);
			C.Text = Ui.Label(C.Root, "t", ts, 0f, wallet ? 32f : Pad, (sz - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f), 90f, TextAlignmentOptions.TopLeft);
			return C;
		}

		// Epic Loot's success screen, when it belongs to the panel behind this window, shows as the window's own card instead.
		public static bool OnSuccessShow(Component __instance, ItemDrop.ItemData item)
		{
			// Returning true lets Epic Loot show its own success screen; false takes it over.
			// Success screens under any other parent pass through.
			if (_view == null || !_view._on || !__instance || !__instance.transform.parent || !__instance.transform.parent.GetComponent(Mer.PanelT)) return true;
			_view._succ.Show(item);
			return false;
		}

		// Keeps the panel hidden while this window owns the screen.
		public static void OnPanelEnable(Component __instance)
		{
			// A gamepad leaves the panel visible, matching Tick, which never shows the window
			// while a gamepad is active.
			if (!_failed && Plugin.Active && Plugin.OverrideEpicMerchant.Value && !ZInput.IsGamepadActive()) Mer.Hide(__instance, true);
		}

		// Per frame from the store: keyboard takes the window, a gamepad hands it back to the stock screen. Returns the window's
		// root while it shows, null otherwise.
		public static RectTransform Tick(StoreGui gui, Transform mp, bool storeOpen)
		{
			if (_failed || Mer.PanelT == null) return null;
			bool active = Plugin.Active && Plugin.OverrideEpicMerchant.Value;
			// A destroyed root, from a scene or store rebuild, drops the view so the next tick
			// builds a fresh one.
			if (_view != null && !_view._root) _view = null;
			if (_view == null)
			{
				// The window is only built once the override is on and a panel transform exists.
				if (!active || !mp) return null; // nothing to build for
				try { _view = new MerchantView(gui); }
				catch (Exception ex)
				{
					// A failed build is not retried; every later tick returns null at once and the
					// stock panel stays.
					_failed = true;
					Plugin.Log.LogWarning("LanlaNia: the Epic Loot trader window could not be built, the original panel stays: " + ex);
					Mer.Hide(mp.GetComponent(Mer.PanelT), false);
					return null;
				}
			}
			bool want = active && storeOpen && mp && mp.gameObject.activeInHierarchy && !ZInput.IsGamepadActive();
			// Update can throw on a panel whose fields are missing or renamed, so the whole
			// per-frame step is guarded.
			try { _view.Update(want, mp, active); }
			catch (Exception ex)
			{
				// Fail closed: hand the panel back, and the stock screen stays from here on.
				_failed = true;
				Plugin.Log.LogWarning("LanlaNia: the Epic Loot trader window stopped, the original panel is back: " + ex);
				if (mp) Mer.Hide(mp.GetComponent(Mer.PanelT), false);
				_view._root.gameObject.SetActive(false);
				_view._on = false;
				return null;
			}
			// The root is still returned while fading out after _on drops, so the caller keeps
			// placing it until alpha reaches zero.
			return (_view._on || _view._group.alpha > 0f) ? _view._root : null;
		}

		// Whether the window is up.
		public static bool Showing => _view != null && _view._on;

		// Places the window's top-left corner; the open animation slides it in from below.
		public static void Place(RectTransform root, Vector3 topLeft)
		{
			if (_view == null || _view._root != root) return;
			_view._base = topLeft;
			// The scale is read at placement and reused by every later Apply call until Place runs
			// again.
			_view._ls = root.lossyScale.y;
			_view.Apply();
		}

		private void Apply()
		{
			// Ease-out cubic: _open 0.5 gives p = 1 - 0.125 = 0.875, so the window sits 0.125 of
			// its 16-unit drop below its base.
			float p = 1f - (1f - _open) * (1f - _open) * (1f - _open);
			// The drop is scaled by the root's lossy scale so it reads as 16 units on screen at
			// any HUD or store scale.
			Vector3 pos = _base + new Vector3(0f, -(1f - p) * 16f * _ls, 0f);
			if (_root.position != pos) _root.position = pos;
		}

		// Lazily filled, not cached once empty: the store can open with its five panels not built yet.
		private bool Panels()
		{
			// Five is the panel count the tabs index into: TabPanels reaches indices 0 to 4.
			if (_panels.Count == 5) return true;
			// A partial read is thrown away so a later call rebuilds the list from scratch rather
			// than appending.
			_panels.Clear();
			if (!(Mer.Raw(_mp, "Panels") is IEnumerable e)) return false;
			foreach (object p in e) _panels.Add(p);
			// Fewer than five panels reports false, and Update then keeps the window closed for
			// that frame.
			return _panels.Count == 5;
		}

		// Epic Loot's abandon-bounty box: asked through the shared dialog when styled dialogs are on, otherwise the box itself is
		// lifted above the window.
		private void RaiseDialog()
		{
			// The dialog is looked up once per panel; Update clears _dlg when the panel changes so
			// the new build's dialog is found.
			if (!_dlg) _dlg = _mp ? _mp.transform.Find("AbandonBountyDialog") : null; // a new panel build brings a fresh dialog
			// A closed box also closes any confirm dialog still open from it.
			if (!_dlg || !_dlg.gameObject.activeSelf) { DropAsk(); return; }
			if (Plugin.Styled && Prefs.Dialogs.Active)
			{
				AskOwn();
				return;
			}
			CanvasGroup g = _dlg.GetComponent<CanvasGroup>();
			// The box is only made visible again when it reads fully hidden, which restores it
			// after AskOwn hid it and styled dialogs were later turned off.
			if (g && g.alpha == 0f) { g.alpha = 1f; g.blocksRaycasts = true; g.interactable = true; }

			// A child canvas sorted above the window, with a raycaster so the box takes its own clicks.
			Canvas c = _dlg.GetComponent<Canvas>();
			// A Canvas added at runtime takes the root canvas's pixels-per-unit so sliced sprites
			// in the box keep their look.
			if (!c) { c = _dlg.gameObject.AddComponent<Canvas>(); c.referencePixelsPerUnit = c.rootCanvas.referencePixelsPerUnit; }
			// Both fields are checked first so the canvas is not dirtied every frame.
			if (!c.overrideSorting || c.sortingOrder != DialogOrder) { c.overrideSorting = true; c.sortingOrder = DialogOrder; }
			// Without a raycaster of its own, an override-sorted canvas would show above the
			// window but take no clicks.
			if (!_dlg.GetComponent<GraphicRaycaster>()) _dlg.gameObject.AddComponent<GraphicRaycaster>();
		}

		// The prompt as the shared confirm dialog, answering through the box's own buttons.
		private void AskOwn()
		{
			// Hidden while the modal runs.
			CanvasGroup g = _dlg.GetComponent<CanvasGroup>() ?? _dlg.gameObject.AddComponent<CanvasGroup>();
			// The box stays active while hidden, so RaiseDialog keeps treating it as open and the
			// confirm dialog stays in step with it.
			if (g.alpha != 0f) { g.alpha = 0f; g.blocksRaycasts = false; g.interactable = false; }
			// One confirm dialog per opening of the box; DropAsk clears _ask once the box closes.
			if (_ask != null) return; // already asking
			// Title and wording come off the box as the game filled it: the first label outside the bounty info and the buttons
			// is the title, the other labels and the bounty's own text make the message.
			Transform info = _dlg.Find("BountyInfo");
			Transform yes = _dlg.Find("YesButton");
			Transform no = _dlg.Find("NoButton");
			Button yb = yes ? yes.GetComponent<Button>() : null;
			Button nb = no ? no.GetComponent<Button>() : null;
			string title = null, body = null;
			// Only active graphics are read, so the labels the game hid for this prompt are left
			// out.
			Graphic[] gs = _dlg.GetComponentsInChildren<Graphic>(false);
			for (int i = 0; i < gs.Length; i++)
			{
				Transform t = gs[i].transform;
				// Labels under the bounty info or either button are skipped: the bounty text is
				// added on its own below and the button texts become the answer labels.
				if ((info && t.IsChildOf(info)) || (yes && t.IsChildOf(yes)) || (no && t.IsChildOf(no))) continue;
				string s = Plain(gs[i]);
				if (string.IsNullOrEmpty(s)) continue;
				if (title == null) title = s;
				else body = body == null ? s : body + "\n" + s;
			}
			// The bounty text is looked for as a TextMeshPro label first, then as a legacy Text.
			string bounty = info ? Plain(info.GetComponentInChildren<TMP_Text>(false)) ?? Plain(info.GetComponentInChildren<Text>(false)) : null;
			if (!string.IsNullOrEmpty(bounty)) body = body == null ? bounty : body + "\n\n" + bounty;
			// The answers invoke the box's own buttons, so Epic Loot runs its own abandon or
			// cancel; a missing button makes that answer do nothing.
			_ask = Dialogs.Confirm(title ?? "", body ?? "",
				() => { if (yb) yb.onClick.Invoke(); },
				() => { if (nb) nb.onClick.Invoke(); },
				Plain(yes ? yes.GetComponentInChildren<TMP_Text>(true) : null),
				Plain(no ? no.GetComponentInChildren<TMP_Text>(true) : null));
		}

		// A label's trimmed text, or null when it has none.
		private static string Plain(Component c)
		{
			string s = c is TMP_Text tmp ? tmp.text : (c is Text t ? t.text : null);
			return string.IsNullOrEmpty(s) ? null : s.Trim();
		}

		private void DropAsk()
		{
			if (_ask == null) return;
			if (_ask.IsOpen) _ask.Close();
			_ask = null;
		}

		private void Update(bool want, Transform mp, bool ours)
		{
			// The first update after a store or world change points the bindings at the new panel: the window outlives both.
			if (mp && (_mp == null || _mp.transform != mp)) { _mp = mp.GetComponent(Mer.PanelT); _dlg = null; _panels.Clear(); }
			// Until all five panels exist the window stays shut and the panel is left as it is.
			if (want && (!_mp || !Panels())) want = false;
			if (want) RaiseDialog(); else DropAsk();
			// When the window no longer owns the panel, hand it back.
			if (!ours && _mp) { Mer.Hide(_mp, false); _mp = null; }
			if (want != _on)
			{
				_on = want;
				if (want)
				{
					_root.gameObject.SetActive(true);
					Mer.Hide(_mp, true);
					// Each opening starts on the first tab with no focus, and with both signatures
					// forced stale so the first poll rebuilds everything.
					_open = 0f; _stag = 0f; _tab = 0; _focus = -1; _sig = int.MinValue; _detSig = int.MinValue; _lang = null;
					// _autoSel and _clearSel make the first Detail pass drop selections left in
					// the panel and pick the first row.
					_autoSel = true; _clearSel = true; _picked = null; _succ.Cut(); _ulX = -1f;
					for (int i = 0; i < _rows.Count; i++) _rows[i].Hover = false;
					for (int i = 0; i < 4; i++) _tabs[i].Hover = false;
					Tooltip.Attach(_gui.transform);
				}
				else if (_mp) Mer.Hide(_mp, false);
			}

			// The frame step is capped at 0.05 s so a hitch does not skip the open or close
			// animation.
			float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
			if (!_on)
			{
				if (_group.alpha > 0f)
				{
					// Closing takes about 1/7 s from full, at 7 units per second.
					_open = Mathf.MoveTowards(_open, 0f, dt * 7f);
					_group.alpha = _open;
					float fs = Scale() * (0.97f + 0.03f * _open);
					_root.localScale = new Vector3(fs, fs, 1f);
					// The root is only deactivated once the fade ends, so it fades out rather than
					// vanishing.
					if (_open <= 0f) _root.gameObject.SetActive(false);
				}
				_group.blocksRaycasts = false;
				return;
			}
			_group.blocksRaycasts = true;
			if (_open < 1f)
			{
				// Opening takes 0.28 s from 0 to 1.
				_open = Mathf.MoveTowards(_open, 1f, dt / 0.28f);
				float p = 1f - (1f - _open) * (1f - _open) * (1f - _open);
				// Alpha runs ahead of the motion: at _open 0.5, p = 0.875, alpha = min(1, 1.225) =
				// 1.
				_group.alpha = Mathf.Clamp01(p * 1.4f);
			}
			float ease = 1f - (1f - _open) * (1f - _open) * (1f - _open);
			float fo = Scale() * (0.94f + 0.06f * ease);
			if (_root.localScale.x != fo) _root.localScale = new Vector3(fo, fo, 1f);
			// _stag is capped at 2 s, well past the row fade-in: row 50 starts at 1.0 s and is
			// full by 1.16 s.
			if (_stag < 2f) _stag += dt;
			if (_lang != Loc.Stamp) { _lang = Loc.Stamp; Relocalize(); }
			// The panel is read every 0.1 s rather than every frame; OnRow and MainClick set _poll
			// to 0 to force a read on the next frame.
			_poll -= Time.unscaledDeltaTime;
			if (_poll <= 0f)
			{
				_poll = 0.1f;
				int s = Signature();
				if (s != _sig) { _sig = s; Rebuild(); }
				Wallet(); Timer(); Detail();
			}
			TickTabs(dt);
			PaintRows();
			_succ.Tick(dt, _root);
			_list.Tick(_root);
			_detail.Tick(_root);
		}

		/// <summary>
		/// The window's scale is the product of the HUD scale, the store preference, Zoom and Fit;
		/// Fit is set from outside.
		/// </summary>
		public static float Scale() => HudRoot.Scale * Prefs.Store.Scale * Zoom * Fit;

		// Language can change while the window is up, so the labels and the measured tab widths are re-laid on change.
		private void Relocalize()
		{
			Trader tr = TraderRef(_gui);
			_eyebrow.text = tr ? StoreView.TraderName(tr) : "";
			float x = Pad;
			for (int i = 0; i < 4; i++)
			{
				Tab T = _tabs[i];
				T.Label.text = Localization.instance.Localize(TabKeys[i]);
				float w = Mathf.Ceil(Ui.Measure(T.Label, T.Label.text).x);
				T.W = w;
				T.Count.rectTransform.anchoredPosition = new Vector2(w + 4f, T.Count.rectTransform.anchoredPosition.y);
				T.Root.sizeDelta = new Vector2(w + 32f, 38f);
				T.Root.anchoredPosition = new Vector2(x, -102f);
				// Each tab takes its label width plus 36: the 32 of the hit box plus a 4 gap
				// before the next.
				x += w + 36f;
			}
			// Clearing the signature forces a rebuild, since header rows and names read localized
			// text.
			_sig = int.MinValue;
		}

		private void SetTab(int i)
		{
			// Clicking the current tab does nothing, so the selection and scroll position stay.
			if (i == _tab) return;
			_tab = i;
			_succ.Hide();
			_focus = -1;
			_autoSel = true;
			// A selection left from the last visit to this tab is cleared before the automatic pick.
			_clearSel = true;
			_picked = null;
			_sig = int.MinValue;
			_detSig = int.MinValue;
			_stag = 0f;
			_list.ScrollTop();
			// The signature is taken now, so the next poll sees no change and does not rebuild a
			// second time.
			_sig = Signature();
			Rebuild();
			Detail();
			Click.Play();
		}

		// A panel's active elements in visible order, from its List.
		private List<Component> Elems(int panel)
		{
			_buf.Clear();
			RectTransform list = Mer.Get<RectTransform>(_panels[panel], "List");
			if (!list) return _buf;
			// Panels 0 and 1 hold buy elements, 2 holds map elements and 3 and 4 hold bounty
			// elements, the same split TabPanels uses.
			Type t = panel == 0 || panel == 1 ? Mer.BuyT : panel == 2 ? Mer.MapT : Mer.BountyT;
			for (int i = 0; i < list.childCount; i++)
			{
				Transform c = list.GetChild(i);
				// Only children active themselves are taken; pooled elements the panel deactivated
				// are skipped.
				if (!c.gameObject.activeSelf) continue;
				Component e = c.GetComponent(t);
				if (e) _buf.Add(e);
			}
			return _buf;
		}

		// What the rows are built from; polling it keeps the list in step with rerolls, purchases and completions.
		private int Signature()
		{
			// Tab and language go into the hash so a switch rebuilds even when two tabs list the
			// same elements.
			int s = _tab * 17 + Loc.Stamp.GetHashCode();
			int[] ps = TabPanels[_tab];
			for (int p = 0; p < ps.Length; p++)
			{
				s = s * 31 + ps[p];
				foreach (Component e in Elems(ps[p]))
				{
					s = s * 31 + e.GetInstanceID();
					s = s * 31 + Mer.Str(e, "NameText").GetHashCode();
					s = s * 31 + Mer.Str(e, "CoinsCostText").GetHashCode();
					// Both flags go in as one 0 to 3 value, so each pair of states hashes
					// differently.
					s = s * 31 + ((Mer.Flag(e, "CanAfford") ? 1 : 0) + (Mer.Flag(e, "AlreadyPurchased") ? 2 : 0));
					Text nt = Mer.Get<Text>(e, "NameText");
					// Text colours are hashed because FillRow reads affordability and rarity off
					// them.
					if (nt) s = s * 31 + nt.color.GetHashCode();
					Text ct = Mer.Get<Text>(e, "CoinsCostText");
					if (ct) s = s * 31 + ct.color.GetHashCode();
				}
			}
			return s;
		}

		private RowV RowAt(int i)
		{
			if (i < _rows.Count)
			{
				RowV V0 = _rows[i];
				// Rows are pooled: a row hidden by an earlier rebuild is shown again and refilled
				// rather than rebuilt.
				if (!V0.Root.gameObject.activeSelf) V0.Root.gameObject.SetActive(true);
				return V0;
			}
			RowV R = new RowV();
			float w = 320f; // ListW minus the scroll content's own inset
			// New rows are placed by index here, but Rebuild always moves them to their real
			// offset afterwards.
			R.Root = Ui.TL(_list.Content, "r" + i, 0f, i * RowStep, w, RowH);
			R.Group = R.Root.gameObject.AddComponent<CanvasGroup>();
			R.Bg = Ui.Img(Ui.Stretch(R.Root, "bg", 0f), _rowOn, Color.white);
			R.Bg.type = Image.Type.Sliced;
			R.Bg.enabled = false;
			Image hit = Ui.Img(R.Root, null, Palette.Clear);
			hit.raycastTarget = true;
			R.Frame = Ui.Img(Ui.TL(R.Root, "fr", 8f, 8f, 52f, 52f), _frame, Color.white);
			R.Frame.raycastTarget = false;
			R.Rar = Ui.Img(Ui.TL(R.Root, "rar", 9f, 9f, 50f, 50f), Slot.RarSprite(50, 0), Color.white);
			R.Rar.raycastTarget = false; R.Rar.enabled = false;
			R.Ring = Ui.Img(Ui.TL(R.Root, "ring", 8f, 8f, 52f, 52f), RingSprite(), Color.white);
			R.Ring.type = Image.Type.Sliced; R.Ring.raycastTarget = false; R.Ring.enabled = false;
			R.Icon = Ui.Img(Ui.TL(R.Root, "i", 16f, 16f, 36f, 36f), null, Color.white);
			R.Icon.preserveAspect = true;
			R.Icon.raycastTarget = false;
			TextStyle nm = TextStyle.Medium(16, Palette.Parchment);
			R.Name = Ui.Label(R.Root, "n", nm, 0f, 70f, 9f + nm.Baseline(1.3f), w - 70f - 10f, TextAlignmentOptions.TopLeft);
			R.Name.overflowMode = TextOverflowModes.Ellipsis;
			R.Name.richText = true;
			TextStyle st = TextStyle.SemiBold(12, Palette.Brass, 1f);
			R.State = Ui.Label(R.Root, "st", st, 1f, -12f, 9f + nm.Baseline(1.3f), 110f, TextAlignmentOptions.TopRight);
			for (int k = 0; k < 4; k++)
			{
				Chip C = new Chip();
				C.Root = Ui.TL(R.Root, "c" + k, 70f, 38f, 60f, 22f);
				C.Icon = Ui.Icon(C.Root, "i", null, Color.white, 0f, 0.5f, 0f, 0f, 18f);
				C.Icon.preserveAspect = true;
				TextStyle ct = TextStyle.SemiBold(13, Palette.Gold, 0f);
				C.Text = Ui.Label(C.Root, "t", ct, 0f, 22f, (22f - ct.Size * 1.3f) * 0.5f + ct.Baseline(1.3f), 60f, TextAlignmentOptions.TopLeft);
				R.Chips[k] = C;
			}
			UIInputHandler h = R.Root.gameObject.AddComponent<UIInputHandler>();
			RowV rr = R;
			h.m_onPointerEnter = doV => { rr.Hover = true; };
			h.m_onPointerExit = doV => { rr.Hover = false; };
			h.m_onLeftClick = doV => OnRow(rr);
			_rows.Add(R);
			return R;
		}

		private void Rebuild()
		{
			float y = 0f;
			int n = 0;
			int[] ps = TabPanels[_tab];
			bool any = false;
			for (int pi = 0; pi < ps.Length; pi++)
			{
				int p = ps[pi];
				// Only tabs with more than one panel, the bounties tab, get a header row before
				// each panel.
				if (ps.Length > 1)
				{
					RowV H = RowAt(n);
					H.Index = n++; H.Header = true; H.Elem = null; H.Panel = p;
					H.Root.anchoredPosition = new Vector2(0f, -y);
					// A header is Pad (26) high but advances y by 30, leaving a 4 gap like the one
					// between wares rows.
					H.Root.sizeDelta = new Vector2(ListW - 10f, Pad);
					H.Icon.enabled = false; H.Rar.enabled = false; H.Ring.enabled = false;
					H.Frame.enabled = false;
					H.Bg.enabled = false;
					H.State.text = "";
					// The header text comes from the panel's own Header object; an empty label
					// comes out when it is missing.
					H.Name.text = Mer.LabelOf(Mer.Get<Transform>(_panels[p], "Header") ? Mer.Get<Transform>(_panels[p], "Header").gameObject : null);
					H.Name.color = Palette.Brass;
					H.Name.fontStyle = FontStyles.UpperCase;
					H.Name.rectTransform.anchoredPosition = new Vector2(6f, -5f);
					for (int k = 0; k < 4; k++) H.Chips[k].Root.gameObject.SetActive(false);
					// A header advances y by 30; each ware advances it by RowStep, 72.
					y += 30f;
				}
				foreach (Component e in Elems(p))
				{
					any = true;
					RowV R = RowAt(n);
					R.Index = n++;
					FillRow(R, e, p);
					R.Root.anchoredPosition = new Vector2(0f, -y);
					y += RowStep;
				}
			}
			// Rows left over from a longer list are hidden, not destroyed, so RowAt can reuse
			// them.
			for (int i = n; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
			// The last row's 4 gap is taken off: three wares give 3 × 72 − 4 = 212.
			_list.SetContentHeight(Mathf.Max(0f, y - 4f));
			_empty.gameObject.SetActive(!any);
			_empty.text = "";
			// Tab badges: how many wares each offers, hidden at zero.
			for (int i = 0; i < 4; i++)
			{
				int c = 0;
				int[] tps = TabPanels[i];
				for (int pi = 0; pi < tps.Length; pi++)
					foreach (Component e in Elems(tps[pi])) c++;
				// The badges count across every tab on each rebuild, so other tabs' counts stay
				// current too.
				_tabs[i].Count.text = c > 0 ? c.ToString() : "";
			}
			// A rebuild can put different elements under the same row objects, so the detail is
			// re-read.
			_detSig = int.MinValue;
		}

		private void FillRow(RowV r, Component e, int panel)
		{
			r.Header = false;
			// Rows are pooled, so a former header row must get its frame and upright font style
			// back here.
			r.Frame.enabled = true; // header rows hide theirs; every other row wears it
			r.Elem = e;
			r.Sel = Mer.Get<GameObject>(e, "SelectedBackground");
			r.Panel = panel;
			r.Kind = e.GetType() == Mer.BuyT ? 0 : e.GetType() == Mer.MapT ? 1 : 2;
			r.Root.sizeDelta = new Vector2(ListW - 10f, RowH);
			r.Name.fontStyle = FontStyles.Normal;
			TextStyle nm = TextStyle.Medium(16, Palette.Parchment);
			// The name offset is made up for the font ascent so it lines up with the label placed
			// in RowAt.
			r.Name.rectTransform.anchoredPosition = new Vector2(70f, -(9f + nm.Baseline(1.3f) - nm.Asc * nm.Size));

			// The element's own icon and name.
			Image ic = Mer.Get<Image>(e, "Icon");
			r.Icon.enabled = true;
			r.Icon.sprite = ic ? ic.sprite : null;
			Text nt = Mer.Get<Text>(e, "NameText");
			r.Name.text = nt ? nt.text : "";
			bool afford = true;
			// Wares read affordability off their greyed cost, and rarity off the tint of their own MagicBG.
			if (r.Kind == 0)
			{
				Text ct = Mer.Get<Text>(e, "CoinsCostText");
				// A cost printed in grey is read as unaffordable; a ware with no cost label counts
				// as affordable.
				afford = !ct || ct.color != Color.grey;
				Image bg = Mer.Get<Image>(e, "MagicBG");
				// Rarity only shows on affordable wares with a visible, non-transparent MagicBG.
				r.RarOn = bg && bg.enabled && afford && bg.color.a > 0f;
				r.RarColor = bg ? bg.color : Palette.Clear;
			}
			else r.RarOn = false;
			Rarity(r.Rar, r.Ring, r.RarOn, r.RarColor);
			// Maps take affordability from their flags, and an already bought map counts as
			// unaffordable.
			if (r.Kind == 1) afford = Mer.Flag(e, "CanAfford") && !Mer.Flag(e, "AlreadyPurchased");
			r.Afford = afford;
			// Bounties are never dimmed, since they have no price to afford.
			r.Icon.color = afford || r.Kind == 2 ? Color.white : new Color(1f, 1f, 1f, 0.45f);
			r.Name.color = afford || r.Kind == 2 ? Palette.Parchment : Palette.Hex(0x8c8070);

			int n = 0;
			if (r.Kind == 0)
			{
				n = Chips(r.Chips, n, e, "CoinsCostText", 0, afford);
				n = Chips(r.Chips, n, e, "ForestTokenCostText", 1, afford);
				n = Chips(r.Chips, n, e, "IronBountyTokenCostText", 2, afford);
				n = Chips(r.Chips, n, e, "GoldBountyTokenCostText", 3, afford);
				r.State.text = "";
			}
			else if (r.Kind == 1)
			{
				bool done = Mer.Flag(e, "AlreadyPurchased");
				// A bought map shows its purchased label in place of a cost.
				n = done ? 0 : Chips(r.Chips, n, e, "CoinsCostText", 0, afford);
				r.State.text = done ? Mer.LabelOf(Mer.Get<GameObject>(e, "PurchasedLabel")) : "";
				r.State.color = Palette.Moss;
			}
			else
			{
				n = Chips(r.Chips, n, e, "RewardTextCoin", 0, true);
				// Chip icon slots 2 and 3 are iron and gold tokens; bounties have no forest
				// reward, so slot 1 is not used.
				n = Chips(r.Chips, n, e, "RewardTextIron", 2, true);
				n = Chips(r.Chips, n, e, "RewardTextGold", 3, true);
				GameObject done = Mer.Get<GameObject>(e, "CompleteLabel");
				GameObject live = Mer.Get<GameObject>(e, "InProgressLabel");
				r.State.text = done && done.activeSelf ? Mer.LabelOf(done) : (live && live.activeSelf) ? Mer.LabelOf(live) : "";
				r.State.color = (done && done.activeSelf) ? Palette.Moss : Palette.Hex(0x7fd0e0);
			}
			for (int k = n; k < 4; k++) r.Chips[k].Root.gameObject.SetActive(false);
		}

		private int Chips(Chip[] chips, int n, Component e, string field, int coin, bool afford)
		{
			Text t = Mer.Get<Text>(e, field);
			// A cost whose parent holder is hidden gets no chip; at most four chips fit in a row.
			if (!t || !t.transform.parent || !t.transform.parent.gameObject.activeSelf || n >= chips.Length) return n;
			Chip C = chips[n];
			C.Root.gameObject.SetActive(true);
			C.Icon.sprite = Mer.Coin(coin);
			C.Icon.color = afford ? Color.white : new Color(1f, 1f, 1f, 0.45f);
			C.Text.text = t.text;
			C.Text.color = afford ? Palette.Gold : Palette.Hex(0xb0705f);
			float w = Mathf.Ceil(Ui.Measure(C.Text, t.text).x);
			C.Text.rectTransform.sizeDelta = new Vector2(w + 4f, C.Text.rectTransform.sizeDelta.y);
			C.Root.sizeDelta = new Vector2(Pad + w, 22f);
			float x = 70f;
			// Chips sit left to right from x 70, each after the earlier ones' widths plus a 10
			// gap.
			for (int i = 0; i < n; i++) x += chips[i].Root.sizeDelta.x + 10f;
			C.Root.anchoredPosition = new Vector2(x, -38f);
			return n + 1;
		}

		// A row click presses the element's own button, which selects it in the panel.
		private void OnRow(RowV r)
		{
			if (r.Header || !r.Elem) return;
			_succ.Hide();
			_focus = r.Panel;
			_picked = r;
			Button b = Mer.Get<Button>(r.Elem, "Button");
			// The element's button does the selecting, so the panel's own state stays the source
			// of truth.
			if (b) b.onClick.Invoke();
			_detSig = int.MinValue;
			// _poll at 0 makes the next frame read the new selection instead of waiting up to 0.1
			// s.
			_poll = 0f;
			Click.Play();
		}

		private bool IsSelected(RowV r)
		{
			// Selected while the element's SelectedBackground shows.
			return !r.Header && r.Elem && r.Sel != null && r.Sel.activeSelf;
		}

		private void PaintRows()
		{
			// Rows fade in staggered after a rebuild; the background shows the selected or hovered state.
			for (int i = 0; i < _rows.Count; i++)
			{
				RowV r = _rows[i];
				if (!r.Root.gameObject.activeSelf) continue;
				// Each row starts 0.02 s after the one above and fades over 0.16 s; row 5 begins
				// at 0.1 s.
				float t = Mathf.Clamp01((_stag - r.Index * 0.02f) / 0.16f);
				float want = 1f - (1f - t) * (1f - t);
				if (r.Group.alpha != want) r.Group.alpha = want;
				if (r.Header) { if (r.Bg.enabled) r.Bg.enabled = false; }
				else
				{
					Sprite s = IsSelected(r) ? _rowOn : (r.Hover ? _rowHover : null);
					if (s == null) { if (r.Bg.enabled) r.Bg.enabled = false; }
					else { if (r.Bg.sprite != s) r.Bg.sprite = s; if (!r.Bg.enabled) r.Bg.enabled = true; }
				}
			}
		}

		private void TickTabs(float dt)
		{
			for (int i = 0; i < 4; i++)
			{
				Tab T = _tabs[i];
				// Hover brings an idle tab a bit over halfway to gold; the current tab goes all
				// the way.
				float want = i == _tab ? 1f : (T.Hover ? 0.55f : 0f);
				// The tab colour moves at 10 per second, so a full change takes 0.1 s.
				T.On = Mathf.MoveTowards(T.On, want, dt * 10f);
				Color c = Color.Lerp(Palette.Linen, Palette.Gold, T.On);
				if (T.Label.color != c) T.Label.color = c;
			}
			Tab cur = _tabs[_tab];
			float tx = cur.Root.anchoredPosition.x, tw = cur.W;
			// A negative _ulX, set on opening, snaps the underline into place instead of sliding
			// it in from the left.
			if (_ulX < 0f) { _ulX = tx; _ulW = tw; }
			else { float k = 1f - Mathf.Exp(-dt * 16f); _ulX = Mathf.Lerp(_ulX, tx, k); _ulW = Mathf.Lerp(_ulW, tw, k); }
			_ul.anchoredPosition = new Vector2(_ulX, -140f);
			_ul.sizeDelta = new Vector2(_ulW, 3f);
		}

		private void Timer()
		{
			// The tab's first panel's own refresh countdown.
			Text t = Mer.Get<Text>(_panels[TabPanels[_tab][0]], "RefreshTime");
			string s = t ? t.text : "";
			_timer.text = s;
			_title.text = Localization.instance.Localize(TabKeys[_tab]);
		}

		private void Wallet()
		{
			string[] keys = WalletKeys;
			float x = Pad;
			for (int i = 0; i < 4; i++)
			{
				Chip C = _wallet[i];
				Text t = Mer.Get<Text>(_mp, keys[i]);
				// A missing counter reads as "0", which hides every counter except coins.
				string v = t ? t.text : "0";
				// Every counter after coins hides while it reads 0 or nothing.
				if (i > 0 && (v == "0" || v.Length == 0)) { C.Root.gameObject.SetActive(false); continue; }
				C.Root.gameObject.SetActive(true);
				C.Icon.sprite = Mer.Coin(i);
				C.Text.text = v;
				float w = Mathf.Ceil(Ui.Measure(C.Text, v).x);
				C.Root.sizeDelta = new Vector2(38f + w, 28f);
				C.Text.rectTransform.sizeDelta = new Vector2(w + 6f, C.Text.rectTransform.sizeDelta.y);
				C.Root.anchoredPosition = new Vector2(x, C.Root.anchoredPosition.y);
				// Wallet chips are laid left to right: icon room of 38, the text width, then an 18
				// gap.
				x += 38f + w + 18f;
			}
		}

		// The selected row, preferring the panel last clicked.
		private RowV Selected()
		{
			RowV first = null;
			for (int i = 0; i < _rows.Count; i++)
			{
				RowV r = _rows[i];
				if (!r.Root.gameObject.activeSelf || r.Header || !IsSelected(r)) continue;
				// With no focus set, the first selected row wins; otherwise the first selected row
				// in the focused panel, and the first selected row anywhere as a fallback.
				if (_focus < 0 || r.Panel == _focus) return r;
				first = first ?? r;
			}
			return first;
		}

		private void ClearStale()
		{
			for (int i = 0; i < _rows.Count; i++)
			{
				RowV r = _rows[i];
				// The panel keeps selection flags across tab switches and openings; they are
				// cleared so the auto-pick starts from nothing.
				if (r.Sel && r.Sel.activeSelf) r.Sel.SetActive(false);
			}
		}

		// When several rows of one panel show as selected, the latest picked one wins and the others go dark.
		private RowV Unstale(RowV sel)
		{
			if (sel == null) return null;
			// The last picked row only wins when it is still shown, still selected and in the same
			// panel.
			RowV latest = _picked != null && _picked.Panel == sel.Panel && _picked.Root.gameObject.activeSelf && IsSelected(_picked) ? _picked : sel;
			for (int i = 0; i < _rows.Count; i++)
			{
				RowV r = _rows[i];
				if (ReferenceEquals(r, latest) || r.Panel != latest.Panel || !r.Root.gameObject.activeSelf || !IsSelected(r)) continue;
				r.Sel.SetActive(false);
			}
			return latest;
		}

		// The selected item's detail: icon, name, description from its tooltip, costs, and the panel's main button's label and
		// state on ours.
		private void Detail()
		{
			// The clearing waits until rows exist, since the first Detail call can run before any
			// rebuild.
			if (_clearSel && _rows.Count > 0)
			{
				_clearSel = false;
				ClearStale(); // before Selected() reads the flags
			}
			RowV a = Unstale(Selected());
			if (a == null && _autoSel) // nothing selected on this tab: pick the first row
			{
				// The auto-pick runs once per tab visit, so a selection the panel later clears is
				// not picked again.
				_autoSel = false;
				for (int i = 0; i < _rows.Count; i++)
				{
					RowV r = _rows[i];
					if (!r.Root.gameObject.activeSelf || r.Header || !r.Elem) continue;
					OnRow(r);
					a = Selected();
					break;
				}
			}
			// With nothing selected, the tab's first panel supplies the main button.
			int panel = a != null ? a.Panel : TabPanels[_tab][0];
			Button main = Mer.Get<Button>(_panels[panel], "MainButton");
			string mainText = Mer.Label(main);

			int sig = 17;
			if (a != null && a.Elem)
			{
				sig = a.Elem.GetInstanceID();
				sig = sig * 31 + Mer.Str(a.Elem, "NameText").GetHashCode();
				sig = sig * 31 + (a.Afford ? 1 : 0);
				UITooltip tt0 = Mer.Get<UITooltip>(a.Elem, "Tooltip");
				if (tt0) sig = sig * 31 + (tt0.m_text ?? "").GetHashCode();
			}
			// The main button's label is in the signature so a label change alone redraws the
			// card.
			sig = sig * 31 + mainText.GetHashCode();
			if (sig != _detSig)
			{
				_detSig = sig;
				if (a == null || !a.Elem)
				{
					_dIcon.enabled = false; _dRar.enabled = false; _dRing.enabled = false; _dFrame.enabled = false;
					_dName.text = ""; _dBody.text = "";
					for (int k = 0; k < 4; k++) _dChipPool[k].Root.gameObject.SetActive(false);
				}
				else
				{
					Component e = a.Elem;
					Image ic = Mer.Get<Image>(e, "Icon");
					_dFrame.enabled = true;
					_dIcon.enabled = true;
					_dIcon.sprite = ic ? ic.sprite : null;
					_dIcon.color = a.Afford || a.Kind == 2 ? Color.white : new Color(1f, 1f, 1f, 0.5f);
					Rarity(_dRar, _dRing, a.RarOn, a.RarColor);
					_dName.text = a.Name.text;
					UITooltip tt = Mer.Get<UITooltip>(e, "Tooltip");
					// The description is the element's tooltip text, localized here; no tooltip
					// leaves the body empty.
					string body = Localization.instance.Localize(tt ? tt.m_text ?? "" : "");
					_dBody.text = body;
					float h = Ui.Measure(_dBody, body, DetW - 32f, 0f).y;
					_dBody.rectTransform.sizeDelta = new Vector2(DetW - 32f, h + 6f);
					_detail.SetContentHeight(h + 12f);
					_detail.ScrollTop();
					int n = 0;
					for (int k = 0; k < 4; k++)
					{
						Chip S = a.Chips[k];
						Chip C = _dChipPool[k];
						// The card copies the row's chips as they stand, so costs and dimming
						// match the list.
						if (!S.Root.gameObject.activeSelf) { C.Root.gameObject.SetActive(false); continue; }
						C.Root.gameObject.SetActive(true);
						C.Icon.sprite = S.Icon.sprite;
						C.Icon.color = S.Icon.color;
						C.Text.text = S.Text.text;
						C.Text.color = S.Text.color;
						float w = Mathf.Ceil(Ui.Measure(C.Text, C.Text.text).x);
						C.Text.rectTransform.sizeDelta = new Vector2(w + 4f, C.Text.rectTransform.sizeDelta.y);
						C.Root.sizeDelta = new Vector2(30f + w, 24f);
						float x = 0f;
						for (int i = 0; i < n; i++) x += _dChipPool[i].Root.sizeDelta.x + 12f;
						C.Root.anchoredPosition = new Vector2(x, 0f);
						n++;
					}
				}
				_main.SetLabel(mainText);
			}
			// Live every poll: interactability moves without the signature.
			_main.SetEnabled(main && main.interactable);

			// The bounty panel's abandon button, shown beside the main button.
			Button ab = panel == 4 ? Mer.Get<Button>(_panels[4], "AbandonButton") : null;
			bool abVis = panel == 4 && ab;
			if (_abandon.gameObject.activeSelf != abVis) _abandon.gameObject.SetActive(abVis);
			if (abVis)
			{
				float want = ((Selectable)ab).interactable ? 1f : 0.4f;
				if (_abandonIcon.color.a != want) _abandonIcon.color = new Color(_abandonIcon.color.r, _abandonIcon.color.g, _abandonIcon.color.b, want);
			}
			// The main button narrows to 270 to make room for the 48-wide abandon box beside it.
			float gw = abVis ? 270f : DetW - 32f;
			if (_main.Root.sizeDelta.x != gw) _main.SetWidth(gw);

			// The main button's own tooltip, shown while it cannot be pressed.
			string req = "";
			UITooltip mt = main ? main.GetComponent<UITooltip>() : null;
			// The tooltip only shows as a requirement note while the button cannot be pressed.
			if (mt && !string.IsNullOrEmpty(mt.m_text) && !main.interactable) req = Localization.instance.Localize(mt.m_text);
			if (_dNote.text != req) _dNote.text = req;
		}

		private void MainClick()
		{
			RowV a = Selected();
			int panel = a != null ? a.Panel : TabPanels[_tab][0];
			Mer.Press(Mer.Get<Button>(_panels[panel], "MainButton"));
			// A buy changes stock and wallet, so the list and detail are forced stale and re-read
			// next frame.
			_sig = int.MinValue; _detSig = int.MinValue; _poll = 0f;
		}

		// Whether the success card may offer another buy: a selected affordable ware whose main button is live.
		private bool CanBuyAgain()
		{
			RowV a = Selected();
			// Headers and unaffordable rows never offer a repeat buy.
			if (a == null || a.Header || !a.Afford) return false;
			Button b = Mer.Get<Button>(_panels[a.Panel], "MainButton");
			return b && b.interactable && b.gameObject.activeInHierarchy;
		}

		// The panel's own abandon control, with its own confirmation untouched.
		private void AbandonClick()
		{
			Mer.Press(Mer.Get<Button>(_panels[4], "AbandonButton"));
			// Abandoning changes the bounty list, so both signatures are cleared; the poll timer
			// is left to run.
			_sig = int.MinValue; _detSig = int.MinValue;
		}
	}
}
