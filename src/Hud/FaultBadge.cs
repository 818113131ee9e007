using System.Text;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>A red marker at the screen edge while something failed, with the
    /// same reasons as a toast for a few seconds. The full log is at the end of
    /// the Customize menu; the red stops pulsing once that's been opened.</summary>
    public sealed class FaultBadge : MonoBehaviour
    {
        /// <summary>
        /// Also used as the y offset of the toast's middle line, so changing it moves that line.
        /// </summary>
        public const float Size = 38f;
        private const float ToastW = 400f, ToastH = 92f, Hold = 9f;

        public static FaultBadge Instance;

        private RectTransform _root, _badge, _toast;
        private RectTransform _chip;
        private CanvasGroup _rootGroup, _toastGroup;
        private RoundedFill _ring;
        private Image _icon;
        private TextMeshProUGUI _count, _head, _line, _hint;
        private float _toastUntil = -1f, _toastAlpha;
        private int _shownVersion = -1, _shownCount = -1, _lang;
        private bool _hover;
        private bool _rechecked;
        /// <summary>Lifted above the HUD draggers when the editor's it.</summary>
        private bool _aboveBuild;
        public RectTransform Badge { get { return _badge; } }
        public RectTransform Toast { get { return _toast; } }
        public bool Visible { get { return _root && _rootGroup.alpha > 0.5f; } }
        public bool ToastVisible { get { return _toast && _toastGroup.alpha > 0.5f; } }
        public string ToastText { get { return _line ? _line.text : ""; } }
        /// <summary>The version the player has been shown the red for.</summary>
        public static int SeenVersion = -1;

        public static void Create()
        {
            if (Instance)
            {
                return;
            }
            GameObject go = new GameObject("LanlaNia.FaultBadge");
            HotReload.Track(go);
            DontDestroyOnLoad(go);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order is a 16-bit value, and this sits near its top to draw over most other
            // overlay canvases.
            c.sortingOrder = 32550;
            CanvasScaler s = go.AddComponent<CanvasScaler>();
            // Sizes are in units of a 1080-high screen, matched on height. At 2160 high,
            // everything doubles.
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();
            Instance = go.AddComponent<FaultBadge>();
        }

        private void Build()
        {
            /* The root sits at the badge's place; the toast hangs above it. */
            _root = global::LanlaNia.Components.Ui.Node(transform, "root");
            Dock(BuildBadge.Enabled);
            _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();
            _rootGroup.alpha = 0f;
            _toast = Ui.Node(_root, "toast");
            Ui.Place(_toast, 1f, 1f, 0f, 100f, ToastW, ToastH);
            _toastGroup = _toast.gameObject.AddComponent<CanvasGroup>();
            _toastGroup.alpha = 0f;
            // The toast never takes clicks; they pass through to whatever lies under it.
            _toastGroup.blocksRaycasts = false;
            _toastGroup.interactable = false;
            RoundedFill edge = Ui.Fill(Ui.Stretch(_toast, "edge", 0f), 10f,
                Palette.Rgba(201, 74, 61, 0.55f), Palette.Rgba(201, 74, 61, 0.55f));
            RoundedFill body = Ui.Fill(Ui.Stretch(_toast, "body", 1.5f), 9f,
                Palette.Rgba(30, 24, 19, 0.96f), Palette.Rgba(18, 14, 11, 0.96f));
            edge.raycastTarget = false;
            body.raycastTarget = false;
            TextStyle head = TextStyle.Bold(14f, Palette.Gold);
            TextStyle line = TextStyle.Body(13f, Palette.Linen);
            TextStyle hint = TextStyle.Body(12f, Palette.Ash);
            _head = Ui.Label(_toast, "head", head, 0f, 16f, 14f + head.Baseline(1.2f), 368f, TextAlignmentOptions.TopLeft);
            _line = Ui.Label(_toast, "line", line, 0f, 16f, Size + line.Baseline(1.2f), 368f, TextAlignmentOptions.TopLeft);
            _hint = Ui.Label(_toast, "hint", hint, 0f, 16f, 62f + hint.Baseline(1.2f), 368f, TextAlignmentOptions.TopLeft);
            foreach (TextMeshProUGUI t in new[] { _head, _line, _hint })
            {
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.richText = true;
                t.raycastTarget = false;
            }

            _badge = Ui.Stretch(_root, "badge", 0f);
            _ring = Ui.Fill(_badge, 19f, Color.white, Color.white);
            // The ring is the badge's only hit target; hover and click come from it.
            _ring.raycastTarget = true;
            RoundedFill inner = Ui.Fill(Ui.Stretch(_badge, "in", 2f), 17f,
                Palette.Rgba(34, 26, 20, 0.97f), Palette.Rgba(20, 15, 12, 0.97f));
            inner.raycastTarget = false;
            _icon = Ui.Icon(_badge, "ic", Icons.Get("alert"), Palette.Hex(0xF2D58A, 1f), 0.5f, 0.5f, 0f, 1f, 24f);
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;

            _chip = Ui.Node(_badge, "chip");
            Ui.Place(_chip, 1f, 1f, 8f, 7f, 20f, 18f);
            RoundedFill dot = Ui.Fill(_chip, 9f, Palette.Blood, Palette.Blood);
            dot.raycastTarget = false;
            TextStyle num = TextStyle.Bold(11f, Palette.Hex(0xFFF3E0, 1f));
            // Centres one 1.2-line-height row in the 18-high chip. At 11pt that row is 13.2 high,
            // so the top offset is 2.4 plus the baseline.
            _count = Ui.Label(_chip, "n", num, 0.5f, 0f, (18f - num.Size * 1.2f) * 0.5f + num.Baseline(1.2f),
                20f, TextAlignmentOptions.Top);
            _count.raycastTarget = false;

            UIInputHandler h = _badge.gameObject.AddComponent<UIInputHandler>();
            h.m_onLeftClick = _ => Click();
            h.m_onPointerEnter = _ => _hover = true;
            h.m_onPointerExit = _ => _hover = false;
        }

        /// <summary>Where the badge sits — clear of the HUD's drag layers when
        /// the editor has lifted them.</summary>
        public void Dock(bool aboveBuild)
        {
            _aboveBuild = aboveBuild;
            // UpdateDock then overrides this position when the badge is lifted.
            Ui.Place(_root, 1f, 0f, -16f, 16f, Size, Size);
            UpdateDock();
        }

        /// <summary>Slides the badge up above the dragger strip when the editor
        /// is open, and back to the corner when it's not.</summary>
        private void UpdateDock()
        {
            float lift = _aboveBuild ? BuildBadge.Top : 0f;
            // Example: Top = 40 gives (-10, 48). A Top of 0 keeps the corner even when aboveBuild
            // is set.
            Vector2 v = lift > 0f ? new Vector2(-10f, lift + 8f) : new Vector2(-16f, 16f);
            // Runs every frame while shown, so it assigns only on a change.
            if (_root.anchoredPosition != v)
            {
                _root.anchoredPosition = v;
            }
        }

        /// <summary>Opens the log — the Customize menu when one's usable with a
        /// player in the world, else a panel with the same text.</summary>
        public void Click()
        {
            // Marks the current faults as seen, which stops the pulse. The toast is also cut
            // short.
            SeenVersion = Faults.Version;
            _toastUntil = -1f;
            SettingsView v = InventoryGuiPatches.Settings;
            if (v != null && Player.m_localPlayer && SettingsView.Usable)
            {
                v.OpenLog();
                return;
            }
            // The fallback panel lists at most six per side.
            NoticeModal.ShowRequested(Loc.SecFaults, Loc.FaultMenuBody + "\n\n" + Short(6));
        }

        /// <summary>One fault as a line, stamped with its kind.</summary>
        public static string Line(Faults.Entry e)
        {
            // Kind 0 is a patch, 2 changed, 3 off; every other value, 1 included, reads as an
            // error.
            string t = e.Kind == 0 ? Loc.FaultKindPatch
                : e.Kind == 2 ? Loc.FaultKindChanged
                : e.Kind == 3 ? Loc.FaultKindOff : Loc.FaultKindError;
            return "<color=#E6C77C>" + t + "</color> · " + Faults.Plain(e.Where);
        }

        /// <summary>The latest few, for the panel fallback and the menu's tail.
        /// Ours and the other mods' apart, each under its own heading — so a
        /// fault in either reads as what it is.</summary>
        public static string Short(int max)
        {
            // Buf is one shared static list, refilled on every call. Our own faults come first,
            // then the other mods'.
            Faults.Snapshot(Buf);
            StringBuilder sb = new StringBuilder(256);
            AppendFaults(sb, Loc.SecFaultList, false, max);
            AppendFaults(sb, Loc.SecFaultExternal, true, max);
            return sb.ToString();
        }

        private static readonly System.Collections.Generic.List<Faults.Entry> Buf =
            new System.Collections.Generic.List<Faults.Entry>(16);

        /// <summary>Up to <paramref name="max"/> of one side's faults, with a
        /// heading and an overflow line when there are more.</summary>
        private static void AppendFaults(StringBuilder sb, string title, bool external, int max)
        {
            int n = 0;
            for (int i = 0; i < Buf.Count; i++)
            {
                Faults.Entry e = Buf[i];
                if (e.External != external)
                {
                    continue;
                }
                // Keeps counting past max without writing, so n ends as this side's total. Nine
                // entries with max 6 give six lines and an overflow of 3. With max 0, only the
                // overflow line is written, with no heading.
                if (n++ >= max)
                {
                    continue;
                }
                // A side's heading appears only if it has at least one entry. The blank line goes
                // in only after an earlier section.
                if (n == 1)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append("\n\n");
                    }
                    sb.Append("<b>").Append(title).Append("</b>");
                }
                sb.Append("\n· ").Append(Line(e));
                if (e.Count > 1)
                {
                    sb.Append(" ×").Append(e.Count);
                }
            }
            if (n > max)
            {
                sb.Append('\n').Append(string.Format(Loc.FaultMore, n - max));
            }
        }

        /// <summary>Not shown when switched off, while the HUD editor is open,
        /// or while the player's pressed the HUD away.</summary>
        private bool Hidden()
        {
            if (!Plugin.FaultBadge.Value || HudEditor.Open)
            {
                return true;
            }
            // With no local player or HUD, the player's HUD hiding is ignored.
            return Player.m_localPlayer && global::Hud.instance && global::Hud.IsUserHidden();
        }

        private void Update()
        {
            FaultDrill.ThrowNow();
            /* A second look once someone's loaded in — a late mod that slid its
             * watch in at menu time counts too. */
            if (!_rechecked && Player.m_localPlayer)
            {
                _rechecked = true;
                VanillaCheck.Start();
            }
            if (!_root)
            {
                // Build waits for the regular font, trying every tenth frame.
                if (!Fonts.Regular || Time.frameCount % 10 != 0)
                {
                    return;
                }
                Build();
            }
            int count = Faults.Count;
            int v = Faults.Version;
            bool show = count > 0 && !Hidden();
            if (show)
            {
                UpdateDock();
            }
            // Text is refreshed when the faults change or the language stamp does.
            if (v != _shownVersion || Loc.Stamp.GetHashCode() != _lang)
            {
                _shownVersion = v;
                _lang = Loc.Stamp.GetHashCode();
                if (count != _shownCount)
                {
                    _shownCount = count;
                    // 100 or more shows as 99.
                    _count.text = count > 99 ? "99" : count.ToString();
                }
                Faults.Entry next = Faults.NextToast();
                if (next != null)
                {
                    int more = 0;
                    // Drains the toast queue: the first entry is shown and the rest are only
                    // counted. Three pending show one line plus "2 more".
                    while (Faults.NextToast() != null)
                    {
                        more++;
                    }
                    _head.text = next.External ? Loc.SecFaultExternal : Loc.FaultTitle;
                    _line.text = Line(next) + (more > 0 ? " · " + string.Format(Loc.FaultMore, more) : "");
                    // Unscaled time, so a paused or slowed game doesn't stretch the toast.
                    _toastUntil = Time.unscaledTime + Hold;
                }
            }
            // Capped at 0.05 so a long frame can't jump the fades. At 6/s the badge fades in about
            // a sixth of a second; at 5/s the toast takes 0.2 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float a = Mathf.MoveTowards(_rootGroup.alpha, show ? 1f : 0f, dt * 6f);
            if (a != _rootGroup.alpha)
            {
                _rootGroup.alpha = a;
            }
            // The badge catches clicks only while it is shown and the cursor is out.
            bool big = show && Cursor.visible;
            if (_rootGroup.blocksRaycasts != big)
            {
                _rootGroup.blocksRaycasts = big;
                _rootGroup.interactable = big;
            }
            // While hidden, the toast drops at once but its count-down keeps running.
            if (!show)
            {
                _toastAlpha = 0f;
                if (_toastGroup.alpha != 0f)
                {
                    _toastGroup.alpha = 0f;
                }
                return;
            }
            bool inv = InventoryGui.IsVisible();
            /* The open inventory hides the toast and pauses its count-down;
             * the badge's red still says there's something. */
            if (inv && _toastUntil > Time.unscaledTime)
            {
                _toastUntil += dt;
            }
            // Hovering shows the toast even with the inventory open.
            bool pop = Time.unscaledTime < _toastUntil && !inv || _hover;
            /* Hovering once the toast has run out shows the fault count. */
            if (_hover && Time.unscaledTime >= _toastUntil)
            {
                _head.text = Loc.SecFaults;
                _line.text = string.Format(Loc.FaultCount, count);
            }
            /* The hint says click while the cursor's out, the key otherwise. */
            string hint = Cursor.visible ? Loc.FaultHintClick : Loc.FaultHintKey;
            if (_hint.text != hint)
            {
                _hint.text = hint;
            }
            _toastAlpha = Mathf.MoveTowards(_toastAlpha, pop ? 1f : 0f, dt * 5f);
            if (_toastGroup.alpha != _toastAlpha)
            {
                _toastGroup.alpha = _toastAlpha;
            }
            /* The red pulses until the log's been opened; then it's a quiet dot. */
            float breathe = v != SeenVersion ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.4f)) : 0.55f;
            Color tint = Palette.Blood;
            tint.a = breathe;
            _ring.color = tint;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer instance isn't lost.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
