/*
 * Skins the EpicLoot welcome and config message boxes on the game's start screen. Tick scans the
 * start screen's direct children, throttled by the shared _next timestamp, and passes each box
 * that has no marker child to Apply. Showing reports whether either box is currently active in the
 * hierarchy. Apply does nothing while the plugin is inactive; otherwise it restyles the box's
 * panels, its buttons and any text that sits outside a button.
 */
using BepInEx.Bootstrap;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = UnityEngine.UI.Shadow;

namespace LanlaNia.Mods
{
    public static class EpicLootWelcome
    {
        /// <summary>
        /// Tick treats a box that has a direct child with this name as already skinned.
        /// </summary>
        const string Marker = "LanlaNia_skin";

        // EpicLoot's WelcomeMessage / ConfigMessage boxes on the start screen: checked four
        // times a second and skinned once each.
        public static void Tick(FejdStartup f)
        {
            // Unscaled time keeps the throttle running even when the game's time scale is zero or
            // changed.
            if (Time.unscaledTime < _next || !f)
            {
                return;
            }
            _next = Time.unscaledTime + 0.25f;
            Transform root = f.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                // Only direct children of the start screen are checked, and Find only looks for a
                // direct child of the box.
                if ((c.name == "WelcomeMessage" || c.name == "ConfigMessage") && !c.Find(Marker))
                {
                    Apply((RectTransform)c);
                }
            }
        }

        /// <summary>
        /// Unlike Tick, this check is not throttled and does not care whether a box is already
        /// skinned.
        /// </summary>
        public static bool Showing(FejdStartup f)
        {
            if (!f)
            {
                return false;
            }
            Transform root = f.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                if ((c.name == "WelcomeMessage" || c.name == "ConfigMessage") && c.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The next unscaled time at which Tick may scan. It starts at zero, so the first call
        /// scans at once.
        /// </summary>
        static float _next;

        /// <summary>Skins the message box, its buttons and its text.</summary>
        public static void Apply(RectTransform root)
        {
            if (!root || !Plugin.Active)
            {
                return;
            }
            // marker first, so Tick skips this box from now on
            Ui.Node(root, Marker);
            // The box's own area is the reference for backgrounds. For a 400×300 box (120000), a
            // 300×250 image (75000) reaches the 60% mark of 72000 and is skinned; a 300×200 image
            // (60000) is not.
            float bigest = root.rect.width * root.rect.height;
            // the box itself and any image covering most of it get the panel skin
            foreach (Image im in root.GetComponentsInChildren<Image>(true))
            {
                // Images under a nested button are left to the button pass below. An image whose
                // nearest button is the box's own button is still considered.
                if (im.GetComponentInParent<Button>() != null && im.GetComponentInParent<Button>() != root.GetComponent<Button>())
                {
                    continue; // a child button's own paint
                }
                if (im.name == "InputBlocker")
                {
                    continue; // the darkening behind the box
                }
                Rect r = im.rectTransform.rect;
                if (im.rectTransform == root || r.width * r.height >= bigest * 0.6f)
                {
                    JotunnSkin.Panel(im);
                }
            }
            // The true argument includes inactive buttons, so a button shown later is already
            // skinned.
            foreach (Button b in root.GetComponentsInChildren<Button>(true))
            {
                JotunnSkin.Button(b);
            }
            // text outside buttons: gold titles, linen lines
            foreach (Text t in root.GetComponentsInChildren<Text>(true))
            {
                if (t.GetComponentInParent<Button>() != null)
                {
                    continue;
                }
                // Only a text object named exactly "Title" turns gold; all other free text gets
                // the linen colour.
                t.color = t.name == "Title" ? Palette.Gold : Palette.Linen;
                Outline o = t.GetComponent<Outline>();
                if (o)
                {
                    o.enabled = false;
                }
                // Outline derives from Shadow, so this lookup can return the outline already
                // handled above. The type check limits this step to a plain Shadow.
                Shadow s = t.GetComponent<Shadow>();
                if (s && !(s is Outline))
                {
                    s.enabled = false;
                }
            }
            // TMP labels get the same colour rule but keep their outline and shadow settings.
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.GetComponentInParent<Button>() != null)
                {
                    continue;
                }
                t.color = t.name == "Title" ? Palette.Gold : Palette.Linen;
            }
        }
    }
}
