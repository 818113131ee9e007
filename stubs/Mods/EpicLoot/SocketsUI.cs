// Stand-in for Epic Loot's EpicLoot.ShardStones.SocketsUI (not the mod): the socket window of an item:
// while open, the item and an inventory of its sockets, shown in the game's container grid beside the
// player's inventory. The gems put in the sockets are kept in the item's custom data when the
// inventory closes.
using System.Linq;

namespace EpicLoot.ShardStones
{
    public static class SocketsUI
    {
        public static ItemDrop.ItemData OpenEquipment;
        public static Inventory OpenInventory;

        // The item's socket count, and the gems in its sockets by prefab name, comma-separated.
        public const string SocketsKey = EpicLoot.Guid + "#sockets";
        public const string GemsKey = EpicLoot.Guid + "#gems";

        // Opens the inventory with the item's sockets beside it, as the item's socket button does.
        public static void Open(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(SocketsKey, out string n) || !int.TryParse(n, out int sockets) || sockets < 1) return;
            var inv = new Inventory("$mod_epicloot_sockets", null, sockets, 1);
            if (item.m_customData.TryGetValue(GemsKey, out string gems))
                foreach (string gem in gems.Split(',').Where(g => g.Length > 0))
                    inv.AddItem(gem, 1, 1, 0, 0L, "");
            OpenEquipment = item;
            OpenInventory = inv;
            InventoryGui.instance.Show(null);
        }

        // While open, the game's container grid shows the sockets, as it shows an open chest.
        internal static void AfterUpdateContainer(InventoryGui __instance, ItemDrop.ItemData ___m_dragItem)
        {
            if (OpenInventory == null || !InventoryGui.IsVisible()) return;
            __instance.m_container.gameObject.SetActive(true);
            __instance.ContainerGrid.UpdateInventory(OpenInventory, null, ___m_dragItem);
        }

        // When the inventory closes: the gems back into the item.
        internal static void AfterInventoryHide()
        {
            if (OpenEquipment == null) return;
            OpenEquipment.m_customData[GemsKey] = string.Join(",", OpenInventory.GetAllItems().Select(g => g.m_dropPrefab ? g.m_dropPrefab.name : ""));
            OpenEquipment = null;
            OpenInventory = null;
        }
    }
}
