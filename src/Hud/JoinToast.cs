/*
 * While the menu is up over a built HUD, each Tick shrinks the game's JoinCode banner to zero
 * scale and draws its own toast with the same code on the HUD root. It reads the banner's private
 * visibility timer and in-menu flag through Harmony field references. The toast is built on first
 * need and rebuilt when the HUD root changes. It is hidden whenever the banner is not visible.
 * Cached last values keep text, scale and position writes limited to changes.
 */
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>The toast that shows the lobby join code on the HUD layer, standing in
    /// for the game's own banner while the menu is up; it sits below the compass strip
    /// and follows the game's show and fade times.</summary>
    public static class JoinToast
    {
        private const float W = 640f, H = 118f;

        public static void Tick()
        {
            var jc = JoinCode.m_instance;
            if (!jc || !jc.m_root) return;

            /* while the menu runs over a built HUD, the game's banner is scaled to zero
             * and this toast shows in its place */
            int veil = Prefs.Menu.Active && HudRoot.Built ? 1 : 0;
            // _veil starts at -1 to force the first write. While veiled, the scale is zeroed again
            // if anything else restored it.
            if (veil != _veil || veil == 1 && jc.m_root.transform.localScale.x != 0f)
            {
                _veil = veil;
                jc.m_root.transform.localScale = veil == 1 ? Vector3.zero : Vector3.one;
            }

            // m_isVisible is read as the banner's remaining show time. Zero means the toast stays
            // hidden.
            float vis = veil == 1 && jc.m_root.activeSelf && !InMenuRef(jc) ? VisibleRef(jc) : 0;
            if (vis <= 0f)
            {
                if (_root && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            var host = HudRoot.Root;
            if (!host) return;
            // A new or destroyed host discards the old toast. Clearing the caches forces the text
            // and position to be written again.
            if (!_root || _host != host)
            {
                if (_root) UnityEngine.Object.Destroy(_root.gameObject);
                Build(host);
                _lang = null; _seen = null; _top = -1f;
            }
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            if (_lang != Loc.Stamp)
            {
                _lang = Loc.Stamp;
                _head.text = Loc.JoinCode;
                _hint.text = Loc.JoinToastHint;
            }
            string code = ZPlayFabMatchmaking.JoinCode;
            if (code != _seen) { _seen = code; _code.text = code; }

            /* sit below the compass strip when it shows */
            float top = Prefs.Compass.Active ? (CompassView.Bottom + 28f) * Prefs.Compass.Eff(1f) : 96f;
            if (top != _top) { _top = top; _root.anchoredPosition = new Vector2(0f, -top); }

            /* fade in over the first 0.3 s of the show time and out over the game's
             * fade-out duration */
            float left = jc.m_firstShowDuration - vis;
            // Example with show 5 s and fade 1 s: at vis 4.85 the elapsed time is 0.15, giving
            // alpha 0.5×1 = 0.5. At vis 0.5 the alpha is 1×0.5 = 0.5. The Max guard avoids
            // dividing by a zero fade duration.
            _group.alpha = Mathf.Clamp01(left / 0.3f) * Mathf.Clamp01(vis / Mathf.Max(0.01f, jc.m_fadeOutDuration));
        }

        private static readonly AccessTools.FieldRef<JoinCode, float> VisibleRef =
            AccessTools.FieldRefAccess<JoinCode, float>("m_isVisible");
        private static readonly AccessTools.FieldRef<JoinCode, bool> InMenuRef =
            AccessTools.FieldRefAccess<JoinCode, bool>("m_inMenu");
        private static int _veil = -1;

        /// <summary>
        /// Stacks the header, code and hint from y = 14 down. Each label advances y by its size
        /// times its line factor plus 2. Behind them, a band split into halves fades from clear to
        /// the rim shade and back.
        /// </summary>
        private static void Build(RectTransform host)
        {
            _host = host;
            _root = Ui.TC(host, "LanlaNia_joincode", 0, 0, W, H);
            _group = Ui.Group(_root);

            var band = Ui.Stretch(_root, "band", 0f);
            var left = Ui.Node(band, "l"); left.anchorMin = Vector2.zero; left.anchorMax = new Vector2(.5f, 1f); left.offsetMin = left.offsetMax = Vector2.zero;
            var right = Ui.Node(band, "r"); right.anchorMin = new Vector2(.5f, 0f); right.anchorMax = Vector2.one; right.offsetMin = right.offsetMax = Vector2.zero;
            Color rim = Palette.Shade(0.72f);
            Ui.Img(left, Skin.HGradient(128, Palette.Clear, rim), Color.white);
            Ui.Img(right, Skin.HGradient(128, rim, Palette.Clear), Color.white);

            var head = TextStyle.SemiBold(12f, Palette.Brass, 3f);
            float y = 14f;
            _head = Ui.Label(_root, "head", head, .5f, 0f, y + head.Baseline(1.3f), W, TextAlignmentOptions.Top); _head.fontStyle = FontStyles.UpperCase;
            y += head.Size * 1.3f + 2f;
            var code = TextStyle.Display(44f, Palette.Gold, 14f);
            _code = Ui.Label(_root, "code", code, .5f, 0f, y + code.Baseline(1.1f), W, TextAlignmentOptions.Top);
            y += code.Size * 1.1f + 2f;
            _hint = Ui.Label(_root, "hint", TextStyles.Legend, .5f, 0f, y + TextStyles.Legend.Baseline(1.3f), W, TextAlignmentOptions.Top);
            _hint.color = Palette.Rgba(169, 156, 134, 0.7f);

            // Left inactive; Tick activates it when the banner is visible.
            _root.gameObject.SetActive(false);
        }

        private static TMP_Text _head, _code, _hint;
        private static RectTransform _root, _host;
        private static CanvasGroup _group;
        private static string _seen, _lang;
        private static float _top = -1;
    }
}
