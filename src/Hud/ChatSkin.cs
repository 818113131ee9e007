/*
 * Restyles the game's chat window and keeps that styling in step with the chat every frame. Tick
 * attaches the skin while the plugin and its chat setting are on, and removes it otherwise. Build
 * hides the native images and adds a glass panel, a scroll bar and a skinned input background,
 * recording each change in a Snap so that Detach can undo it. Each frame, Tick runs Scroll, then
 * Fit and Glide: Fit sets a target rectangle around the visible text, and Glide eases the panel
 * toward it. Recolor rebuilds the output text from the chat buffer within a line budget, and
 * Scroll reads the counts that Recolor leaves in _minNum and _shownEntries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
  public static class ChatSkin
  {
    /// <summary>
    /// Calls Terminal's private UpdateChat so the output is redrawn after this class changes the
    /// scroll position or the line budget.
    /// </summary>
    private static readonly Action<Terminal> UpdateChat = AccessTools.MethodDelegate<Action<Terminal>>(AccessTools.Method(typeof(Terminal), "UpdateChat"));
    /// <summary>
    /// The scroll value is treated as the number of newest entries skipped, so 0 shows the end of
    /// the buffer.
    /// </summary>
    private static readonly AccessTools.FieldRef<Terminal, int> ScrollRef = AccessTools.FieldRefAccess<Terminal, int>("m_scrollHeight");
    private static readonly AccessTools.FieldRef<Terminal, List<string>> BufferRef = AccessTools.FieldRefAccess<Terminal, List<string>>("m_chatBuffer");

    public static bool Applied => _built;
    /// <summary>
    /// The cursor is only wanted while the skin is built, the setting is on, and the player has
    /// focused the input since it opened.
    /// </summary>
    public static bool WantsCursor => _built && Plugin.ChatCursor.Value && _typing;
    public static RectTransform Panel => _panel;
    private const float Pad = 12f, InputH = 34f;
    private const string NameColor = "<color=#E6C77C>";

    public static void Tick(Chat chat)
    {
      bool want = Plugin.Active && Plugin.ChatStyle.Value && HudRoot.Built && chat && chat.m_chatWindow && !_failed;
      // Attaching again when the Chat instance differs moves the skin onto a new chat object.
      // _failed stays set after a build error, so there are no further attempts.
      if (want) { if (!_built || !ReferenceEquals(chat, _chat)) { Attach(chat); } }
      else if (_built) { Detach(); }
      if (!_built) { return; }

      // _lang is cleared in Attach, so the placeholder is localised on the first frame and again
      // whenever Loc.Stamp changes.
      if (_lang != Loc.Stamp)
      {
        _lang = Loc.Stamp;
        if (chat.m_input && chat.m_input.placeholder is TMP_Text ph) { ph.text = Loc.ChatHint; }
      }

      GUIFramework.GuiInputField input = chat.m_input;
      bool focused = input && input.isFocused;
      bool active = input && input.gameObject.activeInHierarchy;

      // Typing state survives the application losing focus: _restore is set then, and the field is
      // reactivated once the game window has focus again. While the input stays open, an unfocused
      // field is also refocused.
      if (!active) { _typing = false; }
      else if (!Application.isFocused) { if (_typing) { _restore = true; } }
      else
      {
        if (!focused && (_typing || _restore)) { _restore = false; input.ActivateInputField(); }
        if (focused) { _typing = true; }
      }

      // _budget starts at -1, so the first Tick always redraws, and any later change to the
      // ChatLines setting redraws again.
      if (_budget != Plugin.ChatLines.Value) { _budget = Plugin.ChatLines.Value; UpdateChat(chat); }
      Scroll(chat, active);
      Fit(chat, active);

      bool native = chat.m_chatWindow.gameObject.activeSelf;
      // _vis moves toward 1 while the native window is shown and toward 0 otherwise, at 6 per
      // second, so a full fade takes about a sixth of a second.
      _vis = Mathf.MoveTowards(_vis, native ? 1f : 0, Time.unscaledDeltaTime * 6f);
      // While the window is inactive and _vis is still above zero, it is turned back on so the
      // fade-out can be seen.
      if (!native && _vis > 0) { chat.m_chatWindow.gameObject.SetActive(true); }
      Glide();
      if (_group)
      {
        // Smoothstep of _vis, for example 0.5 gives 0.25 × 2 = 0.5. A focused input ignores the
        // HUD fade, and raycasts are blocked only above half alpha.
        float a = (focused ? 1f : HudRoot.Fade) * (_vis * _vis * (3f - 2f * _vis));
        if (_group.alpha != a) { _group.alpha = a; _group.blocksRaycasts = a > 0.5f; }
      }
      if (focused != _focus)
      {
        _focus = focused;
        if (_fieldBg) { _fieldBg.sprite = focused ? _fieldF : _fieldN; }
      }
    }

    /// <summary>
    /// Eases the panel's current position and size toward the targets that Fit sets. It jumps
    /// straight to them on the first frame, or when Fit has just shown the panel.
    /// </summary>
    private static void Glide()
    {
      if (!_panel || !_panel.gameObject.activeSelf) { return; }
      if (_snapNext || !_have) { _curPos = _tgtPos; _curSize = _tgtSize; _have = true; _snapNext = false; }
      else if (_curPos != _tgtPos || _curSize != _tgtSize)
      {
        // This factor is independent of frame rate. At 60 fps, dt ≈ 0.0167 gives k ≈ 1 − e^−0.3 ≈
        // 0.26 of the remaining gap per frame.
        float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f);
        _curPos = Vector2.Lerp(_curPos, _tgtPos, k);
        _curSize = Vector2.Lerp(_curSize, _tgtSize, k);
        // Once both remaining gaps are under 0.1 units, the values snap so later frames can take
        // the early return.
        if ((_curPos - _tgtPos).sqrMagnitude < 0.01f && (_curSize - _tgtSize).sqrMagnitude < 0.01f) { _curPos = _tgtPos; _curSize = _tgtSize; }
      }
      else { return; }
      _panel.anchoredPosition = _curPos;
      _panel.sizeDelta = _curSize;
      if (_bar)
      {
        // The bar's anchor and pivot sit at the panel's bottom-right, so it lies 5 units inside
        // the right edge and 14 up. Its height is the panel height minus Margin, and resetting
        // _barSig makes Scroll redraw the thumb.
        _bar.anchoredPosition = new Vector2(-5f, 14f);
        _bar.sizeDelta = new Vector2(3f, Mathf.Max(0, _curSize.y - Margin));
        _barSig = -1;
      }
    }

    private static bool _drag;

    private static void Scroll(Chat chat, bool open)
    {
      // max keeps the oldest page full. For example, with 30 entries and _minNum 5 from Recolor,
      // the scroll value can reach at most 25.
      int total = BufferRef(chat).Count, shown = Mathf.Min(_shownEntries, total);
      int max = Mathf.Max(0, total - Mathf.Min(_minNum, total));
      int v = ScrollRef(chat), want = v;

      if (open)
      {
        float w = ZInput.GetMouseScrollWheel();
        // Any wheel movement steps exactly one entry per frame, whatever its size.
        if (w != 0f) { want += w > 0f ? 1 : -1; }
        if (_bar && _bar.gameObject.activeSelf && max > 0)
        {
          Canvas c = _panel.GetComponentInParent<Canvas>();
          // Overlay canvases need a null camera for the RectTransformUtility point tests.
          Camera cam = c.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.rootCanvas.worldCamera;
          // A drag starts only with a press inside the bar. It then continues while the button is
          // held, even if the pointer leaves the bar.
          if (!ZInput.GetMouseButton(0)) { _drag = false; }
          else if (_drag || (ZInput.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(_bar, ZInput.pointerPosition, cam)))
          {
            _drag = true;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_bar, ZInput.pointerPosition, cam, out Vector2 p))
            {
              // The bar's bottom maps to 0, the newest entries, and its top maps to max. For
              // example, a point three quarters up with max 20 gives 15.
              want = Mathf.RoundToInt(Mathf.Clamp01((p.y - _bar.rect.yMin) / Mathf.Max(1f, _bar.rect.height)) * max);
            }
          }
        }
      }
      else { _drag = false; }

      want = Mathf.Clamp(want, 0, max);
      // The scroll value is written back, and the chat redrawn, only when it actually changes.
      if (want != v) { ScrollRef(chat) = want; UpdateChat(chat); }

      bool dyn = open && max > 0 && _bar;
      // Packs the bar's inputs into one int so the bar and thumb are rebuilt only when one of them
      // changes. Glide and Build set -1 to force a rebuild.
      int sig = (dyn ? 1 : 0) | (want << 1) | (max << 12) | (shown << 20);
      if (!_bar || sig == _barSig) { return; }
      _barSig = sig;
      if (_bar.gameObject.activeSelf != dyn) { _bar.gameObject.SetActive(dyn); }
      if (!dyn) { return; }
      float h = _bar.rect.height;
      // The thumb's share of the bar follows shown entries over total, with a minimum of 18. For
      // example, a bar height of 200 with 12 of 48 entries gives 50. It rises as the view scrolls
      // back.
      float th = Mathf.Max(18f, h * shown / Mathf.Max(1, total));
      float f = max > 0 ? (float)want / max : 0f;
      _thumb.sizeDelta = new Vector2(0, th);
      _thumb.anchoredPosition = new Vector2(0, (h - th) * f);
    }
    private static bool _built, _failed;
    private static Chat _chat;
    private static Snap _snap;
    private static RectTransform _panel, _field;
    private static Image _fieldBg;
    private static CanvasGroup _group;
    private static Sprite _fieldN, _fieldF;
    private static bool _focus, _typing, _restore;
    private static string _lang;
    private static RectTransform _bar, _thumb;
    private const float Margin = 28f;
    private static float _vis;
    /// <summary>
    /// The targets come from Fit, and the current values are what Glide last applied to the panel.
    /// </summary>
    private static Vector2 _tgtPos, _tgtSize, _curPos, _curSize;
    private static bool _have, _snapNext;
    private static string _fitText;
    private static bool _fitInput;
    private static Vector2 _fitWin;
    /// <summary>
    /// Offset currently added to the window's children to keep the panel inside the screen margin.
    /// Restoring the snap moves them back by its negative.
    /// </summary>
    private static Vector2 _shift;
    private static float _fitScreen;
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// _minNum and _shownEntries are written by Recolor and read by Scroll.
    /// </summary>
    private static int _budget = -1, _minNum = 1, _shownEntries = 12;
    private static readonly StringBuilder Text = new StringBuilder(2048);
    private static int _barSig = -1;

    private static void Attach(Chat chat)
    {
      // Detaching first restores any earlier window before a new build starts.
      if (_built) { Detach(); }
      try
      {
        Build(chat);
        _built = true; _chat = chat; _lang = null;
        UpdateChat(chat);
        _focus = false;
      }
      catch (Exception e) { _failed = true; Plugin.Log.LogError("Chat skin build failed: " + e); Detach(); }
    }

    /// <summary>
    /// Measures the visible text, plus the input field when it is open, in the window's local
    /// space, and sets the panel's target to cover it with Pad on every side.
    /// </summary>
    private static void Fit(Chat chat, bool input)
    {
      RectTransform win = chat.m_chatWindow;
      TextMeshProUGUI output = chat.m_output;
      if (!_panel || !output || !win.gameObject.activeInHierarchy) { return; }
      string text = output.text;
      // Combines resolution and HUD scale into one float so that a change to either invalidates
      // the cached fit.
      float screen = Screen.width * 31 + Screen.height + HudRoot.Scale;
      // The text is compared by reference, so a newly assigned string always remeasures, even when
      // its content is the same.
      if (ReferenceEquals(text, _fitText) && input == _fitInput && win.rect.size == _fitWin && screen == _fitScreen) { return; }
      _fitScreen = screen; _fitText = text; _fitInput = input; _fitWin = win.rect.size;
      output.ForceMeshUpdate();
      RectTransform o = output.rectTransform;
      o.GetWorldCorners(Corners);
      Vector3 l = win.InverseTransformPoint(Corners[0]), rt = win.InverseTransformPoint(Corners[2]);
      float left = l.x, right = rt.x, lo = float.MaxValue, hi = float.MinValue;
      Bounds tb = output.textBounds;
      if (!string.IsNullOrEmpty(text) && tb.size.y > 0f)
      {
        Vector3 t = win.InverseTransformPoint(o.TransformPoint(new Vector3(0, tb.max.y, 0)));
        TMP_TextInfo info = output.textInfo;
        int last = info.lineCount - 1;
        // Recolor ends every entry with '\n', so trailing lines with no visible characters are
        // skipped. The bottom edge then comes from the last line that shows text.
        while (last > 0 && info.lineInfo[last].visibleCharacterCount <= 0) { last--; }
        float d = last >= 0 && info.lineInfo[last].visibleCharacterCount > 0 ? info.lineInfo[last].descender : tb.min.y;
        Vector3 b = win.InverseTransformPoint(o.TransformPoint(new Vector3(0, d, 0)));
        hi = Mathf.Max(hi, t.y); lo = Mathf.Min(lo, b.y);
      }
      // With no measurable text, the band collapses to the bottom-left corner and the panel is
      // hidden unless the input adds height.
      if (lo > hi) { lo = hi = l.y; }
      if (input && chat.m_input)
      {
        RectTransform ir = (RectTransform)chat.m_input.transform;
        ir.GetWorldCorners(Corners);
        Vector3 bl = win.InverseTransformPoint(Corners[0]), tr = win.InverseTransformPoint(Corners[2]);
        lo = Mathf.Min(lo, bl.y); hi = Mathf.Max(hi, tr.y);
      }
      bool show = hi - lo > 1f;
      if (_panel.gameObject.activeSelf != show) { _panel.gameObject.SetActive(show); _snapNext = show; }
      if (!show) { return; }
      Vector2 min = win.rect.min;
      _panel.anchorMin = _panel.anchorMax = Vector2.zero;
      _panel.pivot = Vector2.zero;
      // The panel is anchored and pivoted at the window's bottom-left, so its position is measured
      // from rect.min. The size adds 24, which is Pad on both sides.
      _tgtPos = new Vector2(left - min.x - Pad, lo - min.y - Pad);
      _tgtSize = new Vector2(right - left + 24, hi - lo + 24);

      Canvas c = win.GetComponentInParent<Canvas>();
      Canvas root = c ? c.rootCanvas : null;
      Camera cam = root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(win, Vector2.zero, cam, out Vector2 a)) { return; }
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(win, new Vector2(Screen.width, Screen.height), cam, out Vector2 s)) { return; }
      // Window units per screen pixel, found by mapping the two screen corners into window space.
      // It lets the 28-pixel Margin follow the HUD scale.
      float unit = (s.x - a.x) / Mathf.Max(1, Screen.width);
      float mg = Margin * HudRoot.Scale * unit;
      // The current shift is subtracted so that dx and dy give the full shift needed, not an
      // increment. The panel is pushed right or left away from the screen sides, and only ever up
      // from the bottom.
      float L = left - Pad - _shift.x, R = right + Pad - _shift.x, B = lo - Pad - _shift.y;
      float dx = Mathf.Max(0, a.x + mg - L) - Mathf.Max(0, R - (s.x - mg));
      float dy = Mathf.Max(0, a.y + mg - B);
      Vector2 want = new Vector2(Mathf.Round(dx), Mathf.Round(dy));
      // Only the change from the previous shift is applied. Clearing _fitText forces a remeasure,
      // because the text has just moved.
      if (want != _shift) { Move(win, want - _shift); _shift = want; _fitText = null; }
    }

    private static void Move(RectTransform win, Vector2 d)
    {
      for (int i = 0; i < win.childCount; i++)
      {
        RectTransform ch = win.GetChild(i) as RectTransform;
        // The panel itself is skipped because its position comes from the moved content.
        if (ch && ch != _panel) { ch.anchoredPosition += d; }
      }
    }

    /// <summary>
    /// Orange name tags are swapped for NameColor before measuring, so the measured text matches
    /// what Recolor displays.
    /// </summary>
    private static float Height(TMP_Text o, string entry, float width)
      => Ui.Measure((TextMeshProUGUI)o, entry.Replace("<color=orange>", NameColor), width, 0).y;

    /// <summary>
    /// Rounds the height to whole lines, for example 54 / 18 = 3. Empty entries count as 0 lines,
    /// and any other entry as at least 1.
    /// </summary>
    private static int Lines(TMP_Text o, string entry, float width, float lineH)
      => entry.Length == 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(Height(o, entry, width) / lineH));

    // Color tags still open after `upto` chars.
    private static string OpenTags(string s, int upto)
    {
      List<string> open = new List<string>(2);
      // Nested color tags are kept as a stack, and each "</color>" removes the latest one. For
      // "<color=red>a</color><color=blue>b", only the blue tag remains open at the end.
      for (int i = 0; i < upto;)
      {
        int a = s.IndexOf('<', i);
        if (a < 0 || a >= upto) { break; }
        int b = s.IndexOf('>', a);
        if (b < 0) { break; }
        string tag = s.Substring(a, b - a + 1);
        if (tag.StartsWith("<color=", StringComparison.Ordinal)) { open.Add(tag); } else if (tag == "</color>" && open.Count > 0) { open.RemoveAt(open.Count - 1); }
        i = b + 1;
      }
      return string.Concat(open);
    }

    // Latest words of an oversized entry, prefixed with any
    // open tag so the cut text keeps the entry's own color.
    private static string Tail(TMP_Text o, string entry, int maxLines, float width, float lineH)
    {
      string[] paras = entry.Split('\n');
      int[] start = new int[paras.Length];
      int ofs = 0;
      // Each paragraph's offset in the entry counts the '\n' removed by Split.
      for (int i = 0; i < paras.Length; i++) { start[i] = ofs; ofs += paras[i].Length + 1; }
      int at = 0, cut = -1;
      // Whole paragraphs are taken from the last one back while they fit. The first paragraph that
      // does not fit is cut at a word start.
      for (int p = paras.Length - 1; p >= 0; p--)
      {
        int n = Lines(o, paras[p], width, lineH);
        if (at + n <= maxLines) { at += n; cut = start[p]; continue; }
        int take = maxLines - at;
        if (take <= 0) { break; }
        string para = paras[p];
        List<int> starts = new List<int>(16);
        for (int i = 0; i < para.Length; i++) { if (para[i] == ' ' && i + 1 < para.Length) { starts.Add(i + 1); } }
        // Binary search for the earliest word start whose remaining text fits in take lines. This
        // assumes later starts never need more lines.
        int lo = 0, hi = starts.Count - 1, best = -1;
        while (lo <= hi)
        {
          int mid = (lo + hi) / 2;
          if (Lines(o, para.Substring(starts[mid]), width, lineH) <= take) { best = mid; hi = mid - 1; }
          else { lo = mid + 1; }
        }
        // If no word start fits, as with one long word, the cut stays after the paragraphs already
        // taken.
        if (best < 0) { break; }
        cut = start[p] + starts[best];
        break;
      }
      // Returns null when not even the last paragraph's final words fit.
      return cut < 0 ? null : OpenTags(entry, cut) + entry.Substring(cut);
    }

    /// <summary>
    /// Fills the output from the chat buffer, newest entries last, with about ChatLines lines. Only
    /// the attached chat is handled.
    /// </summary>
    public static void Recolor(Terminal t)
    {
      if (!_built || !ReferenceEquals(t, _chat) || !t.m_output) { return; }
      TextMeshProUGUI o = t.m_output;
      List<string> buffer = BufferRef(t);
      int total = buffer.Count;
      float width = o.rectTransform.rect.width;
      // The line height is taken from a single measured character, with a minimum of 1 to keep the
      // divisions safe.
      float lineH = Mathf.Max(1, Height(o, "A", width));
      int budget = Plugin.ChatLines.Value;
      int full = 0; _minNum = 0;
      // _minNum is how many of the oldest entries it takes to fill the budget. For example, with a
      // budget of 10 and entries of 4, 4 and 3 lines, it is 3, so scrolling back still fills the
      // view.
      while (_minNum < total && full < budget) { full += Lines(o, buffer[_minNum], width, lineH); _minNum++; }
      // want is one past the newest shown entry. Writing it back keeps the game's scroll value
      // inside the range this method allows.
      int want = Mathf.Clamp(total - ScrollRef(t), Mathf.Min(_minNum, total), total);
      ScrollRef(t) = total - want;
      int lines = 0, first = want;
      string partial = null;
      for (int i = want - 1; i >= 0; i--)
      {
        int n = Lines(o, buffer[i], width, lineH);
        // The newest entry is always shown, even if it alone exceeds the budget. The walk stops as
        // soon as the budget is exactly filled.
        if (first == want || lines + n <= budget) { lines += n; first = i; if (lines < budget) { continue; } break; }
        if (budget - lines <= 0) { break; }
        // An older entry that overflows the remaining lines contributes only its latest words,
        // through Tail.
        partial = Tail(o, buffer[i].Replace("<color=orange>", NameColor), budget - lines, width, lineH);
        break;
      }
      Text.Length = 0;
      if (partial != null) { Text.Append(partial).Append('\n'); }
      // Empty entries are skipped, and every shown entry ends with a newline.
      for (int i = first; i < want; i++) { if (buffer[i].Length > 0) { Text.Append(buffer[i].Replace("<color=orange>", NameColor)).Append('\n'); } }
      // Counts whole entries only, not the partial one, for the thumb size in Scroll.
      _shownEntries = want - first;
      o.text = Text.ToString();
    }

    public static void Detach()
    {
      _built = false;
      // The snap is restored before the created objects are destroyed, so the shift and the native
      // images come back first. _failed is left as it is.
      if (_snap != null) { _snap.Restore(); _snap = null; }
      if (_panel) { UnityEngine.Object.Destroy(_panel.gameObject); }
      if (_field) { UnityEngine.Object.Destroy(_field.gameObject); }
      _thumb = null; _bar = null; _field = null;
      _panel = null;
      _have = false; _vis = 0;
      _group = null; _chat = null;
    }

    private static void Tx(TMP_Text t, TMP_FontAsset f, float size, Color c)
    {
      if (!t) { return; }
      // The font's own material is assigned along with the font, so text does not keep the
      // previous font's material.
      t.font = f; t.fontSharedMaterial = f.material;
      t.fontSize = size;
      t.color = c;
      t.characterSpacing = 0;
      t.fontStyle = FontStyles.Normal;
    }

    private static void Build(Chat chat)
    {
      // The Snap is stored before any change, so a throw partway through still lets Detach undo
      // every step recorded so far.
      Snap snap = _snap = new Snap();
      RectTransform win = chat.m_chatWindow;
      CanvasGroup cg = win.GetComponent<CanvasGroup>();
      // A CanvasGroup is added if the window has none. The restore step then destroys it rather
      // than resetting its alpha.
      bool added = !cg;
      if (added) { cg = win.gameObject.AddComponent<CanvasGroup>(); }
      float ca = cg.alpha; bool cr = cg.blocksRaycasts;
      _group = cg;
      snap.Add(() => { if (!cg) { return; } if (added) { UnityEngine.Object.Destroy(cg); } else { cg.alpha = ca; cg.blocksRaycasts = cr; } });
      _shift = Vector2.zero;
      snap.Add(() => { if (win) { Move(win, -_shift); } _shift = Vector2.zero; });

      Image[] images = win.GetComponentsInChildren<Image>(true);
      // Every Image under the window, including inactive ones, is recorded and then disabled. The
      // panel replaces them.
      for (int i = 0; i < images.Length; i++) { snap.Img(images[i]); images[i].enabled = false; }

      _panel = Ui.Node(win, "LanlaNia_chat");
      // As the first sibling, the panel draws behind the chat text.
      _panel.SetAsFirstSibling();
      _fitText = null;
      Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78), Styles.Glass78, false);

      // A thin rule 18 units in from each side at the top, drawn as two halves that fade from
      // clear to brass and back.
      RectTransform rule = Ui.Place(Ui.Node(_panel, "rule"), 0.5f, 1f, 0, -1, 10, 1);
      rule.anchorMin = new Vector2(0, 1); rule.anchorMax = new Vector2(1, 1);
      rule.offsetMin = new Vector2(18, -2); rule.offsetMax = new Vector2(-18, -1);
      RectTransform rl = Ui.Stretch(rule, "l"); rl.anchorMax = new Vector2(0.5f, 1);
      Ui.Img(rl, Skin.HGradient(128, Palette.Clear, Palette.Brass55));
      RectTransform rr = Ui.Stretch(rule, "r"); rr.anchorMin = new Vector2(0.5f, 0);
      Ui.Img(rr, Skin.HGradient(128, Palette.Brass55, Palette.Clear));

      _bar = Ui.Node(_panel, "bar");
      _bar.anchorMin = new Vector2(1, 0); _bar.anchorMax = new Vector2(1, 0);
      _bar.pivot = new Vector2(1, 0);
      _bar.sizeDelta = new Vector2(3, 100);
      // Neither the bar nor the thumb takes raycasts. Dragging is handled in Scroll through
      // rectangle tests.
      Ui.Img(_bar, null, Palette.Rgba(214, 178, 110, 0.14f)).raycastTarget = false;
      _thumb = Ui.Node(_bar, "thumb");
      _thumb.anchorMin = new Vector2(0, 0); _thumb.anchorMax = new Vector2(1, 0);
      _thumb.pivot = new Vector2(0.5f, 0);
      Ui.Img(_thumb, null, Palette.Brass55).raycastTarget = false;
      _bar.gameObject.SetActive(false);
      _barSig = -1; _drag = false;

      TextMeshProUGUI o = chat.m_output;
      if (o)
      {
        snap.Text(o);
        Tx(o, Fonts.Regular, 15, Palette.Linen);
        o.richText = true;
        o.lineSpacing = 2;
        Material mat = o.fontMaterial;
        // The dark underlay is only set when the material's shader has that property.
        if (mat && mat.HasProperty(global::TMPro.ShaderUtilities.ID_UnderlayColor))
        {
          mat.EnableKeyword(global::TMPro.ShaderUtilities.Keyword_Underlay);
          mat.SetColor(global::TMPro.ShaderUtilities.ID_UnderlayColor, new Color(0, 0, 0, 0.75f));
          mat.SetFloat(global::TMPro.ShaderUtilities.ID_UnderlayOffsetY, -0.8f);
          mat.SetFloat(global::TMPro.ShaderUtilities.ID_UnderlaySoftness, 0.35f);
        }
      }

      GUIFramework.GuiInputField inp = chat.m_input;
      // Without an input field, the output styling stays in place and the field skin is skipped.
      if (!inp) { return; }

      Graphic tg = inp.targetGraphic;
      Selectable.Transition tr = inp.transition;
      bool ccc = inp.customCaretColor;
      Color cc = inp.caretColor;
      int cw = inp.caretWidth;
      Color sc = inp.selectionColor;
      // The field's original settings are captured before they are overridden, so the restore step
      // puts them back.
      snap.Add(() => { if (!inp) { return; } inp.targetGraphic = tg; inp.transition = tr;
        inp.customCaretColor = ccc; inp.caretColor = cc; inp.caretWidth = cw; inp.selectionColor = sc; });

      _fieldN = Skin.Sliced(34, Styles.Search, Styles.SearchFocus.Pad);
      _fieldF = Skin.Sliced(34, Styles.SearchFocus, Styles.SearchFocus.Pad);
      // Stretched over the input and placed first, so it draws behind the field's text.
      _field = Ui.Stretch((RectTransform)inp.transform, "LanlaNia_field");
      _field.SetAsFirstSibling();
      _fieldBg = Ui.Skinned(_field, _fieldN, Styles.SearchFocus.Pad);

      inp.transition = Selectable.Transition.None;
      inp.customCaretColor = true;
      inp.caretColor = Palette.Gold;
      inp.caretWidth = 2;
      inp.selectionColor = Palette.Brass30;
      if (inp.textComponent)
      {
        snap.Text(inp.textComponent);
        Tx(inp.textComponent, Fonts.Regular, 16, Palette.Parchment);
      }
      Graphic g = inp.placeholder;
      if (g is TMP_Text ph)
      {
        snap.Text(ph);
        string old = ph.text;
        // The placeholder text is restored separately because Tick replaces it with the localised
        // hint.
        snap.Add(() => { if (ph) { ph.text = old; } });
        Tx(ph, Fonts.Italic, 16, Palette.Rgba(169, 156, 134, 0.55f));
      }
    }
  }
}
