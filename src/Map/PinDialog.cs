/*
 * Builds and runs a map dialog that creates a new pin or edits an existing one, with a name field,
 * ten icon buttons, nine colour swatches, a compass switch and Save/Cancel. Open_ (or Edit, which
 * wraps it) loads _pos, _selected, _color and _edit, then shows the panel and a ghost preview
 * drawn at the pin's spot. While the dialog is open, Tick must run every frame: it moves the panel
 * beside the ghost, advances the switch and turns Return/Escape into Save or Close. Save either
 * changes the pin held in _edit and its per-position extras in MapPins, or adds a new pin through
 * the minimap, then Close hides everything and clears _edit.
 */
using System;

using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using static LanlaNia.Components.Ui;
using static LanlaNia.Core.Palette;
using static LanlaNia.Theme.TextStyles;

namespace LanlaNia.Map
{
public sealed class PinDialog
{
	// The map's own add-pin dialog, reskinned. Name field, ten icons, a
	// colour, Save/Cancel, and the pin drops on the cursor while it's open.

	private const float W = 270f;
	/// <summary>
	/// PadY is also the gap Place leaves between the ghost and the panel.
	/// </summary>
	private const float PadX = 16f, PadY = 14f;

	// What each of the ten icons places. The four customs ride on Icon3 pins.
	static readonly Minimap.PinType[] Types = {
		Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
		Minimap.PinType.Icon3, Minimap.PinType.Icon4, Minimap.PinType.Icon3,
		Minimap.PinType.Icon3, Minimap.PinType.Icon3, Minimap.PinType.Icon3,
		Minimap.PinType.Boss,
	};
	/// <summary>
	/// Parallel to Types, and an icon is the (Types[i], Customs[i]) pair: Icon3 with custom 0 maps
	/// to index 3, Icon3 with custom 2 to index 6.
	/// </summary>
	static readonly int[] Customs = { 0, 0, 0, 0, 0, 1, 2, 3, 4, 0 };
	const int Count = 10;

	readonly MapView _view;
	readonly RectTransform _root, _panel;
	readonly TextMeshProUGUI _title, _dist;
	readonly SearchBox _name;
	readonly RectTransform[] _icons = new RectTransform[Count];
	readonly Image[] _iconBg  = new Image[Count];
	readonly Image[] _iconImg = new Image[Count];
	readonly bool[]  _hover   = new bool[Count];
	readonly Tip[]   _tips    = new Tip[Count];
	readonly Sprite _tool, _toolHover, _toolOn;
	readonly RectTransform[] _swatch = new RectTransform[9];
	/// <summary>
	/// Indexed like Types and used both for the button sprites and for the ghost's sprite.
	/// </summary>
	static readonly string[] IconNames = {
		"flame", "house", "hammer", "dot", "portal", "ore", "bag", "alert", "ship", "stag",
	};
	readonly Image[] _swatchRing = new Image[9];
	readonly Tip[]   _swatchTips = new Tip[9];
	/// <summary>
	/// Zero is the default colour (gold ghost, dark swatch with a dot); 1–8 index
	/// MapPins.PinColors.
	/// </summary>
	int _color;
	readonly SwitchBox _compass;
	readonly TextMeshProUGUI _compassLabel;
	readonly GoldButton _save, _cancel;
	readonly RectTransform _ghost;
	readonly Image _ghostIcon;
	Vector3 _pos;
	/// <summary>
	/// Non-null only while an existing pin is being edited, and Save branches on it.
	/// </summary>
	Minimap.PinData _edit;
	int _selected;
	bool _open;
	public bool Open => _open;
	public bool  Typing => _open && _name.Focused;

	/// <summary>
	/// The last localisation stamp seen, so fixed labels are only re-set when the language changes.
	/// </summary>
	string _lang;
	PadScope _pad;

	public PinDialog(RectTransform root, MapView view)
	{
		_view = view;
		_root = root;

		// The pin as it will be, drawn where it will drop.
		_ghost = Center(root, "ghost", 0, 0, 32, 32);
		// The circle sprite carries the style's padding, so the image grows by Pad on each side to
		// keep the visible disc 32 px.
		Img(_ghost,
			Skin.Circle(32, Styles.PinGhost, -1),
			Color.white).rectTransform.sizeDelta =
			new Vector2(32 + Styles.PinGhost.Pad * 2, 32 + Styles.PinGhost.Pad * 2);
		_ghostIcon = Icon(_ghost, "i", null, Gold, .5f, .5f, 0, 0, 17);
		_ghostIcon.preserveAspect = true;

		_panel = TL(root, "pindlg", 0, 0, W, 190);
		Panel(_panel, Skin.Sliced(64, Styles.Panel, -1), Styles.Panel, false);
		Img(Stretch(_panel, "inner", -5), Skin.Sliced(48, Styles.PanelInner, -1), Color.white).type =
			Image.Type.Sliced;
		Img(_panel, null, Clear).raycastTarget = true;

		var t = MapTitle;
		_title = Label(_panel, "t", t, 0, PadX, PadY + t.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
		var d = Legend;
		// Right-aligned; the offset centres the legend's 1.3× line against the title's by adding
		// half the difference of the two line heights.
		_dist = Label(_panel, "d", d, 1, -PadX, PadY + (t.Size * 1.3f - d.Size * 1.3f) * .5f + d.Baseline(1.3f), 100, TextAlignmentOptions.TopRight);
		_dist.fontSize = 11;

		_name = new SearchBox(_panel, "name", W - PadX * 2, null) { Sticky = true };
		_name.Root.anchoredPosition = new Vector2(PadX, -(PadY + t.Size * 1.3f + 10));

		_tool      = Skin.Sliced(36, Styles.Tool, -1);
		_toolHover = Skin.Sliced(36, Styles.ToolHover, -1);
		_toolOn    = Skin.Sliced(36, Styles.ToolOn, -1);

		// The icon grid starts below the title line, a 10 px gap, the 32 px name field and another
		// 10 px gap.
		float gy = PadY + t.Size * 1.3f + 10 + 32 + 10;
		for (int i = 0; i < Count; i++)
		{
			int idx = i;
			_tips[i] = new Tip();
			// Two rows of five, 50.5 px apart across and 42 px down; icon 7 lands at row 1, column
			// 2, i.e. PadX + 101, gy + 42.
			int row = i / 5, col = i % 5;
			var b = TL(_panel, "ic" + i, PadX + col * 50.5f, gy + row * 42, 36, 36);
			_iconBg[i] = Skinned(b, _tool, Styles.ToolOn.Pad, true);
			Img(b, null, Clear).raycastTarget = true;
			var h = b.gameObject.AddComponent<UIInputHandler>();
			h.m_onPointerEnter = _ => { _hover[idx] = true; Paint(idx); };
			h.m_onPointerExit  = _ => { _hover[idx] = false; Paint(idx); };
			// All icons repaint because the previously selected one must lose its "on" sprite.
			h.m_onLeftClick = _ => { _selected = idx; PaintAll(); UpdateGhost(); };
			Tooltip.Bind(h, b, () => Tips.Text(_tips[idx], MapPins.TypeName(Types[idx], Customs[idx]), null), false);
			_iconImg[i] = Icon(b, "i", Icons.Get(IconNames[i]), Brass, .5f, .5f, 0, 0, 18);
			_iconImg[i].preserveAspect = true;
			_icons[i] = b;
		}

		float y = gy + 2 * 42 + 2;
		// Spreads nine 20 px dots over the inner width: (270 − 32 − 180) / 8 = 7.25, so the last
		// dot ends at 16 + 8 × 27.25 + 20 = 254 = W − PadX.
		const float dd = 20; float spacing = (W - PadX * 2 - dd * 9) / 8;
		var dot  = Skin.Circle(20, new BoxStyle(10, Color.white, Clear, 0), -1);
		var dotOn = Skin.Circle(20, new BoxStyle(10, Rgba(18, 14, 11, .9f), Rgba(230, 199, 124, .7f), 1.5f), -1);
		var bezel = new BoxStyle(PadY, Clear, Color.white, 2);
		var bezelSkin = Skin.Circle(28, bezel, -1);
		for (int s = 0; s <= 8; s++)
		{
			int idx = s;
			var b = TL(_panel, "sw" + s, PadX + s * (dd + spacing), y, dd, dd);
			_swatchRing[s] = Img(Center(b, "ring", 0, 0, 28 + bezel.Pad * 2, 28 + bezel.Pad * 2), bezelSkin, Clear);
			// Swatch 0 is the default, drawn as a dark dot with a small marker icon; the others
			// are tinted with their pin colour.
			Img(Stretch(b, "dot", 0), s == 0 ? dotOn : dot, s == 0 ? Color.white : MapPins.PinColors[s]).raycastTarget = true;
			_swatchTips[s] = new Tip();
			if (s == 0) Icon(b, "i", Icons.Get("dot"), Parchment, .5f, .5f, 0, 0, 8).preserveAspect = true;
			var h = b.gameObject.AddComponent<UIInputHandler>();
			h.m_onLeftClick = _ => { _color = idx; PaintColors(); UpdateGhost(); };
			Tooltip.Bind(h, b, () => Tips.Text(_swatchTips[idx], Core.Loc.PinColorName(idx), null), false);
			_swatch[s] = b;
		}

		float cy = y + dd + 10;
		_compass = new SwitchBox(_panel, "cmp", null);
		Ui.Place(_compass.Root, 0, 1, PadX, -(cy + 2), 40, 22);
		var cl = Legend;
		_compassLabel = Label(_panel, "cmpl", cl, 0, PadX + 50, cy + (26 - cl.Size * 1.3f) * .5f + cl.Baseline(1.3f), W - PadX * 2 - 50, TextAlignmentOptions.TopLeft);
		_compassLabel.color = Linen;
		float by = cy + 26 + 8;
		// The confirm rides gold — the one touch that says yes here — cancel sinks.
		_save = new GoldButton(_panel, "save", 134, Save, 36, false, BtnSmall);
		_save.Root.anchoredPosition = new Vector2(PadX, -by);
		_cancel = new GoldButton(_panel, "cancel", 96, Close, 36, true, BtnSmallDark);
		_cancel.Root.anchoredPosition = new Vector2(PadX + 134 + 8, -by);

		// The panel height is the sum of the stacked rows plus bottom padding.
		_panel.sizeDelta = new Vector2(W, by + 36 + PadY + 2);
		_panel.gameObject.SetActive(false);
		_ghost.gameObject.SetActive(false);
	}

	void Paint(int i)
	{
		// Selection outranks hover when choosing the sprite.
		bool on = i == _selected;
		_iconBg[i].sprite = on ? _toolOn : _hover[i] ? _toolHover : _tool;
		_iconImg[i].color = on ? Parchment : Brass;
	}
	void PaintAll() { for (int i = 0; i < Count; i++) Paint(i); }
	void PaintColors()
	{
		for (int i = 0; i <= 8; i++)
			_swatchRing[i].color = i == _color ? Parchment : Clear;
	}

	void UpdateGhost()
	{
		_ghostIcon.sprite = Icons.Get(IconNames[_selected]);
		_ghostIcon.color = _color > 0 ? MapPins.PinColors[_color] : Gold;
	}

	/// <summary>
	/// Open_ resets the title, colour, compass and name, so the pin's own values are applied after
	/// it; _edit is set first so Open_ keeps it, since the positions match.
	/// </summary>
	public void Edit(Minimap.PinData pin, int custom)
	{
		_edit = pin;
		Open_(pin.m_pos, pin.m_type, custom);
		_name.SetText(Localization.instance.Localize(pin.m_name));
		_title.text = Core.Loc.EditPin;
		_color = MapPins.ColorOf(pin.m_pos);
		_compass.Set(MapPins.OnCompass(pin.m_pos), animate: false);
		PaintColors();
		UpdateGhost();
	}

	public void Open_(Vector3 pos, Minimap.PinType type, int custom)
	{
		// A stale edit target at another position is dropped, so opening at a new spot makes a new
		// pin.
		if (_edit != null && _edit.m_pos != pos) _edit = null;
		_pos = pos;
		_selected = 0;
		_color = 0;
		for (int i = 0; i < Count; i++)
			if (Types[i] == type && Customs[i] == custom) { _selected = i; break; }
		var lang = Core.Loc.Stamp;
		if (lang != _lang)
		{
			_lang = lang;
			_name.SetPlaceholder(Core.Loc.PinNamePh);
			_save.SetLabel(Core.Loc.SavePin);
			_cancel.SetLabel(Core.Loc.Cancel);
			_compassLabel.text = Core.Loc.PinCompass;
		}
		_compass.Set(false, animate: false);
		_title.text = Core.Loc.NewPin;
		var player = Player.m_localPlayer;
		// The distance is shown only when a local player exists.
		_dist.text = player ? Core.Loc.Dist(Utils.DistanceXZ(player.transform.position, pos)) : "";
		_name.Clear();
		_open = true;
		_panel.gameObject.SetActive(true);
		_ghost.gameObject.SetActive(true);
		PaintAll(); PaintColors(); UpdateGhost();
		Place();
		_name.Focus();
	}

	/// <summary>
	/// WorldToLocal gives coordinates relative to the root's centre; adding half the view size
	/// turns them into top-left offsets.
	/// </summary>
	void Place()
	{
		var lp = _view.WorldToLocal(_pos);
		_ghost.anchoredPosition = lp;
		var view = _root.rect.size;
		float ph = _panel.sizeDelta.y;

		float x = lp.x + view.x * .5f + PadY;
		// The panel prefers the right of the pin and flips left if it would cross a 24 px margin;
		// with a 1920 px view and lp.x = 800, x = 1774 overflows (1774 + 270 > 1896), so x becomes
		// 1476.
		if (x + W > view.x - 24) x = lp.x + view.x * .5f - PadY - W;
		if (x < 24) x = 24;
		float top = view.y * .5f - lp.y;
		float yy = top + PadY;
		// The same rule vertically: below the pin, flipped above on overflow, then clamped to 24.
		if (yy + ph > view.y - 24) yy = top - PadY - ph;
		if (yy < 24) yy = 24;
		_panel.anchoredPosition = new Vector2(x, -yy);
	}

	void Save()
	{
		if (!_open) return;
		var m = _view.Mm;
		// '$' and angle brackets would be read as localization and rich-text
		// markup when the name is shown, so they are blanked out.
		var typed = _name.Text.Trim().Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
		var type = Types[_selected];
		int custom = Customs[_selected];

		if (_edit != null)
		{
			var p = _edit;
			// The icon sprite is refetched only when the type actually changes.
			if (p.m_type != type) { p.m_type = type; p.m_icon = MapView.SpriteOf(m, type); }
			// The custom icon, colour and compass flag are stored per pin position.
			MapPins.SetCustom(Player.m_localPlayer, p.m_pos, custom);
			MapPins.SetColor(Player.m_localPlayer, p.m_pos, _color);
			MapPins.SetOnCompass(Player.m_localPlayer, p.m_pos, _compass.Value);
			if (p.m_name != typed)
			{
				p.m_name = typed;
				var n = p.m_NamePinData;
				// An empty name destroys the name label object, a new name creates label data, and
				// an existing label just gets its text updated.
				if (typed.Length == 0)
				{
					if (n != null && n.PinNameGameObject) UnityEngine.Object.Destroy(n.PinNameGameObject);
					p.m_NamePinData = null;
				}
				else if (n == null)
				{
					p.m_NamePinData = new Minimap.PinNameData(p);
				}
				else if (n.PinNameText)
				{
					n.PinNameText.text = Localization.instance.Localize(typed);
				}
			}
			MapPins.Invalidate(p);
			MapView.RequestPins(m);
		}
		else
		{
			var pin = m.AddPin(_pos, type, typed, save: true, isChecked: false, 0L, default);
			// A new pin only records a custom icon or colour when not the default; the compass
			// flag is always written.
			if (custom > 0) MapPins.SetCustom(Player.m_localPlayer, pin.m_pos, custom);
			if (_color > 0) MapPins.SetColor(Player.m_localPlayer, pin.m_pos, _color);
			MapPins.SetOnCompass(Player.m_localPlayer, pin.m_pos, _compass.Value);
		}
		Close();
	}

	public bool PadDrive()
	{
		// Releases the pad scope and reports false whenever the dialog is closed or the pad is
		// off; the scope is built once and reused, with Back wired to Close and Save as default
		// focus.
		if (!_open || !Core.Pad.On) { _pad?.Release(); return false; }
		_pad ??= new PadScope(_panel) { Back = Close };
		_pad.Default = _save.Root;
		_pad.Drive();
		return true;
	}
	public void Close()
	{
		// Safe to call repeatedly; a second call does nothing.
		if (!_open) return;
		_pad?.Release();
		_open = false;
		_edit = null;
		_name.Blur();
		_panel.gameObject.SetActive(false);
		_ghost.gameObject.SetActive(false);
	}

	// Return saves from anywhere in the dialog, Escape cancels.
	public void Tick()
	{
		if (!_open) return;
		Place();
		_compass.Tick();
		bool accept = false, cancel = false;
		CraftView.Probe = true;
		if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true)) accept = true;
		if (ZInput.GetKeyDown(KeyCode.Escape, true)) cancel = true;
		CraftView.Probe = false;

		// The name field ticks before the keys are acted on, and Escape wins if both keys are
		// pressed in the same frame.
		_name.Tick(true);
		if (cancel) { Close(); return; }
		if (accept) Save();
	}
}
}
