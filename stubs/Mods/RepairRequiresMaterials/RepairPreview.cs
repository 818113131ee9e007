// Stand-in for RepairRequiresMaterials' RepairPreview (not the mod): what repairing one item costs,
// its recipe's materials at the item's quality scaled by how worn it is and the configured share.
using System.Collections.Generic;
using UnityEngine;

namespace RepairRequiresMaterials
{
    public enum RepairPaymentKind { Free, Materials }

    public class RepairPreview
    {
        public ItemDrop.ItemData Item { get; }
        public RepairPaymentKind PaymentKind { get; }
        public List<RepairMaterialCost> Costs { get; } = new List<RepairMaterialCost>();

        internal RepairPreview(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            Item = item;
            float worn = 1f - item.m_durability / item.GetMaxDurability();
            if (!player.NoCostCheat())
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (!req.m_resItem) continue;
                    int need = Mathf.Max(1, Mathf.CeilToInt(req.GetAmount(item.m_quality) * worn * RepairRequiresMaterials.CostShare.Value));
                    int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
                    Costs.Add(new RepairMaterialCost(req, need, have));
                }
            PaymentKind = Costs.Count > 0 ? RepairPaymentKind.Materials : RepairPaymentKind.Free;
        }
    }
}
