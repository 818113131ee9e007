// Stand-in for Epic Loot's enchant page panel (not the mod): an item that is not magic yet is made
// magic of the rarity picked, for one coal; the success dialog then shows the item.
using System.Collections.Generic;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public class EnchantUI : EnchantingTableUIPanelBase
    {
        public List<Toggle> RarityButtons = new List<Toggle>();

        protected override string ActionLabel => "$mod_epicloot_enchant";

        protected override void BuildMore()
        {
            var group = EpicLoot.Parts.Node(transform, "RarityButtons").transform;
            foreach (EpicLoot.ItemRarity r in System.Enum.GetValues(typeof(EpicLoot.ItemRarity)))
            {
                Toggle t = EpicLoot.Parts.Toggle(group, r.ToString(), Localization.instance.Localize(EpicLoot.EpicLoot.GetRarityDisplayName(r)));
                t.isOn = RarityButtons.Count == 0;
                t.onValueChanged.AddListener(on => { if (on) Pick(t); });
                RarityButtons.Add(t);
            }
        }

        // One rarity at a time.
        void Pick(Toggle on)
        {
            foreach (Toggle t in RarityButtons)
                if (t != on && t.isOn) t.isOn = false;
        }

        EpicLoot.ItemRarity Rarity()
        {
            for (int i = 0; i < RarityButtons.Count; i++)
                if (RarityButtons[i].isOn) return (EpicLoot.ItemRarity)i;
            return EpicLoot.ItemRarity.Magic;
        }

        protected override bool Usable(ItemDrop.ItemData item) =>
            item.m_shared.m_maxStackSize == 1 && !EpicLoot.ItemDataExtensions.IsMagic(item);

        protected override void DoMainAction(ItemDrop.ItemData item)
        {
            EpicLoot.ItemDataExtensions.SetRarity(item, Rarity());
            EpicLoot.Crafting.CraftSuccessDialog.Create(EnchantingTableUI.instance.transform).Show(item);
        }
    }
}
