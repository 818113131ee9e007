// Stand-in for the game's Humanoid (not the game): a character with an inventory and equipment slots.
// Equipping sets the item's equipped flag, fills its slot (freeing the slots it displaces) and applies the
// item's equip status effects; visuals only record what is worn. An attack spends the weapon's stamina
// and eitr; a blocked hit spends stamina and builds adrenaline and stagger.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Equipment slots are plain references that EquipItem, UnequipItem and UpdateEquipment keep in
/// step with each item's m_equipped flag. After every change, SetupEquipment passes the worn prefab
/// names to the VisEquipment. It then compares the wanted status effects with
/// m_equipmentStatusEffects and adds or removes only the difference, so that set should change only
/// through UpdateEquipmentStatusEffects.
/// </summary>
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    // ---- attack and block -----------------------------------------------------------------------
    public float m_blockStaminaDrain = 10f;
    protected bool m_blocking;
    protected float m_attackTimer;

    public override bool InAttack() => m_attackTimer > 0f;
    public override bool IsBlocking() => m_blocking;

    // The weapon in hand: the right hand's, else a weapon held in the left (a bow).
    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;

    // A swing costs the weapon's stamina and eitr; with too little of either it doesn't start.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsStaggering()) return false;
        Attack attack = weapon.m_shared.m_attack;
        if (!HaveStamina(attack.m_attackStamina) || !HaveEitr(attack.m_attackEitr)) return false;
        UseStamina(attack.m_attackStamina);
        UseEitr(attack.m_attackEitr);
        m_attackTimer = attack.m_attackDuration;
        return true;
    }

    // The shield (else the weapon) takes the hit: it costs stamina and builds adrenaline and stagger
    // instead of hurting. With too little stamina the guard fails and the hit goes through.
    protected override bool BlockAttack(HitData hit)
    {
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (blocker == null || !HaveStamina(m_blockStaminaDrain)) return false;
        UseStamina(m_blockStaminaDrain);
        AddAdrenaline(blocker.m_shared.m_blockAdrenaline);
        AddStaggerDamage(hit.GetTotalDamage());
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item ||
               m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        if (InAttack() || InDodge()) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                if (m_ammoItem != null) UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null) UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null) UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null) UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) { m_hiddenLeftItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (m_hiddenRightItem == item) { m_hiddenRightItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects && m_visEquipment && m_visEquipment.m_isPlayer)
            item.m_shared.m_unequipEffect.Create(transform.position + Vector3.up, transform.rotation, null, 1f, -1, GetZDOID());
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_ammoItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    // Tells the visuals which item (by prefab name) is worn where.
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        visEq.SetRightItem(NameOf(m_rightItem ?? m_hiddenRightItem));
        visEq.SetLeftItem(NameOf(m_leftItem ?? m_hiddenLeftItem), (m_leftItem ?? m_hiddenLeftItem)?.m_variant ?? 0);
        visEq.SetChestItem(NameOf(m_chestItem));
        visEq.SetLegItem(NameOf(m_legItem));
        visEq.SetHelmetItem(NameOf(m_helmetItem));
        visEq.SetShoulderItem(NameOf(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(NameOf(m_utilityItem));
        visEq.SetTrinketItem(NameOf(m_trinketItem));
    }

    private static string NameOf(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

    protected void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        if (m_visEquipment && m_visEquipment.m_isPlayer)
            item.m_shared.m_equipEffect.Create(transform.position + Vector3.up, transform.rotation, null, 1f, -1, GetZDOID());
    }

    // Puts on the status effects of the worn items (and of complete sets), takes off the rest.
    protected void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item == null) continue;
            if (item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (!string.IsNullOrEmpty(item.m_shared.m_setName))
            {
                sets.TryGetValue(item.m_shared.m_setName, out int n);
                sets[item.m_shared.m_setName] = ++n;
                if (n >= item.m_shared.m_setSize && item.m_shared.m_setStatusEffect) wanted.Add(item.m_shared.m_setStatusEffect);
            }
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in wanted)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = wanted;
    }

    // Worn items that wear out lose durability over time.
    protected void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item == null || !item.m_shared.m_useDurability || item.m_shared.m_durabilityDrain <= 0f) continue;
            item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate);
            if (item.m_durability > 0f) continue;
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_broke", Localization.instance.Localize(item.m_shared.m_name)), 0, item.GetIcon());
            UnequipItem(item, false);
            if (item.m_shared.m_destroyBroken) m_inventory.RemoveItem(item);
        }
    }

    // Using an item: food is eaten, equipment is put on or taken off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item)) Message(MessageHud.MessageType.Center, "$msg_consumed " + item.m_shared.m_name);
            return;
        }
        if (inventory == m_inventory && item.IsEquipable()) ToggleEquipped(item);
    }

    /// <summary>
    /// Eating here only takes one item from the stack, with no other effect; in the game, eating
    /// food also feeds the player.
    /// </summary>
    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        inventory.RemoveOneItem(item);
        return true;
    }

    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item.m_shared.m_questItem) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (!drop) return false;
        inventory.RemoveItem(item, amount);
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.GetIcon());
        return true;
    }

    public virtual bool IsTeleportable(bool allowAllItems = false) => m_inventory.IsTeleportable(allowAllItems);

    protected void DoInteractAnimation(GameObject target)
    {
        if (!target) return;
        Vector3 dir = target.transform.position - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }
}
