// Stand-in for VNEI's VNEI.UI.MainVneiHandler (not the mod): its main browser window, shown on its key
// or its crafting tab; with attach-to-crafting its tab (a button named VNEI) sits beside the crafting
// tabs.
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VNEI.UI
{
    public class MainVneiHandler : VneiHandler
    {
        public void SetTabActive(bool active)
        {
            gameObject.SetActive(active);
            if (active) GetBaseUI().gameObject.SetActive(true);
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class AddCraftingTab
        {
            static void Postfix(InventoryGui __instance)
            {
                var go = new GameObject("VNEI");
                go.transform.SetParent(__instance.m_tabCraft.transform.parent, false);
                go.AddComponent<Image>();
                go.AddComponent<Button>().onClick.AddListener(() => ((MainVneiHandler)VNEI.Plugin.GetMainUI()).SetTabActive(true));
                var label = new GameObject("Text");
                label.transform.SetParent(go.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = "VNEI";
                go.SetActive(VNEI.Plugin.attachToCrafting.Value);
                VNEI.Plugin.attachToCrafting.SettingChanged += (_, __) => { if (go) go.SetActive(VNEI.Plugin.attachToCrafting.Value); };
            }
        }
    }
}
