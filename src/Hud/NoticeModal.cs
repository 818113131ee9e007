/*
 * Shows queued announcements one at a time in a centred, dimmed, fading panel, and exposes whether
 * one is showing so other input can be held back. Show queues an item and builds a single
 * persistent overlay on first use. Update then opens the next item once the settle time has passed
 * and a player or the start screen exists. Layout sizes the box to its content for each item.
 * Dismissal by Esc, Enter, a click or the pad only clears the open flag, and Update fades the
 * panel out before the next item may begin.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;

/// <summary>
/// Centred acknowledgement panel for announcements — queued, dimmed, Esc/Enter.
/// Dark surface, brass rule, parchment entry; fades.
/// </summary>
public sealed class NoticeModal : MonoBehaviour
{
    /// <summary>
    /// BoxW and the body width derived from it (BoxW - 80 = 540) set the wrap width that Layout
    /// measures against; EntryH is the clickable height of the acknowledge row.
    /// </summary>
    const float BoxW = 620f, EntryH = 48f, Radius = 14f;
    /// <summary>
    /// Single shared panel, created lazily by the first Show and kept across scene loads.
    /// </summary>
    static NoticeModal _instance;
    RectTransform _prompt, _box, _entry, _mark;
    CanvasGroup _group;
    Image _tint;
    TextMeshProUGUI _title, _body, _ok, _hint;

    struct Item
    {
        public string Title, Body;
    }

    /// <summary>
    /// Static so items can be queued before the panel exists; Update dequeues one per opening.
    /// </summary>
    static readonly Queue<Item> Pending = new Queue<Item>(2);
    /// <summary>
    /// Unscaled time before which Update may not open the next item; Show pushes it forward on
    /// every call.
    /// </summary>
    static float _readyAt = -1f;
    bool _open;
    float _anim;

    // Also true for the rest of the frame the notice closed in, so the key that closed it does not
    // reach the game as well.
    public static bool Open => _instance && (_instance._open || _instance._closedFrame == Time.frameCount);
    int _closedFrame = -1;

    public static void Show(string title, string body)
    {
        Pending.Enqueue(new Item { Title = title, Body = body });
        // Each call restarts the 1.5 s settle, so a burst of announcements opens only 1.5 s after
        // the last of them arrives.
        _readyAt = Time.unscaledTime + 1.5f;
        // Later calls only queue; the existing instance picks the item up in Update.
        if (_instance) return;
        var go = new GameObject("LanlaNia_Notice", typeof(RectTransform));
        HotReload.Track(go);
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<NoticeModal>();
        _instance.Build();
    }

    /// <summary>
    /// A notice the player asked for (a click): it opens on the next frame, without the settle
    /// time that announcements wait for.
    /// </summary>
    public static void ShowRequested(string title, string body)
    {
        // Show sets a 1.5 s delay, so overriding it afterwards is what lets this notice open on
        // the next Update.
        Show(title, body);
        _readyAt = Time.unscaledTime;
    }

    void Build()
    {
        var c = gameObject.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 32010;
        var s = gameObject.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920, 1080);
        // A match of 1 scales by screen height only, against the 1080 reference.
        s.matchWidthOrHeight = 1f;
        gameObject.AddComponent<GraphicRaycaster>();

        _prompt = Ui.Stretch(transform, "root");
        _group = _prompt.gameObject.AddComponent<CanvasGroup>();
        // Dim: blocks everything beneath while open.
        Ui.Img(_prompt, null, Palette.Shade(.25f)).raycastTarget = true;
        _prompt.gameObject.AddComponent<UIInputHandler>();

        // The 300 height is a placeholder; Layout resizes the box for each item.
        _box = Ui.Center(_prompt, "box", 0, 0, BoxW, 300);
        _tint = Ui.Img(Ui.Center(_box, "tint", 0, 0, 100, 100));
        var tTitle = TextStyle.Display(30, Palette.Gold, 7);
        _title = Ui.Label(_box, "title", tTitle, .5f, 0, 30 + tTitle.Baseline(1.1f), 560);
        var tBody = TextStyle.Body(15, Palette.Linen);
        _body = Ui.Label(_box, "body", tBody, .5f, 0, 0, BoxW - 80);
        _body.textWrappingMode = TextWrappingModes.Normal;
        _body.richText = true;

        // Entry — parchment text, gold with a gold diamond when hovered.
        var tOk = TextStyle.Display(22, Palette.Parchment, 6);
        _entry = Ui.TC(_box, "ok", 0, 0, 300, EntryH);
        // Vertically centres one line of entry text inside the 48-unit row.
        var oy = (EntryH - tOk.Size * 1.2f) * .5f + tOk.Baseline(1.2f);
        _ok = Ui.Label(_entry, "t", tOk, .5f, 0, oy, 300);
        _mark = Ui.Place(Ui.Node(_entry, "mark"), .5f, 1, 0, -(oy - tOk.Size * .34f), 7, 7);
        _mark.pivot = new Vector2(.5f, .5f); // rotate about the centre
        _mark.localRotation = Quaternion.Euler(0, 0, 45);
        Ui.Img(_mark, null, Palette.Gold);
        _mark.gameObject.SetActive(false);
        // A clear image makes the whole 300-wide row a hover and click target, not just the
        // glyphs.
        Ui.Img(_entry, null, Palette.Clear).raycastTarget = true;
        var ih = _entry.gameObject.AddComponent<UIInputHandler>();
        ih.m_onPointerEnter = _ => Paint(true);
        ih.m_onPointerExit = _ => Paint(false);
        ih.m_onLeftClick = _ => { Click.Play(); Close(); };

        _hint = Ui.Label(_box, "hint", TextStyles.Legend, .5f, 0, 0, BoxW);
        _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

        // Starts hidden; Begin activates it and Update deactivates it once the fade-out ends.
        _prompt.gameObject.SetActive(false);
    }

    void Paint(bool hover)
    {
        _ok.color = hover ? Palette.Gold : Palette.Parchment;
        _mark.gameObject.SetActive(hover);
    }

    /// <summary>
    /// Stacks the content top-down in a running y: title block, rule gap, measured body, entry row
    /// (48 plus 8 spacing), then hint, and takes the total as the box height. The tint sprite is
    /// regenerated at that size for every item.
    /// </summary>
    void Layout(Item it)
    {
        _title.text = it.Title;
        _body.text = it.Body;
        _ok.text = Loc.NoticeOk;
        _hint.text = "Esc · Enter · " + Loc.NoticeOk;

        const int W = 620;
        var tT = TextStyle.Display(30, Palette.Gold, 7);
        var y = 30 + tT.Size * 1.1f + 10;
        y += 17; // rule + gap
        var tB = TextStyle.Body(15, Palette.Linen);
        // Size the body to its wrapped height — no guess.
        var bh = Ui.Measure(_body, it.Body, BoxW - 80).y;
        _body.rectTransform.sizeDelta = new Vector2(BoxW - 80, bh + 4);
        _body.rectTransform.anchoredPosition = new Vector2(0, -(y + tB.Baseline(1.45f) - tB.Asc * tB.Size));
        y += bh + 18;

        _entry.anchoredPosition = new Vector2(0, -y);
        var ow = Ui.Measure(_ok, _ok.text).x;
        // Keeps the diamond 18 units left of the text's left edge; a text width of 60 gives x =
        // -30 - 18 = -48.
        _mark.anchoredPosition = new Vector2(-ow * .5f - 18, _mark.anchoredPosition.y);
        y += 56;

        var tH = TextStyles.Legend;
        _hint.rectTransform.anchoredPosition = new Vector2(0, -(y + tH.Baseline(1.3f) - tH.Asc * tH.Size));
        y += tH.Size * 1.3f + 26;

        var H = (int)y;
        _box.sizeDelta = new Vector2(W, H);
        _tint.rectTransform.sizeDelta = new Vector2(W, H);
        _tint.sprite = Skin.Box(W, H, new BoxStyle(Radius,
            Palette.Rgba(24, 20, 17, 0.94f), Palette.Rgba(16, 13, 11, 0.96f),
            Palette.Rgba(217, 183, 109, 0.45f)));

        // The rule under the title, built once.
        if (!_box.Find("rule"))
            BuildRule(30 + tT.Size * 1.1f + 10);
    }

    void BuildRule(float y)
    {
        var rule = Ui.TC(_box, "rule", 0, y, 260, 1);
        var l = Ui.Node(rule, "l");
        l.anchorMin = new Vector2(0, 0); l.anchorMax = new Vector2(.5f, 1); l.offsetMin = l.offsetMax = Vector2.zero;
        var r = Ui.Node(rule, "r");
        r.anchorMin = new Vector2(.5f, 0); r.anchorMax = new Vector2(1, 1); r.offsetMin = r.offsetMax = Vector2.zero;
        Ui.Img(l, Skin.HGradient(128, Palette.Clear, Palette.Brass75));
        Ui.Img(r, Skin.HGradient(128, Palette.Brass75, Palette.Clear));
        var d = Ui.Place(Ui.Node(rule, "dia"), .5f, .5f, 0, 0, 6, 6);
        d.localRotation = Quaternion.Euler(0, 0, 45);
        Ui.Img(d, null, Palette.Gold);
    }

    /// <summary>
    /// Needs a non-empty queue; Update checks that before calling. Alpha restarts at 0 so each item
    /// fades in from nothing.
    /// </summary>
    void Begin()
    {
        var it = Pending.Dequeue();
        _prompt.gameObject.SetActive(true);
        Layout(it);
        Paint(false);
        _open = true;
        _anim = 0;
        _group.alpha = 0;
    }

    /// <summary>
    /// Only flags the close; Update runs the fade-out and recording the frame keeps Open true until
    /// that frame ends.
    /// </summary>
    void Close() { _open = false; _closedFrame = Time.frameCount; }

    float _k = -1f;
    PadScope _pad;

    void Update()
    {
        // Waits for the previous item's fade-out to reach 0 as well, so two notices never overlap.
        if (!_open && Pending.Count > 0 && _anim <= 0 && Time.unscaledTime >= _readyAt &&
            ((bool)Player.m_localPlayer || (bool)FejdStartup.instance))
            Begin();

        if (!_prompt.gameObject.activeSelf) return;

        if (_open)
        {
            Inv.CraftView.Probe = true;
            var dismiss = ZInput.GetKeyDown(KeyCode.Escape)
                       || ZInput.GetKeyDown(KeyCode.Return)
                       || ZInput.GetKeyDown(KeyCode.KeypadEnter);
            Inv.CraftView.Probe = false;
            if (dismiss) Close();
            // If the dismiss keys just closed it, _open is false here and the pad scope is
            // released in the same frame.
            if (_open && Pad.On)
            {
                _pad ??= new PadScope(_box) { Back = Close };
                _pad.Drive();
            }
            else _pad?.Release();
        }
        else _pad?.Release();

        // The box scale follows the HUD and menu scales and is written only when it changes.
        var k = HudRoot.Scale * Prefs.Menu.Scale / 1.2f;
        if (Mathf.Abs(_k - k) > 0.0001f) { _k = k; _box.localScale = new Vector3(k, k, 1); }

        var target = _open ? 1f : 0f;
        // Once settled, the alpha and position writes are skipped until opening or closing changes
        // the target.
        if (_anim == target) return;
        // Fades in at 6 per second (about 1/6 s) and out at 9 per second.
        _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (_open ? 6f : 9f));
        // Dismissal never lingers: ~1/9 s to fade out.
        var a = _open ? 1 - (1 - _anim) * (1 - _anim) : _anim * _anim;
        // Ease-out when opening and ease-in when closing: at _anim 0.5 alpha is 0.75 while opening
        // but 0.25 while closing.
        _group.alpha = a;
        // The box rises the last 10 units into place as it fades in and sinks as it fades out.
        _box.anchoredPosition = new Vector2(0, -(1 - a) * 10);
        if (!_open && _anim <= 0) _prompt.gameObject.SetActive(false);
    }
}
