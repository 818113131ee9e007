/*
 * Recolours a game radial menu after its ConstructRadial runs, hooked through Harmony, using field
 * accessors to reach its private info panel, highlighter and cursor. Segment colours are set again
 * on every construction. The restyle of texts, highlighter, cursor and weight readout runs only
 * when the instance differs from the last one styled. Any exception is logged as a warning and the
 * skin is skipped, so the game's own look stays.
 */
using System;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud {
    // Recolours the piece radial: dark segments, gold selection and cursor, and
    // the game's own texts restyled.
    [HarmonyPatch(typeof(Valheim.UI.RadialBase))]
    public static class RadialSkin {
        /// <summary>
        /// Shader property ids, resolved once, for the segment and centre material colours.
        /// </summary>
        static readonly int Unselected = Shader.PropertyToID("_UnselectedColor");
        static readonly int SelectedC = Shader.PropertyToID("_SelectedColor");
        static readonly int QueuedC = Shader.PropertyToID("_QueuedColor");
        static readonly int ActivatedC = Shader.PropertyToID("_ActivatedColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly Color Seg = Palette.Rgba(24, 18, 13);
        static readonly Color Center = Palette.Rgba(18, 13, 10);

        static readonly AccessTools.FieldRef<Valheim.UI.RadialBase, Valheim.UI.ElementInfo> Info =
            AccessTools.FieldRefAccess<Valheim.UI.RadialBase, Valheim.UI.ElementInfo>("m_elementInfo");

        static readonly AccessTools.FieldRef<Valheim.UI.RadialBase, RectTransform> Highlighter =
            AccessTools.FieldRefAccess<Valheim.UI.RadialBase, RectTransform>("m_highlighter");

        static readonly AccessTools.FieldRef<Valheim.UI.RadialBase, RectTransform> Cursor =
            AccessTools.FieldRefAccess<Valheim.UI.RadialBase, RectTransform>("m_cursor");

        /// <summary>
        /// The last radial that received the one-time restyle.
        /// </summary>
        static Valheim.UI.RadialBase _done;
        static Sprite _panel;

        [HarmonyPostfix]
        [HarmonyPatch("ConstructRadial")]
        static void Construct(Valheim.UI.RadialBase __instance) {
            if (!Plugin.Active) return;
            try {
                // Segments are recoloured before the instance check, on every construction.
                Elements(__instance);
                // Once scales label sizes to 0.9 of their current size, so running it twice on the
                // same radial would compound, for example 20 to 18 to 16.2.
                if (_done == __instance) return;
                _done = __instance;
                Once(__instance);
            } catch (Exception e) {
                Plugin.Log.LogWarning("TalmeVik UI: radial skin skipped (" + e.Message + ").");
            }
        }

        // Set one colour's RGB, leaving its alpha to the game.
        static void Rgb(Material m, int id, Color c) {
            // Materials without the property are left alone.
            if (!m.HasProperty(id)) return;
            float a = m.GetColor(id).a;
            c.a = a;
            m.SetColor(id, c);
        }

        static void Elements(Valheim.UI.RadialBase r) {
            var all = r.GetComponentsInChildren<Valheim.UI.RadialMenuElement>(true);
            for (int i = 0; i < all.Length; i++) {
                // Elements with no background image are skipped.
                if (all[i].Background == null) continue;
                Material m = all[i].BackgroundMaterial;
                Rgb(m, Unselected, Seg);
                Rgb(m, SelectedC, Palette.Gold);
                Rgb(m, QueuedC, Palette.Brass);
                Rgb(m, ActivatedC, Palette.Moss);
            }
        }

        static void Once(Valheim.UI.RadialBase r) {
            // The piece's own name and hint on the dark center.
            Valheim.UI.ElementInfo info = Info(r);
            if (info) {
                var cut = info.CutoutMaterial;
                Rgb(cut, ColorId, Center);
                Transform ti = info.transform.Find("Title");
                Transform su = info.transform.Find("SubTitle");
                TextMeshProUGUI title = ti ? ti.GetComponent<TextMeshProUGUI>() : null;
                Restyle(title, TextStyle.Display(32f, Palette.Gold, 3f));
                if (title) {
                    // Auto-sizing between 18 and 32 on a single line keeps long piece names inside
                    // the centre.
                    title.enableAutoSizing = true;
                    title.fontSizeMin = 18f;
                    title.fontSizeMax = 32f;
                    title.textWrappingMode = TextWrappingModes.NoWrap;
                }

                Restyle(su ? su.GetComponent<TextMeshProUGUI>() : null, TextStyle.Body(19f, Palette.Linen));
            }

            RectTransform hr = Highlighter(r);
            Image hi = hr ? hr.GetComponentInChildren<Image>(true) : null;
            if (hi) {
                // Uses the sprite Gray.Now returns for the current one, keeping the current sprite
                // when it returns null, and tints it gold.
                Sprite gray = Gray.Now(hi.sprite);
                if (gray != null) hi.sprite = gray;
                hi.color = Palette.Gold;
            }

            RectTransform cu = Cursor(r);
            Image ci = cu ? cu.GetComponentInChildren<Image>(true) : null;
            if (ci) {
                Sprite gray = Gray.Now(ci.sprite);
                if (gray != null) ci.sprite = gray;
                ci.color = Palette.Gold;
            }

            // The weight readout: a pill background and restyled labels.
            Transform inv = r.transform.Find("InventoryInfo");
            if (inv == null) return;
            // The pill sprite is built on first need and shared across radials.
            if (_panel == null) _panel = Skin.Sliced(30, Styles.Pill);
            var imgs = inv.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++) {
                // Only images whose sprite is named Background get the pill; all other images keep
                // their sprites.
                if (imgs[i].sprite == null || imgs[i].sprite.name != "Background") continue;
                imgs[i].sprite = _panel;
                imgs[i].type = Image.Type.Sliced;
                imgs[i].color = Color.white;
            }

            var labels = inv.GetComponentsInChildren<TextMeshProUGUI>(true);
            // Each label shrinks to 90% of its current size: Title in gold semi-bold, Text in
            // parchment, all others in linen.
            for (int i = 0; i < labels.Length; i++)
                Restyle(labels[i],
                    labels[i].name == "Title"
                        ? TextStyle.SemiBold(labels[i].fontSize * 0.9f, Palette.Gold)
                        : TextStyle.Body(labels[i].fontSize * 0.9f,
                            labels[i].name == "Text" ? Palette.Parchment : Palette.Linen));
        }

        static void Restyle(TextMeshProUGUI t, TextStyle s) {
            // Nothing changes when the label is missing or the style has no font.
            if (t == null || s.Font == null) return;
            t.font = s.Font;
            if (s.Material != null) t.fontSharedMaterial = s.Material;
            t.fontSize = s.Size;
            // Keeps the label's alpha and replaces only its RGB.
            t.color = new Color(s.Color.r, s.Color.g, s.Color.b, t.color.a);
            t.characterSpacing = s.Spacing;
            t.fontStyle = s.Upper ? FontStyles.UpperCase : FontStyles.Normal;
        }
    }
}
