// Stand-in for VNEI's VNEI.Logic.Indexing (not the mod): the index of a world's items (filed as food,
// armour, weapons or other items) and build pieces with their recipes, made once the world's
// item database exists; looked up by prefab or item name; it tells when the local player learns
// something new.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VNEI.Logic
{
    public static class Indexing
    {
        static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        static readonly Dictionary<string, Item> ByToken = new Dictionary<string, Item>();
        static ObjectDB _indexed;

        public static event Action AfterUpdateKnownItems;

        public static bool HasIndexed() => ObjectDB.instance && _indexed == ObjectDB.instance;

        public static Dictionary<string, Item> GetActiveItems() => Items;

        public static Item GetItem(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Items.TryGetValue(name, out Item it) ? it : ByToken.TryGetValue(name, out it) ? it : null;
        }

        internal static void IndexAll()
        {
            Items.Clear();
            ByToken.Clear();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (!go) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                Piece piece = go.GetComponent<Piece>();
                if (drop) Add(new Item(go.name, drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_description, go, KindOf(drop.m_itemData.m_shared.m_itemType)));
                else if (piece) Add(new Item(go.name, piece.m_name, piece.m_description, go, ItemType.Piece));
            }
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                Item made = r.m_item ? GetItem(r.m_item.name) : null;
                if (made == null) continue;
                CraftingStation station = r.m_craftingStation;
                Link(made, r.m_amount, r.m_resources, station ? GetItem(station.name) : null);
            }
            foreach (Item it in Items.Values)
            {
                Piece piece = it.itemType == ItemType.Piece ? it.prefab.GetComponent<Piece>() : null;
                if (piece && piece.m_resources != null)
                    Link(it, 1, piece.m_resources, piece.m_craftingStation ? GetItem(piece.m_craftingStation.name) : null);
            }
            FavouritesSave.Load();
            _indexed = ObjectDB.instance;
        }

        // An item is filed as food, armour or a weapon by its kind, as any other item otherwise.
        static ItemType KindOf(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Consumable: return ItemType.Food;
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket: return ItemType.Armor;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return ItemType.Weapon;
                default: return ItemType.Item;
            }
        }

        static void Add(Item it)
        {
            Items[it.internalName] = it;
            if (!ByToken.ContainsKey(it.preLocalizeName)) ByToken[it.preLocalizeName] = it;
        }

        static void Link(Item made, int amount, Piece.Requirement[] needs, Item station)
        {
            var recipe = new RecipeInfo();
            var ins = new List<Part>();
            foreach (Piece.Requirement req in needs)
            {
                Item need = req.m_resItem ? GetItem(req.m_resItem.name) : null;
                if (need == null) continue;
                ins.Add(new Part(need, req.m_amount, 1));
                need.ingredient.Add(recipe);
            }
            recipe.Ingredients["1x"] = ins;
            recipe.Results["1x"] = new List<Part> { new Part(made, amount, 1) };
            if (station != null) recipe.Stations.Add(new Part(station, 1, 1));
            made.result.Add(recipe);
        }

        [HarmonyPatch(typeof(Player), "AddKnownItem")]
        static class KnownItem
        {
            static void Postfix() => AfterUpdateKnownItems?.Invoke();
        }

        [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
        static class KnownRecipe
        {
            static void Postfix() => AfterUpdateKnownItems?.Invoke();
        }
    }
}
