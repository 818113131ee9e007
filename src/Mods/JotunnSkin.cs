/*
 * Gives the UI that Jotunn builds the mod's sliced sprites and colours. Probe runs once: it finds
 * GUIManager by reflection and adds Harmony postfixes to its style and create methods and to
 * Dropdown.Show. Each postfix forwards to Panel, Button, Toggle, Field or Drop, which swap sprite,
 * type and colour and then call Fit. Sweep catches pieces those hooks missed by comparing each
 * Image's sprite with the sprites GUIManager hands out by name, and SweepAll runs it over
 * GUIManager's two canvases. Drop records each dropdown in Drops, so that Shown restyles only
 * those lists when they open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Hands every window Jotunn paints the mod's own skin. Jotunn's GUIManager style and create calls are post-patched, and pieces that still wear the sprites it hands out are swapped for the mod's pieces.
    /// </summary>
    public static class JotunnSkin
    {
        /// <summary>
        /// Box styles for the toggle box, its check mark and the dropdown list frame, handed to
        /// Skin.Sliced below.
        /// </summary>
        static readonly LanlaNia.Theme.BoxStyle Check = new(5f, Palette.Rgba(14, 11, 9, 0.7f), Palette.BrassLine45, 1f);
        static readonly LanlaNia.Theme.BoxStyle Mark = new(3f, Palette.Gold, Palette.Clear, 0f);
        static readonly LanlaNia.Theme.BoxStyle List = new(6f, Palette.Rgba(14, 11, 9, 0.98f), Palette.BrassLine45, 1f);
        /// <summary>
        /// Instance ids of the dropdowns passed through Drop. Shown ignores every other dropdown,
        /// so dropdowns that never went through Drop keep their own look. Ids are only ever added.
        /// </summary>
        static readonly HashSet<int> Drops = new();
        /// <summary>
        /// Reads Dropdown's private m_Dropdown field, which holds the list object that Show
        /// creates.
        /// </summary>
        static readonly AccessTools.FieldRef<Dropdown, GameObject> DropList = AccessTools.FieldRefAccess<Dropdown, GameObject>("m_Dropdown");
        static Type _gui;
        /// <summary>
        /// Set on the first call whatever the outcome, so a failed or Jotunn-less probe is never
        /// retried.
        /// </summary>
        static bool _probed;
        static MethodInfo _getSprite;
        static PropertyInfo _instance;
        /// <summary>
        /// Filled lazily by Sweep. An unset _wood triggers the lookup of all four sprites.
        /// </summary>
        static Sprite _wood, _button, _check, _field;

        /// <summary>True when Jotunn's GUIManager was found</summary>
        public static bool On => _gui != null;

        /// <summary>
        /// Must run before any hook can fire, and On reports whether GUIManager was found. If a
        /// lookup or patch throws, the patches already applied stay in place, the rest are skipped,
        /// and a warning is logged.
        /// </summary>
        public static void Probe(Harmony h)
        {
            if (_probed)
                return;
            _probed = true;
            _gui = AccessTools.TypeByName("Jotunn.Managers.GUIManager");
            if (_gui == null)
                return; // no Jotunn, no skin from here

            try
            {
                // Either lookup may come back null. Vanilla tolerates that through its
                // null-conditional calls.
                _getSprite = AccessTools.Method(_gui, "GetSprite", new[] { typeof(string) });
                _instance = AccessTools.Property(_gui, "Instance");
                Post(h, "ApplyWoodpanelStyle", "WoodPost");
                Post(h, "ApplyButtonStyle", "ButtonPost");
                Post(h, "ApplyToogleStyle", "TogglePost");
                Post(h, "ApplyInputFieldStyle", "FieldPost");
                Post(h, "CreateWoodpanel", "CreatedPanel");
                Post(h, "CreateButton", "CreatedButton");
                Post(h, "CreateToggle", "CreatedToggle");
                Post(h, "CreateInputField", "CreatedField");
                Post(h, "CreateDropDown", "CreatedDrop");
                Post(h, "ApplyDropdownStyle", "DropPost");
                // The dropdown list is built at Show; restyle it each time it opens.
                h.Patch(AccessTools.Method(typeof(Dropdown), "Show"), postfix: new HarmonyMethod(typeof(JotunnSkin), nameof(DropShown)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jotunn GUI styling is off: " + e.Message);
            }
        }

        /// <summary>Post-patch the overloads of a GUIManager method (some exist twice)</summary>
        static void Post(Harmony h, string name, string post)
        {
            // Every public instance overload with this name gets the same postfix. A name with no
            // match patches nothing and raises no error.
            foreach (MethodInfo m in _gui.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (m.Name == name)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(JotunnSkin), post));
        }

        /// <summary>The sprite Jotunn hands out by name</summary>
        static Sprite Vanilla(string name)
        {
            try
            {
                // Instance is read as a static property. A null instance or any reflection failure
                // yields null, and Sweep then matches nothing against that sprite.
                object gm = _instance?.GetValue(null, null);
                return gm != null ? _getSprite?.Invoke(gm, new object[] { name }) as Sprite : null;
            }
            catch { return null; }
        }

        /// <summary>Scales the sliced border to the mod's size on the image's root canvas; without a canvas the reference ppu is used</summary>
        public static void Fit(Image img)
        {
            if (!img || !img.sprite)
                return;
            Canvas c = img.canvas;
            float ppu = c ? c.rootCanvas.referencePixelsPerUnit : Skin.Ppu;
            // For example, if ppu times Skin.Ss is 200 and the sprite was imported at 100 pixels
            // per unit, the multiplier becomes 2.
            img.pixelsPerUnitMultiplier = ppu * Skin.Ss / img.sprite.pixelsPerUnit;
        }

        public static void Panel(Image img)
        {
            if (!img || !Plugin.Styled)
                return;
            // Clearing the material and setting the colour to white drops any material and tint
            // Jotunn applied, so the new sprite draws as it is.
            img.sprite = Skin.Sliced(48, Styles.Panel);
            img.type = Image.Type.Sliced;
            img.material = null;
            img.color = Color.white;
            Fit(img);
        }

        public static void Button(Button b)
        {
            if (!b || !Plugin.Styled)
                return;
            // Falls back to an Image on the same object when the button has no Image target
            // graphic.
            Image img = b.image ?? b.GetComponent<Image>();
            if (img)
            {
                img.sprite = Skin.Sliced(40, Styles.BtnDark);
                img.type = Image.Type.Sliced;
                img.material = null;
                img.color = Color.white;
                // The renderer's colour is reset as well, because a colour-tint transition may
                // already have left a tint there that img.color does not clear. The transition is
                // then switched to sprite swap.
                img.canvasRenderer.SetColor(Color.white);
                Fit(img);
            }
            Sprite hover = Skin.Sliced(40, Styles.BtnDarkHover);
            // Highlighted, selected and pressed all show the hover piece. Disabled keeps the
            // normal piece, or null when the button has no Image.
            b.transition = Selectable.Transition.SpriteSwap;
            b.spriteState = new SpriteState
            {
                highlightedSprite = hover,
                selectedSprite = hover,
                pressedSprite = hover,
                disabledSprite = img ? img.sprite : null
            };
            // Inactive children are included, so labels that are hidden now get the colour too.
            // Outlines are switched off.
            foreach (Text t in b.GetComponentsInChildren<Text>(true))
            {
                t.color = Palette.Parchment;
                Outline o = t.GetComponent<Outline>();
                if (o)
                    o.enabled = false;
            }
        }

        public static void Toggle(Toggle t)
        {
            if (!t || !Plugin.Styled)
                return;
            // targetGraphic is the box and graphic is the check mark shown while on. Graphics that
            // are not Images are left as they are.
            if (t.targetGraphic is Image box)
            {
                box.sprite = Skin.Sliced(24, Check);
                box.type = Image.Type.Sliced;
                box.color = Color.white;
                Fit(box);
            }
            if (t.graphic is Image mark)
            {
                mark.sprite = Skin.Sliced(16, Mark, 4);
                mark.type = Image.Type.Sliced;
                mark.color = Color.white;
                Fit(mark);
            }
        }

        public static void Field(InputField f)
        {
            if (!f || !Plugin.Styled)
                return;
            if (f.targetGraphic is Image img)
            {
                img.sprite = Skin.Sliced(32, Styles.Search);
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                Fit(img);
            }
        }

        /// <summary>The engine's dropdown: its box, arrow, caption and list template wear the mod's pieces, and it is remembered so its list is restyled when shown</summary>
        public static void Drop(Dropdown d)
        {
            if (!d || !Plugin.Styled)
                return;
            // Recorded before any styling, so Shown still handles this dropdown when it has no
            // Image of its own.
            Drops.Add(d.GetInstanceID());
            if (d.TryGetComponent(out Image img))
            {
                img.sprite = Skin.Sliced(32, Styles.Search);
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                Fit(img);
            }
            // Only a direct child named "Arrow" is found. Without one the arrow keeps its colour.
            Transform arrow = d.transform.Find("Arrow");
            if (arrow && arrow.TryGetComponent(out Image a))
                a.color = Palette.Gold;
            if (d.captionText)
                d.captionText.color = Palette.Parchment;
            // The template is the prototype the list is cloned from at Show. Shown frames the
            // clone again from m_Dropdown.
            if (d.template && d.template.TryGetComponent(out Image tpl))
            {
                tpl.sprite = Skin.Sliced(24, List);
                tpl.type = Image.Type.Sliced;
                tpl.color = Color.white;
                Fit(tpl);
            }
        }

        /// <summary>At Show the rows exist: the list root wears the frame, and every row toggle gets a plain gold-tinted ColorBlock, a plain background, a gold mark and parchment text</summary>
        static void Shown(Dropdown __instance)
        {
            // Leaves alone any dropdown that never went through Drop.
            if (!__instance || !Plugin.Styled || !Drops.Contains(__instance.GetInstanceID()))
                return;
            GameObject list = DropList.Invoke(__instance);
            if (!list)
                return;
            if (list.TryGetComponent(out Image img))
            {
                img.sprite = Skin.Sliced(24, List);
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                Fit(img);
            }
            // Rows are fully transparent when normal or disabled and show gold at 20% alpha when
            // highlighted, pressed or selected.
            Color line = new(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.2f);
            ColorBlock cb = new()
            {
                normalColor = new Color(1f, 1f, 1f, 0f),
                highlightedColor = line,
                pressedColor = line,
                selectedColor = line,
                disabledColor = new Color(1f, 1f, 1f, 0f),
                colorMultiplier = 1f,
                fadeDuration = 0.08f
            };
            foreach (Toggle tg in list.GetComponentsInChildren<Toggle>(true))
            {
                tg.colors = cb;
                tg.transition = Selectable.Transition.ColorTint;
                if (tg.targetGraphic is Image bg)
                {
                    // With no sprite the enabled Image draws a plain white rectangle. The
                    // ColorBlock tint above sets its visible colour, so an idle row shows nothing.
                    bg.sprite = null;
                    bg.enabled = true;
                    bg.color = Color.white;
                }
                if (tg.graphic is Image mark)
                    mark.color = Palette.Gold;
                foreach (Text tx in tg.GetComponentsInChildren<Text>(true))
                    tx.color = Palette.Parchment;
            }
        }

        /// <summary>Restyle every Jotunn piece under the root, recognised by the Jotunn sprite it still wears</summary>
        public static void Sweep(Transform root)
        {
            if (_gui == null || !root || !Plugin.Styled)
                return;
            if (!_wood)
            {
                _wood = Vanilla("woodpanel_trophys");
                _button = Vanilla("button");
                _check = Vanilla("checkbox");
                _field = Vanilla("text_field");
            }
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                Sprite sp = img.sprite;
                // An unresolved Jotunn sprite is null. Images without a sprite are skipped here,
                // so a null sprite never matches.
                if (!sp)
                    continue;
                // A wood panel is matched by its sprite alone. The other cases also need the right
                // component. The checkbox image sits on or below the Toggle, so it is searched
                // upward.
                if (sp == _wood)
                    Panel(img);
                else
                {
                    if (sp == _button && img.GetComponent<Button>() is { } b)
                    {
                        Button(b);
                        continue;
                    }
                    if (sp == _check && img.GetComponentInParent<Toggle>() is { } t)
                    {
                        Toggle(t);
                        continue;
                    }
                    // Input fields and dropdowns both wear the text_field sprite. The InputField
                    // case is tried first.
                    if (sp == _field && img.GetComponent<InputField>() is { } f)
                    {
                        Field(f);
                        continue;
                    }
                    if (sp == _field && img.GetComponent<Dropdown>() is { } dd)
                        Drop(dd);
                }
            }
        }

        /// <summary>Hand the mod's pieces to every window on Jotunn's two shared canvases</summary>
        public static void SweepAll()
        {
            if (_gui == null)
                return;
            foreach (string prop in new[] { "CustomGUIFront", "CustomGUIBack" })
            {
                try
                {
                    // A missing property yields null. A failure on one canvas is swallowed and
                    // does not stop the other.
                    if (AccessTools.Property(_gui, prop)?.GetValue(null, null) is GameObject go && go)
                        Sweep(go.transform);
                }
                catch { }
            }
        }

        /// <summary>
        /// Harmony binds postfix parameters by name. woodpanel, button, toggle, field and dropdown
        /// must match the patched methods' parameter names, and __result receives the created
        /// GameObject.
        /// </summary>
        static void WoodPost(Transform woodpanel) => Panel(woodpanel ? woodpanel.GetComponent<Image>() : null);

        static void ButtonPost(Button button) => Button(button);
        static void TogglePost(Toggle toggle) => Toggle(toggle);
        static void FieldPost(InputField field) => Field(field);
        static void CreatedPanel(GameObject __result) => Panel(__result ? __result.GetComponent<Image>() : null);
        static void CreatedButton(GameObject __result) => Button(__result ? __result.GetComponent<Button>() : null);
        static void CreatedToggle(GameObject __result) => Toggle(__result ? __result.GetComponent<Toggle>() : null);
        static void DropPost(Dropdown dropdown) => Drop(dropdown);
        static void CreatedDrop(GameObject __result) => Drop(__result ? __result.GetComponent<Dropdown>() : null);
        /// <summary>
        /// Registered in Probe as the postfix on Dropdown.Show.
        /// </summary>
        static void DropShown(Dropdown __instance) => Shown(__instance);
        static void CreatedField(GameObject __result) => Field(__result ? __result.GetComponent<InputField>() : null);
    }
}
