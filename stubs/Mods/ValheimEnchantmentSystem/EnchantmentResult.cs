// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentResult (not the mod):
// the outcome of one attempt, with what its side effects need (the item, who, the levels, the kind:
// 0 up, 1 down, 2 broke).
namespace kg.ValheimEnchantmentSystem
{
    public class EnchantmentResult
    {
        public bool Success;
        public bool Destroyed;
        public string Message;

        internal bool Attempted;
        internal ItemDrop.ItemData Item;
        internal string PlayerName, Prefab;
        internal int PrevLevel, Level, Type;
    }
}
