using HarmonyLib;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Patches
{ 
// ===========================================================================
// Defers a GUI scale change while the mouse is still down.
//
// Dragging the slider would rescale the panel on every movement event while
// the handle sits inside that same panel. The value is applied once the
// mouse is released or the slider goes away; Back drops a pending value.
[HarmonyPatch(typeof(AccessibilitySettings))]
public static class ScalePatches {

    // Both fields are private.
    static readonly AccessTools.FieldRef<AccessibilitySettings, Slider> SliderRef = AccessTools.FieldRefAccess<AccessibilitySettings, Slider>("m_guiScaleSlider");
    static readonly AccessTools.FieldRef<AccessibilitySettings, TMPro.TMP_Text> TextRef = AccessTools.FieldRefAccess<AccessibilitySettings, TMPro.TMP_Text>("m_guiScaleText");

    [HarmonyPrefix, HarmonyPatch("OnUIScaleChanged")]
    static bool ScalePre(AccessibilitySettings __instance) {
        // Keyboard, pad or a plain click applies right away through the game's own handler.
        if (!Plugin.Active || !ZInput.GetMouseButton(0)) return true;
        var slider = SliderRef.Invoke(__instance);
        var text = TextRef.Invoke(__instance);
        if (slider == null) return true;
        // The label still follows the drag, so only the rescale waits.
        if (text != null) text.text = slider.value.ToString() + "%";
        var d = slider.GetComponent<Defer>(); if (!d) d = slider.gameObject.AddComponent<Defer>();
        // The slider's percent becomes a factor; for example, 110 gives 1.1.
        d.Pending = slider.value / 100f;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch("OnBack")]
    static void BackPre(AccessibilitySettings __instance) {
        var d = SliderRef.Invoke(__instance) != null ? SliderRef.Invoke(__instance).GetComponent<Defer>() : null;
        // NaN marks "nothing pending", so a later release or OnDisable applies nothing.
        if (d) d.Pending = float.NaN;
    }

    public sealed class Defer : MonoBehaviour {
        public float Pending = float.NaN;

        void Update() {
            if (float.IsNaN(Pending) || ZInput.GetMouseButton(0)) return;
            var v = Pending; Pending = float.NaN;
            GuiScaler.SetScale(v);
        }

        /// <summary>
        /// Closing the screen while the button is held still applies the last value instead of
        /// losing it.
        /// </summary>
        void OnDisable() {
            if (float.IsNaN(Pending)) return;
            var v = Pending; Pending = float.NaN;
            GuiScaler.SetScale(v);
        }
    }
}
}
