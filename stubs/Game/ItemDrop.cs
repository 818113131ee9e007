// Stand-in for the game's ItemDrop (not the game): an item lying in the world, and the item data it
// carries (ItemData, with the data shared by all items of a kind in SharedData). The drop keeps its stack,
// quality and custom data in its ZDO.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Awake clones the prefab's item data before touching it, so each drop gets its own custom-data
/// dictionary while still sharing the same SharedData object. It then fills in the drop prefab from
/// ObjectDB and, when the network view is valid, either saves (the ZDO's stack is still zero, so it
/// is treated as new) or loads. Save writes custom data as a count followed by indexed key and
/// value pairs, and Load clears the dictionary before reading those pairs back. DropItem and
/// OnCreateNew change a drop's item data and then call Save so the ZDO matches.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack) == 0) Save();
        else Load();
    }

    // Writes the item's state into the ZDO.
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_cheated, m_itemData.m_cheated);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt("variant");
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel");
        m_itemData.m_cheated = zdo.GetBool(ZDOVars.s_cheated);
        m_itemData.m_crafterID = zdo.GetLong("crafterID");
        m_itemData.m_crafterName = zdo.GetString("crafterName");
        m_itemData.m_customData.Clear();
        int n = zdo.GetInt("dataCount");
        for (int i = 0; i < n; i++) m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
        Save();
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    // Called on an item spawned fresh (not loaded): stamps the world level and the cheat mark.
    public static void OnCreateNew(GameObject go, bool cheated = false)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return;
        drop.m_itemData.m_worldLevel = Game.m_worldLevel;
        drop.m_itemData.m_cheated = cheated;
        drop.Save();
    }

    // Puts an item into the world as a drop.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText()
    {
        string name = GetHoverName();
        if (m_itemData.m_stack > 1) name = name + " x" + m_itemData.m_stack;
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = character as Player;
        return player && player.Pickup(gameObject, true, true);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs:
                case ItemType.Shoulder: case ItemType.Ammo: case ItemType.Torch: case ItemType.Utility: case ItemType.Trinket:
                    return true;
                default: return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        // Same kind of item: same name, quality and world level, so the two can share a stack.
        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        public float GetWeight(int stackOverride = -1)
            => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetNonStackedWeight() => m_shared.m_weight;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality)
            => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => GetArmor(m_quality);

        public float GetArmor(int quality)
            => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
            => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        // The item's tooltip: description, crafter, stats and set effect, as localizable text.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            StringBuilder sb = new StringBuilder(256);
            SharedData s = item.m_shared;
            sb.Append(s.m_description);
            sb.Append("\n");
            if (!crafting && !string.IsNullOrEmpty(item.m_crafterName))
                sb.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            if (s.m_teleportable == false) sb.Append("\n<color=orange>$item_noteleport</color>");
            if (s.m_value > 0) sb.AppendFormat("\n$item_value: <color=orange>{0}</color>", s.m_value);
            if (s.m_maxQuality > 1 && !crafting) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.AppendFormat("\n$item_durability: <color=orange>{0}%</color> <color=yellow>({1}/{2})</color>",
                    Mathf.CeilToInt(max > 0f ? cur / max * 100f : 0f), Mathf.CeilToInt(cur), Mathf.CeilToInt(max));
            }
            sb.AppendFormat("\n$item_weight: <color=orange>{0}</color>", item.GetWeight(stackOverride).ToString("0.0"));
            if (s.m_food > 0f)
            {
                sb.AppendFormat("\n$item_food_health: <color=orange>{0}</color>", s.m_food);
                sb.AppendFormat("\n$item_food_stamina: <color=orange>{0}</color>", s.m_foodStamina);
                if (s.m_foodEitr > 0f) sb.AppendFormat("\n$item_food_eitr: <color=orange>{0}</color>", s.m_foodEitr);
                sb.AppendFormat("\n$item_food_duration: <color=orange>{0}s</color>", s.m_foodBurnTime);
            }
            float armor = item.GetArmor(qualityLevel);
            if (armor > 0f) sb.AppendFormat("\n$item_armor: <color=orange>{0}</color>", armor);
            if (s.m_equipStatusEffect) sb.AppendFormat("\n\n$item_seffect: <color=orange>{0}</color>", s.m_equipStatusEffect.m_name);
            if (!string.IsNullOrEmpty(s.m_setName) && s.m_setStatusEffect)
                sb.AppendFormat("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts): <color=orange>{1}</color>\n{2}",
                    s.m_setSize, s.m_setStatusEffect.m_name, s.m_setStatusEffect.GetTooltipString());
            return sb.ToString();
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain;
            public int m_toolTier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public string m_ammoType = "";
            public bool m_appendToolTip;
            public float m_movementModifier;
            public Attack m_attack = new Attack();
            public float m_blockAdrenaline;
            public float m_maxAdrenaline;
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
        }
    }
}
