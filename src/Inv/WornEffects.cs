using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Inv;

public static class WornEffects
{
  static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman =
    AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");
  static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> Gear =
    AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");

  /// These keep theirs: a piece in an extra slot or the cape, while worn.
  static bool Extra(ItemDrop.ItemData it)
    => it.m_equipped && Plugin.Active
    && (Slots.IsExtra(it) || it == LanlaNia.Mods.CapeSlot.Item);

  /// Held: some equipped piece still carries the effect, outside the plugin too:
  /// vanilla's Humanoid.m_equipmentStatusEffects, the custom store's wear, or a
  /// kept piece other than the one being checked out.
  public static bool Held(Humanoid h, StatusEffect se, ItemDrop.ItemData except)
  {
    var gear = Gear(h);
    // Vanilla's own equipment set comes first; anything in it must not be removed here.
    if (gear != null && gear.Contains(se)) return true;
    // The custom store is only checked for the local player.
    if (h == Player.m_localPlayer && CustomStore.Wears(se, except)) return true;
    var all = h.GetInventory()?.GetAllItems();
    if (all == null) return false;
    for (int i = 0; i < all.Count; i++)
    {
      var it = all[i];
      // The piece being removed is skipped, so it cannot count as its own holder.
      if (it != except && it.m_shared.m_equipStatusEffect == se && Extra(it)) return true;
    }
    return false;
  }

  // A gear-status effect that only the checked-out piece put on comes off again.
  public static void Drop(Humanoid h, ItemDrop.ItemData item)
  {
    var se = item.m_shared.m_equipStatusEffect;
    // Removed only when no other worn piece still gives the same effect.
    if (se && !Held(h, se, item)) Seman(h).RemoveStatusEffect(se.NameHash());
  }

  /// The effects the non-equip rule would drop come back: the bonus a
  /// kept piece gives is the piece's to keep, the effect included.
  public static void Restore(Player player)
  {
    var seman = Seman(player);
    // Runs even while the plugin is inactive; only the extra-slot pass below is gated.
    CustomStore.KeepEffects(seman);
    if (!Plugin.Active) return;
    var all = player.GetInventory()?.GetAllItems();
    if (all == null) return;
    for (int i = 0; i < all.Count; i++)
    {
      var it = all[i];
      var se = it.m_shared.m_equipStatusEffect;
      // Added only when missing, so calling this often does not stack or restart the effect.
      if (se && Extra(it) && !seman.HaveStatusEffect(se.NameHash()))
        seman.AddStatusEffect(se, false);
    }
  }
}
