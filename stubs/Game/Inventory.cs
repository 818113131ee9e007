// Stand-in for the game's Inventory (not the game): a grid of width x height cells holding items. Items
// stack by kind (name, quality, world level) up to their stack size; every change updates the carried
// weight and calls m_onChanged. Save/Load write the items into a ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Items live in one flat list, and each item carries its own grid cell, so every lookup scans the
/// whole list. The AddItem forms share the room count from CanAddItem: space left on matching
/// stacks plus empty cells times the stack size. Every change ends in Changed, which recomputes
/// m_totalWeight before it calls m_onChanged.
/// </summary>
public class Inventory
{
    private const int c_version = 1;

    public Action m_onChanged;

    private string m_name = "";
    private Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(false, false); }
    public float GetTotalWeight() => m_totalWeight;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name) items.Add(it);
    }

    // The items worth coins at a trader.
    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_value > 0) items.Add(it);
    }

    // The items on the hotbar row (row 0, first eight cells), left to right.
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.y == 0 && it.m_gridPos.x < 8) bound.Add(it);
        bound.Sort((a, b) => a.m_gridPos.x.CompareTo(b.m_gridPos.x));
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            string n = isPrefabName ? (it.m_dropPrefab ? it.m_dropPrefab.name : "") : it.m_shared.m_name;
            if (n == name && (quality < 0 || it.m_quality == quality)) return it;
        }
        return null;
    }

    private static bool WorldLevelOk(ItemDrop.ItemData it, bool matchWorldLevel)
        => !matchWorldLevel || it.m_worldLevel >= Game.m_worldLevel;

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && WorldLevelOk(it, matchWorldLevel)) return true;
        return false;
    }

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name) return true;
        return false;
    }

    public bool ItemCheated(string name)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_cheated) return true;
        return false;
    }

    // A null name counts every item.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality) && WorldLevelOk(it, matchWorldLevel))
                n += it.m_stack;
        return n;
    }

    public bool IsTeleportable(bool allowAllItems = false)
    {
        if (allowAllItems) return true;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (!it.m_shared.m_teleportable) return false;
        return true;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    // Room left on the stacks of that kind already held.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_worldLevel == (int)worldLevel && it.m_stack < it.m_shared.m_maxStackSize)
                room += it.m_shared.m_maxStackSize - it.m_stack;
        return room;
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_worldLevel == (int)worldLevel &&
                it.m_stack < it.m_shared.m_maxStackSize && (best == null || it.m_stack < best.m_stack))
                best = it;
        return best;
    }

    // Weapons, tools and food go to the top row first; everything else looks below it first.
    private bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Shield ||
               t == ItemDrop.ItemData.ItemType.Consumable;
    }

    private Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = 1; y <= m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y % m_height) == null) return new Vector2i(x, y % m_height);
        }
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == item.m_shared.m_name && it.m_worldLevel == item.m_worldLevel && it.m_quality == item.m_quality)
                room += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        room += GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    // Adds the item onto stacks of its kind, the rest into a free cell. All or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack == null || stack == item) break;
                int n = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                stack.m_stack += n;
                item.m_stack -= n;
            }
            if (item.m_stack == 0)
            {
                Changed(false, false);
                return true;
            }
        }
        Vector2i pos = FindEmptySlot(TopFirst(item));
        if (pos.x < 0)
        {
            Changed(false, false);
            return false;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    // Adds the item at a cell: into it when empty, onto it when it holds the same kind (the rest is
    // added where it fits).
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed(false, false);
            return true;
        }
        if (at == item) return true;
        if (!at.IsSameType(item) || at.m_shared.m_maxStackSize <= 1) return false;
        int n = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, item.m_stack);
        at.m_stack += n;
        item.m_stack -= n;
        Changed(false, false);
        return item.m_stack == 0 || AddItem(item);
    }

    // Puts amount of the item into the cell x,y (a copy: the source is left as it is).
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at == item || !at.IsSameType(item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed(false, false);
        return true;
    }

    // Adds a new item made from the named item prefab.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_worldLevel = worldLevel;
        return AddItem(item) ? item : null;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(drop.m_itemData, amount)) return false;
        int max = drop.m_itemData.m_shared.m_maxStackSize;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, max);
            item.m_worldLevel = Game.m_worldLevel;
            amount -= item.m_stack;
            if (!AddItem(item)) return false;
        }
        return true;
    }

    // The form Load uses: one saved item, at its saved cell.
    private ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_gridPos = pos;
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
            return AddItem(item) ? item : null;
        m_inventory.Add(item);
        Changed(false, false);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Takes amount of the named items, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality) && WorldLevelOk(it, worldLevelBased))
                found.Add(it);
        found.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in found)
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed(false, false);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        if (fromInventory != this) fromInventory.RemoveItem(item);
        fromInventory.Changed(false, false);
        Changed(false, false);
        return true;
    }

    // Moves amount of the item to the cell x,y: into an empty cell, or onto the same kind there. The
    // cell takes it through AddItem(item, amount, x, y), as a copy; the source gives up the amount.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return true;
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        fromInventory.Changed(false, false);
        Changed(false, false);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed(false, false);
        fromInventory.Changed(false, false);
    }

    // Moves every item of this kind the other inventory holds onto the stacks here; returns how many moved.
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int before = CountItems(null, -1, true);
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name)) continue;
            if (AddItem(item)) fromInventory.RemoveItem(item);
        }
        int moved = CountItems(null, -1, true) - before;
        if (message && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        Changed(false, false);
        fromInventory.Changed(false, false);
        return moved;
    }

    // A grave takes the whole inventory, each item in its own cell.
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed(false, false);
        Changed(false, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg) => Read(pkg, false);

    // keepExisting: the saved items are added to what the inventory holds instead of replacing it.
    public void Load(ZPackage pkg, bool keepExisting) => Read(pkg, keepExisting);

    /// <summary>
    /// The version is read but never compared, so a package loads correctly only in the layout Save
    /// writes; the game's Load also reads older layouts according to the version.
    /// </summary>
    private void Read(ZPackage pkg, bool keepExisting)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        if (!keepExisting) m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            for (int k = 0; k < n; k++) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            if (name != "")
                AddItem(name.GetStableHashCode(), stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp);
        }
        Changed(false, false);
    }

    // revalidate: also check the items' cells; equivalence: the contents are the same items as before.
    public void Changed(bool revalidate, bool equivalence)
    {
        if (revalidate) m_inventory.RemoveAll(it => it.m_stack <= 0);
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData it in m_inventory) m_totalWeight += it.GetWeight();
    }
}
