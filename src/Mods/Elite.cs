using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods {

/// EliteCreaturesReborn keeps a creature's star count and colour mask on its ZDO. These are read
/// back here, and the mod's own trait palette colours the stars.
public static class Elite {
  public const string Guid = "gglasgow.elitecreaturesreborn";
  public static bool On;

  static int _hash;                                   // "ecr_stars"
  static int _maskHash;                               // "ecr_mask"
  static ConstructorInfo _traits;                     // CreatureTraits(value, mask)
  static MethodInfo _active;                          // CreatureTraits.Active(): enabled traits
  static MethodInfo _paletteOf;                       // PaletteSettings.Of(trait)
  static AccessTools.FieldRef<Character, ZNetView> _nview;

  internal static void Probe() {
    if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) return;
    _hash = "ecr_stars".GetStableHashCode();
    _maskHash = "ecr_mask".GetStableHashCode();
    var asm = info.Instance.GetType().Assembly;
    var traits = asm.GetType("EliteCreaturesReborn.Traits.CreatureTraits");
    _traits = traits?.GetConstructor(new Type[] { typeof(int), typeof(int) });
    _active = traits?.GetMethod("Active");
    _paletteOf = asm.GetType("EliteCreaturesReborn.Config.PaletteSettings")?.GetMethod("Of");
    _nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    On = true;
    Plugin.Log.LogInfo("Elite Creatures Reborn detected: its star counts are drawn in mod style.");
  }

  public static int Stars(Character c) {
    // Level 1 has no stars, so level 3 gives 2.
    int level = Mathf.Max(0, c.GetLevel() - 1);
    if (!On) return level;
    var v = _nview.Invoke(c);
    var z = v != null && v.IsValid() ? v.GetZDO() : null;
    if (z == null) return level;
    // The replicated stars key wins when it is above the level.
    return Mathf.Max(level, z.GetInt(_hash, 0));
  }

  static ZDO ZdoOf(Character c) {
    var v = _nview.Invoke(c);
    return v != null && v.IsValid() ? v.GetZDO() : null;
  }

  /// The entity's replicated colour mask (0 when ECR wrote none).
  public static int Mask(Character c) {
    if (!On) return 0;
    return ZdoOf(c)?.GetInt(_maskHash, 0) ?? 0;
  }

  public static bool Colors(Character c, Color[] into) {
    // Every cell is cleared first; only a palette worth drawing fills them.
    Array.Clear(into, 0, into.Length);
    // A failed palette read clears _traits, so colours stay off for the rest of the session
    // instead of logging every frame.
    if (!On || _traits == null || _active == null || _paletteOf == null) return false;
    var z = ZdoOf(c);
    int mask = z?.GetInt(_maskHash, 0) ?? 0;
    int value = z?.GetInt(_hash, 0) ?? 0;
    if (mask == 0 || value <= 0) return false;
    Palette.Clear();
    try {
      var t = _traits.Invoke(new object[] { value, mask });
      foreach (var col in (System.Collections.IEnumerable)_active.Invoke(t, null))
        Palette.Add((Color)_paletteOf.Invoke(null, new object[] { col }));
    } catch (Exception e) {
      Plugin.Log.LogWarning("Elite star colours: " + e.Message);
      _traits = null;
      return false;
    }

    if (Palette.Count == 0) return false;
    int n = Palette.Count;
    // Every five stars share one slot; the slots are then dealt out over the palette in order.
    int bossSlots = value / 5;
    int slots = bossSlots + value % 5;
    int effective = slots / n, effectiveExtra = slots % n;
    // Only the first `value` cells are filled; cells past into.Length are dropped.
    for (int i = 0; i < into.Length && i < value; i++) {
      // Stars inside the five-star groups take the group index; each leftover star takes a slot of
      // its own after the groups.
      int cap = i < bossSlots * 5 ? i / 5 : bossSlots + i - bossSlots * 5;
      int acc = 0;
      for (int p = 0; p < n; p++) {
        acc += effective + (p < effectiveExtra ? 1 : 0);
        if (cap >= acc) continue;
        into[i] = Palette[p];
        break;
      }
    }
    return true;
  }

  static readonly List<Color> Palette = new List<Color>(8);
}
}
