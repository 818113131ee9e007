using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;

namespace LanlaNia.Mods {

/// EpicLoot's enchanting table. Nearby chests are registered as an item source through EpicLoot's
/// inventory provider API. The provider serves items only while the chest option is on and the
/// enchanting view is open; otherwise it serves an empty list.
public static class ChestProvider {
  const string Id = "talmevik.ui.chests";
  static readonly List<ItemDrop.ItemData> Buf = new List<ItemDrop.ItemData>(128);
  static Func<bool> _visible;
  public static bool On;

  /// True while the enchanting table view is visible.
  public static bool TableOpen {
    get {
      if (_visible == null) return false;
      try { return _visible(); } catch { return false; }
    }
  }

  internal static void Probe() {
    // Registration runs only once; a later probe must not add a second provider under the same id.
    if (On) return;
    var ui = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUI");
    var view = ui != null ? AccessTools.Method(ui, "IsVisible") : null;
    if (view == null) return;
    _visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), view);
    var api = TypeLookup.Find("EpicLoot.API");
    var reg = api?.GetMethod("RegisterInventoryProvider", BindingFlags.Public | BindingFlags.Static);
    if (reg == null) {
      Plugin.Log.LogInfo("EpicLoot has no inventory provider API; the enchanting table cannot pull from nearby chests.");
      return;
    }
    try {
      // Only a true return from the API counts as registered; false or any other value leaves On
      // off.
      if (reg.Invoke(null, new object[] { Id, (Func<List<ItemDrop.ItemData>>)Items,
                                          (Func<string, int>)Count, (Func<string, int, int>)Take, (Func<ItemDrop.ItemData, int, int>)TakeExact }) is bool b && b)
        On = true;
    }
    catch (Exception e) { Plugin.Log.LogWarning("EpicLoot chest provider failed: " + e.Message); return; }
    if (On) Plugin.Log.LogInfo("EpicLoot enchanting table: nearby chests registered as an item source.");
  }

  /// The local player while requests are served: mod on, chest crafting on, enchanting view open.
  static Player Live() {
    // Every callback funnels through here, so with any condition off the table sees empty chests
    // and takes nothing.
    if (!Plugin.Active || !Stock.CraftOn || _visible == null) return null;
    var p = Player.m_localPlayer;
    if (!p) return null;
    try { return _visible() ? p : null; } catch { return null; }
  }

  static List<ItemDrop.ItemData> Items() {
    // The returned list is the shared buffer and is cleared on the next call, so it must be used
    // before then.
    Buf.Clear();
    var p = Live();
    if (p) Stock.Items(p, Buf);
    return Buf;
  }

  /// The count of items with this name in nearby chests.
  static int Count(string name) {
    var p = Live();
    return p ? Stock.OwnChests(p, name) : 0;
  }

  /// Takes up to `amount` items with this name from nearby chests.
  static int Take(string name, int amount) {
    var p = Live();
    return p ? Stock.TakeByName(p, name, amount) : 0;
  }

  /// Takes up to `amount` from this exact item instance.
  static int TakeExact(ItemDrop.ItemData item, int amount) {
    var p = Live();
    return p ? Stock.TakeExact(p, item, amount) : 0;
  }
}

}
