/*
 * Shows one dialog at a time on a single overlay canvas that is built lazily on first use and then
 * kept across scene loads. Callers push dialogs with Present and take them off with Remove; each
 * Update compares the top of the static stack with the dialog on screen and, when they differ,
 * Apply resizes and relabels one of two panels. Messages use the info panel, while confirms,
 * choices and input share the ask panel with its OK, optional middle and close buttons. Button
 * clicks, Enter and Escape all go through the same handlers, which call back into the current
 * dialog.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Dialog = TalmeVik.API.Dialog;
using PanelDialog = LanlaNia.Components.Dialog;

namespace LanlaNia.Hud
{
    /// <summary>
    /// One popup window shared by every mod: messages, confirms, choices with two or three buttons
    /// and text input.
    /// </summary>
    public sealed class PopupView : MonoBehaviour
    {
        /// <summary>
        /// Header width is clamped to MinW..MaxW, but the button row may widen the window up to
        /// MaxFooterW. FooterGap must equal the 14f gap passed to LayoutFooter in Apply.
        /// </summary>
        private const float MinW = 480f, MaxW = 680f, MaxFooterW = 960f, FooterGap = 14f;
        private const float MinH = 170f;
        private const float BodyGap = 14f;
        /// <summary>
        /// Sorting order of the overlay canvas.
        /// </summary>
        private const int Order = 32020;
        /// <summary>
        /// _i is the one built window. _failed is set after a build throws, so every later Present
        /// returns false without trying again.
        /// </summary>
        private static PopupView _i; private static bool _failed;

        /// <summary>
        /// The last entry is the one shown. Entries below it come back into view once the ones
        /// above them are removed.
        /// </summary>
        private static readonly List<Dialog> Stack = new List<Dialog>(2);
        /// <summary>Input dialogs that asked for a password box.</summary>
        private static readonly HashSet<Dialog> Masked = new HashSet<Dialog>();

        /// <summary>Also true for the rest of the frame a dialog closed in, so the key that closed
        /// it does not reach the game as well.</summary>
        public static bool Open => Stack.Count > 0 || _closedFrame == Time.frameCount;
        /// <summary>
        /// Starts at -1, a value that Time.frameCount never takes, so Open does not read true
        /// before any dialog has closed.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>An input dialog is showing.</summary>
        public static bool Typing => _i != null && _i._cur != null && _i._cur.Kind == DialogKind.Input;
        /// <summary>
        /// Number of buttons on the current choice dialog, or 0 for any other dialog or before the
        /// window exists.
        /// </summary>
        public static int Buttons => _i != null && _i._cur is ChoiceDialog ch ? ch.Buttons.Count : 0;
        /// <summary>
        /// Name of the ask body's alignment, or empty before the window exists.
        /// </summary>
        public static string BodyAlign => _i != null ? _i._askBody.alignment.ToString() : "";

        private PanelDialog _ask, _info;
        private TextMeshProUGUI _askBody, _infoBody;
        private GoldButton _ok, _mid;
        private SearchBox _input;

        /// <summary>
        /// _focus asks Update to focus the input box once the panel is active. _sync makes OnType
        /// ignore the text that Apply sets itself.
        /// </summary>
        private Dialog _cur; private bool _focus, _sync;

        /// <summary>Put up a dialog. False when the window cannot be built, and the game's own
        /// windows are used instead.</summary>
        public static bool Present(Dialog d)
        {
            // Choice dialogs with fewer than 2 or more than 3 buttons are refused before anything
            // is built. For example, 4 buttons returns false.
            if (d is ChoiceDialog ch && (ch.Buttons.Count < 2 || ch.Buttons.Count > 3)) return false;
            if (!Ensure()) return false;
            // Nothing is shown here; the next Update sees the new top and applies it.
            Stack.Add(d);
            return true;
        }

        public static void Remove(Dialog d)
        {
            // Any dialog can be removed, not only the top one. If the top changes, Update applies
            // the new top or hides everything.
            Stack.Remove(d);
            Masked.Remove(d);
            _closedFrame = Time.frameCount;
        }

        /// <summary>
        /// Masked is read only in Apply, so marking a dialog that is already on screen takes effect
        /// the next time it becomes the top.
        /// </summary>
        public static void Mask(Dialog d) => Masked.Add(d);

        private static bool Ensure()
        {
            // Unity's bool conversion treats a destroyed instance as false, so it gets rebuilt.
            if (_i) return true;
            if (_failed) return false;
            // The text styles need the game's font before the window can be built.
            if (TextStyles.DialogTitle == null)
            {
                if (!Fonts.Early)
                {
                    var fs = FejdStartup.instance;
                    // Returns false without setting _failed, so a later call retries once the
                    // start screen and its version label exist.
                    if (!fs || !fs.m_versionLabel) return false;
                    Fonts.Create(fs.m_versionLabel.font);
                }
                TextStyles.Init();
            }
            GameObject go = null;
            try
            {
                go = new GameObject("LanlaNia_Popups", typeof(RectTransform));
                HotReload.Track(go);
                // Keeps the window alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var v = go.AddComponent<PopupView>();
                v.Build();
                _i = v;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Popup window failed to build, the game's own windows are used: " + e);
                _failed = true;
                // Removes the partly built object so a broken window is not left behind.
                if (go) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        private void Build()
        {
            var cv = gameObject.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = Order;
            var sc = gameObject.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the UI by screen height alone against the 1080 reference.
            sc.matchWidthOrHeight = 1f;
            var hc = HudRoot.Root ? HudRoot.Root.GetComponentInParent<Canvas>() : null;
            // Copies the HUD canvas pixels-per-unit when the HUD exists, otherwise uses 50.
            sc.referencePixelsPerUnit = hc ? hc.rootCanvas.referencePixelsPerUnit : 50f;
            gameObject.AddComponent<GraphicRaycaster>();

            var body = TextStyles.SkillName;
            // The ask panel's close button is routed to OnNo; the info panel's button is routed to
            // OnOk.
            _ask = new PanelDialog(transform, "ask", MinW, 230f, OnNo, false, false);
            _askBody = Ui.Label(_ask.Panel, "m", body, 0f, 28f, _ask.ContentTop + body.Baseline(1.3f),
                MinW - 56f, TextAlignmentOptions.TopLeft);
            _askBody.textWrappingMode = TextWrappingModes.Normal;
            _askBody.richText = true;
            _ok = new GoldButton(_ask.Panel, "ok", 160f, OnYes, 50, false, null);
            _mid = new GoldButton(_ask.Panel, "mid", 160f, OnMid, 50, true, TextStyles.BtnDarkText);
            _mid.Root.gameObject.SetActive(false);
            _input = new SearchBox(_ask.Panel, "in", MinW - 56f, null);
            _input.Changed += OnType;

            _info = new PanelDialog(transform, "info", MinW, 230f, OnOk, true, false);
            _infoBody = Ui.Label(_info.Panel, "m", body, 0f, 28f, _info.ContentTop + body.Baseline(1.3f),
                MinW - 56f, TextAlignmentOptions.TopLeft);
            _infoBody.textWrappingMode = TextWrappingModes.Normal;
            _infoBody.richText = true;
            _input.Root.gameObject.SetActive(false);
        }

        private void Apply(Dialog d)
        {
            _cur = d;
            // A null dialog hides both panels, which is how the last Remove clears the screen.
            if (d == null) { _ask.Show(false); _info.Show(false); _input.Blur(); return; }
            bool info = d.Kind == DialogKind.Message;
            bool input = d.Kind == DialogKind.Input;

            var dlg = info ? _info : _ask;
            // The title is clipped to MinW even when the window ends up wider.
            string title = Clip(dlg.Title, d.Title ?? "", MinW);
            var body = info ? _infoBody : _askBody;
            string text = d.Text;
            bool hasText = !string.IsNullOrEmpty(text);

            body.alignment = d.Centered ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
            // The width has to clear the title and the button row.
            float headerW = Mathf.Ceil(Ui.Measure(dlg.Title, title).x) + 200f;
            // For example, a title measuring 150 gives headerW 350, which clamps to 480. A
            // 700-wide footer then wins, giving w = 700, and any footer is capped at 960.
            float w = Mathf.Max(Mathf.Clamp(headerW, MinW, MaxW), Mathf.Min(FooterWidth(d, dlg), MaxFooterW));
            float inner = w - 56f;
            // Text height is measured at the final inner width, so the wrapped text sets the
            // height.
            float textH = hasText ? Mathf.Ceil(Ui.Measure(body, text, inner, 0f).y) : 0f;

            // The sum is content top, then text plus 8 plus gap, then 40 for the input box, then
            // 18 spacing, 50 for the button and a 28 bottom margin.
            float h = dlg.ContentTop + (hasText ? textH + 8f + BodyGap : 0f)
                    + (input ? 40f : 0f) + 18f + 50f + 28f;
            body.gameObject.SetActive(hasText);
            if (hasText)
            {
                body.text = text;
                body.rectTransform.sizeDelta = new Vector2(inner, textH + 8f);
            }
            dlg.SetSize(w, Mathf.Max(h, MinH));

            if (info)
            {
                // On a message the close-button slot carries the OK text.
                dlg.SetTitle(title, Label(((MessageDialog)d).OkText, Loc.TextOk));
                _ask.Show(false); _input.Blur(); _info.Show(true);
                return;
            }

            var ch = d as ChoiceDialog;
            string ok, close;
            // The first choice button drives the OK button and the last one drives the close
            // button, so with 3 buttons index 1 goes to the middle.
            if (ch != null) { ok = ch.Buttons[0].Text; close = ch.Buttons[ch.Buttons.Count - 1].Text; }
            else if (input) { ok = Loc.TextOk; close = Loc.Cancel; }
            else { ok = Label(((ConfirmDialog)d).YesText, Loc.Yes); close = Label(((ConfirmDialog)d).NoText, Loc.No); }

            _ask.SetTitle(title, close);
            _ok.SetLabel(ok);
            // The width is at least 150, otherwise the text plus 64. FooterWidth repeats this
            // formula.
            _ok.SetWidth(Mathf.Max(150f, Mathf.Ceil(Ui.Measure(_ok.Text, ok).x) + 64f));
            bool thirdBtn = ch != null && ch.Buttons.Count == 3;
            _mid.Root.gameObject.SetActive(thirdBtn);
            if (thirdBtn)
            {
                string midText = ch.Buttons[1].Text ?? "";
                _mid.SetLabel(midText);
                _mid.SetWidth(Mathf.Max(130f, Mathf.Ceil(Ui.Measure(_mid.Text, midText).x) + 64f));
                _ask.LayoutFooter(_ok, _mid, 14f);
            }
            else _ask.LayoutFooter(_ok, 14f);
            _ask.PadDefault = _ok.Root;

            _input.Root.gameObject.SetActive(input);
            if (input)
            {
                var ip = (InputDialog)d;
                // Below the wrapped text when there is any, so a long message can't run under the box.
                _input.Root.anchoredPosition = new Vector2(28f, -(_ask.ContentTop + (hasText ? textH + 8f + BodyGap : 0f)));
                _input.SetWidth(inner);
                _input.SetLimit(ip.CharLimit);
                _input.SetPlaceholder(string.IsNullOrEmpty(ip.Placeholder) ? Loc.TextHint : ip.Placeholder);
                _input.SetPassword(Masked.Contains(d));
                // SetText would fire OnType; _sync stops it from running during setup.
                _sync = true; _input.SetText(ip.Value ?? ""); _sync = false;
                _ok.SetEnabled(ip.IsValid(_input.Text));
                // Focus waits for Update because the panel may not be active yet.
                _focus = true;
            }
            else { _input.Blur(); _ok.SetEnabled(true); }

            _info.Show(false); _ask.Show(true);
        }

        private static string Clip(TextMeshProUGUI t, string s, float max)
        {
            if (Ui.Measure(t, s).x <= max) return s;
            // Binary search for the longest prefix that still fits.
            int lo = 0, hi = s.Length;
            // The midpoint rounds up so lo always moves and the loop ends. A string where nothing
            // fits leaves lo at 0, which yields just the ellipsis.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Ui.Measure(t, s.Substring(0, mid).TrimEnd() + "…").x <= max) lo = mid; else hi = mid - 1;
            }
            return s.Substring(0, lo).TrimEnd() + "…";
        }

        // Must match the footer layout in Apply: same button widths, same gaps.
        private float FooterWidth(Dialog d, PanelDialog dlg)
        {
            string ok, cancel, mid = null;
            if (d.Kind == DialogKind.Message)
            {
                cancel = Label(((MessageDialog)d).OkText, Loc.TextOk);
                // A message footer has only the close button: its text plus 72, plus the 56 side
                // margins.
                return Ui.Measure(dlg.Close.Text, cancel).x + 72f + 56f;
            }
            if (d is ChoiceDialog ch)
            {
                ok = ch.Buttons[0].Text ?? ""; cancel = ch.Buttons[ch.Buttons.Count - 1].Text ?? "";
                if (ch.Buttons.Count == 3) mid = ch.Buttons[1].Text ?? "";
            }
            else if (d.Kind == DialogKind.Input) { ok = Loc.TextOk; cancel = Loc.Cancel; }
            else { ok = Label(((ConfirmDialog)d).YesText, Loc.Yes); cancel = Label(((ConfirmDialog)d).NoText, Loc.No); }
            float w = Mathf.Max(150f, Mathf.Ceil(Ui.Measure(_ok.Text, ok).x) + 64f) + FooterGap
                      + Ui.Measure(dlg.Close.Text, cancel).x + 72f;
            if (mid != null) w += Mathf.Max(130f, Mathf.Ceil(Ui.Measure(_mid.Text, mid).x) + 64f) + FooterGap;
            // Adds the 56 side margins and 24 extra, then rounds up.
            return Mathf.Ceil(w + 56f + 24f);
        }

        private static string Label(string custom, string fallback) =>
            string.IsNullOrEmpty(custom) ? fallback : custom;

        private void OnType(string v)
        {
            // The _sync check ignores the text that Apply sets itself.
            if (_sync || _cur == null || _cur.Kind != DialogKind.Input) return;
            // Re-checks the typed text on every change, so OK is enabled only while the dialog's
            // IsValid accepts it.
            _ok.SetEnabled(((InputDialog)_cur).IsValid(v));
        }

        /// <summary>
        /// The middle button exists only for 3-button choices and maps to index 1.
        /// </summary>
        private void OnMid() { if (_cur is ChoiceDialog ch && ch.Buttons.Count == 3) ch.Choose(1); }

        private void OnYes()
        {
            if (_cur is ChoiceDialog ch) ch.Choose(0);
            else if (_cur is ConfirmDialog c) c.Yes();
            else if (_cur is InputDialog i) i.Submit(_input.Text);
        }

        private void OnNo()
        {
            // Close maps to the last choice index, which differs from Escape, since Escape calls
            // Cancel.
            if (_cur is ChoiceDialog ch) ch.Choose(ch.Buttons.Count - 1);
            else if (_cur is ConfirmDialog c) c.No();
            else if (_cur is InputDialog i) i.Cancel();
        }

        private void OnOk() { if (_cur is MessageDialog m) m.Ok(); }

        private void Update()
        {
            // Skips the work when nothing is shown, pending or still animating.
            if (_cur == null && Stack.Count == 0 && !_ask.Shown && !_info.Shown) return;
            var top = Stack.Count > 0 ? Stack[Stack.Count - 1] : null;
            if (top != _cur) Apply(top);

            // Both panels tick even when hidden, so a closing panel can finish its hide.
            _ask.Tick(); _info.Tick();
            if (_cur == null) return;

            if (_cur.Kind == DialogKind.Input)
            {
                if (_focus && _ask.Panel.gameObject.activeInHierarchy) { _focus = false; _input.Focus(); }
                _input.Tick(false);
            }

            // Probe is true only while these two key reads run.
            CraftView.Probe = true;
            bool accept = ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            bool cancel = ZInput.GetKeyDown(KeyCode.Escape, true);
            CraftView.Probe = false;
            if (cancel)
            {
                // Escape confirms a message, cancels a choice, and acts as No for confirms and
                // input.
                if (_cur.Kind == DialogKind.Message) OnOk();
                else if (_cur is ChoiceDialog ch) ch.Cancel();
                else OnNo();
            }
            else if (accept && _cur.Kind != DialogKind.Confirm && _cur.Kind != DialogKind.Choice)
            {
                if (_cur.Kind == DialogKind.Message) OnOk();
                else OnYes();
            }
        }
    }
}
