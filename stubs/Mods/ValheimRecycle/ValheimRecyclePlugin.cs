// Stand-in for Valheim Recycle's plug-in class (not the mod): loaded under its GUID, it binds the
// share of a recipe a recycle returns and whether equipped and hotbar items are listed, puts its
// Recycle tab beside the crafting panel's tabs, and applies its crafting-panel patches.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimRecycle
{
    [BepInPlugin("org.lafchi.plugins.valheim_recycle", "Valheim Recycle", "1.0.0")]
    public class ValheimRecyclePlugin : BaseUnityPlugin
    {
        internal static ValheimRecyclePlugin Instance;

        // Whether the crafting panel shows the recycle list instead of crafting or upgrading.
        public static bool IsRecycleTabActive;

        public GameObject recycleObject;
        public ConfigEntry<float> resourceMultiplier;
        public ConfigEntry<bool> showEquippedAndHotbar;

        void Awake()
        {
            Instance = this;
            resourceMultiplier = Config.Bind("General", "ResourceMultiplier", 0.5f, "Share of the recipe's materials a recycle returns.");
            showEquippedAndHotbar = Config.Bind("General", "ShowEquippedAndHotbar", true, "List equipped items and the hotbar's items too.");
            new Harmony("org.lafchi.plugins.valheim_recycle").CreateClassProcessor(typeof(InventoryGuiPatch)).Patch();
        }

        // Its tab: a button beside the crafting panel's Craft and Upgrade tabs.
        internal void MakeTab(InventoryGui gui)
        {
            recycleObject = new GameObject("RecycleTab");
            recycleObject.AddComponent<RectTransform>();
            recycleObject.transform.SetParent(gui.m_tabCraft.transform.parent, false);
            Button button = recycleObject.AddComponent<Button>();
            button.targetGraphic = recycleObject.AddComponent<Image>();
            var label = new GameObject("Text");
            label.AddComponent<RectTransform>();
            label.transform.SetParent(recycleObject.transform, false);
            label.AddComponent<TMPro.TextMeshProUGUI>().text = "Recycle";
            button.onClick.AddListener(SelectRecycleTab);
            recycleObject.SetActive(false);
        }

        public void SelectRecycleTab()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            IsRecycleTabActive = true;
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            InventoryGuiPatch.UpdateCraftingPanel(gui);
        }
    }
}
