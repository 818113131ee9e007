/*
 * Harmony patches that keep a cape worn in a separate static slot (Item with its _owner) whenever
 * a backpack occupies the player's shoulder. Equipping a cape under a backpack is routed into this
 * slot. Equipping a backpack moves any worn cape into _pending, and the EquipItem postfix equips
 * that cape again, this time into the slot. Removing the backpack moves the cape back to the real
 * shoulder. Armor, damage modifiers, durability drain and hit damage, stat modifiers and
 * IsItemEquiped all count the slotted cape. CapeVis shows its mesh through a ZDO value. All of
 * this state is static, so it tracks one owner at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;
using AccessTools = HarmonyLib.AccessTools;

namespace LanlaNia.Mods
{
    // A worn cape is its own equipment slot, next to a backpack.
    [HarmonyPatch]
    public static class CapeSlot
    {
        /// <summary>
        /// The cape in the extra slot, or null; every patch acts on it only when the humanoid is
        /// _owner.
        /// </summary>
        public static ItemDrop.ItemData Item;

        private static Humanoid _owner;
        private static ItemDrop.ItemData _pending;  // cape displaced while its backpack goes on
        /// <summary>
        /// Set from a backpack's EquipPre until its EquipPost, so UnequipPost does not move a cape
        /// back to the shoulder while that equip is still running.
        /// </summary>
        private static bool _inEquip;

        /// <summary>
        /// Access to the game's private equipment fields, which the patches read directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman = AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        /// <summary>
        /// Reused scratch list for DamageArmorDurability, emptied after each use.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>(5);
        private static readonly Action<Humanoid, ItemDrop.ItemData> EquipFx =
            AccessTools.MethodDelegate<Action<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect"));
        /// <summary>
        /// These reflected fields may be null; UpdateModifiers then does nothing.
        /// </summary>
        private static readonly FieldInfo ModValues = AccessTools.Field(typeof(Player), "m_equipmentModifierValues");
        private static readonly FieldInfo ModFields = AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");

        private static bool IsCape(ItemDrop.ItemData item)
        {
            // A cape is any shoulder item that is not a backpack.
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && !Backpacks.IsBackpack(item);
        }

        private static bool Ours(Humanoid h, ItemDrop.ItemData item)
        {
            return item != null && ReferenceEquals(item, Item) && h == _owner;
        }

        private static void Set(Humanoid h, ItemDrop.ItemData item, bool fx)
        {
            // Putting a different cape into the slot first takes the old one off, without effects.
            if (Item != null && !ReferenceEquals(Item, item)) Clear(h, false);
            _owner = h;
            Item = item;
            item.m_equipped = true;

            StatusEffect status = item.m_shared.m_equipStatusEffect;
            // The cape's equip status effect is added just as a normally worn item's would be.
            if (status) Seman(h).AddStatusEffect(status, true);
            if (fx) EquipFx(h, item);
            CapeVis.Set(Vis(h), item);
        }

        private static void Clear(Humanoid h, bool fx)
        {
            // The slot is emptied before the null check, so calling Clear on an empty slot only
            // resets _owner.
            ItemDrop.ItemData item = Item;
            Item = null;
            _owner = null;
            if (item == null) return;

            item.m_equipped = false;
            WornEffects.Drop(h, item);
            VisEquipment vis = Vis(h);
            // The unequip sound and effect play only when asked for and only on a player's
            // visuals.
            if (fx && vis && vis.m_isPlayer)
                item.m_shared.m_unequipEffect.Create(h.transform.position + Vector3.up, h.transform.rotation, null, 1f, -1, h.GetZDOID());
            CapeVis.Set(vis, null);
        }

        // With a backpack on the shoulder, capes are worn in our own slot; putting a
        // backpack on displaces the worn cape, which goes back on afterwards.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool EquipPre(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // Only Players are affected, and only while Backpacks.Slot is set; everything else
            // runs the game's own EquipItem.
            if (!Backpacks.Slot || item == null || !(__instance is Player)) return true;
            ItemDrop.ItemData shoulder = Shoulder(__instance);

            if (IsCape(item))
            {
                // With no backpack on the shoulder, a cape is equipped the normal way.
                if (!Backpacks.IsBackpack(shoulder)) return true;
                // The original is skipped and the equip reports failure when the cape is already
                // slotted, is not in the inventory, or the player is attacking or dodging.
                __result = false;
                if (ReferenceEquals(item, Item) || !__instance.GetInventory().ContainsItem(item)
                    || __instance.InAttack() || __instance.InDodge()) return false;
                // A cape with durability that has reached 0 cannot be slotted.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
                Set(__instance, item, triggerEquipEffects);
                __result = true;
                return false;
            }

            // From here on, the item is a backpack: any worn cape is remembered so EquipPost can
            // equip it again.
            if (!Backpacks.IsBackpack(item)) return true;
            if (Item != null)
            {
                _pending = Item;
                Clear(__instance, false);
            }
            else if (IsCape(shoulder)) _pending = shoulder;
            _inEquip = true;
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPostfix]
        private static void EquipPost(Humanoid __instance)
        {
            // Runs after every EquipItem, including the nested one below; _pending is emptied
            // first so that nested call does not pick it up again.
            _inEquip = false;
            ItemDrop.ItemData pending = _pending;
            _pending = null;
            // With the backpack now on the shoulder, this nested equip goes through EquipPre and
            // lands in the slot.
            if (pending != null && !pending.m_equipped && __instance.GetInventory().ContainsItem(pending))
                __instance.EquipItem(pending, false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool UnequipPre(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            // Only our slotted cape is handled here; every other item runs the game's UnequipItem.
            if (!Ours(__instance, item)) return true;
            Clear(__instance, triggerEquipEffects);
            return false;
        }

        // Once the shoulder slot is empty again, our worn cape moves back into it.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPostfix]
        private static void UnequipPost(Humanoid __instance)
        {
            // Example: removing the backpack leaves the shoulder empty, so the cape is taken from
            // the slot and equipped normally; EquipPre lets it through because the shoulder no
            // longer holds a backpack.
            if (Item == null || __instance != _owner || _inEquip || Shoulder(__instance) != null) return;
            ItemDrop.ItemData item = Item;
            Clear(__instance, false);
            __instance.EquipItem(item, false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyPrefix]
        private static void UnequipAll(Humanoid __instance)
        {
            // The slot is emptied before the game unequips everything, since the game's own pass
            // does not see it.
            if (Item != null && __instance == _owner) Clear(__instance, false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), HarmonyPostfix]
        private static void IsItemEquiped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Lets callers such as the inventory UI show the slotted cape as worn.
            if (!__result && Ours(__instance, item)) __result = true;
        }

        // Damage reduction is GetBodyArmor plus ApplyArmorDamageMods.
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor)), HarmonyPostfix]
        private static void GetBodyArmor(Player __instance, ref float __result)
        {
            if (Item == null || __instance != _owner) return;
            // The cape's armor is added to the body armor total.
            __result += Item.GetArmor();
        }

        [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods"), HarmonyPostfix]
        private static void ApplyArmorDamageMods(Player __instance, ref HitData.DamageModifiers mods)
        {
            if (Item == null || __instance != _owner) return;
            // The cape's damage modifiers are applied on top of the modifiers from the worn armor.
            mods.Apply(Item.m_shared.m_damageModifiers);
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment"), HarmonyPostfix]
        private static void UpdateEquipment(Humanoid __instance, float dt)
        {
            ItemDrop.ItemData item = Item;
            if (item == null || __instance != _owner || !item.m_shared.m_useDurability) return;

            // Example: drain 1, a 0.02 s frame and a rate of 1 take 0.02 durability per frame.
            item.m_durability -= item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate;
            if (item.m_durability > 0f) return;
            __instance.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_broke", Localization.instance.Localize(item.m_shared.m_name)), 0, item.GetIcon());
            // A broken cape leaves the slot, and is removed from the inventory if its item is
            // marked to be destroyed when broken.
            Clear(__instance, false);
            if (item.m_shared.m_destroyBroken) __instance.GetInventory().RemoveItem(item);
        }

        // When the wearer takes hits, one of the worn items takes durability loss:
        // our cape is added to the worn set.
        [HarmonyPatch(typeof(Player), "DamageArmorDurability"), HarmonyPrefix]
        private static bool DamageArmorDurability(Player __instance, HitData hit)
        {
            if (Item == null || __instance != _owner) return true;
            float total = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
            // A hit with no physical or elemental damage skips the original and wears nothing.
            if (total <= 0f) return false;

            Worn.Clear();
            if (ChestItem(__instance) != null) Worn.Add(ChestItem(__instance));
            if (LegItem(__instance) != null) Worn.Add(LegItem(__instance));
            if (HelmetItem(__instance) != null) Worn.Add(HelmetItem(__instance));
            if (Shoulder(__instance) != null) Worn.Add(Shoulder(__instance));
            Worn.Add(Item);

            // Each worn item is equally likely to be picked: with chest, legs, helmet, backpack
            // and cape, each has a 1 in 5 chance. The original is skipped, so only this one item
            // loses durability.
            ItemDrop.ItemData picked = Worn[UnityEngine.Random.Range(0, Worn.Count)];
            picked.m_durability = Mathf.Max(0f, picked.m_durability - total);
            Worn.Clear();
            return false;
        }

        // Equipment stat modifiers are summed from each worn item's own fields:
        // the cape contributes through its shared data, not through an item slot.
        [HarmonyPatch(typeof(Player), "UpdateModifiers"), HarmonyPostfix]
        private static void UpdateModifiers(Player __instance)
        {
            if (Item == null || __instance != _owner || ModValues == null || ModFields == null) return;
            var values = ModValues.GetValue(__instance) as float[];
            var fields = ModFields.GetValue(null) as FieldInfo[];
            if (values == null || fields == null) return;

            // Each float field of the cape's shared data is added to the player's modifier value
            // at the same index; fields that do not hold a float are skipped.
            for (int n = 0; n < values.Length && n < fields.Length; n++)
                if (fields[n].GetValue(Item.m_shared) is float v) values[n] += v;
        }

        // A cape that has left the owner's inventory is no longer worn.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed)), HarmonyPostfix]
        private static void InventoryChanged(Inventory __instance)
        {
            // Reacts only to the owner's inventory, and only when the slotted cape is no longer in
            // it.
            if (Item == null || _owner == null || !ReferenceEquals(__instance, _owner.GetInventory()) || __instance.ContainsItem(Item)) return;
            Clear(_owner, false);
        }

        [HarmonyPatch(typeof(VisEquipment), "Awake"), HarmonyPostfix]
        private static void VisAwake(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;
            // The mod probe runs here, and a player's visuals get a CapeVis only when Backpacks.On
            // is set.
            ModHub.Probe();
            if (Backpacks.On) __instance.gameObject.AddComponent<CapeVis>();
        }
    }

    // The worn cape mesh, shared with other clients through the ZDO.
    public sealed class CapeVis : MonoBehaviour
    {
        /// <summary>
        /// The ZDO key under which the owner publishes the cape's prefab hash.
        /// </summary>
        private static readonly int Key = "LanlaNia.cape".GetStableHashCode();
        private static readonly AccessTools.FieldRef<VisEquipment, LODGroup> Lod = AccessTools.FieldRefAccess<VisEquipment, LODGroup>("m_lodGroup");
        /// <summary>
        /// Resolved once for all instances; it stays null if the lookup failed.
        /// </summary>
        private static Func<VisEquipment, int, int, int, List<GameObject>> _attach;
        private static bool _probed;

        private VisEquipment _vis;
        private ZNetView _nview;
        /// <summary>
        /// _local is used when there is no ZDO; _hash is the value last built, 0 meaning no cape.
        /// </summary>
        private int _local;
        private int _hash;
        private List<GameObject> _inst;

        public static void Set(VisEquipment vis, ItemDrop.ItemData item)
        {
            if (!vis) return;
            // Adds a CapeVis if the object lacks one, so Set works even when VisAwake did not add
            // it.
            var com = vis.GetComponent<CapeVis>() ?? vis.gameObject.AddComponent<CapeVis>();
            // The drop prefab name's stable hash identifies the cape mesh; 0 means no cape.
            int h = item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
            com._local = h;
            ZDO zdo = com._nview ? com._nview.GetZDO() : null;
            // Only the owner writes the ZDO; other clients pick the value up in LateUpdate.
            if (zdo != null && com._nview.IsOwner()) zdo.Set(Key, h);
        }

        private void Awake()
        {
            _vis = GetComponent<VisEquipment>();
            _nview = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            ZDO zdo = _nview ? _nview.GetZDO() : null;
            // The networked value takes precedence over the local one whenever a ZDO exists.
            int h = zdo != null ? zdo.GetInt(Key) : _local;
            // Meshes are rebuilt only when the hash changes.
            if (h == _hash) return;
            _hash = h;

            if (_inst != null)
            {
                // Old instances are taken out of the LOD group before they are destroyed.
                LODGroup lod = Lod(_vis);
                for (int n = 0; n < _inst.Count; n++)
                    if (_inst[n]) { if (lod) Utils.RemoveFromLodgroup(lod, _inst[n]); Destroy(_inst[n]); }
                _inst = null;
            }
            if (h == 0) return;

            if (!_probed)
            {
                _probed = true;
                // A failed lookup is logged once, and after that the cape has no visual.
                try { _attach = AccessTools.MethodDelegate<Func<VisEquipment, int, int, int, List<GameObject>>>(AccessTools.Method(typeof(VisEquipment), "AttachArmor")); }
                catch (Exception e) { Plugin.Log.LogWarning("Cape visual unavailable: " + e.Message); }
            }
            // The returned objects are kept so the next change, or OnDestroy, can remove them.
            if (_attach != null) _inst = _attach(_vis, h, -1, 0);
        }

        private void OnDestroy()
        {
            if (_inst == null) return;
            for (int n = 0; n < _inst.Count; n++)
                if (_inst[n]) Destroy(_inst[n]);
            _inst = null;
        }
    }
}
