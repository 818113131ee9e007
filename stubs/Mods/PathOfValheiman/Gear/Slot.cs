// Stand-in for Path of Valheiman's PassiveTree.Gear.Slot (not the mod): its gear cells, in the order
// they lie in the rows under the pack (worn pieces, the second belt, tools, arrows, potions, food,
// keys, rings and the purse).
namespace PassiveTree.Gear
{
    public enum Slot
    {
        Helmet, Chest, Legs, Cape, Weapon, Shield, Utility, Quiver, Trinket, Utility2,
        Tool1, Tool2, Tool3, Tool4, Arrow1, Arrow2, Potion1, Potion2, Food1, Key1, Key2, Ring1, Ring2, Wallet,
    }
}
