using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace LanlaNia.Hud;

/// <summary>The re-skin layer for the vanilla panels. It leaves every vanilla panel's layout untouched and only restyles it: the wood backings and
/// the buttons get a themed layer underneath, item rows, scrollbar handles and panel insets take sliced sprites, and vanilla texts are mirrored as TMP labels.</summary>
public static class EpicSkin
{
    private static readonly BoxStyle Inset = new(10, Palette.Rgba(0, 0, 0, 0.30f), Palette.Rgba(214, 178, 110, 0.14f), 1f);
    private static readonly HashSet<int> Done = new();
    private static readonly List<Transform> Lists = new(16);
    private static readonly List<Component> Tmp = new(8);

    private static Sprite _panel, _inset, _row, _rowOn, _btn, _btnHover, _btnOff, _thumb;
    private static readonly Dictionary<int, Image> Layers = new(32);

    /// <summary>Re-skins the open panel. A new panel is walked whole; afterwards every quarter second the item lists' child counts are checked and a
    /// changed count re-walks the registered lists, skipping the objects already done.</summary>
    public static void Tick(Transform panel)
    {
        if (!panel || !panel.gameObject.activeInHierarchy)
        {
            return;
        }

        Sprites();
        if (panel != _root)
        {
            _root = panel;
            // Lists is rebuilt per panel, but Done is never cleared, so objects skinned under an
            // earlier panel stay skipped if that panel returns.
            Lists.Clear();
            Walk(panel, collect: true);
            _sig = Signature();
            return;
        }

        // Unscaled time keeps the poll running while the game is paused with a menu open.
        _poll -= Time.unscaledDeltaTime;
        if (_poll > 0)
        {
            return;
        }

        // The poll only starts counting after the first unchanged frame of a panel; a new panel
        // resets nothing here, so the first check may come early.
        _poll = 0.25f;
        int sig = Signature();
        if (sig == _sig)
        {
            return;
        }

        _sig = sig;
        // Only registered ItemList subtrees are re-walked; rows added elsewhere in the panel are
        // not picked up until the panel changes.
        for (int i = 0; i < Lists.Count; i++)
        {
            if (Lists[i])
            {
                Walk(Lists[i], collect: false);
            }
        }
    }

    private static Transform _root;
    private static int _sig;
    private static float _poll;

    /// <summary>A hash of how many rows every registered item list holds right now.</summary>
    private static int Signature()
    {
        // Start 17 with multiplier 31: two lists with 3 and 5 rows give (17*31+3)*31+5 = 16433.
        // Overflow just wraps, which is fine for a change check.
        int s = 17;
        for (int i = 0; i < Lists.Count; i++)
        {
            // A destroyed list contributes -1, so losing a list changes the hash even when its old
            // child count was zero.
            s = s * 31 + (Lists[i] ? Lists[i].childCount : -1);
        }

        return s;
    }

    /// <summary>Builds the sprites the skin paints with once: the panel card, the inset, idle and selected rows, the button in three states
    /// (rest, hover/press, disabled) and the scrollbar thumb.</summary>
    private static void Sprites()
    {
        // _panel serves as the built-once flag for every sprite, so all sprites must be assigned
        // together after it.
        if (_panel)
        {
            return;
        }

        _panel = Skin.Sliced(64, Styles.Panel);
        _inset = Skin.Sliced(24, Inset);
        _row = Skin.Sliced(40, Styles.RowHover);
        _rowOn = Skin.Sliced(40, Styles.RowOn);
        int pad = Styles.Btn.Pad;
        _btn = Skin.Sliced(45, Styles.Btn, pad);
        _btnHover = Skin.Sliced(45, Styles.BtnHover, pad);
        _btnOff = Skin.Sliced(45, Styles.BtnTrack, pad);
        // The thumb uses a 3-unit radius with a clear border so the scrollbar handle reads as a
        // plain brass bar.
        _thumb = Skin.Sliced(8, new BoxStyle(3, Palette.Brass55, Palette.Clear));
    }

    /// <summary>Depth-first re-skin of one subtree. collect picks up every ItemList on the way down so the signature poll has the registered leaves;
    /// Done keeps already-re-skinned objects from being rebuilt just because a list grew.</summary>
    private static void Walk(Transform t, bool collect)
    {
        // The mirror's own child is named "senealtext", so skipping it here keeps a re-walk from
        // mirroring the mirror or re-skinning its TMP label.
        if (t.name == "senealtext" || t.name.StartsWith("gamepad_hint", StringComparison.Ordinal))
        {
            return;
        }

        if (collect && t.name == "ItemList")
        {
            Lists.Add(t);
        }

        int id = t.GetInstanceID();
        if (Done.Add(id))
        {
            Apply(t);
        }

        for (int i = 0; i < t.childCount; i++)
        {
            Walk(t.GetChild(i), collect);
        }
    }

    /// <summary>Dispatches one transform by what it is: an Image with a sprite is re-skinned, a skinned Button gets its layer as targetGraphic with
    /// sprite-swap states, a vanilla tooltip is handed to TipSkin, a Text is mirrored, a TMP label is restyled and any Outline on a Text is disabled.</summary>
    private static void Apply(Transform t)
    {
        Image img = t.GetComponent<Image>();
        if (img && img.sprite)
        {
            Reskin(t, img);
        }

        Button btn = t.GetComponent<Button>();
        // The layer is looked up after Reskin, so a Button whose Image was just layered with the
        // button sprite takes the layer as its target in this same pass.
        Image layer = img ? Layered(img) : null;
        if (btn && layer && layer.sprite == _btn)
        {
            // The original Image was cleared to transparent by Layer, so without retargeting,
            // sprite-swap states would land on an invisible graphic.
            btn.targetGraphic = layer;
            btn.transition = Selectable.Transition.SpriteSwap;
            SpriteState ss = btn.spriteState;
            ss.highlightedSprite = _btnHover;
            ss.pressedSprite = _btnHover;
            ss.selectedSprite = _btn;
            ss.disabledSprite = _btnOff;
            btn.spriteState = ss;
        }

        UITooltip tip = t.GetComponent<UITooltip>();
        if (tip)
        {
            TipSkin.Add(tip);
        }

        Text text = t.GetComponent<Text>();
        if (text)
        {
            MirrorText(t, text);
        }

        TextMeshProUGUI tx = t.GetComponent<TextMeshProUGUI>();
        if (tx)
        {
            Restyle(t, tx);
        }

        t.GetComponents(typeof(Outline), Tmp);
        for (int i = 0; i < Tmp.Count; i++)
        {
            // Outlines are only disabled where a Text is present, because the Text is hidden and
            // its outline would still draw around the TMP copy.
            if (Tmp[i] is Outline o && text)
            {
                o.enabled = false;
            }
        }
    }

    /// <summary>The layer Image that Layer put under this Image, or null when it has none.</summary>
    private static Image Layered(Image img)
    {
        return Layers.TryGetValue(img.GetInstanceID(), out Image layer) ? layer : null;
    }

    /// <summary>Puts a skinned, non-raycast layer with the given sprite under the Image as its first sibling, remembers it and clears the original Image.</summary>
    private static void Layer(Image img, Sprite s, int pad)
    {
        Image layer = Ui.Skinned((RectTransform)img.transform, s, pad, true);
        layer.raycastTarget = false;
        layer.transform.SetAsFirstSibling();
        // Marking the new layer as done keeps a later re-walk from treating it as a vanilla Image
        // and skinning it again.
        Done.Add(layer.transform.GetInstanceID());
        Layers[img.GetInstanceID()] = layer;
        // Clearing the sprite also means this Image fails the sprite check in Apply if it is ever
        // visited again, so it is never layered twice.
        img.sprite = null;
        img.material = null;
        img.color = Palette.Clear;
    }

    /// <summary>Paints one Image by its vanilla sprite: wood panels and crafting panel backgrounds get the panel card, buttons the button sprite,
    /// the inventory mask a translucent tint, and item backgrounds are restyled by the object's name.</summary>
    private static void Reskin(Transform t, Image img)
    {
        string sprite = img.sprite.name;
        if (sprite.StartsWith("woodpanel", StringComparison.Ordinal))
        {
            // The inventory mask is tinted in place instead of layered, so it keeps masking its
            // children.
            if (sprite == "woodpanel_playerinventory_mask")
            {
                img.color = Palette.Rgba(230, 199, 124, 0.5f);
            }
            else
            {
                Layer(img, _panel, Styles.Panel.Pad);
            }

            return;
        }

        if (sprite == "button")
        {
            Layer(img, _btn, Styles.Btn.Pad);
            return;
        }

        if (sprite == "crafting_panel_bkg")
        {
            Layer(img, _panel, Styles.Panel.Pad);
            return;
        }

        if (sprite != "item_background")
        {
            return;
        }

        string n = t.name;
        if (n == "Selected")
        {
            Set(img, _rowOn, Color.white);
        }
        else if (n == "Handle")
        {
            Set(img, _thumb, Color.white);
        }
        else if (n == "Scrollbar")
        {
            Set(img, null, Palette.Clear);
        }
        else if (n == "Background" && t.parent && t.parent.name == "ProgressBar")
        {
            return;
        }
        else if (n == "bar")
        {
            return;
        }
        else if (n == "Background" || n.StartsWith("ItemElement", StringComparison.Ordinal))
        {
            // Idle rows are drawn at 75% alpha so the selected row, painted at full white, stands
            // out.
            Set(img, _row, new Color(1, 1, 1, 0.75f));
        }
        else if (n == "Panel" || n.EndsWith("Panel", StringComparison.Ordinal))
        {
            Set(img, _inset, Color.white);
        }
    }

    /// <summary>Repaints one Image in place with a sliced sprite and the given tint.</summary>
    private static void Set(Image img, Sprite s, Color c)
    {
        img.sprite = s;
        img.type = Image.Type.Sliced;
        img.material = null;
        img.color = c;
    }

    /// <summary>Whether this text is the label of a skinned button: its parent carries a Button and an Image layered with the button sprite.</summary>
    private static bool InButton(Transform t, out Button b)
    {
        b = t.parent ? t.parent.GetComponent<Button>() : null;
        Image img = t.parent ? t.parent.GetComponent<Image>() : null;
        Image layer = img ? Layered(img) : null;
        return b && layer && layer.sprite == _btn;
    }

    /// <summary>Picks the text style for one vanilla label from its object name, its vanilla font size and whether it sits on a skinned button.</summary>
    private static TextStyle Role(Transform t, float size, bool button)
    {
        string n = t.name;
        if (button)
        {
            // A vanilla button label of size 20 or larger maps to 18, anything smaller to 17.
            return TextStyle.Display(size >= 20 ? 18 : 17, Palette.Ink, 2);
        }

        if (n == "Title")
        {
            // A vanilla title of size 30 or larger becomes the large 24 display style; smaller
            // ones take 18.
            return size >= 30 ? TextStyle.Display(24, Palette.Gold, 5) : TextStyle.Display(18, Palette.Gold, 4);
        }

        if (n == "AvailableLabel" || n == "ClaimLabel")
        {
            return TextStyle.SemiBold(13, Palette.Brass, 3);
        }

        if (n == "TimeLeft")
        {
            return TextStyle.SemiBold(12, Palette.Linen, 1);
        }

        // Name and Amount inside a RequirementElement get smaller compact sizes, so these checks
        // must come before the general Name and Amount rules.
        bool compact = t.parent && t.parent.GetComponent("RequirementElement");
        if (compact && n == "Name")
        {
            return TextStyle.SemiBold(10, Palette.Parchment, 0);
        }

        if (compact && n == "Amount")
        {
            return TextStyle.Bold(12, Palette.Gold);
        }

        if (n == "Name")
        {
            return TextStyle.SemiBold(14, Palette.Parchment, 0);
        }

        if (n.EndsWith("Count", StringComparison.Ordinal))
        {
            return TextStyle.Bold(20, Palette.Gold);
        }

        if (n == "Amount")
        {
            return TextStyle.Bold(13, Palette.Gold);
        }

        if (n == "InProgressLabel" || n == "CompleteLabel" || n == "RewardLabel" || n == "Purchased")
        {
            return TextStyle.SemiBold(12, Palette.Linen, 0);
        }

        return TextStyle.Body(14, Palette.Linen);
    }

    /// <summary>Maps a Unity TextAnchor onto the matching TMP alignment.</summary>
    private static TextAlignmentOptions Align(TextAnchor a)
    {
        switch (a)
        {
            case TextAnchor.UpperLeft:
                return TextAlignmentOptions.TopLeft;
            case TextAnchor.UpperCenter:
                return TextAlignmentOptions.Top;
            case TextAnchor.UpperRight:
                return TextAlignmentOptions.TopRight;
            case TextAnchor.MiddleLeft:
                return TextAlignmentOptions.Left;
            case TextAnchor.MiddleRight:
                return TextAlignmentOptions.Right;
            case TextAnchor.LowerLeft:
                return TextAlignmentOptions.BottomLeft;
            case TextAnchor.LowerCenter:
                return TextAlignmentOptions.Bottom;
            case TextAnchor.LowerRight:
                return TextAlignmentOptions.BottomRight;
            default:
                return TextAlignmentOptions.Center;
        }
    }

    /// <summary>Stretches a TMP copy over a Unity Text and hides the original; a Mirror component keeps enabled state, text and colour in step every frame.
    /// Wrapping texts keep wrapping (except item names, which stay on one line and end in an ellipsis).</summary>
    private static void MirrorText(Transform t, Text src)
    {
        bool button = InButton(t, out Button b);
        TextStyle style = Role(t, src.fontSize, button);
        RectTransform rt = Ui.Stretch((RectTransform)t, "senealtext", 0f);
        TextMeshProUGUI dst = Ui.Text(rt, style, button ? TextAlignmentOptions.Center : Align(src.alignment));
        dst.richText = true;
        dst.raycastTarget = false;
        // Item names never wrap and are cut with an ellipsis, so a long name cannot push the row
        // taller.
        dst.textWrappingMode = src.horizontalOverflow == HorizontalWrapMode.Wrap && t.name != "Name" ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        dst.overflowMode = t.name == "Name" ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
        if (t.name == "AvailableLabel" || t.name == "ClaimLabel")
        {
            dst.fontStyle = FontStyles.UpperCase;
        }

        dst.text = src.text;
        Mirror m = rt.gameObject.AddComponent<Mirror>();
        m.Src = src;
        m.Dst = dst;
        // Role stores the style colour so Mirror can recolour white source text each frame without
        // recomputing the style.
        m.Role = style.Color;
        m.Btn = button ? b : null;
        // Alpha is zeroed on the CanvasRenderer rather than disabling the Text, so the source
        // keeps its enabled state, text and colour for Mirror to read.
        src.canvasRenderer.SetAlpha(0);
    }

    /// <summary>Restyles an existing TextMeshProUGUI label by the same roles; labels holding inline sprites are left alone.</summary>
    private static void Restyle(Transform t, TextMeshProUGUI tx)
    {
        // Labels with inline sprites are skipped because swapping the font or material could break
        // how those sprites are drawn.
        if (tx.text.IndexOf("<sprite", StringComparison.Ordinal) >= 0)
        {
            return;
        }

        bool button = InButton(t, out Button b);
        TextStyle style = Role(t, tx.fontSize, button);
        tx.font = style.Font;
        if (style.Material)
        {
            tx.fontSharedMaterial = style.Material;
        }

        tx.fontSize = style.Size;
        tx.characterSpacing = style.Spacing;
        Color c = tx.color;
        // Only near-white labels, titles and button labels are recoloured; labels the game tinted
        // on purpose keep their colour.
        if (button || t.name == "Title" || (c.r > 0.98f && c.g > 0.98f && c.b > 0.98f))
        {
            tx.color = style.Color;
        }
    }

    /// <summary>The TMP stand-in for one mirrored Unity Text. LateUpdate keeps the original hidden and copies its enabled state, text and colour every frame.</summary>
    private sealed class Mirror : MonoBehaviour
    {
        public Text Src;
        public TextMeshProUGUI Dst;
        public Color Role;
        public Button Btn;
        private string _last;

        private void LateUpdate()
        {
            if (!Src)
            {
                return;
            }

            // The game can reset the renderer alpha when it rebuilds the Text, so the hide is
            // repeated every frame instead of trusted from MirrorText.
            Src.canvasRenderer.SetAlpha(0);
            // Fields are only written when they differ so TMP does not rebuild its mesh on every
            // frame.
            if (Dst.enabled != Src.enabled)
            {
                Dst.enabled = Src.enabled;
            }

            if (Src.text != _last)
            {
                _last = Src.text;
                Dst.text = _last;
            }

            Color c;
            if (Btn)
            {
                // Button labels paint the role colour, or a muted tone while the button is not interactable.
                c = Btn.interactable ? Role : Palette.Rgba(169, 156, 134, 0.55f);
            }
            else
            {
                // Tinted labels keep their own colour; plain white ones take the role colour at the original's alpha.
                Color v = Src.color;
                // A white source at alpha 0.5 with a gold role gives gold at half the role's
                // alpha, so vanilla fades still show through.
                c = v.r > 0.98f && v.g > 0.98f && v.b > 0.98f ? new Color(Role.r, Role.g, Role.b, Role.a * v.a) : v;
            }

            if (Dst.color != c)
            {
                Dst.color = c;
            }
        }
    }
}
