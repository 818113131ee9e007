/*
 * Replaces the game's hovered-piece author window with a compact card to the left of screen
 * centre. Feed takes control of the game window: it hides the window by zero scale when the
 * setting is Off, or when the mod look is chosen with the crosshair preference active. While the
 * window is active under the mod look, Feed stamps the frame and copies the name, picture and id
 * into static fields. Tick fades the card in only on the frame Feed stamped, so Feed has to run
 * earlier in that frame, and Tick rebuilds the text and width only when something changed.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{

    /// <summary>
    /// Shows who placed the piece under the cursor: their picture, name and platform id, read from the game's own author window.
    /// </summary>

    public sealed class BuilderView
    {
        private const float Pic = 44f;
        private const float Pad = 11f;
        private const float H = 66f;
        private const float MaxText = 300f;
        private const float GapX = 34f;
        private const float CapH = 14f;
        private const float NameH = 22f;
        private const float IdH = 14f;
        /// <summary>
        /// CanvasGroup on the game's author window, and the window it belongs to; Feed replaces
        /// both when the Hud supplies a different window.
        /// </summary>
        private static CanvasGroup _own;
        private static GameObject _ownFor;
        private static Sprite _sprite;
        private readonly RectTransform _root;
        private readonly CanvasGroup _group;
        private readonly Image _pic;
        private readonly TMPro.TextMeshProUGUI _cap;
        private readonly TMPro.TextMeshProUGUI _nameText;
        private readonly TMPro.TextMeshProUGUI _idText;
        private string _nameSeen;
        private string _idSeen;
        private string _lang;
        private float _alpha;
        public BuilderView(RectTransform parent)
        {
            _root = Ui.Center(parent, "builder", -GapX, 0, 200, H);
            // The right-middle pivot, placed GapX left of centre, makes the card grow leftward as
            // its width changes.
            _root.pivot = new Vector2(1, 0.5f);
            _group = Ui.Group(_root);
            _group.alpha = 0;
            Ui.Panel(_root, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);
            _pic = Ui.Icon(_root, "pic", null, Color.white, 0, 0.5f, Pad, 0, Pic);
            _pic.preserveAspect = true;
            var cap = TextStyle.SemiBold(Pad, Palette.Brass, 2);
            var name = TextStyles.HoverName;
            var id = TextStyles.Legend;
            // Three text bands are stacked from 8 units down: caption 14, name 22 and id 14. Each
            // label is centred vertically in its band.
            float y = H, top = 8;
            _cap = Ui.Label(_root, "cap", cap, 0, y, top + (CapH - cap.Size * 1.3f) * 0.5f + cap.Baseline(1.3f), MaxText, TMPro.TextAlignmentOptions.TopLeft); _cap.fontStyle = TMPro.FontStyles.UpperCase;
            top += CapH;
            _nameText = Ui.Label(_root, "name", name, 0, y, top + (NameH - name.Size * 1.3f) * 0.5f + name.Baseline(1.3f), MaxText, TMPro.TextAlignmentOptions.TopLeft);
            top += NameH;
            _idText = Ui.Label(_root, "id", id, 0, y, top + (IdH - id.Size * 1.3f) * 0.5f + id.Baseline(1.3f), MaxText, TMPro.TextAlignmentOptions.TopLeft); _idText.color = Palette.Rgba(169, 156, 134, 0.75f);
            _root.gameObject.SetActive(false);
        }

        public static void Feed(global::Hud hud)
        {
            var window = hud.m_hoveredPieceAuthorWindow;
            if (!window)
            {
                return;
            }
            if (_own == null || _ownFor != window)
            {
                _ownFor = window;
                _own = window.GetComponent<CanvasGroup>() ?? window.AddComponent<CanvasGroup>();
                // ignoreParentGroups with alpha 1 keeps the game window visible even if an
                // ancestor group fades, so only its scale decides whether it shows.
                _own.ignoreParentGroups = true;
                _own.alpha = 1;
            }
            var style = Plugin.BuilderLook.Value;
            bool mod = style == Plugin.BuilderStyle.Mod && Prefs.Crosshair.Active;
            var want = mod || style == Plugin.BuilderStyle.Off ? Vector3.zero : Vector3.one;
            if (window.transform.localScale != want)
            {
                window.transform.localScale = want;
            }
            bool shown = mod && window.activeSelf;
            if (!shown)
            {
                return;
            }
            _frame = Time.frameCount;
            _name = hud.m_hoveredPieceAuthorName ? hud.m_hoveredPieceAuthorName.text : "";
            _sprite = hud.m_hoveredPieceAuthorProfilePic ? hud.m_hoveredPieceAuthorProfilePic.sprite : null;
            // The id is empty when its field is missing or inactive, and Tick then hides the id
            // row.
            _id = hud.m_hoveredPieceAuthorPlatformUserId && hud.m_hoveredPieceAuthorPlatformUserId.gameObject.activeSelf ? hud.m_hoveredPieceAuthorPlatformUserId.text : "";
        }
        private static int _frame = -1;
        private static string _name = "";
        private static string _id = "";
        public void Tick(float dt)
        {
            // The card is wanted only when Feed saw the window this frame. Alpha moves by 10 per
            // second, so a full fade takes 0.1 s, and the root deactivates at 0.
            bool want = _frame == Time.frameCount;
            float a = Mathf.MoveTowards(_alpha, want ? 1 : 0, dt * 10);
            if (a != _alpha)
            {
                _group.alpha = _alpha = a;
                bool live = a > 0;
                if (_root.gameObject.activeSelf != live)
                {
                    _root.gameObject.SetActive(live);
                }
            }
            if (!want)
            {
                return;
            }
            if (_pic.sprite != _sprite)
            {
                _pic.sprite = _sprite;
            }
            // Text and layout are rebuilt only when the language, name or id changed since the
            // last build.
            if (_lang == Loc.Stamp && _name == _nameSeen && _id == _idSeen)
            {
                return;
            }
            _lang = Loc.Stamp; _nameSeen = _name; _idSeen = _id;
            _cap.text = Loc.BuilderCaption;
            _nameText.text = _name;
            _idText.text = _id;
            _idText.gameObject.SetActive(_id.Length > 0);
            float w = Mathf.Max(Ui.Measure(_nameText, _name).x, Ui.Measure(_cap, _cap.text).x, _id.Length > 0 ? Ui.Measure(_idText, _id).x : 0);
            // Width is H plus the widest text capped at MaxText, plus padding. Example: a widest
            // text of 150 gives 66 + 150 + 11 + 2 = 229.
            _root.sizeDelta = new Vector2(H + Mathf.Min(w, MaxText) + Pad + 2f, H);
        }
    }
}
