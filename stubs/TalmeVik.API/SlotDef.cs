// Small working replacement for the shared TalmeVik API (not the published assembly): one custom slot a mod asked for.
using System;

namespace TalmeVik.API
{
    public class SlotDef
    {
        public string Owner { get; internal set; }
        public string Id { get; }
        public string Key => Owner + "/" + Id;
        public SlotMode Mode { get; set; }
        public SlotPlace Place { get; set; }
        public int Order { get; set; }
        // The mod to name as its source, when not the owner.
        public string Origin { get; set; }
        public UnityEngine.Sprite Icon { get; set; }
        public string IconName { get; set; }
        public string Title { get; set; }
        public string Hint { get; set; }
        // Using the item from the slot equips it (after EquipTime seconds).
        public bool EquipOnUse { get; set; }
        public float EquipTime { get; set; }
        public Func<Player, ItemDrop.ItemData> Source { get; set; }
        public Func<ItemDrop.ItemData, bool> Accepts { get; set; }
        public Func<bool> Visible { get; set; }

        public SlotDef(string id) { Id = id; }

        public bool Allows(ItemDrop.ItemData item) => item != null && (Accepts == null || Accepts(item));
    }
}
