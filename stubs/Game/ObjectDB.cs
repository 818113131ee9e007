// Stand-in for the game's ObjectDB (not the game): the item prefabs, recipes and status effects of the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }
}
