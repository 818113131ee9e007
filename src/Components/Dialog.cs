using System;
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
/// <summary>
/// Modal dialog: the constructor builds a dimmed full-screen root with a centred panel, a title row
/// with rules and diamonds, and a close button, and leaves it inactive. Show opens or closes it and
/// records it in a list shared by all dialogs. Tick must run every frame to fade the dialog, drive
/// gamepad focus and deactivate the root once the fade-out ends.
/// </summary>
public sealed class Dialog
{
    public readonly RectTransform Root;
    public readonly RectTransform Panel;
    public readonly TextMeshProUGUI Title;
    public readonly TextMeshProUGUI Right;
    public readonly GoldButton Close;

    readonly RectTransform _ornament;
    readonly Image _ruleL, _ruleR;
    readonly RectTransform _diaL, _diaR;
    readonly CanvasGroup _group;
    float _w, _h;
    /// <summary>
    /// Fade progress from 0 (hidden) to 1 (fully shown), advanced only by Tick.
    /// </summary>
    float _anim;
    bool _open;
    readonly Action _onClose;
    PadScope _pad;
    /// <summary>
    /// Open stamp taken from _stamp in Show(true); a higher value means the dialog was opened more
    /// recently.
    /// </summary>
    int _order;

    /// <summary>
    /// PadDefault and PadTabs are copied into the pad scope on every Tick, so changes to them take
    /// effect on the next frame.
    /// </summary>
    public RectTransform PadDefault;
    public Action<int> PadTabs;
    public bool PadManual;
    /// <summary>
    /// Read only when the buttons are laid out, so set it before SetTitle, SetSize or LayoutFooter.
    /// </summary>
    public bool FooterRight;

    /// <summary>
    /// Counts every dialog between Show(true) and Show(false), including ones whose root is
    /// inactive in the hierarchy; Top skips those.
    /// </summary>
    public static bool AnyOpen => OpenList.Count > 0;

    public static Dialog Top
    {
        get
        {
            // Picks the dialog with the highest open stamp among those whose root is live, or
            // returns null if there is none.
            Dialog top = null;
            for (int i = 0; i < OpenList.Count; i++)
            {
                Dialog d = OpenList[i];
                if (!d.Root || !d.Root.gameObject.activeInHierarchy)
                    continue;
                if (top == null || d._order > top._order) top = d;
            }
            return top;
        }
    }

    public const float PadX = 28f;
    public const float PadTop = 26f;
    public const float PadBottom = 28f;
    public const float TitleH = 30f;
    public const float FooterH = 50f;
    public const float Gap = 18f;
    /// <summary>
    /// With these constants, content starts 74 below the panel top.
    /// </summary>
    public float ContentTop => PadTop + TitleH + Gap;
    /// <summary>
    /// Example: for h = 400, ContentH = 400 - 74 - 18 - 50 - 28 = 230.
    /// </summary>
    public float ContentH => _h - ContentTop - Gap - FooterH - PadBottom;
    public float InnerW => _w - PadX * 2f;
    /// <summary>
    /// Stays true while the fade-out is still running after Show(false).
    /// </summary>
    public bool Shown => _open || _anim > 0f;

    /// <summary>
    /// Shared by all dialogs; 8 is only the starting capacity.
    /// </summary>
    static readonly List<Dialog> OpenList = new List<Dialog>(8);
    static int _stamp;

    /// <summary>
    /// dimClose makes a click on the dimmed backdrop call onClose. A non-focusable dialog sets
    /// PadManual, and Tick then never creates a pad scope for it.
    /// </summary>
    public Dialog(Transform parent, string name, float w, float h, Action onClose,
        bool primaryClose = false, bool dimClose = true, bool noPanel = false, bool focusable = true,
        bool contentCanvas = false)
    {
        _w = w;
        _h = h;
        _onClose = onClose;

        Root = Ui.Stretch(parent, name);
        // The backdrop must be a raycast target, or clicks outside the panel would fall through to
        // whatever lies behind it.
        Ui.Img(Root, color: Palette.Shade(0.45f)).raycastTarget = true;
        Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
        {
            if (dimClose) onClose();
        };
        _group = Root.gameObject.AddComponent<CanvasGroup>();

        Panel = Ui.Center(Root, "panel", 0, 0, w, h);
        // noPanel leaves out the frame and its inner edge; the panel rect still holds the content.
        if (!noPanel) Ui.Panel(Panel, Skin.Sliced(64, Styles.Panel), Styles.Panel);
        if (!noPanel) Ui.Img(Ui.Stretch(Panel, "inner", -5f), Skin.Sliced(48, Styles.PanelInner),
            Color.white).type = Image.Type.Sliced;
        // A content canvas of its own, with a raycaster so its children still take clicks.
        if (contentCanvas) { Panel.gameObject.AddComponent<Canvas>(); Panel.gameObject.AddComponent<GraphicRaycaster>(); }
        // The clear image makes the panel a raycast target in front of the backdrop, and it gets
        // its own input handler, so a click inside the panel lands there and not on the root's
        // dim-close handler.
        Ui.Img(Panel, color: Palette.Clear).raycastTarget = true;
        Panel.gameObject.AddComponent<UIInputHandler>();

        _ornament = Ui.TL(Panel, "orn", PadX, PadTop, w - PadX * 2f, TitleH);
        // The 10-pixel widths are placeholders; Layout sets the real widths from the title width.
        _ruleL = Ui.Img(Ui.TL(_ornament, "rl", 0, TitleH * .5f - .5f, 10f, 1f),
            Skin.HGradient(64, Palette.Clear, Palette.Brass55));
        _ruleR = Ui.Img(Ui.TR(_ornament, "rr", 0, TitleH * .5f - .5f, 10f, 1f),
            Skin.HGradient(64, Palette.Brass55, Palette.Clear));
        _diaL = Diamond(_ornament, "dl");
        _diaR = Diamond(_ornament, "dr");
        TextStyle ds = TextStyles.DialogTitle;
        // Centres a 1.1 line-height text box inside the TitleH row, then adds the style's baseline
        // offset.
        Title = Ui.Label(_ornament, "t", ds, .5f, 0,
              (TitleH - ds.Size * 1.1f) * .5f + ds.Baseline(1.1f), 400f,
              TextAlignmentOptions.Top);
        Right = Ui.Label(Panel, "r", TextStyles.DialogRight, 1, -PadX,
            PadTop + (TitleH - TextStyles.DialogRight.Size * 1.1f) * .5f + TextStyles.DialogRight.Baseline(1.1f), 200f,
            TextAlignmentOptions.TopRight);
        // Hidden until the owner turns it on.
        Right.gameObject.SetActive(false);

        // primaryClose picks the gold style; otherwise the close button is dark with dark-button
        // text.
        Close = primaryClose
            ? new GoldButton(Panel, "close", 200f, onClose, 50, false, null)
            : new GoldButton(Panel, "close", 200f, onClose, 50,
                dark: true, textStyle: TextStyles.BtnDarkText);
        // A dialog that is not focusable leaves gamepad navigation to its owner.
        PadManual = !focusable;
        Root.gameObject.SetActive(false);
    }

    static RectTransform Diamond(Transform parent, string name)
    {
        // A 6×6 square rotated 45° becomes a diamond anchored at the left-middle; Layout sets its
        // x.
        RectTransform r = Ui.Place(Ui.Node(parent, name), 0, .5f, 0, 0, 6f, 6f);
        r.localRotation = Quaternion.Euler(0, 0, 45f);
        Ui.Img(r, color: Palette.Brass);
        return r;
    }

    public void SetTitle(string title, string close)
    {
        Title.text = title;
        Close.SetLabel(close);
        // Layout follows because the title and close-button widths drive the rules and the footer.
        Layout();
    }

    public void SetSize(float w, float h)
    {
        // Skips the rebuild when the size has not changed.
        if (_w == w && _h == h) return;
        _w = w;
        _h = h;
        Panel.sizeDelta = new Vector2(w, h);
        Layout();
    }

    void Layout()
    {
        float iw = _w - PadX * 2f;
        _ornament.sizeDelta = new Vector2(iw, TitleH);
        float tw = Ui.Measure(Title, Title.text).x + 8f;
        Title.rectTransform.sizeDelta = new Vector2(tw, Title.rectTransform.sizeDelta.y);

        // Each rule fills half of the space left beside the title, minus 14 + 6 + 14 for the
        // diamond and its gaps. Example: iw = 444, tw = 108 gives ruleW = 168 - 34 = 134; the left
        // diamond sits at 151 and the right at 293.
        float ruleW = (iw - tw) * .5f - 14f - 3f * 2f - 14f;
        _ruleL.rectTransform.sizeDelta = new Vector2(ruleW, 1f);
        _ruleR.rectTransform.sizeDelta = new Vector2(ruleW, 1f);
        _diaL.anchoredPosition = new Vector2(ruleW + 14f + 3f, 0);
        _diaR.anchoredPosition = new Vector2(iw - ruleW - 14f - 3f, 0);
        // The close button is its label width plus 72 of padding.
        Close.SetWidth(Ui.Measure(Close.Text, Close.Text.text).x + 72f);
        LayoutButtons();
    }

    /// <summary>
    /// Stored so later Layout calls put the footer buttons back in place.
    /// </summary>
    GoldButton _extra, _middle;
    float _extraGap;

    public void LayoutFooter(GoldButton extra, float gap = 16f)
    {
        _extra = extra;
        // The one-button overload clears any middle button set earlier.
        _middle = null;
        _extraGap = gap;
        LayoutButtons();
    }

    public void LayoutFooter(GoldButton extra, GoldButton middle, float gap)
    {
        _extra = extra;
        _middle = middle;
        _extraGap = gap;
        LayoutButtons();
    }

    void LayoutButtons()
    {
        float cw = Close.Root.sizeDelta.x;
        // Example: h = 400 gives cy = -322, so a 50-high button ends 28 above the panel bottom.
        float cy = -(_h - PadBottom - FooterH);
        // An inactive extra button counts as absent, so the close button is centred, or
        // right-aligned, on its own.
        if (_extra == null || !_extra.Root.gameObject.activeSelf)
        {
            Close.Root.anchoredPosition = new Vector2(
                FooterRight ? _w - PadX - cw : (_w - cw) * .5f, cy);
            return;
        }

        float ew = _extra.Root.sizeDelta.x;
        bool hasMiddle = _middle != null && _middle.Root.gameObject.activeSelf;
        float mw = hasMiddle ? _middle.Root.sizeDelta.x + _extraGap : 0f;
        // The row is extra, gap, optional middle plus gap, then close. Example: w = 500, ew = 120,
        // gap = 16, cw = 140: total 276, centred start 112, close at 248; with FooterRight, start
        // = 500 - 28 - 276 = 196.
        float start = FooterRight
            ? _w - PadX - (ew + _extraGap + mw + cw)
            : (_w - (ew + _extraGap + mw + cw)) * .5f;
        _extra.Root.anchoredPosition = new Vector2(start, cy);
        if (hasMiddle)
            _middle.Root.anchoredPosition = new Vector2(start + ew + _extraGap, cy);
        Close.Root.anchoredPosition = new Vector2(start + ew + _extraGap + mw, cy);
    }

    public void Show(bool on)
    {
        // Repeated calls with the same state do nothing, so the stamp and list stay unchanged.
        if (_open == on) return;
        _open = on;
        _anim = Ui.Flip(_anim, on);
        if (on)
        {
            _order = ++_stamp;
            if (!OpenList.Contains(this)) OpenList.Add(this);
        }
        else
        {
            OpenList.Remove(this);
            // Closing releases the pad scope at once; the root stays active until Tick finishes
            // the fade-out.
            _pad?.Release();
        }
        if (on)
        {
            Root.gameObject.SetActive(true);
            // If no fade is under way yet, alpha starts at 0 so the panel does not flash at its
            // last alpha.
            if (_anim <= 0f) _group.alpha = 0f;
        }
    }

    /// <summary>
    /// Title text that AlignRules last reported as aligned; until it returns true, the call is
    /// retried each frame.
    /// </summary>
    string _aligned;

    public void Tick()
    {
        if (_open && _aligned != Title.text
            && Ui.AlignRules(Title, TitleH, _ruleL.rectTransform, _ruleR.rectTransform, _diaL, _diaR))
            _aligned = Title.text;
        // Only the topmost live dialog drives gamepad focus; every other dialog releases its
        // scope.
        if (_open && !PadManual && Pad.On && ReferenceEquals(Top, this))
        {
            // Built on first use, with the back action bound to the close callback.
            if (_pad == null) _pad = new PadScope(Panel) { Back = _onClose };
            _pad.Default = PadDefault;
            _pad.Tabs = PadTabs;
            _pad.Drive();
        }
        else
            _pad?.Release();

        float target = _open ? 1f : 0f;
        if (_anim == target) return;

        // Opening runs at 5 per second (0.2 s) and closing at 7 per second (about 0.14 s), on
        // unscaled time so a paused timescale does not freeze it.
        _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (_open ? 5f : 7f));
        // Opening eases out and closing eases in. Example: at _anim = 0.5 while opening, e = 0.75,
        // alpha is 0.75 and the panel sits 2.5 below its rest position.
        float e = _open ? 1f - (1f - _anim) * (1f - _anim) : _anim * _anim;
        _group.alpha = e;
        Panel.anchoredPosition = new Vector2(0f, -(1f - e) * 10f);
        // The root is deactivated only when the fade reaches zero.
        if (!_open && _anim <= 0f) Root.gameObject.SetActive(false);
    }
}

/// <summary>Pointer routing for a drag surface.</summary>
public sealed class DragSurface : MonoBehaviour,
    UnityEngine.EventSystems.IPointerDownHandler,
    UnityEngine.EventSystems.IDragHandler,
    UnityEngine.EventSystems.IPointerUpHandler,
    UnityEngine.EventSystems.IPointerEnterHandler,
    UnityEngine.EventSystems.IPointerExitHandler
{
    /// <summary>
    /// Each callback receives the pointer's screen position.
    /// </summary>
    public Action<Vector2> OnDown, OnMove, OnRight;
    public Action OnUp, OnEnter, OnExit;
    bool _held;

    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
    {
        // A right press only reports its position; it never starts a hold, so it causes no drag or
        // up callbacks.
        if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
        {
            if (OnRight != null) OnRight(e.position);
            return;
        }
        if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;
        _held = true;
        if (OnDown != null) OnDown(e.position);
    }

    public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
    {
        // Drag moves are forwarded only while a left press is held.
        if (_held && OnMove != null) OnMove(e.position);
    }

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { if (OnEnter != null) OnEnter(); }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        { if (OnExit != null) OnExit(); }

    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e)
    {
        if (!_held) return;
        _held = false;
        if (OnUp != null) OnUp();
    }

    /// <summary>
    /// If the component is disabled in the middle of a hold, OnUp still fires so every OnDown gets
    /// a matching OnUp.
    /// </summary>
    void OnDisable()
    {
        if (!_held) return;
        _held = false;
        if (OnUp != null) OnUp();
    }
}

/// <summary>
/// Row that shows one enchant scroll: a tinted frame, an icon slot, a heading, a name and a value.
/// The full layout is H high with the heading above the name; line mode is Line high with the
/// heading and name side by side.
/// </summary>
public sealed class EnchantStrip
{
    public readonly RectTransform Root;
    readonly Image _bg, _icon;
    readonly TextMeshProUGUI _head, _name, _value;
    public readonly float Height;
    readonly bool _line;

    public EnchantStrip(Transform parent, string name, bool line = false)
    {
        _line = line;
        Height = line ? Line : H;
        Root = Ui.TL(parent, name, 0, 0, 200f, Height);
        // The frame sprite is static, built on the first construction and shared by every strip.
        if (_sprite == null)
            _sprite = Skin.Sliced(32, new BoxStyle(7f,
                new Color(1, 1, 1, .045f), new Color(1, 1, 1, .5f), 1f));
        _bg = Ui.Img(Root, _sprite, Color.white);
        _bg.type = Image.Type.Sliced;
        int s = line ? 22 : 28;
        RectTransform slot = Ui.Place(Ui.Node(Root, "slot"), 0, .5f, line ? 5f : 7f, 0, s, s);
        Ui.Skinned(slot, Skin.Box(s, s, Styles.ReqSlot), Styles.ReqSlot.Pad, false);
        _icon = Ui.Icon(slot, "i", null, Color.white, .5f, .5f, 0, 0, line ? 16f : 20f);
        _icon.preserveAspect = true;
        TextStyle hs = TextStyle.SemiBold(9.5f, Palette.Gold, 2.5f);
        TextStyle ns = TextStyle.Body(13.5f, Palette.Parchment);
        float textX = line ? 36f : TextX;
        // In line mode the heading is centred vertically; in the full layout it sits at 8 from the
        // top and the name at 22.
        _head = Ui.Label(Root, "h", hs, 0, textX,
            line ? (Height - hs.Size * 1.2f) * .5f + hs.Baseline(1.2f) + 1f : 8f + hs.Baseline(1.2f), 300f, TextAlignmentOptions.TopLeft);
        _head.fontStyle = TMPro.FontStyles.UpperCase;
        _name = Ui.Label(Root, "n", ns, 0, textX, line ? (Height - ns.Size * 1.2f) * .5f + ns.Baseline(1.2f) : 22f + ns.Baseline(1.2f),
            300f, TextAlignmentOptions.TopLeft);
        _name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        _name.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        TextStyle vs = TextStyle.SemiBold(14f, Palette.Gold, .5f);
        _value = Ui.Label(Root, "v", vs, 1, line ? -10f : -12f, (Height - vs.Size * 1.3f) * .5f + vs.Baseline(1.3f),
            140f, TextAlignmentOptions.TopRight);
        _value.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
    }

    static Sprite _sprite;
    public const float H = 46f;
    public const float Line = 32f;
    const float TextX = 44f;

    public void Show(bool on)
    {
        if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
    }

    public void Set(Mods.Ves.Scroll s, float width)
    {
        Show(true);
        Root.sizeDelta = new Vector2(width, Height);
        Color t = s.Tint;
        // The tint multiplies the sprite's faint white fill and half-alpha border, so alpha is
        // forced to 1 to keep those levels.
        _bg.color = new Color(t.r, t.g, t.b, 1f);
        _head.text = LanlaNia.Core.Loc.VesEnchant;
        _head.color = t;
        _icon.sprite = s.Icon;
        _icon.enabled = s.Icon != null;
        _name.text = s.Name;
        // The value is empty unless the scroll is at max, in which case it shows the short max
        // label in ash.
        _value.text = s.Max ? LanlaNia.Core.Loc.VesMaxShort : "";
        _value.color = s.Max ? Palette.Ash : t;
        float vw = Ui.Measure(_value, _value.text).x;
        _value.rectTransform.sizeDelta = new Vector2(vw + 4f, _value.rectTransform.sizeDelta.y);
        float nx = _line ? 36f : TextX;
        // Example: width 300 in full mode with an empty value gives nw = 300 - 44 - 0 - 24 = 232.
        float nw = width - nx - vw - 24f;
        if (_line)
        {
            float hw = Ui.Measure(_head, _head.text).x;
            _head.rectTransform.sizeDelta = new Vector2(hw + 4f, _head.rectTransform.sizeDelta.y);
            // In line mode the name starts 10 after the heading. Example: hw = 60 puts the name at
            // 106 with width max(30, 232 + 8 - 70) = 170.
            _name.rectTransform.anchoredPosition = new Vector2(nx + hw + 10f, _name.rectTransform.anchoredPosition.y);
            _name.rectTransform.sizeDelta = new Vector2(Mathf.Max(30f, nw - hw - 10f), _name.rectTransform.sizeDelta.y);
        }
        else
        {
        _name.rectTransform.sizeDelta = new Vector2(Mathf.Max(40f, nw), _name.rectTransform.sizeDelta.y);
        _head.rectTransform.sizeDelta = new Vector2(Mathf.Max(40f, nw), _head.rectTransform.sizeDelta.y);
        }
    }
}
}
