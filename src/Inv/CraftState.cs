/*
 * Reaches InventoryGui's private crafting state through Harmony reflection: field infos, field
 * refs and method delegates for the recipe list, selection, variant, craft timer and panel
 * actions, all resolved once in static initializers. BuildList and SetList destroy the old rows'
 * UI objects and refill the GUI's list of recipe pairs, sorted with craftable entries first,
 * keeping the sorted entries for the Built accessors. Select changes the selected pair and keeps
 * the variant when the same recipe and item are picked again. The scratch lists and the argument
 * array are shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Inv;

public static class CraftState
{
    /// <summary>
    /// The GUI's nested pair type; its recipe, item, UI element and craftable flag are
    /// auto-properties, so they are read through their backing fields by name.
    /// </summary>
    public static readonly Type PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");

    private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly FieldInfo AvailableField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo PairRecipe = AccessTools.Field(PairType, "<Recipe>k__BackingField");
    private static readonly FieldInfo PairItem = AccessTools.Field(PairType, "<ItemData>k__BackingField");
    private static readonly FieldInfo PairElement = AccessTools.Field(PairType, "<InterfaceElement>k__BackingField");
    private static readonly FieldInfo PairCan = AccessTools.Field(PairType, "<CanCraft>k__BackingField");

    private static readonly ConstructorInfo PairCtor = AccessTools.Constructor(PairType,
        [typeof(Recipe), typeof(ItemDrop.ItemData), typeof(GameObject), typeof(bool)]);

    /// <summary>
    /// Field refs return a ref, so callers can assign through them, as in SelectedVariant(gui) = 0.
    /// </summary>
    public static readonly AccessTools.FieldRef<InventoryGui, int> SelectedVariant =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_selectedVariant");

    public static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

    public static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting =
        AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");

    public static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti =
        AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");

    public static readonly AccessTools.FieldRef<InventoryGui, List<Recipe>> TempRecipes =
        AccessTools.FieldRefAccess<InventoryGui, List<Recipe>>("m_tempRecipes");

    /// <summary>
    /// Delegates bound to private instance methods, taking the GUI as their first argument.
    /// </summary>
    public static readonly Action<InventoryGui, int, bool> SetRecipe =
        AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(
            AccessTools.Method(typeof(InventoryGui), "SetRecipe"));

    public static readonly Action<InventoryGui, int, bool> SetActiveGroup =
        AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(
            AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", [typeof(int), typeof(bool)]));

    public static readonly Action<InventoryGui> CraftPressed =
        AccessTools.MethodDelegate<Action<InventoryGui>>(
            AccessTools.Method(typeof(InventoryGui), "OnCraftPressed"));

    public static readonly Action<InventoryGui> CraftCancel =
        AccessTools.MethodDelegate<Action<InventoryGui>>(
            AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed"));

    public static readonly Action<InventoryGui, bool> UpdatePanel =
        AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

    public static readonly Action<InventoryGui> RepairPressed =
        AccessTools.MethodDelegate<Action<InventoryGui>>(
            AccessTools.Method(typeof(InventoryGui), "OnRepairPressed"));

    /// <summary>
    /// Scratch storage reused by every rebuild; Entries holds the last sorted result for the Built
    /// accessors until the next BuildList or SetList.
    /// </summary>
    private static readonly List<Entry> Entries = new(128);
    private static readonly List<ItemDrop.ItemData> Items = new(16);
    /// <summary>
    /// Cached so each Sort receives the same delegate instead of a new one.
    /// </summary>
    private static readonly System.Comparison<Entry> Order = Compare;
    /// <summary>
    /// Reused constructor arguments in the pair's parameter order: recipe, item, UI element,
    /// craftable flag.
    /// </summary>
    private static readonly object[] Args = new object[4];

    private struct Entry
    {
        public Recipe Recipe;
        public ItemDrop.ItemData Item;
        public bool Can;
    }

    /// <summary>
    /// A non-generic IList, since the element type is only known through reflection; items are pair
    /// objects.
    /// </summary>
    public static IList Available(InventoryGui gui)
    {
        return (IList)AvailableField.GetValue(gui);
    }

    public static object Selected(InventoryGui gui)
    {
        return SelectedField.GetValue(gui);
    }

    public static Recipe RecipeOf(object pair)
    {
        return (Recipe)PairRecipe.GetValue(pair);
    }

    public static ItemDrop.ItemData ItemOf(object pair)
    {
        return (ItemDrop.ItemData)PairItem.GetValue(pair);
    }

    public static bool CanOf(object pair)
    {
        return (bool)PairCan.GetValue(pair);
    }

    /// <summary>
    /// Indices follow the sorted order, so they line up with the GUI list built alongside.
    /// </summary>
    public static int BuiltCount => Entries.Count;
    public static Recipe BuiltRecipe(int i) => Entries[i].Recipe;
    public static ItemDrop.ItemData BuiltItem(int i) => Entries[i].Item;
    public static bool BuiltCan(int i) => Entries[i].Can;

    /// <summary>
    /// Craftable entries come first because b is compared with a and true ranks above false. Ties
    /// go by ascending sort weight, then ordinal item name, then, only when both entries carry an
    /// item, higher quality first and then higher Ves.Level first.
    /// </summary>
    private static int Compare(Entry a, Entry b)
    {
        var c = b.Can.CompareTo(a.Can);
        if (c == 0)
            c = a.Recipe.m_listSortWeight.CompareTo(b.Recipe.m_listSortWeight);
        if (c == 0)
            c = string.CompareOrdinal(a.Recipe.m_item.m_itemData.m_shared.m_name,
                b.Recipe.m_item.m_itemData.m_shared.m_name);
        if (c == 0 && a.Item != null && b.Item != null)
            c = b.Item.m_quality.CompareTo(a.Item.m_quality);
        if (c == 0 && a.Item != null && b.Item != null)
            c = Ves.Level(b.Item).CompareTo(Ves.Level(a.Item));
        return c;
    }

    /// <summary>
    /// Destroys the old rows' UI objects before clearing the list, fills Entries from the craft tab
    /// or the upgrade tab, sorts them, and wraps each in a new pair with no UI element. Without a
    /// local player the list is left empty.
    /// </summary>
    public static void BuildList(InventoryGui gui, List<Recipe> recipes)
    {
        var list = Available(gui);
        for (var i = 0; i < list.Count; i++)
        {
            var element = (GameObject)PairElement.GetValue(list[i]);
            if (element)
                UnityEngine.Object.Destroy(element);
        }

        list.Clear();

        var player = Player.m_localPlayer;
        if (!player)
            return;
        var noCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        var cheat = player.NoCostCheat();
        Entries.Clear();

        if (gui.InCraftTab())
        {
            for (var i = 0; i < recipes.Count; i++)
            {
                var recipe = recipes[i];
                // Upgrade-only recipes never appear in the craft tab; with the cost cheat and the
                // NoCostStations setting on, recipes whose required station is missing are hidden
                // too.
                if (recipe.m_noCraftOnlyUpgrade)
                    continue;
                if (cheat && Plugin.NoCostStations.Value && !player.RequiredCraftingStation(recipe, 1))
                    continue;
                // Craftable when materials for one craft at quality 1 are on hand, or when the
                // world key or the cheat waives the cost.
                Entries.Add(new Entry { Recipe = recipe, Can = player.HaveRequirements(recipe, false, 1, 1) || noCost || cheat });
            }
        }
        else
        {
            // In the upgrade tab each inventory item named like a recipe's output gets its own
            // entry; recipes whose item cannot rise above quality 1 are skipped.
            var station = player.GetCurrentCraftingStation();
            var upgrader = station && station.m_upgrader;
            var inventory = player.GetInventory();
            for (var i = 0; i < recipes.Count; i++)
            {
                var recipe = recipes[i];
                var shared = recipe.m_item.m_itemData.m_shared;
                if (shared.m_maxQuality <= 1)
                    continue;
                Items.Clear();
                inventory.GetAllItems(shared.m_name, Items);
                for (var j = 0; j < Items.Count; j++)
                {
                    var data = Items[j];
                    // At an upgrader station only recipes with an upgrader resource are listed;
                    // elsewhere items already at max quality are left out.
                    if (upgrader)
                    {
                        var needsUpgradeItem = false;
                        foreach (var req in recipe.m_resources)
                            if (req.m_upgraderResource)
                            {
                                needsUpgradeItem = true;
                                break;
                            }

                        if (!needsUpgradeItem)
                            continue;
                    }
                    else
                    {
                        if (data.m_quality >= shared.m_maxQuality)
                            continue;
                    }

                    // Requirements are checked at the next quality level: an item at quality 2 is
                    // checked against level 3.
                    var can = (data.m_quality < shared.m_maxQuality || upgrader || (noCost && data.m_quality >= shared.m_maxQuality))
                              && (player.HaveRequirements(recipe, false, data.m_quality + 1, 1) || noCost || cheat);
                    Entries.Add(new Entry { Recipe = recipe, Item = data, Can = can });
                }
            }
        }

        Entries.Sort(Order);

        for (var i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            Args[0] = entry.Recipe;
            Args[1] = entry.Item;
            Args[2] = null;
            Args[3] = entry.Can;
            list.Add(PairCtor.Invoke(Args));
        }

        // Clears the object references so the static array does not keep the last recipe and item
        // alive.
        Args[0] = Args[1] = null;
    }

    /// <summary>
    /// Same rebuild as BuildList from caller-supplied parallel lists, which must be at least as
    /// long as recipes; a null item gives a craft row rather than an upgrade row.
    /// </summary>
    public static void SetList(InventoryGui gui, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can)
    {
        var list = Available(gui);
        for (var i = 0; i < list.Count; i++)
        {
            var element = (GameObject)PairElement.GetValue(list[i]);
            if (element)
                UnityEngine.Object.Destroy(element);
        }

        list.Clear();

        Entries.Clear();
        for (var i = 0; i < recipes.Count; i++)
            Entries.Add(new Entry { Recipe = recipes[i], Item = items[i], Can = can[i] });
        Entries.Sort(Order);

        for (var i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            Args[0] = entry.Recipe;
            Args[1] = entry.Item;
            Args[2] = null;
            Args[3] = entry.Can;
            list.Add(PairCtor.Invoke(Args));
        }

        Args[0] = Args[1] = null;
    }

    /// <summary>
    /// An index outside the list selects a new default pair and resets the variant. Picking the
    /// pair with the current recipe and item keeps the variant; any other pick resets it to 0.
    /// </summary>
    public static void Select(InventoryGui gui, int index)
    {
        var list = Available(gui);
        if (index < 0 || index >= list.Count)
        {
            SelectedField.SetValue(gui, Activator.CreateInstance(PairType));
            SelectedVariant(gui) = 0;
            return;
        }

        var pair = list[index];
        var cur = SelectedField.GetValue(gui);
        // Compares recipe and item rather than pair identity, since each rebuild creates new pair
        // objects.
        if (RecipeOf(pair) == RecipeOf(cur) && ItemOf(pair) == ItemOf(cur))
            return;
        SelectedField.SetValue(gui, pair);
        SelectedVariant(gui) = 0;
    }
}
