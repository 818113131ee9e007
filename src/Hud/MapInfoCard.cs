using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;
namespace LanlaNia.Hud {
	// The map's info box as a card: rounded glass with a gold hairline, an
	// icon per row, the wind as an arrow and a short strength strip.
	public sealed class MapInfoCard {
		public const float MinW = 200f;
		// Margins, row height, icon size, the gap after an icon and the space
		// between two texts.
		const float Pad = 14f, PadY = 6f, RowH = 26f, Icon = 16f, IconGap = 8f, Between = 14f;

		static readonly Color BarOff = Palette.Rgba(217, 183, 109, 0.32f);
		// The sharp shape: the card's box with a corner radius of 0.
		static readonly BoxStyle Sharp = new BoxStyle(0f, Palette.Glass, Palette.BrassLine24, 1f).With(Shadow.Drop(0f, 8f, 24f, new Color(0f, 0f, 0f, 0.4f)));

		public readonly RectTransform Root;
		readonly Image _bg;
		// 0 rounded, 1 pill, 2 sharp -- the card's own corner setting.
		int _shape;
		readonly Image _arrowImg;
		readonly Image[] _bars = new Image[Bars];
		readonly RectTransform[] _barRt = new RectTransform[Bars];
		readonly RectTransform _barBox;
		readonly RectTransform _arrow;
		readonly Image _dayIcon, _dateIcon, _seasonIcon;
		readonly TextMeshProUGUI _day, _hour, _wind, _date, _time, _season, _seasonLeft;
		string _seasonText, _seasonLeftText;
		// Icon tint -- gold on a plain card, the accent otherwise.
		bool _accOn;
		Color _acc;
		string _dateText, _timeText;
		// The widest digit at _digitFs: see Steady.
		float _digitW;

		public int Rows { get; private set; }
		const int Bars = 5;

		int _lit = -1;
		bool _isDay = true;
		// Texts held until the next layout.
		string _dayText = "", _hourText = "", _windText = "";
		int _stamp = int.MinValue;
		bool _dirty = true;
		float _digitFs = -1f;

		public float Height { get; private set; } = 64f;
		public float Width { get; private set; } = MinW;

		public MapInfoCard(Transform parent) {
			Root = Ui.Node(parent, "info");
			Root.sizeDelta = new Vector2(MinW, Height);
			_bg = Ui.Panel(Root, Skin.Sliced(44, Styles.Card), (Styles.Card));

			var tx = TextStyles.Wind;
			// The arrow points wherever it blows, like the map's own glyph.
			_arrowImg = Ui.Icon(Root, "arrow", Icons.Get("arrow"), Palette.Teal, 0f, 1f, 0f, 0f, Icon);
			_arrow = _arrowImg.rectTransform;
			_arrow.pivot = new Vector2(0.5f, 0.5f);
			_wind = Ui.Label(Root, "wind", (tx), 0f, 0f, 0f, 90f, TextAlignmentOptions.TopLeft);
			_barBox = Ui.Place(Ui.Node(Root, "bars"), 0f, 1f, 0f, 0f, 40f, 14f);
			_barBox.pivot = new Vector2(0f, 1f);
			// The strength the wind blows at, as a steepening climb.
			for (int i = 0; i < Bars; i++) {
				var bar = Ui.Place(Ui.Node(_barBox, "bar" + i), 0f, 1f, 0f, 0f, 4f, 5f);
				bar.pivot = new Vector2(0f, 1f);
				_barRt[i] = bar;
				_bars[i] = Ui.Img(bar, null, BarOff);
			}

			// The daylight icon; SetDaylight sets its sprite and tint.
			_dayIcon = Ui.Icon(Root, "dayi", null, Palette.Gold, 0f, 1f, 0f, 0f, Icon);
			_dayIcon.preserveAspect = true;
			_day = Ui.Label(Root, "day", (tx), 0f, 0f, 0f, 120f, TextAlignmentOptions.TopLeft);
			_hour = Ui.Label(Root, "hour", (tx), 0f, 0f, 0f, 70f, TextAlignmentOptions.TopLeft);
			_hour.color = Palette.Gold;

			_seasonIcon = Ui.Icon(Root, "seasoni", null, Color.white, 0f, 1f, 0f, 0f, Icon);
			_seasonIcon.preserveAspect = true;
			_season = Ui.Label(Root, "season", (tx), 0f, 0f, 0f, 120f, TextAlignmentOptions.TopLeft);
			_seasonLeft = Ui.Label(Root, "seasonleft", (tx), 0f, 0f, 0f, 70f, TextAlignmentOptions.TopLeft);
			_seasonLeft.color = Palette.Linen;

			_dateIcon = Ui.Icon(Root, "datei", (Icons.Get("calendar")), Palette.Linen, 0f, 1f, 0f, 0f, Icon);
			_dateIcon.preserveAspect = true;
			_date = Ui.Label(Root, "date", (tx), 0f, 0f, 0f, 120f, TextAlignmentOptions.TopLeft);
			_date.color = Palette.Linen;
			_time = Ui.Label(Root, "time", (tx), 0f, 0f, 0f, 70f, TextAlignmentOptions.TopLeft);
			_time.color = Palette.Linen;
		}

		// Switches to one of the three corner shapes, the card's own box.
		public void SetShape(int s) {
			if (s == _shape) return;
			_shape = s;
			var box = s == 2 ? Sharp : s == 1 ? Styles.Pill : Styles.Card;
			Ui.Restyle(_bg, Skin.Sliced(44, box), (box));
		}

		// The text's width with every digit counted as wide as the widest, as
		// if the font were mono, so the clock stops trembling.
		float Steady(TextMeshProUGUI t, string text) {
			// Empty text measures as zero width, so the caller leaves its cell out altogether.
			if (string.IsNullOrEmpty(text)) return 0f;
			float m = Ui.Measure(t, text).x;
			// The widest-digit width is cached per font size. _digitFs starts at -1 so the first
			// call always measures, and any size change from Layout measures again.
			if (t.fontSize != _digitFs) {
				_digitFs = t.fontSize;
				_digitW = 0f;
				for (int i = 0; i < Digits.Length; i++) _digitW = Mathf.Max(_digitW, Ui.Measure(t, Digits[i].ToString()).x);
			}
			int n = 0;
			float sum = 0f;
			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				if (c >= '0' && c <= '9') { n++; sum += Ui.Measure(t, c.ToString()).x; }
			}
			// Swaps each digit's own width for the widest one. For "12:05" with digits of 9, 6, 10
			// and 10 and a widest of 11, that adds 4*11 - 35 = 9 to the measured width. The result
			// is rounded up to whole units.
			return Mathf.Ceil(m + n * _digitW - sum);
		}

		public void SetDay(string word, int day, int minutes) {
			var d = word + " " + day;
			// 125 minutes gives "02:05". Both parts are zero-padded to two places, so the hour
			// text keeps the same number of characters.
			var h = (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
			// Only a real change marks the card dirty, so an unchanged time triggers no layout.
			if (d == _dayText && h == _hourText) return;
			_dayText = d; _hourText = h; _dirty = true;
		}
		static readonly char[] Digits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

		public void SetDaylight(Sprite sprite, bool day) {
			if (_dayIcon.sprite != sprite) _dayIcon.sprite = sprite;
			_isDay = day;
			// The day icon takes gold, or the accent when one is set. The night icon takes linen.
			// Accent repeats this choice using the flag kept here.
			_dayIcon.color = day ? (_accOn ? _acc : Palette.Gold) : Palette.Linen;
		}

		// The accent, on the time, the arrow, the day icon and the bars.
		public void Accent(bool on, Color c) {
			_accOn = on; _acc = c;
			_hour.color = on ? c : Palette.Gold;
			_arrowImg.color = on ? c : Palette.Teal;
			_dayIcon.color = _isDay ? (on ? c : Palette.Gold) : Palette.Linen;
			// -1 never equals a fill count of 0 to 5, so the next SetStrength repaints every bar.
			_lit = -1; // the bars repaint in the new colour
		}

		public void SetWind(string label) {
			if (label == _windText) return; _windText = label; _dirty = true;
		}
		// Turns the arrow to the wind's angle.
		public void SetWindAngle(float a) {
			_arrow.localRotation = Quaternion.Euler(0f, 0f, a);
		}

		public void SetStrength(float k) {
			// A ceiling, not a floor: a breeze that is blowing still reads at
			// the first bar, only a dead-calm 0% leaves them all dark.
			int fill = Mathf.Clamp(Mathf.CeilToInt(k * Bars - 0.001f), k > 0f ? 1 : 0, Bars);
			// Bars are repainted only when the lit count changes.
			if (fill == _lit) return;
			_lit = fill;
			for (int i = 0; i < Bars; i++)
				_bars[i].color = i < fill ? (_accOn ? _acc : Palette.Teal) : BarOff;
		}

		public void SetReal(string date, string time) {
			if (date == _dateText && time == _timeText) return;
			_dateText = date; _timeText = time; _dirty = true;
		}

		// The season, with its icon.  `name` is the season word; `left` is what
		// is left of the season.
		public void SetSeason(Sprite icon, string name, string left) {
			if (_seasonIcon.sprite != icon) {
				// A new sprite changes whether the season icon takes room, so it also forces a
				// layout.
				_seasonIcon.sprite = icon; _dirty = true;
			}
			if (name == _seasonText && left == _seasonLeftText) return;
			_seasonText = name; _seasonLeftText = left; _dirty = true;
		}
		// Lays out again when the stamp changes or something was set.
		public void Refresh(int stamp) {
			// _stamp starts at int.MinValue and _dirty starts true, so the first Refresh always
			// lays out.
			if (stamp == _stamp && !_dirty) return;
			_stamp = stamp; _dirty = false;
			Layout();
		}

		// One cell: text at fs, anchored from the left edge at x -- the same
		// font at the same vertical origin everywhere.
		static void Put(TextMeshProUGUI t, string text, float x, float rowTop, float rowH, float fs, float w) {
			// Centred on the row by the style's ascent and descent.
			var tx = TextStyles.Wind;
			var rt = t.rectTransform;
			// The first part centres a line box 1.3*fs tall in the row. The second part shifts it
			// by half of whatever 1.3 leaves over after the style's ascent and descent, so the
			// glyphs sit centred rather than the box.
			float baseY = rowTop + (rowH - fs * 1.3f) * 0.5f + (1.3f - tx.Asc - tx.Desc) * 0.5f * fs;
			t.fontSize = fs;
			t.text = text;
			rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
			rt.anchoredPosition = new Vector2(x, -baseY);
			// The rect is 4 units wider than the measured width and twice the font size tall, so
			// the text is not wrapped or clipped at its exact size.
			rt.sizeDelta = new Vector2(w + 4f, fs * 2f);
		}
		// An icon laid in the same row, vertically centred in it -- with
		// `middle`, pivoted at its own centre.
		static void PutIcon(RectTransform rt, float x, float rowTop, float rowH, float size, bool middle = false) {
			rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
			rt.pivot = middle ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 1f);
			rt.sizeDelta = new Vector2(size, size);
			rt.anchoredPosition = middle ? new Vector2(x + size * 0.5f, -(rowTop + rowH * 0.5f)) : new Vector2(x, -(rowTop + (rowH - size) * 0.5f));
		}
		/// <summary>
		/// Calls SetActive only when the state actually changes, because Layout hides and reshows
		/// every element on each pass.
		/// </summary>
		static void Show(Component c, bool on) { if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on); }
		

		// Every cell measured at its own size, two cells to a row, and the box
		// wide enough for the widest row.
		void Layout() {
			float grow = Prefs.Info.Text;
			float fs = TextStyles.Wind.Size * grow;
			// A text scale below 1 shrinks the font but keeps the row height at RowH.
			float rowH = RowH * Mathf.Max(1f, grow);   // only ever larger
			float pad = Pad, padY = PadY, icon = Icon, iconGap = IconGap, between = Between;

			float stripW = 32f;                  // the strength strip
			bool center = Prefs.InfoAlign.Value == Prefs.Align.Center;
			bool wBox = Prefs.InfoWind.Value;
			bool wIcon = wBox && Prefs.InfoWindIcon.Value, wTxt = wBox && Prefs.InfoWindLabel.Value;
			bool wBar = wBox && Prefs.InfoWindBars.Value;
			bool dBox = Prefs.InfoDay.Value || Prefs.InfoGameTime.Value;
			bool dIcon = dBox && Prefs.InfoDayIcon.Value;
			// The real-clock row stays hidden until SetReal has given it a date.
			bool rReal = Plugin.RealClock.Value != Plugin.ClockMode.Off && _dateText != null;
			bool rBox = rReal && (Prefs.InfoDate.Value || Prefs.InfoClock.Value);
			bool rIcon = rBox && Prefs.InfoRealIcon.Value;
			_wind.fontSize = fs; _day.fontSize = fs; _hour.fontSize = fs; _date.fontSize = fs;
			_time.fontSize = fs; _season.fontSize = fs; _seasonLeft.fontSize = fs;
			bool seasonBox = !string.IsNullOrEmpty(_seasonText);
			// Unity's bool test on the sprite is false until a sprite is set.
			bool sIcon = seasonBox && _seasonIcon.sprite;          // the sprite, once it has loaded
			float sName = seasonBox ? Ui.Measure(_season, _seasonText).x : 0f;
			float sLeft = seasonBox && !string.IsNullOrEmpty(_seasonLeftText) ? Steady(_seasonLeft, _seasonLeftText) : 0f;
			// One cell, the icon a gap before the text it belongs to where both.
			float sSeasonW = (sIcon ? icon + iconGap : 0f) + sName + (sLeft > 0f ? between : 0f) + sLeft;
			float wArrW = wTxt ? Ui.Measure(_wind, _windText).x : 0f;
			float dayW = dBox && Prefs.InfoDay.Value ? Ui.Measure(_day, _dayText).x : 0f;
			float hourW = dBox && Prefs.InfoGameTime.Value ? Steady(_hour, _hourText) : 0f;
			float dateW = rBox && Prefs.InfoDate.Value ? Steady(_date, _dateText) : 0f;
			float timeW = rBox && Prefs.InfoClock.Value ? Steady(_time, _timeText) : 0f;

			// A row counts only if at least one of its parts is switched on. With the tiled
			// variant, this becomes the number of cells in one line.
			int rows = (wBox && (wIcon | wTxt | wBar) ? 1 : 0) + (dBox ? 1 : 0) + (seasonBox ? 1 : 0) + (rBox ? 1 : 0);
			float dayIconW = dIcon ? icon + (dayW > 0f ? iconGap : 0f) : 0f;
			float winW = (wIcon ? icon + (wTxt ? iconGap : 0f) : 0f) + wArrW;
			float dayW2 = dayIconW + dayW;
			float sTimeW = (rIcon ? icon + (dateW > 0f ? iconGap : 0f) : 0f) + dateW;
			// In 12-hour mode at least as wide as `00:00 PM` whatever the time
			// is, so it never flinches.
			if (Plugin.RealClock.Value == Plugin.ClockMode.H12 && timeW > 0f)
				timeW = Mathf.Max(timeW, Steady(_time, "00:00 PM"));
			float winRar = winW + (winW > 0f && wBar ? between : 0f) + (wBar ? stripW : 0f);
			float dayHour = dayW2 + (dayW2 > 0f && hourW > 0f ? between : 0f) + hourW;
			float dateTime = sTimeW + (sTimeW > 0f && timeW > 0f ? between : 0f) + timeW;
			// Widths here are content only. The padding is added below.
			Width = Mathf.Max(winRar, winW);  // keep at least the row it needs
			Width = Mathf.Max(Width, dayHour);
			Width = Mathf.Max(Width, dateTime);
			Width = Mathf.Max(Width, sSeasonW);
			bool tileWin = Prefs.Info.Variant.Value == 1;
			float tileGap = 18f;
			float winBox = winW + (winW > 0f && wBar ? between : 0f) + (wBar ? stripW : 0f);
			float dayBox = dayW2 + (dayW2 > 0f && hourW > 0f ? between : 0f) + hourW;
			float realBox = sTimeW + (sTimeW > 0f && timeW > 0f ? between : 0f) + timeW;
			bool windOnly = wBox && (wIcon || wTxt || wBar);

			// Tiled: every cell sits side by side in one row, separated by 18-unit gaps, so the
			// width is the sum of the cells. Otherwise the card is the widest row plus the
			// padding, but never narrower than MinW.
			Width = tileWin
				? pad * 2f
					+ (windOnly ? winBox : 0f) + (dBox ? dayBox : 0f) + (seasonBox ? sSeasonW : 0f) + (rBox ? realBox : 0f)
					+ tileGap * Mathf.Max(0, rows - 1)
				: Mathf.Max(MinW, Width + pad * 2f);
		// With nothing shown, the card falls back to MinW.
		if (rows == 0) Width = MinW;
		Rows = rows;
		// Tiled cells share a single row, so the height covers at most one row.
		Height = padY * 2f + rowH * (tileWin ? Mathf.Min(rows, 1) : rows);
		Root.sizeDelta = new Vector2(Width, Height);

		// Hide all, then place each shown text in its row and cell.
		Show(_arrow, false); Show(_wind, false); Show(_barBox, false);
		Show(_dayIcon, false); Show(_day, false); Show(_hour, false);
		Show(_dateIcon, false); Show(_date, false); Show(_time, false); Show(_seasonIcon, false);
		Show(_season, false); Show(_seasonLeft, false);
		float curRow = padY;
		float curCell = pad;
		if (wBox && (wIcon || wTxt || wBar)) {
			float wStripW = wBar ? stripW : 0f;
			float wEnd = winW + (winW > 0f && wBar ? between : 0f) + wStripW;
			float left = tileWin ? curCell : 0f, right = tileWin ? winBox : Width;
			// Centred: the whole group sits in the middle of its cell. Otherwise it starts at the
			// padding, or at the cell's own left edge when tiled.
			float cx = left + (center ? (right - wEnd) * 0.5f : (tileWin ? 0f : pad));
			// Left-aligned rows push the strip to the right edge of the row. Centred rows keep it
			// directly after the text.
			float stripX = center ? cx + wEnd - wStripW : left + right - (tileWin ? 0f : pad) - wStripW;
			if (wIcon) { Show(_arrow, true); PutIcon(_arrow, cx, curRow, rowH, icon, true); cx += icon + (wTxt ? iconGap : 0f); }
			if (wTxt) { Show(_wind, true); Put(_wind, _windText, cx, curRow, rowH, fs, wArrW); }
			if (wBar) { Show(_barBox, true);
				// Each one taller than the last, anchored at its bottom,
				// so the column climbs across the strip's height.
				float sH = 14f;
				_barBox.sizeDelta = new Vector2(stripW, sH);
				_barBox.anchoredPosition = new Vector2(stripX, -(curRow + (rowH - sH) * 0.5f));
				for (int i = 0; i < Bars; i++) {
					float h = 5f + i * 2.5f;
					_barRt[i].sizeDelta = new Vector2(4f, h);
					// Bars are 4 wide at a 7-unit pitch, so the fifth bar ends at 4*7 + 4 = 32,
					// the strip's width. The heights run 5, 7.5, 10, 12.5 and 15, and each bar's
					// bottom is aligned to the strip's bottom.
					_barRt[i].anchoredPosition = new Vector2(i * 7f, -(sH - h));
				}
			}
			// Tiled cells move along the line. Stacked rows move down.
			if (tileWin) { curCell += winBox + tileGap; }
			else curRow += rowH;
		}
		if (dBox) {
			float hourW2 = hourW;
			float end = dayW2 + (dayW2 > 0f && hourW2 > 0f ? between : 0f) + hourW2;
			float left = tileWin ? curCell : 0f, right = tileWin ? dayBox : Width;
			float cx = left + (center ? (right - end) * 0.5f : (tileWin ? 0f : pad));
			// The hour follows the same alignment rule as the wind strip: right edge when
			// left-aligned, right after the day text when centred.
			float hourX = center ? cx + end - hourW2 : left + right - (tileWin ? 0f : pad) - hourW2;
			if (dIcon) { Show(_dayIcon, true);
				PutIcon(_dayIcon.rectTransform, cx, curRow, rowH, icon); cx += icon + (dayW > 0f ? iconGap : 0f); }
			if (dayW > 0f) { Show(_day, true); Put(_day, _dayText, cx, curRow, rowH, fs, dayW); }
			if (hourW2 > 0f) { Show(_hour, true); Put(_hour, _hourText, hourX, curRow, rowH, fs, hourW2); }
			if (tileWin) { curCell += dayBox + tileGap; }
			else curRow += rowH;
		}
		if (seasonBox) {
			float leftW = sLeft;
			float end = sSeasonW;
			float left = tileWin ? curCell : 0f, right = tileWin ? sSeasonW : Width;
			float cx = left + (center ? (right - end) * 0.5f : (tileWin ? 0f : pad));
			// The time left in the season is placed like the hour, at the row's right edge or just
			// after the name.
			float hourX = center ? cx + end - leftW : left + right - (tileWin ? 0f : pad) - leftW;
			if (sIcon) {
				Show(_seasonIcon, true);
				// The season text always has its name, so an icon always takes the gap after it.
				PutIcon(_seasonIcon.rectTransform, cx, curRow, rowH, icon); cx += icon + iconGap;
			}
			Show(_season, true); Put(_season, _seasonText, cx, curRow, rowH, fs, sName);
			if (leftW > 0f) { Show(_seasonLeft, true); Put(_seasonLeft, _seasonLeftText, hourX, curRow, rowH, fs, leftW); }
			if (tileWin) { curCell += sSeasonW + tileGap; }
			else curRow += rowH;
		}
		if (rBox) {
			float tWend = timeW;
			float end = sTimeW + (sTimeW > 0f && tWend > 0f ? between : 0f) + tWend;
			float left = tileWin ? curCell : 0f, right = tileWin ? realBox : Width;
			float cx = left + (center ? (right - end) * 0.5f : (tileWin ? 0f : pad));
			// The clock uses the width it was given above, including the 12-hour floor, so its
			// right edge holds still as the digits change.
			float timeX = center ? cx + end - tWend : left + right - (tileWin ? 0f : pad) - tWend;
			if (rIcon) {
				Show(_dateIcon, true);
				PutIcon(_dateIcon.rectTransform, cx, curRow, rowH, icon); cx += icon + (dateW > 0f ? iconGap : 0f);
			}
			if (dateW > 0f) { Show(_date, true); Put(_date, _dateText, cx, curRow, rowH, fs, dateW); }
			if (timeW > 0f) { Show(_time, true); Put(_time, _timeText, timeX, curRow, rowH, fs, timeW); }
		}
	}
	}
}
