// Stand-in for Balrond Runeforging's BalrondItemRarity.UI.ImproveUI (not the mod): its Improve tab
// beside the crafting tabs (shown at a station; selecting it lists the gear to improve), the craft
// button starting an improvement of the selected piece there, and the improvement that, after its
// duration, spends the materials, raises the piece one tier and trains the skill.
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BalrondItemRarity.UI
{
    public static class ImproveUI
    {
        // Seconds an improvement takes, shorter with the skill.
        public static float GetImproveDuration(InventoryGui gui, CraftingStation station)
        {
            Player p = Player.m_localPlayer;
            float skill = p ? p.GetSkillLevel(RuneforgingPlugin.Skill) / Skills.c_maxLevel : 0f;
            return 2f * (1f - 0.5f * skill);
        }

        static ItemDrop.ItemData Selected(InventoryGui gui) =>
            Traverse.Create(gui).Field("m_selectedRecipe").Property("ItemData").GetValue<ItemDrop.ItemData>();

        static bool Have(Inventory inv, System.Collections.Generic.List<ImproveCostEntry> cost) =>
            cost.TrueForAll(c => inv.CountItems(c.Item.m_itemData.m_shared.m_name) >= c.Amount);

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class AddTab
        {
            static void Postfix(InventoryGui __instance)
            {
                InventoryGui gui = __instance;
                var go = new GameObject("Balrond_ImproveTab");
                go.transform.SetParent(gui.m_tabCraft.transform.parent, false);
                go.AddComponent<Image>();
                Button b = go.AddComponent<Button>();
                var label = new GameObject("Text");
                label.transform.SetParent(go.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = "$balrond_improve";
                b.onClick.AddListener(() =>
                {
                    ImproveUIState.Active = true;
                    b.interactable = false;
                    gui.m_tabCraft.interactable = true;
                    gui.m_tabUpgrade.interactable = true;
                    Traverse.Create(gui).Method("UpdateCraftingPanel", false).GetValue();
                });
                ImproveUIState.TabButton = b;
                go.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
        static class LeaveOnCraft
        {
            static void Prefix() { if (ImproveUIState.Active) ImproveUIState.Reset(); }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
        static class LeaveOnUpgrade
        {
            static void Prefix() { if (ImproveUIState.Active) ImproveUIState.Reset(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        static class StartImprove
        {
            static bool Prefix(InventoryGui __instance)
            {
                if (!ImproveUIState.Active) return true;
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData item = Selected(__instance);
                if (!p || item == null || ImproveUIState.IsImproving || RuneforgingPlugin.Level(item) >= 4) return false;
                if (!Have(p.GetInventory(), ImproveCost.GetCost(item))) { p.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
                ImproveUIState.Item = item;
                ImproveUIState.ImproveTimer = 0f;
                ImproveUIState.IsImproving = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Tick
        {
            static void Postfix(InventoryGui __instance)
            {
                Player p = Player.m_localPlayer;
                Button tab = ImproveUIState.TabButton;
                bool at = p && p.GetCurrentCraftingStation();
                if (tab && tab.gameObject.activeSelf != at) tab.gameObject.SetActive(at);
                if (!at && ImproveUIState.Active) ImproveUIState.Reset();
                if (!ImproveUIState.IsImproving || !p) return;
                ImproveUIState.ImproveTimer += Time.deltaTime;
                if (ImproveUIState.ImproveTimer < GetImproveDuration(__instance, p.GetCurrentCraftingStation())) return;
                ItemDrop.ItemData item = ImproveUIState.Item;
                ImproveUIState.IsImproving = false;
                ImproveUIState.ImproveTimer = 0f;
                var cost = ImproveCost.GetCost(item);
                Inventory inv = p.GetInventory();
                if (!inv.ContainsItem(item) || !Have(inv, cost)) return;
                foreach (ImproveCostEntry c in cost) inv.RemoveItem(c.Item.m_itemData.m_shared.m_name, c.Amount);
                item.m_customData[RuneforgingPlugin.RarityKey] = (RuneforgingPlugin.Level(item) + 1).ToString();
                Skills.Skill skill = p.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == RuneforgingPlugin.Skill);
                if (skill != null) skill.m_level = Mathf.Min(Skills.c_maxLevel, skill.m_level + 1f);
                Traverse.Create(__instance).Method("UpdateCraftingPanel", false).GetValue();
            }
        }
    }
}
