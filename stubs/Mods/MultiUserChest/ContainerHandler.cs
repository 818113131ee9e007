// Stand-in for MultiUserChest's MultiUserChest.ContainerHandler (not the mod): the relay for a chest
// that another player owns. A request names the chest, the item, the player's inventory, the cell
// ((-1, -1): any) and how many; the owner's side, in this one process, moves them between the
// chest's inventory and the player's and writes the chest's items to its ZDO, as the owner does;
// the chest stays with its owner.
using UnityEngine;

namespace MultiUserChest
{
    public static class ContainerHandler
    {
        public static void AddItemToChest(Container container, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetPos, ZDOID sender, int amount)
        {
            Move(playerInventory, container.GetInventory(), item, targetPos, amount);
            Save(container);
        }

        // switchItem: the item to put back in the taken one's place, or null.
        public static void RemoveItemFromChest(Container container, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetPos, ZDOID sender, int amount, ItemDrop.ItemData switchItem)
        {
            Move(container.GetInventory(), playerInventory, item, targetPos, amount);
            Save(container);
        }

        static void Save(Container container)
        {
            ZPackage pkg = new ZPackage();
            container.GetInventory().Save(pkg);
            container.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
        }

        static void Move(Inventory from, Inventory to, ItemDrop.ItemData item, Vector2i pos, int amount)
        {
            if (item == null || !from.ContainsItem(item)) return;
            amount = Mathf.Min(amount, item.m_stack);
            if (amount <= 0) return;
            if (pos.x >= 0 && pos.y >= 0)
            {
                to.MoveItemToThis(from, item, amount, pos.x, pos.y);
                return;
            }
            if (amount == item.m_stack)
            {
                to.MoveItemToThis(from, item);
                return;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            if (to.AddItem(part)) from.RemoveItem(item, amount);
        }
    }
}
