/*
 * Builds one modal dialog inside a panel and reuses its widgets for three modes: naming a new tag
 * (ShowAdd), confirming a delete (ShowDelete) and switching a piece's tags on or off (ShowFav).
 * The dialog has a click-to-close scrim, a title, a wrapping body, a text input, two buttons and a
 * pool of switch rows. Each Show method lays out the visible widgets from the top with a running y
 * offset, sizes the box from the final y, stores its callback and calls Show to set the mode and
 * restart the fade. Confirm and Cancel branch on the mode to pick the stored callback. Tick must
 * run every frame while the dialog is open.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
	/// <summary>One dialog serves the three build moments: create a tag, confirm a
	/// destructive delete, and pick which tags a hovered piece belongs to.</summary>
	public sealed class BuildTagDialog
	{
		/// <summary>
		/// Content width is W - 2 * Pad = 336; every label, input, row and full-width button uses
		/// it.
		/// </summary>
		const float W = 380f, Pad = 22f, BtnH = 40f, RowH = 34f;

		// 0 name, 1 delete, 2 toggles, -1 closed.
		int _mode = -1;

		readonly RectTransform _root, _box;
		readonly CanvasGroup _group;
		readonly TextMeshProUGUI _title, _body;
		readonly SearchBox _input;
		readonly GoldButton _ok, _cancel;

		readonly List<Row> _rows = new List<Row>(8);
		/// <summary>
		/// Keyed by row index. Each pooled switch looks up its handler here when clicked, so
		/// ShowFav can rebind a reused row without rebuilding its switch.
		/// </summary>
		readonly Dictionary<int, Action<bool>> _rowToggle = new Dictionary<int, Action<bool>>(8);

		Action<string> _onName;
		Action _onYes, _onRemove;
		float _anim;
		bool _valid;

		public bool Open => _mode >= 0;
		public RectTransform Box => _box;
		public bool Typing => _mode == 0 && _input.Focused;

		public BuildTagDialog(RectTransform panel)
		{
			_root = Ui.Stretch(panel, "tagdlg");
			_group = _root.gameObject.AddComponent<CanvasGroup>();

			var scrim = Ui.Img(_root, null, Palette.Shade(0.45f));
			scrim.raycastTarget = true;
			// Clicking the scrim outside the box closes the dialog without running any stored
			// callback.
			_root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick =
				_ => { Close(); };

			_box = Ui.Center(_root, "box", 0, 0, W, 200);
			// With the pivot on the top edge, Center raises the box by half its height so it sits
			// vertically centred. For example, h = 200 puts the top edge at +100.
			_box.pivot = new Vector2(0.5f, 1f);
			Ui.Panel(_box, Skin.Sliced(64, Styles.Panel), Styles.Panel);
			Ui.Img(_box, null, Palette.Clear).raycastTarget = true;
			// Unity sends a click to the nearest handler up the hierarchy, so this handler, hit
			// through the clear image, keeps clicks inside the box from reaching the scrim's close
			// handler.
			_box.gameObject.AddComponent<UIInputHandler>();

			var h = TextStyle.Display(20f, Palette.Gold, 5f);
			_title = Ui.Label(_box, "t", h, 0, Pad, Pad + h.Baseline(1.2f),
				W - 2 * Pad, TextAlignmentOptions.TopLeft);
			_body = Ui.Label(_box, "b", TextStyle.Body(14f, Palette.Linen),
				0, Pad, 0, W - 2 * Pad, TextAlignmentOptions.TopLeft);
			_body.textWrappingMode = TextWrappingModes.Normal;

			_input = new SearchBox(_box, "in", W - 2 * Pad, null);
			// Every edit re-runs Validate, so the OK button follows whether the typed name passes.
			_input.Changed += _ => Validate();

			_ok = new GoldButton(_box, "ok", 140f, Confirm);
			_cancel = new GoldButton(_box, "cancel", 140f, Cancel, 40, true, TextStyles.BtnDarkText);

			_root.gameObject.SetActive(false);
		}

		/// <summary>
		/// Moves the label so the top of its first line sits y below the box top, correcting by the
		/// baseline for line height lh minus the ascender. Returns y advanced by one line (Size *
		/// lh).
		/// </summary>
		static float Top(TextMeshProUGUI t, TextStyle s, float lh, float y)
		{
			t.rectTransform.anchoredPosition = new Vector2(t.rectTransform.anchoredPosition.x,
				-(y + s.Baseline(lh) - s.Asc * s.Size));
			return y + s.Size * lh;
		}

		void Show(int mode)
		{
			_mode = mode;
			_anim = 0f;
			_group.alpha = 0f;
			// Draws the dialog above the panel's other children.
			_root.SetAsLastSibling();
			_root.gameObject.SetActive(true);
		}

		/// <summary>
		/// When the text is null or empty, hides the body and returns y unchanged. Otherwise
		/// measures the wrapped height at content width and returns y advanced by at least one 1.35
		/// line plus 14 of spacing.
		/// </summary>
		float Body(string text, float y)
		{
			bool on = !string.IsNullOrEmpty(text);
			_body.gameObject.SetActive(on);
			if (!on)
				return y;
			_body.text = text;
			var s = TextStyle.Body(14f, Palette.Linen);
			float h = Ui.Measure(_body, text, W - 2 * Pad, 0).y;
			_body.rectTransform.sizeDelta = new Vector2(W - 2 * Pad, h + 4f);
			Top(_body, s, 1.35f, y);
			return y + Mathf.Max(h, s.Size * 1.35f) + 14f;
		}

		void Buttons(float y, string ok, bool cancel)
		{
			// With both buttons shown, each is (336 - 12) / 2 = 162 wide. Cancel sits at Pad and
			// OK at Pad + 174. A lone button spans the full 336.
			const float Each = (W - 2 * Pad - 12f) * 0.5f;
			_ok.Root.gameObject.SetActive(ok != null);
			_cancel.Root.gameObject.SetActive(cancel);
			if (ok != null)
			{
				_ok.SetLabel(ok);
				_ok.SetWidth(cancel ? Each : W - 2 * Pad);
				_ok.Root.anchoredPosition = new Vector2(cancel ? Pad + Each + 12f : Pad, -y);
			}
			if (cancel)
			{
				_cancel.SetLabel(Loc.Cancel);
				_cancel.SetWidth(ok != null ? Each : W - 2 * Pad);
				_cancel.Root.anchoredPosition = new Vector2(Pad, -y);
			}
		}

		void Center(float h)
		{
			_box.sizeDelta = new Vector2(W, h);
			_box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
			_box.anchoredPosition = new Vector2(0, h * 0.5f);
		}

		public void ShowAdd(Action<string> onName)
		{
			_onName = onName;
			HideRows();
			_title.text = Loc.TagAddTitle;

			float y = Pad + 34f;
			y = Body(Loc.TagAddBody, y);

			_input.Root.gameObject.SetActive(true);
			_input.Clear();
			_input.SetPlaceholder(Loc.TagNamePh);
			_input.Root.anchoredPosition = new Vector2(Pad, -y);
			y += BtnH + 10f;

			Buttons(y, Loc.TagCreate, true);
			Center(y + BtnH + Pad);
			Show(0);
			// Validate runs after Show(0), so the mode is set and OK starts disabled unless the
			// cleared text passes ValidateTagName.
			Validate();
			_input.Focus();
		}

		public void ShowDelete(string name, Action onYes)
		{
			_onYes = onYes;
			HideRows();
			_input.Root.gameObject.SetActive(false);
			_title.text = Loc.TagDeleteTitle;

			float y = Pad + 34f;
			y = Body(string.Format(Loc.TagDeleteBody, name), y) + 4f;

			Buttons(y, Loc.TagDelete, true);
			// OK is enabled here because an earlier name mode may have left it disabled.
			_ok.SetEnabled(true);
			Center(y + BtnH + Pad);
			Show(1);
		}

		/// <summary>
		/// Shows one row per tag, with the switch on when its index is in on, and off for every row
		/// when on is null. Extra pooled rows are hidden. The box is placed near a world point
		/// rather than centred.
		/// </summary>
		public void ShowFav(string pieceTitle, IList<string> tags, HashSet<int> on,
			Action<int, bool> onToggle, Action onRemove, Vector3 near)
		{
			_onRemove = onRemove;
			_input.Root.gameObject.SetActive(false);
			_title.text = pieceTitle;

			float y = Pad + 30f;
			y = Body(Loc.FavBody, y);

			for (int i = 0; i < tags.Count; i++)
			{
				var row = RowAt(i);
				// A per-iteration copy, so each closure reports its own index to onToggle.
				int k = i;
				row.Label.text = tags[i];
				row.Root.anchoredPosition = new Vector2(Pad, -y);
				row.Switch.Set(on != null && on.Contains(i), false);
				_rowToggle[i] = v => onToggle(k, v);
				y += RowH;
			}
			for (int i = tags.Count; i < _rows.Count; i++)
				_rows[i].Root.gameObject.SetActive(false);

			y += 12f;
			// Hides both buttons, then reuses the cancel button as a full-width remove button. In
			// this mode Cancel runs onRemove.
			Buttons(y, null, false);
			_cancel.Root.gameObject.SetActive(true);
			_cancel.SetLabel(Loc.FavRemove);
			_cancel.SetWidth(W - 2 * Pad);
			_cancel.Root.anchoredPosition = new Vector2(Pad, -y);
			float h = y + BtnH + Pad;

			_box.sizeDelta = new Vector2(W, h);
			_box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);

			// Near the cursor, fully on screen.
			var p = _root.InverseTransformPoint(near);
			var host = _root.rect;
			// Clamps the centre to keep 8 units clear of the left and right edges. Because the
			// pivot is at the top, yy is clamped so the bottom (yy - h) stays 8 above the host
			// bottom and the top stays 8 below the host top.
			float x = Mathf.Clamp(p.x, host.xMin + W * 0.5f + 8f, host.xMax - W * 0.5f - 8f);
			float yy = Mathf.Clamp(p.y - 20f, host.yMin + h + 8f, host.yMax - 8f);
			_box.anchoredPosition = new Vector2(x, yy);

			Show(2);
		}

		/// <summary>
		/// Returns pooled row i, reactivating it if hidden, or builds a new row. Its only caller
		/// asks for indices in order from 0, so a new row always lands at index _rows.Count.
		/// </summary>
		Row RowAt(int i)
		{
			if (i < _rows.Count)
			{
				if (!_rows[i].Root.gameObject.activeSelf)
					_rows[i].Root.gameObject.SetActive(true);
				return _rows[i];
			}
			var row = new Row();
			const float TagW = W - 2 * Pad;
			row.Root = Ui.TL(_box, "r" + i, Pad, 0, TagW, RowH);
			var s = TextStyle.Medium(15f, Palette.Parchment);
			row.Label = Ui.Label(row.Root, "l", s, 0, 0,
				(RowH - s.Size * 1.3f) * 0.5f + s.Baseline(1.3f), TagW - 52f, TextAlignmentOptions.TopLeft);
			row.Label.overflowMode = TextOverflowModes.Ellipsis;
			int idx = i;
			row.Switch = new SwitchBox(row.Root, "sw",
				v => { if (_rowToggle.TryGetValue(idx, out var f)) f(v); });
			Ui.Place(row.Switch.Root, 1f, 0.5f, 0, 0, BtnH, Pad);
			_rows.Add(row);
			return row;
		}

		void HideRows()
		{
			for (int i = 0; i < _rows.Count; i++)
				if (_rows[i].Root.gameObject.activeSelf)
					_rows[i].Root.gameObject.SetActive(false);
		}

		sealed class Row
		{ public RectTransform Root; public TextMeshProUGUI Label; public SwitchBox Switch; }

		void Validate()
		{
			// Skips the check in delete and favourite modes, where OK does not depend on the
			// input.
			if (_mode != 0 && _mode != -1)
				return;
			string name = _input.Text;
			_valid = FavoritePieceList.ValidateTagName(name);
			_ok.SetEnabled(_valid);
		}

		void Confirm()
		{
			if (!Plugin.Active)
				return;
			if (_mode == 0)
			{
				if (!_valid)
					return;
				string name = _input.Text.Trim();
				// Closes before invoking, so the callback may open the dialog again. The name it
				// receives is trimmed.
				Close();
				_onName?.Invoke(name);
				return;
			}
			if (_mode == 1)
			{
				Close();
				_onYes?.Invoke();
			}
		}

		void Cancel()
		{
			if (_mode == 2)
			{
				// The handler is read before Close and run after it, so the dialog is already
				// closed if the handler reopens it.
				var fn = _onRemove;
				Close();
				fn?.Invoke();
				return;
			}
			Close();
		}

		public void Close()
		{
			// Repeated calls do nothing once the dialog is closed.
			if (_mode < 0)
				return;
			_mode = -1;
			_input.Blur();
			_root.gameObject.SetActive(false);
		}

		public void Tick()
		{
			if (_mode < 0)
				return;
			if (_anim < 1f)
			{
				// Fades in over 0.15 s using unscaled time, so the fade runs even when game time
				// is scaled or paused.
				_anim = Mathf.Min(1f, _anim + Time.unscaledDeltaTime / 0.15f);
				_group.alpha = _anim;
			}
			if (_mode == 2)
				for (int i = 0; i < _rows.Count; i++)
					if (_rows[i].Root.gameObject.activeSelf)
						_rows[i].Switch.Tick();
			if (_mode == 0)
			{
				_input.Tick(false);
				CraftView.Probe = true;
				bool enter = ZInput.GetKeyDown(KeyCode.Return, false)
					|| ZInput.GetKeyDown(KeyCode.KeypadEnter, false);
				CraftView.Probe = false;
				// Enter confirms only when the current name is valid, matching the OK button's
				// enabled state.
				if (_valid && enter)
					Confirm();
			}
		}
	}
}
