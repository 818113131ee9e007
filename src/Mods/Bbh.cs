using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods {

/// BowsBeforeHoes' quiver, read through reflection. This covers whether the mod runs, the worn
/// quiver's contents, the mod's own click pick, its cell labels and the panel of its hotkey bar.
public static class Bbh {
  public const string Guid = "Azumatt.BowsBeforeHoes";
  public const string Name = "BowsBeforeHoes";

  /// True when the mod is loaded and its quiver code works.
  public static bool On;

  /// The mod's own modifier key.
  public static ConfigEntry<KeyboardShortcut> Modifier;

  static Type _slotType;                 // BowsBeforeHoes.Util.QuiverSlot
  static Func<Player, Inventory> _quiverInv; // its extension: the quiver's contents, null when off
  static MethodInfo _use;                // PlayerExtensions.UseQuiverItem, the arrow pick
  static MethodInfo _label;              // QuiverDisplay.Quiver.GetBindingLabel, the mod's own cell captions
  static FieldInfo _rect;                // QuiverDisplay.Quiver.HotkeysRect, the bar's panel
  static FieldInfo _grid;                // QuiverDisplay.Quiver.HotkeysGrid

  // The worn quiver's inventory is cached for a whole frame and for as long as the same item is
  // worn (re-resolved at most every 120 frames).
  static ItemDrop.ItemData _item;
  static Inventory _inv;

  // The bar's panel and the canvas group that hides it.
  static CanvasGroup _barGroup;
  static RectTransform _barRect;

  internal static void Probe() {
    if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
    var asm = info.Instance.GetType().Assembly;
    _slotType = asm.GetType("BowsBeforeHoes.Util.QuiverSlot");
    var pe = asm.GetType("BowsBeforeHoes.Extensions.PlayerExtensions");
    var gq = pe?.GetMethod("GetQuiverBarInventory", BindingFlags.Public | BindingFlags.Static,
      null, new Type[] { typeof(Player) }, null);
    // A bound delegate avoids per-call reflection cost, since the quiver contents are read every
    // frame.
    if (gq != null) _quiverInv = (Func<Player, Inventory>)Delegate.CreateDelegate(typeof(Func<Player, Inventory>), gq);
    _use = pe?.GetMethod("UseQuiverItem", BindingFlags.Public | BindingFlags.Static);
    var qd = asm.GetType("BowsBeforeHoes.QuiverDisplay.Quiver");
    _label = qd?.GetMethod("GetBindingLabel", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
      null, new Type[] { typeof(int) }, null);
    _rect = qd?.GetField("HotkeysRect", BindingFlags.Public | BindingFlags.Static);
    _grid = qd?.GetField("HotkeysGrid", BindingFlags.Public | BindingFlags.Static);
    On = _slotType != null && _quiverInv != null;
    Modifier = info.Instance.GetType().GetField("configHotkeysModifier", BindingFlags.Public | BindingFlags.Static)?
      .GetValue(null) as ConfigEntry<KeyboardShortcut>;
    // A changed modifier bumps the shared key version, which empties the cached cell labels below.
    if (Modifier != null) Modifier.SettingChanged += delegate { Plugin.KeyVersion++; };
    // The mod can be loaded and still not run a patch: with none of its patches applied, its
    // quiver is left alone.
    if (On && !HarmonyLib.Harmony.HasAnyPatches(Guid)) {
      On = false;
      Plugin.Log.LogWarning("BowsBeforeHoes is installed but did not start (none of its patches are applied, " +
        "see its errors above); its quiver is left alone.");
      return;
    }
    Plugin.Log.LogInfo("BowsBeforeHoes detected, quiver " + (On ? "supported" : "unavailable"));
    if (!On) return;
    // Either method name is accepted; without one, the bar's navigation group is not pruned but
    // the quiver still works.
    var bar = qd?.GetMethod("CreateArrowBar", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
      ?? qd?.GetMethod("CreateGameObject", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
    if (bar != null)
      Plugin.Harmony.Patch(bar, postfix: new HarmonyMethod(typeof(Bbh), nameof(AfterBar)));
  }

  /// The mod is on and the dedicated quiver view is off.
  public static bool Doll => On && !Quiver.On;

  /// `item`'s drop prefab carries the mod's quiver slot component.
  public static bool Is(ItemDrop.ItemData item) {
    if (!On || item == null || !item.m_dropPrefab) return false;
    var prefab = item.m_dropPrefab;
    // The component lookup runs once per drop prefab; both hits and misses are cached, so a
    // non-quiver prefab is never checked twice.
    if (Cache.TryGetValue(prefab, out bool slot)) return slot;
    slot = prefab.GetComponent(_slotType);
    Cache[prefab] = slot;
    return slot;
  }

  /// The locally worn quiver item, null when none is equipped (or the mod is off).
  public static ItemDrop.ItemData Worn(Player p) {
    if (!On || !p) return null;
    var items = ((Humanoid)p).GetInventory().GetAllItems();
    for (var i = 0; i < items.Count; i++) {
      var it = items[i];
      if (it.m_equipped && Is(it)) return it;
    }
    return null;
  }

  /// The worn quiver's contents, per-frame cached above.
  public static Inventory Inventory(Player p) {
    if (!On || !p) return null;
    int f = Time.frameCount;
    // Repeated calls in one frame cost nothing and all see the same contents.
    if (f == _frame) return _inv;
    _frame = f;
    var item = Worn(p);
    // Taking the quiver off clears the cache at once, so a re-equip always re-resolves.
    if (item == null) { _item = null; _inv = null; return null; }
    // Re-resolves on a new item, after a failed read, or once 120 frames have passed since the
    // last resolve.
    if (item != _item || _inv == null || f - _resolved > 120) {
      _item = item;
      _resolved = f;
      // A throwing extension counts as no contents rather than breaking the caller's frame.
      try { _inv = _quiverInv(p); } catch { _inv = null; }
    }
    return _inv;
  }

  /// Worn with usable contents.
  public static bool Equipped() => On && Player.m_localPlayer && Inventory(Player.m_localPlayer) != null;

  /// The cell's highlight: the equipped entry, else the first.
  public static ItemDrop.ItemData Selected(Inventory inv) {
    if (inv == null) return null;
    var items = inv.GetAllItems();
    for (var i = 0; i < items.Count; i++) if (items[i].m_equipped) return items[i];
    return items.Count > 0 ? items[0] : null;
  }

  /// An arrow or a bolt may load.
  public static bool Fits(ItemDrop.ItemData item) {
    if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return false;
    var t = item.m_shared.m_ammoType;
    return t == "$ammo_arrows" || t == "$ammo_bolts";
  }

  /// The mod's own click pick.
  public static void Use(ItemDrop.ItemData item) {
    var p = Player.m_localPlayer;
    if (!p || item == null || _use == null) return;
    // The shared array is refilled on each call, so Use is not reentrant.
    UseArgs[0] = p; UseArgs[1] = item; UseArgs[2] = true;
    try { _use.Invoke(null, UseArgs); }
    catch (Exception e) { Plugin.Log.LogWarning("BowsBeforeHoes quiver pick failed: " + e.Message); }
  }

  /// The mod's own binding label of a cell (0..15).
  public static string Label(int i) {
    // With a gamepad active the mod's keyboard captions are not shown at all.
    if (_label == null || i < 0 || i >= Labels.Length || Pad.On) return null;
    if (_labelVer != Plugin.KeyVersion) {
      _labelVer = Plugin.KeyVersion;
      for (var k = 0; k < Labels.Length; k++) Labels[k] = null;
    }
    var v = Labels[i];
    // An empty string marks a cell already asked with no label, so it is not asked again.
    if (v != null) return v.Length > 0 ? v : null;
    LabelArgs[0] = i;
    try { v = _label.Invoke(null, LabelArgs) as string ?? ""; }
    catch { v = ""; }
    Labels[i] = v;
    return v.Length > 0 ? v : null;
  }

  /// Hides or shows the mod's hotkey bar panel.
  public static void HideBar(bool hide) {
    if (_rect == null) return;
    if (!(_rect.GetValue(null) is RectTransform r) || !r) return;
    // A rebuilt panel gets its own canvas group; the old cached one is dropped with it.
    if (r != _barRect) {
      _barRect = r;
      _barGroup = r.GetComponent<CanvasGroup>() ?? r.gameObject.AddComponent<CanvasGroup>();
    }
    float a = hide ? 0f : 1f;
    // Writes only on a change, so calling this every frame leaves the group untouched.
    if (_barGroup.alpha != a) {
      _barGroup.alpha = a;
      _barGroup.blocksRaycasts = !hide;
      _barGroup.interactable = !hide;
    }
  }

  static readonly Dictionary<GameObject, bool> Cache = new Dictionary<GameObject, bool>(16);
  static int _frame = -1;
  static int _resolved = -1000;

  /// One cached argument array per reflected method.
  static readonly object[] UseArgs = new object[3];
  static readonly object[] LabelArgs = new object[1];

  /// The labels, cached per cell and dropped on a binding change. ("" means the mod builds no
  /// label for the cell.)
  static readonly string[] Labels = new string[16];
  static int _labelVer = -1;
  static void AfterBar() {
    var gui = InventoryGui.instance;
    var grid = _grid?.GetValue(null) as InventoryGrid;
    if (!gui || gui.m_uiGroups == null) return;
    // Drop the quiver grid's group (and any destroyed ones) from the inventory's navigation groups.
    var groups = gui.m_uiGroups;
    int kept = 0;
    for (int i = 0; i < groups.Length; i++) {
      var g = groups[i];
      if (!g) continue;
      // With no grid only destroyed groups are dropped.
      if (grid && g == grid.m_uiGroup) continue;
      kept++;
    }
    // Nothing to drop leaves the original array in place; otherwise a second pass builds a tightly
    // sized copy.
    if (kept == groups.Length) return;
    var cut = new UIGroupHandler[kept];
    int k = 0;
    for (int i = 0; i < groups.Length; i++) {
      var g = groups[i];
      if (!g) continue;
      if (grid && g == grid.m_uiGroup) continue;
      cut[k++] = g;
    }
    gui.m_uiGroups = cut;
  }
}

}
