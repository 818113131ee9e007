/*
 * Watches the settings menu for unsaved changes and intercepts Back with a Save, Discard or Keep
 * prompt. Tick resets state when a new Settings instance appears, snapshots toggles, sliders,
 * dropdowns, input fields and key bindings on the second frame, and rescans every 32 frames for
 * new controls. A control counts only once it changed near recorded user input. OnBack asks Dirty
 * and, if needed, shows a prompt on its own overlay canvas with a frosted backdrop; Discard
 * re-enters OnBack with _bypass set so that call passes.
 */
namespace LanlaNia.Hud;

using System.Text;
using System.Collections.Generic;
using Components;
using Core;
using HarmonyLib;
using TMPro;
using Theme;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

public static class SettingsGuard {
	/// <summary>
	/// Baseline for one control: Base holds the numeric value, BaseS an input field's text, and
	/// Touched latches once a change coincides with user input.
	/// </summary>
	private sealed class Track {
		public Component C = null!;
		public float Base;
		public string? BaseS;
		public bool Touched;
	}

	private sealed class Entry {
		public RectTransform Root = null!;
		public TextMeshProUGUI Label = null!;
		public RectTransform Mark = null!;
	}

	/// <summary>
	/// Accessor for the private m_keys list of each keyboard and mouse settings panel.
	/// </summary>
	private static readonly AccessTools.FieldRef<Valheim.SettingsGui.KeyboardMouseSettings, List<Valheim.SettingsGui.KeySetting>> KeysRef =
		AccessTools.FieldRefAccess<Valheim.SettingsGui.KeyboardMouseSettings, List<Valheim.SettingsGui.KeySetting>>("m_keys");

	private static readonly List<Track> Tracks = new(128);
	/// <summary>
	/// Instance IDs of controls already tracked, so rescans attach each listener once.
	/// </summary>
	private static readonly HashSet<int> Seen = new();
	private static readonly StringBuilder Sb = new(1024);

	private static Settings? _settings;
	private static string? _keysBase;
	private static int _frames;
	private static bool _bypass;
	/// <summary>
	/// Starts far enough back that the two-frame window in Touch is closed before any input.
	/// </summary>
	private static int _inputFrame = -10;

	private static RectTransform _prompt = null!, _box = null!;
	private static GameObject _canvasGo = null!;
	private static RawImage _raw = null!;
	private static readonly Frost _frost = new();
	private static Transform? _rootCanvas;
	private static CanvasGroup _group = null!;
	private static TextMeshProUGUI _title = null!, _body = null!, _hint = null!;
	private static Entry[] _entries = null!;
	/// <summary>
	/// _k caches the applied box scale, -1 forcing a recompute; _anim is open progress from 0 to 1.
	/// </summary>
	private static float _k = -1f, _anim;
	private static bool _open;
	private static string? _lang;

	private const float BoxW = 620f, EntryH = 42f, Radius = 14f;

	private static bool UserInput() =>
		ZInput.GetMouseButton(0) || ZInput.GetMouseButtonUp(0) || ZInput.GetMouseButtonDown(0) ||
		ZInput.GetKeyDown(KeyCode.LeftArrow) || ZInput.GetKeyDown(KeyCode.RightArrow) ||
		ZInput.GetKeyDown(KeyCode.UpArrow) || ZInput.GetKeyDown(KeyCode.DownArrow) ||
		ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetKeyDown(KeyCode.Space) ||
		ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyDPadRight");

	/// <summary>
	/// Dropdowns yield their selected index; unknown types give 0.
	/// </summary>
	private static float Value(Component c) => c switch {
		Toggle t => t.isOn ? 1f : 0f,
		Slider s => s.value,
		TMP_Dropdown d => d.value,
		Dropdown d => d.value,
		_ => 0f
	};

	private static void Touch(Track t) {
		// Accepts input seen this frame or up to two frames earlier, via _inputFrame set in Tick;
		// once set, Touched stays true until reset.
		if (!t.Touched && (UserInput() || Time.frameCount - _inputFrame <= 2)) t.Touched = true;
	}

	/// <summary>
	/// Inactive children are included; each control's baseline is its value when first scanned, so
	/// one found on a later rescan compares against that later value.
	/// </summary>
	private static void Scan(Settings s) {
		foreach (var tg in s.GetComponentsInChildren<Toggle>(true))
			if (Seen.Add(tg.GetInstanceID())) {
				var t = Add(tg);
				tg.onValueChanged.AddListener(_ => Touch(t));
			}
		foreach (var sl in s.GetComponentsInChildren<Slider>(true))
			if (Seen.Add(sl.GetInstanceID())) {
				var t = Add(sl);
				sl.onValueChanged.AddListener(_ => Touch(t));
			}
		foreach (var dd in s.GetComponentsInChildren<TMP_Dropdown>(true))
			if (Seen.Add(dd.GetInstanceID())) {
				var t = Add(dd);
				dd.onValueChanged.AddListener(_ => Touch(t));
			}
		foreach (var dd in s.GetComponentsInChildren<Dropdown>(true))
			if (Seen.Add(dd.GetInstanceID())) {
				var t = Add(dd);
				dd.onValueChanged.AddListener(_ => Touch(t));
			}
		foreach (var f in s.GetComponentsInChildren<TMP_InputField>(true))
			if (Seen.Add(f.GetInstanceID())) {
				// Input fields compare text, so they skip Add's numeric baseline.
				var t = new Track { C = f, BaseS = f.text };
				Tracks.Add(t);
				f.onValueChanged.AddListener(_ => Touch(t));
			}
	}

	private static Track Add(Component c) {
		var t = new Track { C = c, Base = Value(c) };
		Tracks.Add(t);
		return t;
	}

	/// <summary>
	/// Joins each bound key string with '|' into one string that Dirty compares to the snapshot;
	/// returns empty when no Localization instance exists.
	/// </summary>
	private static string Keys(Settings s) {
		var loc = Localization.instance;
		if (loc == null) return "";
		Sb.Length = 0;
		foreach (var km in s.GetComponentsInChildren<Valheim.SettingsGui.KeyboardMouseSettings>(true)) {
			var list = KeysRef(km);
			if (list == null) continue;
			for (var i = 0; i < list.Count; i++) Sb.Append(loc.GetBoundKeyString(list[i].m_keyName, true)).Append('|');
		}
		return Sb.ToString();
	}

	/// <summary>
	/// A different Settings instance drops all tracked controls and the key snapshot and hides the
	/// prompt at once.
	/// </summary>
	private static void Reset(Settings s) {
		_settings = s;
		Tracks.Clear();
		Seen.Clear();
		_keysBase = null;
		_frames = 0;
		_bypass = false;
		Close(true);
	}

	public static void Tick(Settings s) {
		if (s != _settings) Reset(s);
		if (UserInput()) _inputFrame = Time.frameCount;

		_frames++;
		// Snapshot on frame 2; afterwards the mask rescans on frames 32, 64 and so on.
		if (_frames == 2) {
			Scan(s);
			_keysBase = Keys(s);
		} else if (_frames > 2 && (_frames & 31) == 0)
			Scan(s);

		if (_prompt) TickPrompt();
	}

	/// <summary>
	/// Ignored for any instance other than the current one; destroying the canvas makes the next
	/// Show rebuild it.
	/// </summary>
	public static void Forget(Settings s) {
		if (s != _settings) return;
		_settings = null;
		Tracks.Clear();
		Seen.Clear();
		_open = false;
		_frost.Release();
		if (_canvasGo) UnityEngine.Object.Destroy(_canvasGo);
		_canvasGo = null!;
		_prompt = null!;
	}

	private static bool Dirty(Settings s) {
		// Nothing counts as changed before the snapshot.
		if (_frames < 2) return false;
		for (var i = 0; i < Tracks.Count; i++) {
			var t = Tracks[i];
			// Untouched or destroyed controls are skipped.
			if (!t.Touched || !t.C) continue;
			if (t.C is TMP_InputField f) {
				if (f.text != t.BaseS) return true;
				continue;
			}
			if (Mathf.Abs(Value(t.C) - t.Base) > 0.0001f) return true;
		}
		// Key bindings are compared without any Touched check.
		return _keysBase != null && Keys(s) != _keysBase;
	}

	/// <summary>
	/// Returns true to let the back action go ahead and false when the prompt consumes it.
	/// </summary>
	public static bool OnBack(Settings s) {
		if (_bypass) {
			_bypass = false;
			return true;
		}
		// Back while the prompt is open acts as Keep: it starts the fade-out and stays in
		// settings.
		if (_open) {
			Close(false);
			return false;
		}
		if (!Plugin.Active || !Dirty(s)) return true;
		Show(s);
		return false;
	}

	private static void Show(Settings s) {
		if (!_prompt) Build(s);
		if (!_prompt) return;
		_canvasGo.SetActive(true);
		// Texts are refreshed only when the localization stamp has changed since the last fill.
		if (_lang != Core.Loc.Stamp) Relocalize();
		_open = true;
		_anim = 0f;
		_group.alpha = 0f;
		// The frost image stays hidden until TickPrompt resolves the capture.
		_raw.enabled = false;
		_frost.Request();
		for (var i = 0; i < _entries.Length; i++) Paint(_entries[i], false);
	}

	private static void Close(bool now) {
		_open = false;
		// Close(false) only clears _open so TickPrompt fades out and deactivates later;
		// Close(true) hides at once.
		if (!_prompt || !now) return;
		_anim = 0f;
		_canvasGo.SetActive(false);
		_frost.Release();
	}

	private static void Save() {
		var s = _settings;
		Close(true);
		if (s) s.OnOk();
	}

	private static void Discard() {
		var s = _settings;
		Close(true);
		if (!s) return;
		// The re-entrant OnBack sees _bypass and returns true once, skipping the dirty check.
		_bypass = true;
		s.OnBack();
	}

	private static void Paint(Entry e, bool hover) {
		e.Label.color = hover ? Palette.Gold : Palette.Parchment;
		e.Mark.gameObject.SetActive(hover);
	}

	private static void Relocalize() {
		_lang = Core.Loc.Stamp;
		_title.text = Core.Loc.UnsavedTitle;
		_body.text = Core.Loc.UnsavedBody;
		_entries[0].Label.text = Core.Loc.UnsavedSave;
		_entries[1].Label.text = Core.Loc.UnsavedDiscard;
		_entries[2].Label.text = Core.Loc.UnsavedKeep;
		_hint.text = "Esc · " + Core.Loc.UnsavedKeep;
		for (var i = 0; i < _entries.Length; i++) {
			var e = _entries[i];
			var tw = Ui.Measure(e.Label, e.Label.text).x;
			// The hover mark sits 18 units left of the centred label; a 200-wide label puts it at
			// x = -118.
			e.Mark.anchoredPosition = new Vector2(-tw * 0.5f - 18f, e.Mark.anchoredPosition.y);
		}
	}

	/// <summary>
	/// Lays the box out top-down with a running y whose final value becomes the box height; sort
	/// order 32000 puts the canvas above lower-ordered overlays.
	/// </summary>
	private static void Build(Settings s) {
		var sc = s.GetComponentInParent<Canvas>();
		_rootCanvas = sc ? sc.rootCanvas.transform : null;

		_canvasGo = new GameObject("LanlaNia_unsaved", typeof(RectTransform));
		Core.HotReload.Track(_canvasGo);
		var c = _canvasGo.AddComponent<Canvas>();
		c.renderMode = RenderMode.ScreenSpaceOverlay;
		c.sortingOrder = 32000;
		_canvasGo.AddComponent<GraphicRaycaster>();

		_prompt = Ui.Stretch(_canvasGo.transform, "root");
		_group = _prompt.gameObject.AddComponent<CanvasGroup>();

		var shade = Ui.Img(_prompt, null, Palette.Shade(0.25f));
		// The raycast-enabled shade covers the screen so clicks do not reach the settings
		// underneath.
		shade.raycastTarget = true;
		_prompt.gameObject.AddComponent<UIInputHandler>();

		_box = Ui.Center(_prompt, "box", 0, 0, BoxW, 320);
		var frame = Ui.Center(_box, "frame", 0, 0, 100, 100);
		var frameImg = Ui.Img(frame, null, Color.white);
		// The hidden-graphic mask clips the frost image to the rounded box shape.
		frame.gameObject.AddComponent<Mask>().showMaskGraphic = false;
		_raw = Ui.Center(frame, "frost", 0, 0, 100, 100).gameObject.AddComponent<RawImage>();
		_raw.raycastTarget = false;
		_raw.uvRect = Frost.Flip ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f);
		var tintImg = Ui.Img(Ui.Center(_box, "tint", 0, 0, 100, 100), null, Color.white);

		var title = TextStyle.Display(32f, Palette.Gold, 8f);
		var y = 30f;
		_title = Ui.Label(_box, "title", title, 0.5f, 0, y + title.Baseline(1.1f), BoxW, TextAlignmentOptions.Top);
		y += title.Size * 1.1f + 10f;

		var rule = Ui.TC(_box, "rule", 0, y, 260, 1);
		var lhalf = Ui.Node(rule, "l");
		lhalf.anchorMin = Vector2.zero;
		lhalf.anchorMax = new Vector2(0.5f, 1f);
		lhalf.offsetMin = lhalf.offsetMax = Vector2.zero;
		var rhalf = Ui.Node(rule, "r");
		rhalf.anchorMin = new Vector2(0.5f, 0f);
		rhalf.anchorMax = Vector2.one;
		rhalf.offsetMin = rhalf.offsetMax = Vector2.zero;
		Ui.Img(lhalf, Skin.HGradient(128, Palette.Clear, Palette.Brass75), Color.white);
		Ui.Img(rhalf, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
		var diamond = Ui.Place(Ui.Node(rule, "dia"), 0.5f, 0.5f, 0f, 0f, 6f, 6f);
		diamond.localRotation = Quaternion.Euler(0, 0, 45f);
		Ui.Img(diamond, null, Palette.Gold);
		y += 17f;

		var body = TextStyle.Body(15f, Palette.Linen);
		_body = Ui.Label(_box, "body", body, 0.5f, 0, y + body.Baseline(1.45f), 560f, TextAlignmentOptions.Top);
		_body.textWrappingMode = TextWrappingModes.Normal;
		// Reserves two lines of body text.
		y += body.Size * 1.45f * 2f + 12f;

		_entries = new Entry[3];
		var esz = TextStyle.Display(22f, Palette.Parchment, 6f);
		for (var i = 0; i < 3; i++) {
			var e = _entries[i] = new Entry();
			e.Root = Ui.TC(_box, "e" + i, 0, y, 420, EntryH);
			// Centres one text line vertically in the 42-unit row.
			var ty = (EntryH - esz.Size * 1.2f) * 0.5f + esz.Baseline(1.2f);
			e.Label = Ui.Label(e.Root, "t", esz, 0.5f, 0, ty, 420, TextAlignmentOptions.Top);
			e.Mark = Ui.Place(Ui.Node(e.Root, "mark"), 0.5f, 1f, 0f, -(ty - esz.Size * 0.34f), 7f, 7f);
			e.Mark.pivot = new Vector2(0.5f, 0.5f);
			e.Mark.localRotation = Quaternion.Euler(0, 0, 45f);
			Ui.Img(e.Mark, null, Palette.Gold);

			var hit = Ui.Img(e.Root, null, Palette.Clear);
			hit.raycastTarget = true;
			var row = e.Root.gameObject.AddComponent<UIInputHandler>();
			// Copies made so each click closure keeps its own row index and entry.
			var idx = i;
			var entry = e;
			row.m_onPointerEnter = _ => Paint(entry, true);
			row.m_onPointerExit = _ => Paint(entry, false);
			row.m_onLeftClick = _ => {
				// Row 0 saves, row 1 discards, row 2 keeps editing by fading the prompt out.
				if (idx == 0)
					Save();
				else if (idx == 1)
					Discard();
				else
					Close(false);
			};
			y += EntryH;
		}
		y += 12f;

		_hint = Ui.Label(_box, "hint", TextStyles.Legend, 0.5f, 0, y + TextStyles.Legend.Baseline(1.3f), BoxW, TextAlignmentOptions.Top);
		_hint.color = Palette.Rgba(169, 156, 134, 0.6f);
		y += TextStyles.Legend.Size * 1.3f + 28f;

		_box.sizeDelta = new Vector2(BoxW, y);
		var w = (int)BoxW;
		var h = (int)y;
		frame.sizeDelta = new Vector2(w, h);
		frameImg.sprite = Skin.Box(w, h, new BoxStyle(Radius, Color.white, Palette.Clear, 0f));
		tintImg.rectTransform.sizeDelta = new Vector2(w, h);
		tintImg.sprite = Skin.Box(w, h, new BoxStyle(Radius, Palette.Shade(0.32f), Palette.Shade(0.46f), Palette.Rgba(217, 183, 109, 0.45f), 1f));

		_canvasGo.SetActive(false);
		// Null stamp forces Relocalize on the first Show; -1 forces TickPrompt to apply the scale.
		_lang = null;
		_k = -1f;
	}

	private static void TickPrompt() {
		var scale = Hud.HudRoot.Scale * Core.Prefs.Menu.Scale;
		var parent = _prompt.lossyScale.x;
		if (parent > 0f) {
			var canvas = _rootCanvas ? _rootCanvas.lossyScale.x : parent;
			// Undoes the prompt's scale relative to the root canvas and applies HUD times menu
			// scale; e.g. scale 1.2 with canvas and prompt both 0.5 gives 1.2.
			var f = scale * canvas / parent;
			if (Mathf.Abs(_k - f) > 0.0001f) {
				_k = f;
				_box.localScale = new Vector3(f, f, 1f);
				// Dividing by f keeps the frost image screen-sized inside the scaled box.
				_raw.rectTransform.sizeDelta = _prompt.rect.size / f;
			}
		}

		if (_frost.Pending) {
			// Returns until the capture resolves, so the fade only starts once the frost texture
			// is set.
			if (!_frost.Resolve()) return;
			_raw.texture = _frost.Texture;
			_raw.enabled = true;
		}

		var target = _open ? 1f : 0f;
		if (_anim == target) return;
		// Opening runs at 6 per second, closing at 9.
		_anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (_open ? 6f : 9f));
		// Ease-out while opening, ease-in while closing; the box rises 10 units as it appears.
		var t = _open ? 1f - (1f - _anim) * (1f - _anim) : _anim * _anim;
		_group.alpha = t;
		_box.anchoredPosition = new Vector2(0f, -(1f - t) * 10f);
		// Holds the frost at the prompt's position so it stays aligned while the box moves.
		_raw.rectTransform.position = _prompt.position;

		if (!_open && _anim <= 0f) {
			_canvasGo.SetActive(false);
			_frost.Release();
		}
	}
}
