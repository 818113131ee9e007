using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods {
  /// Themed tooltip for vanilla UITooltip instances: suppress theirs while
  /// custom tooltips are on, and draw the same Tooltip used elsewhere. One
  /// painter, one style, regardless of the target.
  public sealed class TipSkin : MonoBehaviour {
    readonly Tip _tip = new();
    UITooltip _ut;

    /// <summary>
    /// Reuses an existing component so repeated calls never stack a second one; Init returns early
    /// once bound.
    /// </summary>
    public static void Add(UITooltip ut) => (ut.GetComponent<TipSkin>() ?? ut.gameObject.AddComponent<TipSkin>()).Init();
    void Awake() => Init();

    void Init() {
      if (_ut) return;
      _ut = GetComponent<UITooltip>();
      if (!_ut) return;
      // Vanilla tooltip runs only when the custom ones are off, so the two never show together.
      _ut.enabled = !Prefs.Tooltips.Active;
      Tooltip.Bind(gameObject.GetComponent<UIInputHandler>() ?? gameObject.AddComponent<UIInputHandler>(),
        (RectTransform)transform, () => Tips.FromText(_tip, _ut.m_topic, _ut.m_text), false);
    }

    // Re-enable the vanilla tooltip whenever custom tooltips are off.
    void LateUpdate() {
      // The UITooltip may appear after this component; Init is retried until one is found.
      if (!_ut) { Init(); return; }
      // Writes only on mismatch so enabled is not reassigned every frame.
      if (_ut.enabled == Prefs.Tooltips.Active) _ut.enabled = !Prefs.Tooltips.Active;
    }
  }

  /// Shows a TMP copy of Valheim chrome text, derived from the original: same
  /// rect and alignment, text synced per frame. Vanilla text stays in place for
  /// layout, it is only made invisible, so layouts keep working.
  /// Font size is fitted to the original; overflowing label text shrinks (auto-size).
  /// The copy lives on a "tmpm" child and takes no raycasts, so clicks keep going
  /// to the original.
  public sealed class TextMirror : MonoBehaviour {
    Text _t;
    TMPro.TextMeshProUGUI _m;
    UnityEngine.UI.LayoutElement _le;
    string _last;
    /// <summary>
    /// Red of -1 can never match a real color, so the first Sync always writes the color.
    /// </summary>
    Color _lastColor = new(-1f, 0f, 0f, 0f);
    int _lastSize = -1;
    bool _lastEnabled = true;
    bool _layoutDirty;
    float _mul = 0.8f;
    float _cap = 18f;
    Color _fixed;
    bool _fixedColor;
    bool _badge;
    bool _auto;
    float _fixedSize;

    public static void Add(Text t) => (t.GetComponent<TextMirror>() ?? t.gameObject.AddComponent<TextMirror>()).Setup();

    // Slot count badges on chrome cells: fixed style and size, forced to the
    // bottom-right corner.
    public static void Badge(Text t) {
      var tm = t.GetComponent<TextMirror>() ?? t.gameObject.AddComponent<TextMirror>();
      // A badge that already has its mirror is left alone; re-running Setup would reset the cached
      // color and size.
      if (tm._badge && tm._m) return;  // already mirrored; skip the settings churn
      tm._badge = true;
      // Clearing the mirror forces Setup past its early return so a text mirrored before as plain
      // chrome is restyled as a badge.
      tm._m = null;  // re-create style and options in Setup
      tm.Setup();
    }

    void Awake() => Setup();

    void Setup() {
      if (_m) return;  // already set up
      var t = GetComponent<Text>();
      if (!t) return;
      _t = t;
      var host = t.transform.Find("tmpm");
      var r = host ? (RectTransform)host : Ui.Stretch(t.transform, "tmpm", 0f);
      _m = r.GetComponent<TMPro.TextMeshProUGUI>() ?? Ui.Tmp(r.gameObject, Fonts.Regular);
      _m.raycastTarget = false;
      _last = null;
      _lastColor = new Color(-1f, 0f, 0f, 0f);
      _lastSize = -1;
      _lastEnabled = true;
      _fixedColor = false;
      _m.richText = t.supportRichText;  // <b>/<i> markup passes through
      var p = t.transform.parent;
      var btn = p ? p.GetComponent<ButtonSkin>() : null;
      var tog = p ? p.GetComponent<ToggleSkin>() : null;
      bool tabbed = btn || tog;
      // Titles and label buttons: the forum serif owns metrics and color.
      bool title = t.name == "Title";
      bool label = btn && btn.Kind == ButtonSkin.TextTab;
      _auto = false;
      _fixedSize = 0f;
      if (_badge) {
        // Slot count on a chrome cell: slot-count style, fixed size, bottom-right.
        var js = TextStyles.SlotCount;
        _m.font = js.Font;
        if (js.Material) _m.fontSharedMaterial = js.Material;
        _m.characterSpacing = 0f;
        _m.fontStyle = TMPro.FontStyles.Normal;
        _fixed = js.Color;
        _fixedColor = true;
        _fixedSize = 15f;
        _m.alignment = TMPro.TextAlignmentOptions.BottomRight;
        _m.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        _m.overflowMode = TMPro.TextOverflowModes.Overflow;
        _m.margin = Vector4.zero;
        Sync();
        _layoutDirty = false;
        return;
      }
      if (title || label) {
        _m.font = Fonts.Forum;
        _m.fontStyle = title ? TMPro.FontStyles.UpperCase : TMPro.FontStyles.Normal;
        _m.characterSpacing = title ? 8f : 2f;
        _fixed = title ? Palette.Gold : Palette.Ink;
        _fixedColor = true;
        _mul = title ? 0.8f : 0.62f;
        _cap = title ? 24f : 17f;
        _auto = label;  // wrap, shrink, then truncate
      } else {
        _m.font = t.fontStyle == FontStyle.Bold || t.fontStyle == FontStyle.BoldAndItalic ? Fonts.SemiBold
          : t.fontStyle == FontStyle.Italic ? Fonts.Italic : Fonts.Regular;
        _mul = 0.9f;
        _cap = 18f;
        // Toggles on a plain image without a border read parchment.
        if (tog && p.GetComponent<UnityEngine.UI.Image>() && !p.Find("Border")) {
          _m.font = Fonts.Medium;
          _fixed = Palette.Parchment;
          _fixedColor = true;
        }
      }
      // Text on skinned buttons and toggles is vertically centered, keeping only its horizontal
      // side.
      _m.alignment = tabbed ? Mid(Align(t.alignment)) : Align(t.alignment);
      _m.textWrappingMode = _auto || t.horizontalOverflow == HorizontalWrapMode.Wrap ? TMPro.TextWrappingModes.Normal : TMPro.TextWrappingModes.NoWrap;
      _m.overflowMode = _auto ? TMPro.TextOverflowModes.Truncate : t.verticalOverflow == VerticalWrapMode.Overflow ? TMPro.TextOverflowModes.Overflow : TMPro.TextOverflowModes.Truncate;
      if (_auto) _m.margin = new Vector4(10f, 3f, 10f, 3f);
      // Vanilla line spacing is a multiplier where 1 means normal; TMP takes an offset where 0
      // means normal, so 1.2 becomes 4.
      _m.lineSpacing = (t.lineSpacing - 1f) * 20f;
      if (t.resizeTextForBestFit) {
        _m.enableAutoSizing = true;
        _m.fontSizeMin = t.resizeTextMinSize;
        _m.fontSizeMax = t.resizeTextMaxSize;
      }
      // Labels inside layout groups: size the mirror like the text it replaces,
      // so the group keeps the game's spacing. Applied only while we're active.
      if (p && p.GetComponent<UnityEngine.UI.LayoutGroup>())
        _le = gameObject.GetComponent<UnityEngine.UI.LayoutElement>() ?? gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
      Sync();
      // Layout is marked dirty only when a LayoutElement exists, so the first active frame copies
      // the measured size.
      _layoutDirty = _le;
    }

    static TMPro.TextAlignmentOptions Align(TextAnchor a) => a switch {
      TextAnchor.UpperLeft => TMPro.TextAlignmentOptions.TopLeft,
      TextAnchor.UpperCenter => TMPro.TextAlignmentOptions.Top,
      TextAnchor.UpperRight => TMPro.TextAlignmentOptions.TopRight,
      TextAnchor.MiddleLeft => TMPro.TextAlignmentOptions.MidlineLeft,
      TextAnchor.MiddleCenter => TMPro.TextAlignmentOptions.Midline,
      TextAnchor.MiddleRight => TMPro.TextAlignmentOptions.MidlineRight,
      TextAnchor.LowerLeft => TMPro.TextAlignmentOptions.BottomLeft,
      TextAnchor.LowerCenter => TMPro.TextAlignmentOptions.Bottom,
      _ => TMPro.TextAlignmentOptions.BottomRight,
    };

    // Tab and category labels always read centered.
    static TMPro.TextAlignmentOptions Mid(TMPro.TextAlignmentOptions a) => a switch {
      TMPro.TextAlignmentOptions.TopLeft or TMPro.TextAlignmentOptions.Left or TMPro.TextAlignmentOptions.BottomLeft or TMPro.TextAlignmentOptions.MidlineLeft => TMPro.TextAlignmentOptions.MidlineLeft,
      TMPro.TextAlignmentOptions.TopRight or TMPro.TextAlignmentOptions.Right or TMPro.TextAlignmentOptions.BottomRight or TMPro.TextAlignmentOptions.MidlineRight => TMPro.TextAlignmentOptions.MidlineRight,
      _ => TMPro.TextAlignmentOptions.Midline,
    };

    // Fix over-themed greys: near-neutral colors would vanish against the theme.
    // Near-white becomes Parchment, mid greys become Ash; hue colors (rarity,
    // highlights, red) and dark greys are kept.
    static Color Map(Color c) {
      float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
      // Spread under 0.08 counts as grey. Example: (0.9, 0.9, 0.88) has max 0.9 over 0.85 and
      // becomes Parchment; (0.5, 0.5, 0.5) becomes Ash; (0.2, 0.2, 0.2) is kept. Alpha is always
      // kept.
      if (mx - mn < 0.08f) {
        if (mx > 0.85f) return new Color(Palette.Parchment.r, Palette.Parchment.g, Palette.Parchment.b, c.a);
        if (mx > 0.35f) return new Color(Palette.Ash.r, Palette.Ash.g, Palette.Ash.b, c.a);
      }
      return c;
    }

    // Text graphics come and go (pooled rows, re-parenting); self-heal whenever there
    // is a host again. Cheap one-shot GetComponent plus a string compare per frame.
    void LateUpdate() {
      if (!_m) Setup();
      if (_m) Sync();
    }

    void Sync() {
      // Alpha is zeroed rather than disabling the Text so layout groups and content size fitters
      // still measure it; re-applied each frame because other code may restore it.
      if (_t.canvasRenderer.GetAlpha() > 0f) _t.canvasRenderer.SetAlpha(0f);  // vanilla graphic stays only for layout
      // Follow the vanilla text's enabled state.
      bool en = _t.enabled;
      if (en != _lastEnabled) { _lastEnabled = en; _m.enabled = en; }
      string s = _t.text;
      bool layoutChanged = false;
      // Reference check first skips the string compare when the same instance is handed back each
      // frame; null to null also counts as unchanged.
      if (!ReferenceEquals(s, _last) && s != _last) {
        _last = s;
        // The arrow is swapped for a plainer one, presumably absent from the mirror fonts; the
        // IndexOf guard avoids allocating a new string on every change.
        _m.text = s != null && s.IndexOf('➔') >= 0 ? s.Replace('➔', '→') : s;
        layoutChanged = true;
      }
      // Mirror .color every frame; near-neutral greys get remapped, fixed-color
      // chrome keeps its own hue and only follows the alpha.
      var c = _fixedColor ? new Color(_fixed.r, _fixed.g, _fixed.b, _t.color.a) : Map(_t.color);
      if (c != _lastColor) { _lastColor = c; _m.color = c; }
      int fs = _t.fontSize;
      if (fs != _lastSize) {
        _lastSize = fs;
        // Example: vanilla size 24 with the plain multiplier 0.9 gives 21.6, clamped to the cap
        // 18; size 10 gives 9, raised to the floor 10.
        float want = _fixedSize > 0f ? _fixedSize : Mathf.Clamp(fs * _mul, 10f, _cap);
        // Auto-sized labels get the fitted size as their ceiling and may shrink to 9 before
        // truncating.
        if (_auto) {
          _m.enableAutoSizing = true;
          _m.fontSizeMin = 9f;
          _m.fontSizeMax = want;
        } else {
          _m.fontSize = want;
        }
        layoutChanged = true;
      }
      // Preferred size is read only while the mirror is active, since TMP cannot measure while
      // inactive; _layoutDirty keeps the request pending until then.
      if ((layoutChanged || _layoutDirty) && _le && _m.isActiveAndEnabled) {
        _layoutDirty = false;
        _le.preferredWidth = _m.preferredWidth;
        _le.preferredHeight = _m.preferredHeight;
      }
    }
  }

  /// Epic Loot integration. Reads the mod's rarity colors through a delegate
  /// bound once at init. If the mod is absent nothing here is reached.
  public static class EpicLoot {
    public static bool On;
    static Func<ItemDrop.ItemData, Color> _rarity;
    static Func<ItemDrop.ItemData, string> _displayName;
    static System.Reflection.FieldInfo _socketEq, _socketInv;
    static bool _socketProbed;
    static readonly Dictionary<ItemDrop.ItemData, Color> Cache = new(128);
    static int _cacheFrame;

    /// Our enchanting table view is used only while the override is on and the
    /// native Epic Loot table view is not showing.
    public static bool TableOurs => Plugin.Active && Plugin.OverrideEpicTable.Value && !EnchantTable.TableView.Native;

    /// An Epic Loot window is open natively: its enchanting table view, or the
    /// store while the merchant override is off.
    public static bool NativeOpen => On && (LanlaNia.Mods.EnchantTable.TableView.Native || (Plugin.OverrideEpicMerchant.Value is false && StoreGui.IsVisible()));

    /// <summary>
    /// Everything else is wired only after GetRarityColor is resolved; without it On stays false
    /// and the integration stays off.
    /// </summary>
    internal static void Probe() {
      var t = ModHub.Find("randyknapp.mods.epicloot", out _);
      if (t == null) return;
      var m = t.Assembly.GetType("EpicLoot.ItemDataExtensions")?
        .GetMethod("GetRarityColor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, [typeof(ItemDrop.ItemData)], null);
      // Rarity relies on _rarity being set whenever On is true.
      if (m == null) return;
      _rarity = (Func<ItemDrop.ItemData, Color>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, Color>), m);
      On = true;
      Plugin.Log.LogInfo("EpicLoot detected: rarity colors on slots and tooltips.");
      EnchantHooks.Probe(Plugin.Harmony);
      // Items in locked cells count as bound, so the enchanting table lists leave them out.
      var mGb = HarmonyLib.AccessTools.Method(t.Assembly.GetType("EpicLoot_UnityLib.InventoryManagement"), "GetBoundItems");
      if (mGb != null) Plugin.Harmony.Patch(mGb, postfix: new HarmonyLib.HarmonyMethod(typeof(EpicLoot), nameof(LockedBound)));
      else Plugin.Log.LogWarning("EpicLoot: GetBoundItems not found, locked cells are not kept out of the enchanting table lists.");
      ChestProvider.Probe();
      Abilities.Probe();
      EpicMap.Init(Plugin.Harmony);
    }

    // Postfix on Epic Loot's bound-item list: adds every item sitting in a locked
    // cell of the local player's inventory that isn't listed yet.
    static void LockedBound(List<ItemDrop.ItemData> __result) {
      var p = Player.m_localPlayer;
      // Epic Loot may return null; nothing is added then.
      if (!Plugin.Active || !p || __result == null) return;
      var all = p.GetInventory().GetAllItems();
      for (int i = 0; i < all.Count; i++) {
        var it = all[i];
        // Contains keeps items already listed from being added twice.
        if (Slots.Locked(it.m_gridPos.x, it.m_gridPos.y) && !__result.Contains(it))
          __result.Add(it);
      }
    }

    public static string DisplayName(ItemDrop.ItemData item) {
      if (!On) return item.m_shared.m_name;
      // Bound lazily on first use; a missing method falls back to the base name each call.
      if (_displayName == null) {
        var m = HarmonyLib.AccessTools.Method("EpicLoot.ItemDataExtensions:GetDisplayName", [typeof(ItemDrop.ItemData)]);
        if (m == null) return item.m_shared.m_name;
        _displayName = (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), m);
      }
      try { return _displayName(item) ?? item.m_shared.m_name; }
      catch { return item.m_shared.m_name; }
    }

    static Type _tableType;
    static System.Reflection.PropertyInfo _uiInstance, _uiSource;
    static bool _tableProbed;
    static int _tableFrame = -1, _socketFrame = -1;
    static Transform _tableCache;
    static Inventory _socketCache;
    static ItemDrop.ItemData _socketItem;
    static void TableProbe() {
      if (_tableProbed) return;
      _tableProbed = true;
      _tableType = Core.TypeLookup.Find("EpicLoot_UnityLib.EnchantingTable");
      var ui = Core.TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUI");
      if (ui == null) return;
      _uiInstance = ui.GetProperty("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
      _uiSource = ui.GetProperty("SourceTable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
    }

    /// The Epic Loot table a hovered object sits on, nearest up the chain.
    public static Transform TableAt(GameObject hover) {
      if (!On || !hover) return null;
      TableProbe();
      if (_tableType == null) return null;
      var c = hover.GetComponentInParent(_tableType);
      return c ? c.transform : null;
    }

    // Currently open Epic Loot enchanting table (the world object), cached per frame.
    public static Transform OpenTable() {
      if (!On) return null;
      // The cache holds null too, so a frame without an open table does no repeat lookup.
      if (_tableFrame == Time.frameCount) return _tableCache;
      _tableFrame = Time.frameCount;
      _tableCache = null;
      TableProbe();
      if (_uiInstance == null || _uiSource == null || !ChestProvider.TableOpen) return null;
      try {
        var ui = _uiInstance.GetValue(null, null) as Component;
        if (!ui) return null;
        var src = _uiSource.GetValue(ui, null) as Component;
        _tableCache = src ? src.transform : null;
      } catch { _tableCache = null; }
      return _tableCache;
    }

    public static Inventory Sockets(out ItemDrop.ItemData equipment) {
      // All callers in one frame share one reflection lookup; a null result is cached too.
      if (_socketFrame == Time.frameCount) {
        equipment = _socketItem;
        return _socketCache;
      }
      _socketFrame = Time.frameCount;
      _socketCache = SocketsNow(out _socketItem);
      equipment = _socketItem;
      return _socketCache;
    }

    static Inventory SocketsNow(out ItemDrop.ItemData equipment) {
      equipment = null;
      if (!On) return null;
      if (!_socketProbed) {
        _socketProbed = true;
        var t = Core.TypeLookup.Find("EpicLoot.ShardStones.SocketsUI");
        _socketEq = t?.GetField("OpenEquipment", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        _socketInv = t?.GetField("OpenInventory", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        // Both fields are needed; without the equipment field the inventory one is dropped so
        // SocketsNow returns null early.
        if (_socketEq == null) _socketInv = null;
      }
      if (_socketInv == null) return null;
      equipment = _socketEq.GetValue(null) as ItemDrop.ItemData;
      if (equipment == null) return null;
      return _socketInv.GetValue(null) as Inventory;
    }

    // Strip localized rarity words ("Rare ", "Mythic " etc.) from Epic Loot names,
    // only when the word is a prefix: nothing but markup may precede it.
    static readonly string[] RarityKeys = ["$mod_epicloot_Magic", "$mod_epicloot_Rare", "$mod_epicloot_Epic", "$mod_epicloot_Legendary",
      "$mod_epicloot_Mythic", "$mod_epicloot_Ancient"];
    static readonly List<string> RarityWords = new(6);
    static string _wordsLang;

    public static string StripRarity(string s) {
      if (!Plugin.HideRarityNames.Value || string.IsNullOrEmpty(s) || Localization.instance == null) return s;
      string lang = Localization.instance.GetSelectedLanguage();
      // Rarity words are re-localized only when the selected language changes.
      if (lang != _wordsLang) {
        _wordsLang = lang;
        RarityWords.Clear();
        for (int i = 0; i < RarityKeys.Length; i++) {
          var w = Localization.instance.Localize(RarityKeys[i]);
          // Entries starting with '[' are skipped, treated as untranslated keys rather than words.
          if (!string.IsNullOrEmpty(w) && w[0] != '[') RarityWords.Add(w);
        }
      }
      for (int i = 0; i < RarityWords.Count; i++) {
        string w = RarityWords[i];
        // The trailing space means only a whole word followed by the name is matched.
        int k = s.IndexOf(w + " ", StringComparison.Ordinal);
        if (k < 0) continue;
        // Markup before the word is fine; anything real before it means not a
        // prefix, don't touch.
        var head = s.Substring(0, k);
        bool clean = true, tag = false;
        for (int j = 0; j < head.Length && clean; j++) {
          char hc = head[j];
          if (hc == '<') tag = true;
          else if (hc == '>') tag = false;
          else if (!tag) clean = false;
        }
        // An unclosed tag before the word means the match sits inside markup, so it is not
        // removed. Example: "<b>Rare Sword" becomes "<b>Sword".
        if (clean && !tag) return s.Remove(k, w.Length + 1);
      }
      return s;
    }

    // Rarity display name (e.g. "Legendary") for the item, null when not a magic
    // item. Via EpicLoot's own rarity -> display-name mapping, so naming can never
    // drift from their rarity logic.
    static System.Reflection.MethodInfo _isMagic, _getRarity, _rarityName;
    public static string RarityName(ItemDrop.ItemData item) {
      if (!On || item == null) return null;
      try {
        if (_isMagic == null) {
          _isMagic = HarmonyLib.AccessTools.Method("EpicLoot.ItemDataExtensions:IsMagic", [typeof(ItemDrop.ItemData)]);
          _getRarity = HarmonyLib.AccessTools.Method("EpicLoot.ItemDataExtensions:GetRarity", [typeof(ItemDrop.ItemData)]);
          _rarityName = HarmonyLib.AccessTools.Method("EpicLoot.EpicLoot:GetRarityDisplayName");
        }
        // Any method missing means no rarity name; the reflection lookups retry on each call while
        // unresolved.
        if (_isMagic == null || _getRarity == null || _rarityName == null || !(bool)_isMagic.Invoke(null, [item])) return null;
        var nm = _rarityName.Invoke(null, [_getRarity.Invoke(null, [item])]) as string;
        return string.IsNullOrEmpty(nm) ? null : Localization.instance.Localize(nm);
      } catch { return null; }
    }

    public static bool Rarity(ItemDrop.ItemData item, out Color color, bool now = false) {
      color = Color.white;
      if (!On || item == null) return false;
      // Memo cleared every 90 frames so items on screen don't re-invoke per frame; now reads this item afresh.
      if (Time.frameCount - _cacheFrame > 90) { Cache.Clear(); _cacheFrame = Time.frameCount; }
      if (now) Cache.Remove(item);
      if (!Cache.TryGetValue(item, out color)) {
        // A throwing lookup is cached as white, so it is not retried until the next clear.
        try { color = _rarity(item); }
        catch { color = Color.white; }
        Cache[item] = color;
      }
      // Only colors short of white in some channel count as a rarity color; white means none.
      return color.r < 0.98f || color.g < 0.98f || color.b < 0.98f;
    }
  }
}
