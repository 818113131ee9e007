/*
 * Draws a small corner badge with build and environment details in its own overlay canvas, which
 * survives scene loads. Create sets up the canvas and the component. Update then waits for a
 * usable TextMeshPro font, builds the bottom-right label once, and afterwards keeps its font,
 * visibility and text current. Top exposes the badge's height so other screen elements can sit
 * above it.
 */
using System;
using System.Text;
using BepInEx.Bootstrap;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    public sealed class BuildBadge : MonoBehaviour
    {
        /// <summary>
        /// Chooses the accent colour and the label word in Compose, and whether Compose adds the
        /// closing note line.
        /// </summary>
        private const bool Dev = false;
        private const string Built = "2026-10-25 17:31 UTC";
        private TextMeshProUGUI _text;
        /// <summary>
        /// Counts Update calls while no label exists, so font lookups run only on every 30th call.
        /// </summary>
        private int _tries;
        /// <summary>
        /// Set once the label uses Fonts.Regular. Until then, Update keeps checking whether that
        /// font has become available and switches to it.
        /// </summary>
        private bool _own;

        public static bool Enabled => false;

        public static string Tag => "1.2.8-release";

        private static BuildBadge _live;

        /// <summary>
        /// The top of the badge's text above the screen's bottom edge, in canvas units; 0 while no
        /// text shows.
        /// </summary>
        public static float Top => _live && _live._text && _live._text.enabled ? 6f + _live._text.preferredHeight : 0f;

        /// <summary>
        /// Does nothing unless Enabled is true. The sorting order of 32600 sits near the top of
        /// Unity's 16-bit range, so the badge draws above ordinary canvases.
        /// </summary>
        public static void Create()
        {
            if (!Enabled)
            {
                return;
            }
            var go = new GameObject("LanlaNia.BuildBadge");
            HotReload.Track(go);
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32600;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales only by screen height against the 1080 reference, so a 2160-pixel-high screen
            // doubles every canvas unit.
            scaler.matchWidthOrHeight = 1;
            _live = go.AddComponent<BuildBadge>();
        }

        private string Compose()
        {
            string accent = Dev ? "#E0786A" : "#E6B04B";
            var sb = new StringBuilder(256);
            sb.Append("<b>TalmeVik UI ").Append(Tag).Append("</b>");
            sb.Append("  <color=").Append(accent).Append("><b>").Append(Dev ? "DEV" : "PREVIEW").Append("</b></color>\n");
            sb.Append("built ").Append(Built.Length > 0 ? Built : "?").Append(" · id ").Append("2926b1a5").Append(" · plugin ").Append("1.2.8").Append('\n');
            // Reads the game, loader and engine versions and the loaded plugin count at call time,
            // which is why Update recomposes the text periodically.
            sb.Append("Valheim ").Append(global::Version.GetVersionString(false)).Append(" · BepInEx ").Append(typeof(Chainloader).Assembly.GetName().Version).Append(" · Unity ").Append(Application.unityVersion).Append(" · ").Append(Chainloader.PluginInfos.Count).Append(" plugins");
            if (!Dev)
            {
                sb.Append("\n<color=#9A9080>test build — not a release, report issues in Discord</color>");
            }
            return sb.ToString();
        }

        private TMP_FontAsset Font()
        {
            if (Fonts.Regular)
            {
                _own = true;
                return Fonts.Regular;
            }
            // Fallback: takes the first loaded font asset whose name contains the given text,
            // ignoring case. Otherwise it takes the first asset found, or returns null when none
            // are loaded.
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] && all[i].name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return all[i];
                }
            }
            return all.Length == 0 ? null : all[0];
        }

        private void Update()
        {
            if (_text == null)
            {
                // Because of the pre-increment, the first lookup happens on the 30th call, then
                // the 60th, and so on until a font is found.
                if (++_tries % 30 != 0)
                {
                    return;
                }
                var font = Font();
                if (!font)
                {
                    return;
                }
                var rt = new GameObject("text", typeof(RectTransform)).GetComponent<RectTransform>();
                rt.SetParent(transform, false);
                // Anchor and pivot sit at the bottom-right corner, so the label is inset 10 units
                // from the right and 6 from the bottom; Top adds the same 6.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 0);
                rt.anchoredPosition = new Vector2(-10, 6);
                rt.sizeDelta = new Vector2(900, 90);
                _text = rt.gameObject.AddComponent<TextMeshProUGUI>();
                _text.font = font;
                _text.fontSize = 12;
                _text.color = new Color(0.93f, 0.9f, 0.84f, 0.7f);
                _text.alignment = TextAlignmentOptions.BottomRight;
                _text.richText = true;
                _text.raycastTarget = false;
                _text.textWrappingMode = TextWrappingModes.NoWrap;
                _text.text = Compose();
                return;
            }
            if (!_own && Fonts.Regular)
            {
                _own = true;
                _text.font = Fonts.Regular;
            }
            // Hides the label while the HUD editor is open, and writes enabled only when it
            // disagrees with the wanted state.
            bool open = HudEditor.Open;
            if (_text.enabled == open)
            {
                _text.enabled = !open;
            }
            // Refreshes the text every 600 frames, about ten seconds at 60 fps, to pick up changed
            // version and plugin details.
            if (Time.frameCount % 600 == 0)
            {
                _text.text = Compose();
            }
        }
    }
}
