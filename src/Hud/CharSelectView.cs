/*
 * Draws a replacement character-selection screen over the vanilla panel while that panel is
 * active, the main-menu preference is on and no gamepad is in use. Tick runs once per call and
 * re-reads the name and file-source texts. At most every quarter second, or at once when the view
 * first becomes wanted, it re-scans the panel's visible buttons. Those buttons are mirrored as
 * MenuRow links whose clicks invoke the vanilla buttons, so the game's own handlers still do the
 * work. While the view is shown the vanilla children are faded out and stop taking clicks; when it
 * is not wanted it vanishes at once and they return.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>
    /// The character-selection screen, in the main menu's idiom. No chrome, no panel, no
    /// background: the character's name as the heading, the panel's other buttons as the links,
    /// with the file source as a caption and the arrows flanking the name.
    /// Everything else (transition, character preview, gamepad) is vanilla.
    /// </summary>
    public sealed class CharSelectView
    {
        /// <summary>
        /// Cap on mirrored buttons, primary included; Scan drops any past the eighth.
        /// </summary>
        const int Max = 8;
        /// <summary>
        /// Height of the stack's bottom edge above the panel's bottom centre; FirstH is the primary
        /// row's height and RowH every other row's.
        /// </summary>
        const float BaseY = 90f;
        const float FirstH = 60f;
        const float RowH = 42f;

        readonly FejdStartup _f;
        readonly RectTransform _root;
        readonly CanvasGroup _group;
        readonly RectTransform _stack, _glow, _orn;
        readonly TextMeshProUGUI _name, _source;
        readonly MenuRow _left, _right;
        /// <summary>
        /// _rows, _src and _text are parallel by index, and only the first _count entries are
        /// current; rows past that are hidden, not cleared.
        /// </summary>
        readonly MenuRow[] _rows = new MenuRow[Max];
        readonly Button[] _src = new Button[Max];
        readonly string[] _text = new string[Max];
        readonly Transform _dialog;
        /// <summary>
        /// Reused buffer for the button scan, emptied after each use.
        /// </summary>
        readonly List<Button> _scan = new List<Button>(16);
        /// <summary>
        /// Filled once, on the first Scan, with a CanvasGroup for each direct child of the panel
        /// other than ours and the dialog.
        /// </summary>
        readonly List<CanvasGroup> _vanilla = new List<CanvasGroup>(16);
        int _count;
        string _nameText, _sourceText;
        /// <summary>
        /// Unscaled time after which Tick may scan again.
        /// </summary>
        float _next;
        /// <summary>
        /// Whether the previous Tick wanted the view; going from false to true forces an immediate
        /// refresh.
        /// </summary>
        bool _shown;

        public CharSelectView(FejdStartup f)
        {
            _f = f;
            var parent = f.m_selectCharacterPanel.transform;
            _dialog = f.m_removeCharacterDialog ? f.m_removeCharacterDialog.transform : null;
            // Stays invisible and click-through until Tick decides the view is wanted.
            _root = Ui.Stretch(parent, "LanlaNia_CharSelect");
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;
            // Above the vanilla panel, but BELOW its remove-dialog, which is a sibling of it (the
            // confirmation "You are about to remove ..." box) rather than our child. Plain
            // last-sibling drew it under our view.
            if (_dialog && _dialog.parent == parent) _root.SetSiblingIndex(_dialog.GetSiblingIndex());

            var anchor = Ui.Node(_root, "stack");
            // Anchored and pivoted at bottom centre, so growing sizeDelta in Layout extends the
            // stack upward.
            _stack = Ui.Place(anchor, 0.5f, 0f, 0f, BaseY, 480f, 400f);
            _stack.pivot = new Vector2(0.5f, 0f);

            _glow = Ui.Place(Ui.Node(_stack, "glow"), 0.5f, 0f, 0f, -70f, 700f, 520f);
            _glow.pivot = new Vector2(0.5f, 0f);
            Ui.Img(_glow, Skin.Radial(256, new Color(0f, 0f, 0f, 0.62f)), Color.white).raycastTarget = false;

            var nameStyle = TextStyle.Display(34f, Palette.Gold, 5f);
            _name = Ui.Text(Ui.Place(Ui.Node(_stack, "name"), 0.5f, 0f, 0f, 0f, 900f, 48f), nameStyle, TextAlignmentOptions.Center);
            _name.rectTransform.pivot = new Vector2(0.5f, 0f);
            _name.textWrappingMode = TextWrappingModes.NoWrap;

            _source = Ui.Text(Ui.Place(Ui.Node(_stack, "src"), 0.5f, 0f, 0f, 0f, 600f, 20f),
                TextStyle.Medium(13f, Palette.Linen), TextAlignmentOptions.Center);
            _source.rectTransform.pivot = new Vector2(0.5f, 0f);
            _source.color = Palette.Rgba(169, 156, 134, 0.9f);

            MainMenuView.Ornament(_stack, out _orn);
            // Re-anchored to the bottom centre so Layout's y offsets apply to it like the texts.
            _orn.anchorMin = _orn.anchorMax = _orn.pivot = new Vector2(0.5f, 0f);

            // One row per arrow, without the hover rule.
            _left = new MenuRow(_stack, "left", () => Press(f.m_csLeftButton), line: false);
            _right = new MenuRow(_stack, "right", () => Press(f.m_csRightButton), line: false);
            _left.Set("‹", 34f, Palette.Parchment, 48f);
            _right.Set("›", 34f, Palette.Parchment, 48f);

            for (int i = 0; i < Max; i++)
            {
                int idx = i;
                // idx is copied so each closure keeps its own slot, and _src[idx] is read at click
                // time, so the row presses whatever button the last Scan put there.
                _rows[i] = new MenuRow(_stack, "r" + i, () => Press(_src[idx]), line: true);
                _rows[i].Root.gameObject.SetActive(false);
            }
        }

        /// Start when there is a character, else Create — vanilla's own primary order.
        Button Primary()
        {
            if (_f.m_csStartButton && _f.m_csStartButton.gameObject.activeInHierarchy) return _f.m_csStartButton;
            return _f.m_csNewBigButton;
        }

        static void Press(Button b)
        {
            // Does nothing for a missing, inactive or non-interactable button, so a row left over
            // from an earlier scan is harmless.
            if (b && b.gameObject.activeInHierarchy && b.interactable) b.onClick.Invoke();
        }

        /// Ours, or the remove-confirmation dialog (a sibling of the panel — its Remove/Cancel
        /// buttons stay vanilla and are not mirrored as rows).
        bool Mine(Transform t)
        {
            // IsChildOf is also true for the transform itself, so the root and the dialog count as
            // well.
            return t.IsChildOf(_root) || (_dialog && t.IsChildOf(_dialog));
        }

        void Scan()
        {
            // Collect the vanilla children once, to hide them while ours are shown.
            if (_vanilla.Count == 0)
            {
                // Only direct children are collected, and only on the first call; children added
                // later are not hidden.
                var kids = _f.m_selectCharacterPanel.transform;
                for (int i = 0; i < kids.childCount; i++)
                {
                    Transform c = kids.GetChild(i);
                    if (c == _root || c == _dialog) continue;
                    _vanilla.Add(c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>());
                }
            }

            _scan.Clear();
            // includeInactive is false, so only buttons active in the hierarchy are gathered.
            _f.m_selectCharacterPanel.GetComponentsInChildren(false, _scan);
            // Right to left as laid out, whatever the labels.
            _scan.Sort((a, b) => b.transform.position.x.CompareTo(a.transform.position.x));

            Button primary = Primary();
            int n = 0;
            if (primary && primary.gameObject.activeInHierarchy)
            {
                // The primary button always takes slot 0, which Layout draws larger and in gold.
                _src[n] = primary; _text[n] = MainMenuView.LabelOf(primary); n++;
            }
            for (int i = 0; i < _scan.Count && n < Max; i++)
            {
                Button b = _scan[i];
                // Skips our own rows, anything inside the dialog, the two arrows (they have their
                // own rows) and the primary, which is already in slot 0.
                if (Mine(b.transform) || b == _f.m_csLeftButton || b == _f.m_csRightButton || b == primary) continue;
                if (!b.gameObject.activeInHierarchy) continue;
                string t = MainMenuView.LabelOf(b);
                // Buttons without a readable label are not mirrored.
                if (string.IsNullOrEmpty(t)) continue;
                _src[n] = b; _text[n] = t; n++;
            }
            _scan.Clear();
            _count = n;
            Layout();
        }

        void Layout()
        {
            int n = _count;
            for (int i = 0; i < Max; i++) _rows[i].Root.gameObject.SetActive(i < n);
            for (int i = 0; i < n; i++)
                _rows[i].Set(_text[i], i == 0 ? 30f : 20f,
                    i == 0 ? Palette.Gold : (i == n - 1 ? Palette.Linen : Palette.Parchment),
                    i == 0 ? FirstH : RowH);

            float y = 0f;
            // Rows are placed bottom-up, with the last row at y 0. For three rows: row 2 at 0, row
            // 1 at 42, and then 42+42+8 puts row 0 at 92, leaving 8 extra between the primary and
            // the rest; y ends at 152.
            for (int i = n - 1; i >= 0; i--)
            {
                _rows[i].At(0f, y);
                y += (i == 0 ? FirstH : RowH) + (i == 1 ? 8f : 0f);
            }

            // Continuing the example: ornament at 170, caption at 192, name at 214.
            y += 18f; _orn.anchoredPosition = new Vector2(0f, y);
            y += 22f; _source.rectTransform.anchoredPosition = new Vector2(0f, y);
            y += 22f; _name.rectTransform.anchoredPosition = new Vector2(0f, y);

            _left.Set("‹", 34f, Palette.Parchment, 48f); _right.Set("›", 34f, Palette.Parchment, 48f);
            // Arrows sit at least 150 from the centre, or half the name's width plus 46; a
            // 300-wide name gives 196. Names runs before Scan so that this width reflects the
            // current text.
            float half = Mathf.Max(150f, Mathf.Ceil(_name.preferredWidth) * 0.5f + 46f);
            _left.At(-half, y); _right.At(half, y);
            y += 52f;

            // Stack height is the final y, 266 in the example.
            _stack.sizeDelta = new Vector2(480f, y);
            _glow.sizeDelta = new Vector2(Mathf.Max(700f, half * 2f + 260f), y + 140f);
        }

        bool Wanted()
        {
            GameObject panel = _f.m_selectCharacterPanel;
            if (!panel || !panel.activeInHierarchy) return false;
            // With a gamepad the vanilla screen stays in use.
            return Prefs.MainMenu.Active && (ZInput.instance == null || !ZInput.IsGamepadActive());
        }

        public void Tick()
        {
            bool want = Wanted();
            if (want && (Time.unscaledTime >= _next || !_shown))
            {
                _next = Time.unscaledTime + 0.25f;
                Names();
                Scan();
            }
            _shown = want;

            float dt = Time.unscaledDeltaTime;
            float a = want ? 1f : 0f;
            // Fades in at 5 per second, about 0.2 s, but drops to zero in one step when hiding.
            if (_group.alpha != a) _group.alpha = a <= 0f ? 0f : Mathf.MoveTowards(_group.alpha, a, dt * 5f);
            if (_group.blocksRaycasts != want) { _group.blocksRaycasts = want; _group.interactable = want; }

            // The vanilla controls hide while ours are shown, and stop taking clicks.
            float v = want ? 0f : 1f;
            for (int i = 0; i < _vanilla.Count; i++)
            {
                CanvasGroup g = _vanilla[i];
                if (!g) continue;
                if (g.alpha != v) g.alpha = v;
                // The vanilla controls take clicks exactly when ours do not.
                if (g.blocksRaycasts == want) g.blocksRaycasts = !want;
            }

            // Rows animate only while shown.
            if (!want) return;
            for (int i = 0; i < _count; i++) _rows[i].Tick(dt);
            _left.Tick(dt); _right.Tick(dt);
        }

        void Names()
        {
            // A missing or inactive text counts as empty.
            string name = _f.m_csName && _f.m_csName.gameObject.activeInHierarchy ? _f.m_csName.text : "";
            string src = _f.m_csFileSource && _f.m_csFileSource.gameObject.activeInHierarchy ? _f.m_csFileSource.text : "";
            // The cached strings let the label texts be reassigned only when the source text
            // changes.
            if (name != _nameText) { _nameText = name; _name.text = name; }
            if (src != _sourceText) { _sourceText = src; _source.text = src; }

            // Without a name, the heading and both arrows are hidden; the caption depends only on
            // its own text.
            bool hasName = name.Length > 0;
            _left.Root.gameObject.SetActive(hasName);
            _right.Root.gameObject.SetActive(hasName);
            _name.gameObject.SetActive(hasName);
            _source.gameObject.SetActive(src.Length > 0);

            // Arrows grey out at the ends exactly as vanilla greys them out.
            _left.SetEnabled(_f.m_csLeftButton && _f.m_csLeftButton.interactable);
            _right.SetEnabled(_f.m_csRightButton && _f.m_csRightButton.interactable);
        }
    }
}
