/*
 * Wraps a TMP_InputField in a skinned box with an optional leading icon and a clear button that
 * appears only when there is text and the box is at least three heights wide. Text edits raise
 * Changed, and the end of an edit raises Submitted. Tick, called each frame, swaps the background
 * between the normal and focus sprites and takes focus back when it is lost while dismiss is
 * false. In Sticky mode Tick also saves the caret on each focused frame and puts it back after
 * such a refocus. Mimic borrows the limit and character rules of another input field.
 */
using System;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// Search box component with input field, search icon, and optional clear button.
    /// </summary>
    public sealed class SearchBox
    {
        public const int Height = 32;
        public readonly RectTransform Root;

        private readonly TMP_InputField _input;
        private readonly Image _bg;
        private readonly TextMeshProUGUI _placeholder;
        private readonly Sprite _normal;
        private readonly Sprite _focus;
        private readonly RectTransform _area;
        private readonly RectTransform _clear;
        /// <summary>
        /// Focus state as last handled by Tick or Blur; Tick compares it with the field to detect a
        /// change.
        /// </summary>
        private bool _focused;
        private bool _canClear;

        public bool Sticky;
        public string Text { get { return _input.text; } }
        public bool Focused { get { return _input.isFocused; } }

        public event Action<string> Changed;
        public event Action<string> Submitted;
        /// <summary>
        /// _caret is the caret saved on each focused frame in Sticky mode; _restore is copied from
        /// it when focus is forced back, and -1 means nothing to restore.
        /// </summary>
        private int _caret = -1;
        private int _restore = -1;

        /// <summary>
        /// Implements a search box component. The search box is a styled input
        /// field. This search box comes with the search icon and optionally
        /// the clear button.
        /// </summary>
        public SearchBox(Transform parent, string name, float width, string icon = "search")
        {
            Root = Ui.TL(parent, name, 0, 0, width, Height);
            // Kept inactive while the components are added and wired, and activated once at the
            // end.
            Root.gameObject.SetActive(false);

            _normal = Skin.Sliced(Height, Styles.Search, Styles.SearchFocus.Pad);
            _focus = Skin.Sliced(Height, Styles.SearchFocus, Styles.SearchFocus.Pad);
            _bg = Ui.Skinned(Root, _normal, Styles.SearchFocus.Pad, true);
            // This raycast-enabled clear image is the field's target graphic, so clicks anywhere
            // on the box reach the field.
            Image host = Ui.Img(Root, null, Palette.Clear);
            host.raycastTarget = true;

            if (icon != null) Ui.Icon(Root, "i", Icons.Get(icon), Palette.Ash, 0, 0.5f, 10, 0, 16).preserveAspect = true;

            RectTransform area = Ui.Stretch(Root, "area", 0);
            // The left inset leaves room for the 16-unit icon at x 10 when there is one.
            area.offsetMin = new Vector2(icon != null ? 34 : 12, 0);
            _area = area;
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI inner = Ui.Text(Line(area, "text", TextStyles.SearchText), TextStyles.SearchText, TextAlignmentOptions.TopLeft);
            inner.overflowMode = TextOverflowModes.Overflow;

            _placeholder = Ui.Text(Line(area, "ph", TextStyles.Placeholder), TextStyles.Placeholder, TextAlignmentOptions.TopLeft);

            _input = Root.gameObject.AddComponent<TMP_InputField>();
            _input.targetGraphic = host;
            _input.transition = Selectable.Transition.None;
            _input.textViewport = area;
            _input.textComponent = inner;
            _input.placeholder = _placeholder;
            _input.fontAsset = TextStyles.SearchText.Font;
            _input.pointSize = TextStyles.SearchText.Size;
            _input.lineType = TMP_InputField.LineType.SingleLine;
            _input.richText = false;
            _input.customCaretColor = true;
            _input.caretColor = Palette.Gold;
            _input.caretWidth = 1;
            _input.selectionColor = Palette.Brass30;

            _clear = Ui.TR(Root, "clear", 6, 2, 28, 28);
            Ui.Img(_clear, null, Palette.Clear).raycastTarget = true;
            Ui.Icon(_clear, "i", Icons.Get("x"), Palette.Ash, 0.5f, 0.5f, 0, 0, 12).raycastTarget = false;
            // Focus is read before the text is cleared, and the field is reactivated only if it
            // had focus at that moment.
            _clear.gameObject.AddComponent<UIInputHandler>().m_onLeftClick =
                delegate { bool f = _input.isFocused; _input.text = ""; if (f) _input.ActivateInputField(); };
            _clear.gameObject.SetActive(false);

            // Runs before the listeners are attached, so the initial clear-button state is set
            // without raising Changed.
            Layout(width);

            _input.onValueChanged.AddListener(delegate (string v)
            {
                Show(v.Length > 0);
                if (Changed != null) Changed(v);
            });
            // onEndEdit also fires when the field loses focus, so Submitted is not limited to
            // pressing Enter.
            _input.onEndEdit.AddListener(delegate (string v) { if (Submitted != null) Submitted(v); });

            Root.gameObject.SetActive(true);
        }

        private static RectTransform Line(RectTransform area, string name, TextStyle style)
        {
            RectTransform r = Ui.Node(area, name);
            r.anchorMin = new Vector2(0, 1);
            r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0, 1);
            // (Height - Size x 1.3) / 2 is where a 1.3-size line box starts when centred in the
            // box; the style's Baseline(1.3) minus its ascender x Size then shifts it.
            r.anchoredPosition = new Vector2(0, -((Height - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f) - style.Asc * style.Size));
            r.sizeDelta = new Vector2(0, style.Size * 2);
            return r;
        }

        private void Layout(float w)
        {
            // The clear button is allowed only from 96 units wide (3 x 32); the right inset of 36
            // then keeps text clear of the 28-wide button placed 6 from the right edge.
            _canClear = w >= Height * 3f;
            float right = _canClear ? -(Height + 4) : -12;
            if (_area.offsetMax.x != right) _area.offsetMax = new Vector2(right, 0);
            Show(_input != null && _input.text.Length > 0);
        }

        private void Show(bool has)
        {
            bool on = has && _canClear;
            if (_clear.gameObject.activeSelf != on) _clear.gameObject.SetActive(on);
        }

        public void SetPassword(bool on)
        {
            TMP_InputField.ContentType want = on ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
            if (_input.contentType == want) return;
            _input.contentType = want;
            _input.asteriskChar = '•';
            // Redraws the current text so it switches between masked and plain at once.
            _input.ForceLabelUpdate();
        }

        public void SetPlaceholder(string text)
        {
            if (_placeholder.text != text) _placeholder.text = text;
        }

        public void SetWidth(float w)
        {
            if (Root.sizeDelta.x == w) return;
            Root.sizeDelta = new Vector2(w, Height);
            Layout(w);
        }

        public void Focus()
        {
            _input.ActivateInputField();
            _input.Select();
        }

        public void Clear() { if (_input.text.Length > 0) _input.text = ""; }
        /// <summary>
        /// Negative values become 0, which TMP_InputField treats as no limit.
        /// </summary>
        public void SetLimit(int n) { _input.characterLimit = Mathf.Max(0, n); }

        public void Mimic(TMP_InputField src)
        {
            _input.contentType = TMP_InputField.ContentType.Standard;
            _input.characterValidation = TMP_InputField.CharacterValidation.None;
            _input.inputValidator = src.inputValidator;
            _input.characterLimit = src.characterLimit;
            _input.onValidateInput = delegate (string text, int pos, char c)
            {
                // A destroyed source field lets every character through.
                if (!(bool)src) return c;
                if (src.onValidateInput != null) return src.onValidateInput(text, pos, c);
                TMP_InputField.CharacterValidation cv = src.characterValidation;
                if (cv == TMP_InputField.CharacterValidation.None || cv == TMP_InputField.CharacterValidation.Name) return c;
                // Digits always pass and '-' passes only as the first character; returning '\0'
                // rejects the character.
                if (cv == TMP_InputField.CharacterValidation.Integer || cv == TMP_InputField.CharacterValidation.Digit)
                    return char.IsDigit(c) || (c == '-' && pos == 0) ? c : '\0';
                return c;
            };
        }

        public void SetText(string text) { if (_input.text != text) _input.text = text; }


        public void Tick(bool dismiss)
        {
            bool f = _input.isFocused;
            // On a focused frame in Sticky mode, either the caret saved before a forced refocus is
            // restored, clamped to the text length, or the current caret is recorded for next
            // time.
            if (f && Sticky) {
                if (_restore >= 0) {
                    int n = Mathf.Min(_restore, _input.text.Length);
                    _input.stringPosition = n;
                    _input.selectionStringAnchorPosition = n;
                    _restore = -1;
                } else
                    _caret = _input.stringPosition;
            }
            if (f == _focused) return;
            // A Sticky box that loses focus while shown, with Pad.On false and no mouse button
            // held or released, saves the caret and takes focus back; the early return leaves
            // _focused and the background unchanged.
            if (!f && Sticky && _focused && Root.gameObject.activeInHierarchy && !Pad.On && !Clicking()) {
                _restore = _caret;
                _input.ActivateInputField();
                return;
            }
            // Without dismiss, losing focus while shown also takes it back, so focus loss is
            // accepted only when dismiss is true or the box is hidden.
            if (!f && !dismiss && Root.gameObject.activeInHierarchy) { _input.ActivateInputField(); return; }
            _focused = f;
            _bg.sprite = f ? _focus : _normal;
        }

        private static bool Clicking()
        {
            // Probe is set to true only for these button reads and is then put back to its
            // previous value.
            bool v = CraftView.Probe;
            CraftView.Probe = true;
            bool m = ZInput.GetMouseButton(0) || ZInput.GetMouseButtonUp(0) ||
                     ZInput.GetMouseButton(1) || ZInput.GetMouseButtonUp(1);
            CraftView.Probe = v;
            return m;
        }
        public void Blur()
        {
            // Clearing _focused first means the next Tick sees no focus change and does not pull
            // focus back.
            _focused = false;
            _bg.sprite = _normal;
            if (_input.isFocused) _input.DeactivateInputField();
        }
    }
}
