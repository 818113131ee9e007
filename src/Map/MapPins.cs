/*
 * Replaces the game's map pin icons with drawn markers and keeps a player's custom marker
 * settings. Sync runs on each refresh: it recounts pins, drops UIs of freed pins, then builds or
 * updates one PinUi over each pin element under the large or small pin root. It ends in Group,
 * which folds nearby large-map pins into pooled cluster markers and calls Declutter to mute
 * overlapping labels. Tick and Animate run every frame for ping rings, merge and split glides,
 * marker pops, the flash, area pulses and hiding the ship being steered. Restore and Unhide undo
 * these overrides. Marker settings live in four position-keyed collections that are read lazily
 * from the player's custom data and written back by Save after each change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Map;

// The world map's pins drawn in code: a disc or halo per pin with an outline in the kind's or the player's colour, labels
// set in the mod's type, overlapping pins folded into one counted marker and colliding labels muted. A custom marker's
// shape, colour and compass flag are kept per position in the one Player.m_customData entry.
public static class MapPins
{
    /// <summary>
    /// The player's custom-data key the marker string is stored under. Load and Save use only this
    /// key, so settings saved under a different key would not be read.
    /// </summary>
    public const string Key = "talmevik.pins";
    /// <summary>
    /// Highest custom icon id (indexes CustomIcons 1..4) and highest colour id (indexes PinColors
    /// 1..8, with 0 meaning none). Load drops values outside these ranges.
    /// </summary>
    public const int CustomCount = 4, ColorCount = 8;
    /// <summary>
    /// Grouping distance in unscaled map pixels; Group multiplies it by the icon scale. Build also
    /// uses it as the boss disc size on the small map.
    /// </summary>
    const float ClusterPx = 26f;
    /// <summary>
    /// Seconds for a full merge or split glide and for a cluster marker pop, in unscaled time;
    /// TickMoves advances progress by the frame time divided by these.
    /// </summary>
    const float MergeTime = 0.24f, PopTime = 0.2f;
    /// <summary>
    /// World distance within which a vehicle pin counts as the ship being steered (Animate compares
    /// squared distances, so 1600). Build also uses it as the boss disc size on the large map.
    /// </summary>
    const float RideRadius = 40f;

    /// <summary>
    /// The game's per-type visibility flags, indexed by pin type number; Extend replaces the array
    /// through this ref.
    /// </summary>
    static readonly AccessTools.FieldRef<Minimap, bool[]> VisibleRef = AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
    /// <summary>
    /// Whether the map currently shows pins owned by other players.
    /// </summary>
    static readonly AccessTools.FieldRef<Minimap, bool> SharedRef = AccessTools.FieldRefAccess<Minimap, bool>("m_showSharedMapData");
    /// <summary>
    /// The game's live pin list itself, not a copy.
    /// </summary>
    static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    // The mod's own pin types, numbered past the game's.
    public static readonly Minimap.PinType Vehicle = (Minimap.PinType)Enum.GetValues(typeof(Minimap.PinType)).Length;
    /// <summary>
    /// Ore and Dungeon sit four and five past Vehicle; Extend sizes the visibility table to Vehicle
    /// + 6 so both have a slot.
    /// </summary>
    public static readonly Minimap.PinType Ore = (Minimap.PinType)((int)Vehicle + 4);
    public static readonly Minimap.PinType Dungeon = (Minimap.PinType)((int)Vehicle + 5);
    /// <summary>
    /// Indexed by Kind(pin): 0 for a plain custom marker, 1..4 for its custom icon id. Sync fills
    /// the counts for Icon3 pins, and a true KindHidden entry hides every pin of that kind through
    /// Hide.
    /// </summary>
    public static readonly int[] KindCounts = new int[5];
    public static readonly bool[] KindHidden = new bool[5];

    // Per-type counts, refreshed in Sync, which walks every pin anyway.
    public static readonly int[] Counts = new int[32];
    public static int SelectedCustom;
    /// <summary>
    /// Set by HideShared and reapplied in Sync, so shared Icon3 pins stay hidden after Sync
    /// re-evaluates their kind filter.
    /// </summary>
    static bool _sharedHidden;
    /// <summary>
    /// Number of pins with a non-zero owner, recounted each Sync.
    /// </summary>
    public static int SharedCount;
    /// <summary>
    /// Counts of pins whose raw type number is 800 or 801, recounted each Sync.
    /// </summary>
    public static int Bounties;
    public static int Treasures;

    // Kept live while the map is open; Dead is a reused scratch list of the UIs whose pin the game freed.
    static readonly Dictionary<Minimap.PinData, PinUi> Uis = new(128);
    static readonly List<Minimap.PinData> Dead = new(32);
    /// <summary>
    /// Every pin in the game's list this Sync, so finding freed UIs is a set lookup per entry
    /// rather than a list scan.
    /// </summary>
    static readonly HashSet<Minimap.PinData> Live = new();
    /// <summary>
    /// Reset to 1 by Unload and recomputed on each Sync from the size settings and zoom.
    /// </summary>
    static float _iconScale = 1f, _labelScale = 1f;

    // Driven by the two map size sliders and the zoom.
    public static float IconScale => _iconScale;
    public static float LabelScale => _labelScale;

    // Per-player, keyed on the rounded position so a re-registered pin still matches.
    static readonly Dictionary<long, int> Custom = new(64);
    /// <summary>
    /// Positions shown on the compass while the compass mode is Marked.
    /// </summary>
    static readonly HashSet<long> Marked = new();
    /// <summary>
    /// Positions kept off the compass in the other mode. Both sets are kept, so switching mode
    /// keeps each mode's choices.
    /// </summary>
    static readonly HashSet<long> Hidden = new();
    /// <summary>
    /// Scratch union of every position that has any setting, so Save writes each position once.
    /// </summary>
    static readonly HashSet<long> Keys = new();
    /// <summary>
    /// Colour id 1..8 per position; no entry means no colour.
    /// </summary>
    static readonly Dictionary<long, int> Colors = new(32);
    /// <summary>
    /// Reused builder for the string Save writes.
    /// </summary>
    static readonly StringBuilder Sb = new(256);
    /// <summary>
    /// Set by Load once a player is known. Save does nothing while it is false, so an unread, empty
    /// state never overwrites stored data; each setter calls Load first.
    /// </summary>
    static bool _loaded;

    /// <summary>
    /// Entry 0 is transparent and stands for no colour. ColorOf returns 0 when unset and every
    /// caller tests for a value above 0 before indexing, so entry 0 is never drawn. Eight swatches
    /// follow, matching ColorCount.
    /// </summary>
    public static readonly Color[] PinColors = { Color.clear,
        Palette.Hex(0xE36B5B), Palette.Hex(0xEB9446), Palette.Hex(0xEBCF55),
        Palette.Hex(0x84C765), Palette.Hex(0x4FC0B2), Palette.Hex(0x6B9CEB), Palette.Hex(0xB98AE6), Palette.Hex(0xF4EFE2) };
    /// <summary>
    /// Indexed by custom id. Entry 0 is null because id 0 means no custom icon; IconFor turns ids
    /// outside 1..4 into "dot".
    /// </summary>
    public static readonly string[] CustomIcons = { null, "ore", "bag", "alert", "ship" };

    /// <summary>
    /// The localized death-pin prefix and the language it was made for; IsGrave localizes again
    /// only when Loc.Game changes.
    /// </summary>
    static string _day, _dayLang;

    // Widens the game's visibility table so the mod's own pin types have a slot; new slots start visible.
    public static void Extend(Minimap mm, int min = 0)
    {
        // Extend grows the table but never shrinks it; a null table is left alone.
        var visible = VisibleRef.Invoke(mm);
        // Vehicle + 6 covers Dungeon at Vehicle + 5; min lets a caller ask for a larger table.
        int size = Mathf.Max((int)Vehicle + 6, min);
        if (visible == null || visible.Length >= size) return;
        var grown = new bool[size];
        // Old flags are copied and new slots start true. For example, an old length of 10 grown to
        // 16 copies flags 0..9 and sets 10..15 to visible.
        for (int i = 0; i < grown.Length; ++i) grown[i] = i >= visible.Length || visible[i];
        // Writes the new array back into the Minimap's private field through the ref.
        VisibleRef.Invoke(mm) = grown;
    }

    /// <summary>
    /// A pin is hidden when its type's flag is false; types past the end of the table count as
    /// visible. A pin with an owner also needs the shared-data toggle on.
    /// </summary>
    public static bool Visible(Minimap mm, Minimap.PinData pin)
    {
        // Read fresh on each call because Extend may have replaced the array.
        var visible = VisibleRef.Invoke(mm);
        int t = (int)pin.m_type;
        if (visible != null && t < visible.Length && !visible[t]) return false;
        return pin.m_ownerID == 0 || SharedRef.Invoke(mm);
    }

    /// <summary>
    /// Packs the rounded x into the high 32 bits and the rounded z into the low 32; y is ignored.
    /// Positions that round to the same metre share a key. z goes through uint before widening, so
    /// a negative z does not sign-extend over x, and Save can recover both halves: (12.4, y, -3.6)
    /// gives x 12 and z -4, so (12 &lt;&lt; 32) ^ 0xFFFFFFFC.
    /// </summary>
    static long KeyOf(Vector3 p) => ((long)Mathf.RoundToInt(p.x) << 32) ^ (uint)Mathf.RoundToInt(p.z);

    /// <summary>
    /// Returns the game's own list, so a caller that adds or removes pins changes the map's pins.
    /// </summary>
    public static List<Minimap.PinData> PinList(Minimap mm) => Pins.Invoke(mm);

    /// <summary>
    /// Clears per-player settings and cluster state and sets _loaded to false, so the next Sync or
    /// setter loads from whichever player is then current.
    /// </summary>
    public static void Unload()
    {
        _iconScale = 1f;
        _labelScale = 1f;
        LiveMarks.Unload();
        Custom.Clear();
        Marked.Clear();
        Hidden.Clear();
        Colors.Clear();
        Grouped.Clear();
        GroupedList.Clear();
        Moving.Clear();
        Fresh.Clear();
        _bySeed.Clear();
        _clusters = 0;
        _flash = null;
        _flashT = -1f;
        _loaded = false;
    }

    // Entries are "x:z:icon[:flags]" joined by ';'; flags hold the compass mark (1), the compass hide (2) and the colour (bits 2-5).
    public static void Load(Player player)
    {
        // Cleared first so a null player or a missing entry leaves no settings from an earlier
        // character.
        Custom.Clear();
        Marked.Clear();
        Hidden.Clear();
        Colors.Clear();
        if (player == null) return;
        // Set before the data check, so a player with no stored entry still counts as loaded and
        // Save can create one.
        _loaded = true;
        if (!player.m_customData.TryGetValue(Key, out string data) || string.IsNullOrEmpty(data)) return;
        foreach (string entry in data.Split(';'))
        {
            string[] parts = entry.Split(':');
            // An entry with fewer than three fields or a non-numeric x, z or icon is skipped.
            if (parts.Length < 3 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z) || !int.TryParse(parts[2], out int id)) continue;
            // Built exactly as KeyOf builds keys from rounded positions, so stored entries match
            // live pins that round to the same x and z.
            long k = ((long)x << 32) ^ (uint)z;
            // Icon id 0 marks an entry that carries only flags; ids outside 1..4 are ignored.
            if (id > 0 && id <= CustomCount) Custom[k] = id;
            if (parts.Length > 3 && int.TryParse(parts[3], out int flags))
            {
                if ((flags & 1) != 0) Marked.Add(k);
                if ((flags & 2) != 0) Hidden.Add(k);
                // Colour bits 2-5. For example, flags 21 (binary 10101) sets bit 0 (marked),
                // leaves bit 1 clear (not hidden), and gives colour (21 >> 2) & 15 = 5.
                int color = (flags >> 2) & 15;
                // A four-bit value of 9..15 is above ColorCount and dropped.
                if (color > 0 && color <= ColorCount) Colors[k] = color;
            }
        }
    }

    static void Save(Player player)
    {
        // Refuses to write before Load so an unread state cannot replace stored data.
        if (player == null || !_loaded) return;
        Sb.Length = 0;
        Keys.Clear();
        // The union of all four collections gives each position one entry even when it has several
        // settings.
        foreach (long k in Custom.Keys) Keys.Add(k);
        foreach (long k in Marked) Keys.Add(k);
        foreach (long k in Hidden) Keys.Add(k);
        foreach (long k in Colors.Keys) Keys.Add(k);
        foreach (long k in Keys)
        {
            // The high half holds x.
            int x = (int)(k >> 32);
            // The low half, read as unsigned and cast back to int, restores a negative z:
            // 0xFFFFFFFC gives -4.
            int z = (int)(uint)(k & 0xFFFFFFFFL);
            if (Sb.Length > 0) Sb.Append(';');
            // Writes icon 0 for a position that has only flags or a colour.
            Sb.Append(x).Append(':').Append(z).Append(':').Append(Custom.TryGetValue(k, out int id) ? id : 0);
            // The inverse of Load's decoding. A position with icon 2, the compass mark and colour
            // 1 gets flags 1 | 0 | (1 << 2) = 5 and is written as "x:z:2:5".
            int flags = (Marked.Contains(k) ? 1 : 0) | (Hidden.Contains(k) ? 2 : 0) | ((Colors.TryGetValue(k, out int c) ? c : 0) << 2);
            // Zero flags are left off, which gives the three-field form.
            if (flags != 0) Sb.Append(':').Append(flags);
        }
        // The whole string replaces the stored entry; with every collection empty it becomes an
        // empty string.
        player.m_customData[Key] = Sb.ToString();
    }

    /// <summary>
    /// True when a pin name is the death-day token itself or starts with its localized text,
    /// ignoring case.
    /// </summary>
    public static bool IsGrave(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Unlocalized names are matched on the raw token first, with no localization needed.
        if (name.StartsWith("$hud_mapday", StringComparison.Ordinal)) return true;
        var loc = Localization.instance;
        if (loc == null) return false;
        string ui = Loc.Game;
        // Localizes again only when the language reported by Loc.Game changes.
        if (_dayLang != ui) { _dayLang = ui; _day = loc.Localize("$hud_mapday").Trim(); }
        // An empty localization counts as no match; otherwise every name would start with it.
        return _day.Length > 0 && name.StartsWith(_day, StringComparison.OrdinalIgnoreCase);
    }

    // The nearest unsaved death, world or live pin drawn on the open map within the radius.
    public static Minimap.PinData Grave(Minimap mm, Vector3 pos, float radius)
    {
        // Starting the best distance at the radius means only pins strictly inside it can win.
        var pins = Pins.Invoke(mm);
        Minimap.PinData best = null;
        float bestD = radius;
        for (int i = 0; i < pins.Count; ++i)
        {
            var p = pins[i];
            // Pins the game saves are never returned.
            if (p.m_save) continue;
            if (p.m_type != Minimap.PinType.Death && p.m_type != Ore && p.m_type != Dungeon && !LiveMarks.IsPin(p)) continue;
            // Only pins whose element is active in the hierarchy count, so pins folded into a
            // cluster (element deactivated) are passed over.
            if (!p.m_uiElement || !p.m_uiElement.gameObject.activeInHierarchy) continue;
            float d = Utils.DistanceXZ(pos, p.m_pos);
            // On equal distances the pin earlier in the list is kept.
            if (d >= bestD) continue;
            bestD = d; best = p;
        }
        return best;
    }

    /// <summary>
    /// Returns 0 for a position with no custom icon.
    /// </summary>
    public static int CustomOf(Vector3 pos) => Custom.TryGetValue(KeyOf(pos), out int id) ? id : 0;
    /// <summary>
    /// The Count check skips building the key while the set is empty.
    /// </summary>
    public static bool IsMarked(Vector3 pos) => Marked.Count > 0 && Marked.Contains(KeyOf(pos));
    public static int ColorOf(Vector3 pos) => Colors.Count > 0 && Colors.TryGetValue(KeyOf(pos), out int c) ? c : 0;

    public static void SetColor(Player player, Vector3 pos, int color)
    {
        // Loads lazily, so a setter called before the first Sync does not save over unread data.
        if (!_loaded) Load(player);
        long k = KeyOf(pos);
        // For a positive colour, a change means no colour was stored or a different one was. For 0
        // or below, a change means an existing colour was removed. Save runs only on a change.
        bool changed = color > 0 ? !Colors.TryGetValue(k, out int had) || had != color : Colors.Remove(k);
        if (!changed) return;
        if (color > 0) Colors[k] = color;
        Save(player);
    }

    /// <summary>
    /// The mod's own types are readonly fields, not constants, so they cannot be switch case labels
    /// and are tested with ifs before the switch.
    /// </summary>
    public static Color KindColor(Minimap.PinType type)
    {
        if (type == LiveMarks.PinShip) return Palette.Hex(0x8FC8E8);
        if (type == LiveMarks.PinCart) return Palette.Hex(0xE0B86A);
        if (type == LiveMarks.PinPortal) return Palette.Hex(0xB79CF2);
        if (type == Ore) return Palette.Hex(0xD9B76D);
        if (type == Dungeon) return Palette.Hex(0xC9A0DC);
        return type switch
        {
            Minimap.PinType.Boss => Palette.Hex(0xF0B3A5),
            Minimap.PinType.Death => Palette.Hex(0xB8BEC4),
            Minimap.PinType.Player => Palette.Teal,
            _ => Palette.Parchment
        };
    }

    // The colour a custom marker is drawn in: the player's own swatch while it is set, the kind's colour otherwise.
    public static Color Tint(Minimap.PinData pin, string iconName)
    {
        // Looked up by rounded position, so the swatch follows the marker across re-registration.
        int c = ColorOf(pin.m_pos);
        if (c > 0) return PinColors[c];
        return iconName != null ? KindColor(pin.m_type) : Color.white; // stock icons keep their baked-in colours
    }

    // The marker's own outline: the player's swatch when it has one, else the kind's colour.
    static Color EdgeOf(int kind, int color)
    {
        // Kinds come from KindOf: 1 boss, 2 death, 3 player; every other kind gets a translucent
        // gold outline.
        if (color > 0) return PinColors[color];
        return kind switch
        {
            1 => Palette.Hex(0xD06A5A),
            2 => Palette.Hex(0xB8BEC4),
            3 => Palette.Teal,
            _ => Palette.Rgba(0xE6, 0xC7, 0x7C, 0.85f)
        };
    }

    public static void SetCustom(Player player, Vector3 pos, int id)
    {
        if (!_loaded) Load(player);
        long k = KeyOf(pos);
        // An id of 0 or less clears only the icon; the compass flags and colour stay. Positive ids
        // are stored without a range check here.
        if (id > 0) Custom[k] = id; else Custom.Remove(k);
        Save(player);
    }

    public static bool IsHidden(Vector3 pos) => Hidden.Count > 0 && Hidden.Contains(KeyOf(pos));

    // Compass visibility per marker, through whichever of the two menu rows the player chose.
    public static bool OnCompass(Vector3 pos) =>
        Plugin.CompassPins.Value == Plugin.PinMode.Marked ? IsMarked(pos) : !IsHidden(pos);

    public static void SetOnCompass(Player player, Vector3 pos, bool on)
    {
        if (!_loaded) Load(player);
        long k = KeyOf(pos);
        // In Marked mode "on" adds to Marked; otherwise "on" removes from Hidden. HashSet Add and
        // Remove report whether anything changed, so Save runs only then. The set for the other
        // mode is left untouched.
        bool changed = Plugin.CompassPins.Value == Plugin.PinMode.Marked ? (on ? Marked.Add(k) : Marked.Remove(k)) : (on ? Hidden.Remove(k) : Hidden.Add(k));
        if (changed) Save(player);
    }

    public static void RemoveCustom(Player player, Vector3 pos)
    {
        if (!_loaded) Load(player);
        long k = KeyOf(pos);
        // Each removal is its own assignment, so all four run before the test rather than stopping
        // at the first success.
        bool a = Custom.Remove(k), b = Marked.Remove(k), c = Hidden.Remove(k), d = Colors.Remove(k);
        if (a || b || c || d) Save(player);
    }

    /// <summary>
    /// Gives the Icons name for a pin, or null to keep the game's own sprite (Sync then uses
    /// pin.m_icon). The mod's types are matched first with guards. Icon3 picks from CustomIcons by
    /// custom id, and ids outside 1..4 give "dot".
    /// </summary>
    public static string IconFor(Minimap.PinType type, int custom) => type switch
    {
        _ when type == LiveMarks.PinShip => "ship",
        _ when type == LiveMarks.PinCart => "cart",
        _ when type == LiveMarks.PinPortal => "portal",
        _ when type == Ore => "ore",
        _ when type == Dungeon => "dungeon",
        Minimap.PinType.Icon0 => "flame",
        Minimap.PinType.Icon1 => "house",
        Minimap.PinType.Icon2 => "hammer",
        Minimap.PinType.Icon3 => custom <= 0 || custom > CustomCount ? "dot" : CustomIcons[custom],
        Minimap.PinType.Icon4 => "portal",
        Minimap.PinType.Death => "tomb",
        Minimap.PinType.Bed => "house",
        Minimap.PinType.Boss => "stag",
        Minimap.PinType.Player => "marker",
        _ => null
    };

    /// <summary>
    /// The localized display name of a pin. Icon3 ids 1..4 follow the same order as CustomIcons,
    /// and any type not listed falls to Loc.PinMark.
    /// </summary>
    public static string TypeName(Minimap.PinType type, int custom) => type switch
    {
        _ when type == LiveMarks.PinShip => Loc.PinShip,
        _ when type == LiveMarks.PinCart => Loc.PinCart,
        _ when type == LiveMarks.PinPortal => Loc.PinPortal,
        _ when type == Ore => Loc.ChipOre,
        _ when type == Dungeon => Loc.DungeonName,
        Minimap.PinType.Icon0 => Loc.PinFire,
        Minimap.PinType.Icon1 => Loc.PinHouse,
        Minimap.PinType.Icon2 => Loc.PinBench,
        Minimap.PinType.Icon3 => custom switch
        {
            1 => Loc.PinOre,
            2 => Loc.PinChest,
            3 => Loc.PinDanger,
            4 => Loc.PinShip,
            _ => Loc.PinDot
        },
        Minimap.PinType.Icon4 => Loc.PinPortal,
        Minimap.PinType.Death => Loc.PinDeath,
        Minimap.PinType.Bed => Loc.PinBed,
        Minimap.PinType.Boss => Loc.PinBoss,
        Minimap.PinType.Player => Loc.PinPlayer,
        Minimap.PinType.Ping => Loc.PinPing,
        Minimap.PinType.Shout => Loc.PinShout,
        _ => Loc.PinMark
    };

    public static Sprite AreaSprite => _area;
    /// <summary>
    /// Built on first use by Area and then reused for every event area pin.
    /// </summary>
    static Sprite _area, _quest;

    /// <summary>
    /// Swaps an event area pin's icon for a generated disc, red for an ordinary area and gold for a
    /// quest area.
    /// </summary>
    static void Area(Minimap.PinData pin, bool quest)
    {
        var img = pin.m_iconElement;
        if (!img) return;
        if (_area == null) _area = MakeArea(new Color(0.86f, 0.3f, 0.25f), new Color(0.93f, 0.45f, 0.39f));
        if (_quest == null) _quest = MakeArea(new Color(0.85f, 0.68f, 0.32f), new Color(0.95f, 0.82f, 0.5f));
        var sp = quest ? _quest : _area;
        // Assigns only on a change of sprite and resets the colour to white; Animate then pulses
        // only the alpha of pins that carry these sprites.
        if (img.sprite != sp) { img.sprite = sp; img.color = Color.white; }
        // Turns the image back on if it was disabled.
        if (!img.enabled) img.enabled = true;
    }

    /// <summary>
    /// QuestAt is rebuilt in each Sync from pins whose raw type number is 100 or more, so an event
    /// area at the same rounded position as such a pin counts as a quest area.
    /// </summary>
    public static bool IsQuestArea(Minimap.PinData pin) =>
        pin.m_type == Minimap.PinType.EventArea && QuestAt.Contains(KeyOf(pin.m_pos));
    static readonly HashSet<long> QuestAt = new();

    /// <summary>
    /// Draws a 256 by 256 disc: a fill that thickens toward the rim, a bright ring just inside the
    /// rim and a faint inner ring.
    /// </summary>
    static Sprite MakeArea(Color fill, Color edge)
    {
        var t = new Texture2D(256, 256, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[256 * 256];
        // A radius of 127 leaves room for the one-pixel antialiased rim inside the texture.
        const float radius = 127f;
        for (int y = 0; y < 256; ++y)
            for (int x = 0; x < 256; ++x)
            {
                // Measures from the pixel centre, hence the 0.5 offset.
                float dx = x + 0.5f - 128, dy = y + 0.5f - 128;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Full cover inside the circle, fading to nothing across one pixel at the rim: d =
                // 127 gives 0.5.
                float cover = Mathf.Clamp01(radius - d + 0.5f);
                if (cover <= 0f) { px[y * 256 + x] = new Color32(0, 0, 0, 0); continue; }
                float t01 = d / radius;
                // Fill alpha holds at 0.07 out to 20% of the radius, then rises smoothly to 0.30
                // at the rim.
                float fillA = Mathf.Lerp(0.07f, 0.30f, Mathf.SmoothStep(0f, 1, Mathf.InverseLerp(0.2f, 1f, t01)));
                // Ring alpha peaks at 0.95 two pixels inside the rim (d = 125) and drops to 0 two
                // pixels either side.
                float ringA = Mathf.Clamp01(1f - Mathf.Abs(radius - d - 2f) / 2f) * 0.95f;
                // A faint inner ring peaks at 0.16 at 62% of the radius (about d = 79) and is 1.2
                // pixels wide either side.
                float inner = Mathf.Clamp01(1f - Mathf.Abs(radius * 0.62f - d) / 1.2f) * 0.16f;
                float lineA = Mathf.Max(ringA, inner);
                float a = Mathf.Max(fillA, lineA);
                // The colour leans toward the edge colour by the share of alpha that comes from
                // the lines, so at the ring's peak it is pure edge colour.
                var c = Color.Lerp(fill, edge, a > 0 ? lineA / a : 0);
                px[y * 256 + x] = new Color(c.r, c.g, c.b, a * cover);
            }
        t.SetPixels32(px);
        // No mipmaps, and the CPU copy of the pixels is released once uploaded.
        t.Apply(false, true);
        // Pivot at the centre so the disc sits on the pin's point.
        return Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Kind codes used across Sync and Build: 0 ordinary, 1 boss, 2 death, 3 player, 4 ping. Event
    /// types give -1 and get no PinUi; event areas get the Area sprite instead.
    /// </summary>
    static int KindOf(Minimap.PinType t) => t switch
    {
        Minimap.PinType.Boss => 1,
        Minimap.PinType.Death => 2,
        Minimap.PinType.Player => 3,
        Minimap.PinType.Ping => 4,
        Minimap.PinType.RandomEvent or Minimap.PinType.EventArea => -1,
        _ => 0
    };

    /// <summary>
    /// Built together by Sprites on first use; the S variants are for the small map.
    /// </summary>
    static Sprite _fill, _fillBoss, _edge, _edgeBoss, _halo;
    static Sprite _fillS, _fillBossS, _edgeS, _edgeBossS;
    static Sprite _ring, _ring2, _dotSprite, _ringS, _ring2S;

    /// <summary>
    /// Starts outside the real values, so the first Sync records the style without dropping
    /// anything. A later change of style drops every built UI so it is rebuilt in the new look.
    /// </summary>
    static Plugin.PinLook _look = (Plugin.PinLook)(-1);
    /// <summary>
    /// Dark discs with a drop shadow, sized for the large map; the boss disc is larger and redder.
    /// </summary>
    static readonly BoxStyle FillStyle = new BoxStyle(16, Palette.Rgba(0x12, 0x0E, 0x0B, 0.88f), Palette.Clear, 0).With(new[] { Shadow.Drop(0, 2, 8, Palette.Black60) });
    static readonly BoxStyle FillBossStyle = new BoxStyle(20, Palette.Rgba(0x28, 0x0E, 0x0B, 0.9f), Palette.Clear, 0).With(new[] { Shadow.Drop(0, 2, 8, Palette.Black60) });
    /// <summary>
    /// The outlines are drawn in white so the Image colour set in Sync (EdgeOf) gives the actual
    /// tint.
    /// </summary>
    static readonly BoxStyle EdgeStyle = new(16, Palette.Clear, Color.white, 1.5f);
    static readonly BoxStyle EdgeBossStyle = new(20, Palette.Clear, Color.white, 2);
    // The small map packs far more pins into the same space, so the discs shrink.
    static readonly BoxStyle FillStyleS = new BoxStyle(10, Palette.Rgba(0x12, 0x0E, 0x0B, 0.88f), Palette.Clear, 0).With(new[] { Shadow.Drop(0, 1, 4, Palette.Black60) });
    /// <summary>
    /// Small-map boss disc with a tighter shadow.
    /// </summary>
    static readonly BoxStyle FillBossStyleS = new BoxStyle(13, Palette.Rgba(0x28, 0x0E, 0x0B, 0.9f), Palette.Clear, 0).With(new[] { Shadow.Drop(0, 1, 4, Palette.Black60) });
    /// <summary>
    /// Small-map outlines with thinner strokes.
    /// </summary>
    static readonly BoxStyle EdgeStyleS = new(10, Palette.Clear, Color.white, 1);
    static readonly BoxStyle EdgeBossStyleS = new(13, Palette.Clear, Color.white, 1.5f);

    static void Sprites()
    {
        // All sprites are made together, so one null check covers them, including the cluster
        // sprites.
        if (_fill != null) return;
        _fill = Skin.Circle(32, FillStyle);
        _fillBoss = Skin.Circle(40, FillBossStyle);
        _edge = Skin.Circle(32, EdgeStyle);
        _edgeBoss = Skin.Circle(40, EdgeBossStyle);
        _fillS = Skin.Circle(20, FillStyleS);
        _fillBossS = Skin.Circle(26, FillBossStyleS);
        _edgeS = Skin.Circle(20, EdgeStyleS);
        _edgeBossS = Skin.Circle(26, EdgeBossStyleS);
        _halo = Skin.Radial(64, new Color(0, 0, 0, 0.62f));
        _ring = Skin.Circle(60, Styles.PingRing);
        _ring2 = Skin.Circle(32, Styles.PingRing2);
        _dotSprite = Skin.Circle(6, new BoxStyle(3, Palette.Gold, Palette.Clear));
        _ringS = Skin.Circle(36, Styles.PingRingSmall);
        _ring2S = Skin.Circle(20, Styles.PingRing2Small);
        _clFill = Skin.Circle(34, ClFillStyle);
        _clEdge = Skin.Circle(34, ClEdgeStyle);
        _clGlow = Skin.Radial(64, new Color(0, 0, 0, 0.55f));
    }

    static void Ping(PinUi ui)
    {
        float p = 0.8f + Mathf.Sin(Time.time * 4) * 0.2f; // ~0.6–1.0, slow
        // Scales only the outer ring; the inner ring and dot stay fixed.
        ui.Ring.rectTransform.localScale = new Vector3(p, p, 1);
    }

    /// <summary>
    /// Destroys the mod's objects but keeps the game's pin elements.
    /// </summary>
    static void DropAll()
    {
        foreach (var kv in Uis)
        {
            var ui = kv.Value;
            if (ui.Root) UnityEngine.Object.Destroy(ui.Root.gameObject);
            // Strike hangs under the pin element, not under Root, so it has to be destroyed
            // separately.
            if (ui.Strike) UnityEngine.Object.Destroy(ui.Strike.gameObject);
        }
        Uis.Clear();
    }

    public static void Sync(Minimap mm, bool large)
    {
        // Loads lazily from the local player the first time the map refreshes.
        if (!_loaded) Load(Player.m_localPlayer);
        Sprites();
        // A change of look discards every UI so the rest of this pass rebuilds them.
        if (Plugin.MapPinStyle.Value != _look) { if (_look >= 0) DropAll(); _look = Plugin.MapPinStyle.Value; }
        var pins = Pins.Invoke(mm);
        var root = mm.m_pinRootLarge;
        var small = mm.m_pinRootSmall;

        // Zoomed out, pins and their labels shrink so a crowded map stays readable; zoomed in they keep the player's size.
        bool open = mm.m_mode == Minimap.MapMode.Large;
        // Runs from 0 at minimum zoom to 1 at maximum zoom on the open map, and is always 0 on the
        // small map.
        float zoomed = open ? Mathf.InverseLerp(mm.m_minZoom, mm.m_maxZoom, mm.LargeZoom) : 0f;
        // Reaches 1 at the zoom where the game starts showing names; the Max keeps the range from
        // being zero.
        float names = open ? Mathf.InverseLerp(mm.m_minZoom, Mathf.Max(mm.m_minZoom + 0.001f, mm.m_showNamesZoom), mm.LargeZoom) : 0f;
        // Icons end up at most 22% smaller. With a pin scale setting of 1 and zoomed at 0.5, the
        // scale is 1 × lerp(1, 0.78, 0.5) = 0.89.
        _iconScale = Plugin.MapPinScale.Value * Mathf.Lerp(1f, 0.78f, zoomed);
        _labelScale = Plugin.MapNameScale.Value * Mathf.Lerp(1f, 0.7f, names);
        // All counters start from zero each pass.
        for (int t = 0; t < Counts.Length; ++t) Counts[t] = 0;
        for (int k = 0; k < KindCounts.Length; ++k) KindCounts[k] = 0;
        SharedCount = 0; Bounties = 0; Treasures = 0;
        Dead.Clear(); Live.Clear(); QuestAt.Clear();
        // The first pass only gathers the live pins and quest positions; UIs are touched in the
        // second pass.
        for (int i = 0; i < pins.Count; ++i)
        {
            Live.Add(pins[i]);
            int q = (int)pins[i].m_type;
            if (q >= 100) QuestAt.Add(KeyOf(pins[i].m_pos));
            if (q == 800) Bounties++; else if (q == 801) Treasures++;
        }
        // Freed pins are collected first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        foreach (var kv in Uis) if (!Live.Contains(kv.Key)) Dead.Add(kv.Key);
        for (int i = 0; i < Dead.Count; ++i) Uis.Remove(Dead[i]);

        for (int i = 0; i < pins.Count; ++i)
        {
            var pin = pins[i];
            if (Artisan.On) Artisan.Adopt(pin);
            int tt = (int)pin.m_type;
            // Type numbers outside 0..31 are not counted.
            if (tt >= 0 && tt < Counts.Length) Counts[tt]++;
            if (pin.m_type == Minimap.PinType.Icon3)
            {
                int kk = Kind(pin);
                KindCounts[kk]++;
                // && binds tighter than ||, so a pin hides when its kind is filtered out, or when
                // shared pins are hidden and this one has an owner.
                Hide(pin, KindHidden[kk] || _sharedHidden && pin.m_ownerID != 0);
            }
            if (pin.m_ownerID != 0) SharedCount++;
            var el = pin.m_uiElement;
            bool isSmall = el != null && el.parent == small;
            // Pins with no element, or an element under neither root, get no marker. A cached UI
            // built for a different element is dropped so it is not reused.
            if (el == null || el.parent != root && !isSmall) { if (Uis.TryGetValue(pin, out var stale) && stale.El != el) Uis.Remove(pin); continue; }
            int kind = KindOf(pin.m_type);
            // Event areas get the disc sprite and no PinUi.
            if (pin.m_type == Minimap.PinType.EventArea) { Area(pin, QuestAt.Contains(KeyOf(pin.m_pos))); continue; }
            if (kind < 0) continue;
            // A new UI is built when there is none or when the game has given the pin a new
            // element.
            if (!Uis.TryGetValue(pin, out var ui) || ui.El != el) { ui = new PinUi { El = el, Small = isSmall }; Build(ui, kind, isSmall); Uis[pin] = ui; }
            else if (ui.Kind != kind) // this element was built for another kind
            {
                // The old marker's objects are destroyed before rebuilding, since they sit under
                // the same element.
                if (ui.Root) UnityEngine.Object.Destroy(ui.Root.gameObject);
                if (ui.Strike) UnityEngine.Object.Destroy(ui.Strike.gameObject);
                ui = new PinUi { El = el, Small = isSmall };
                Build(ui, kind, isSmall);
                Uis[pin] = ui;
            }
            // The game's icon is switched off because the marker draws its own.
            if (pin.m_iconElement && pin.m_iconElement.enabled) pin.m_iconElement.enabled = false;
            // The game's check mark graphics, inactive children included, are turned off once per
            // UI; the Strike bar takes their place.
            if (!ui.CheckedMuted && pin.m_checkedElement) { ui.CheckedMuted = true; foreach (var img in pin.m_checkedElement.GetComponentsInChildren<Graphic>(true)) img.enabled = false; }

            bool shared = pin.m_ownerID != 0;
            // Only Icon3 pins carry a custom icon id.
            int custom = pin.m_type == Minimap.PinType.Icon3 ? CustomOf(pin.m_pos) : 0;
            string kindIcon = IconFor(pin.m_type, custom);
            // Pings only animate their ring; they have no icon, tint or strike.
            if (kind == 4) Ping(ui);
            else
            {
                // The sprite is refreshed when the icon name changes or, for stock icons, when the
                // game swaps the pin's own sprite.
                if (ui.IconName != kindIcon || kindIcon == null && ui.IconSprite != pin.m_icon)
                {
                    ui.IconName = kindIcon;
                    ui.IconSprite = kindIcon == null ? pin.m_icon : Icons.Get(kindIcon);
                    ui.Icon.sprite = ui.IconSprite;
                }
                int color = ColorOf(pin.m_pos);
                // Uses the same rule as Tint: the player's swatch, white for stock icons, and the
                // kind's colour otherwise.
                var tint = color > 0 ? PinColors[color] : kindIcon == null ? Color.white : KindColor(pin.m_type);
                if (ui.IconColor != tint) { ui.IconColor = tint; ui.Icon.color = tint; }
                // Only the plate look builds an Edge.
                if (ui.Edge)
                {
                    var e = EdgeOf(kind, color);
                    if (ui.EdgeColor != e) { ui.EdgeColor = e; ui.Edge.color = e; }
                }
                // Repainted on the first pass and whenever the checked or shared state changes.
                if (ui.Checked != pin.m_checked || ui.Shared != shared || !ui.Painted)
                { ui.Painted = true; ui.Checked = pin.m_checked; ui.Shared = shared; ui.Alpha = pin.m_checked ? 0.55f : shared ? 0.75f : 1f;
                  // While a pin is merging or merged, its group alpha and strike belong to
                  // TickMoves, so only the cached Alpha changes here.
                  if (ui.Merge <= 0) { ui.Group.alpha = ui.Alpha; ui.Strike.gameObject.SetActive(pin.m_checked); } }
            }
            // The small map keeps its built size and labels; the scale of a merging pin is driven
            // by TickMoves.
            if (!isSmall && ui.Merge <= 0)
            {
                // The threshold avoids writing the transform every refresh when the scale has not
                // really changed.
                if (Mathf.Abs(ui.Scale - _iconScale) > 0.004f) { ui.Scale = _iconScale; ui.Root.localScale = new Vector3(_iconScale, _iconScale, 1); }
                Label(pin, ui, kind);
            }
        }
        // Grouping runs after every UI exists, so freshly built markers can be snapped into place.
        Group(pins, root, open);
    }

    static void Build(PinUi ui, int kind, bool small)
    {
        bool plate = _look == Plugin.PinLook.Plate;
        // Sizes match the disc sprites: on the small map 26 for a boss and 20 otherwise, on the
        // large map 40 for a boss and 32 otherwise.
        float px = small ? kind == 1 ? ClusterPx : 20 : kind == 1 ? RideRadius : 32;
        ui.Kind = kind;
        // Fresh UIs are snapped straight to their grouped or ungrouped state by Group instead of
        // animating.
        ui.Fresh = true;
        Fresh.Add(ui);
        ui.Root = Ui.Center(ui.El, "sl", 0, 0, px, px);
        ui.Group = ui.Root.gameObject.AddComponent<CanvasGroup>();
        ui.Group.blocksRaycasts = false;
        ui.Group.interactable = false; // a marker is drawn over its pin, never between it and the cursor
        // A ping gets two rings and a dot but no Icon or Strike, which is why Sync sends kind 4
        // down a separate path.
        if (kind == 4)
        {
            var r1 = small ? Styles.PingRingSmall : Styles.PingRing;
            var r2 = small ? Styles.PingRing2Small : Styles.PingRing2;
            float d1 = small ? 36 : 60, d2 = small ? 20 : 32;
            // The size adds the style's Pad on each side of the diameter.
            ui.Ring = Ui.Img(Ui.Center(ui.Root, "r1", 0, 0, d1 + r1.Pad * 2, d1 + r1.Pad * 2), small ? _ringS : _ring, Color.white);
            ui.Ring2 = Ui.Img(Ui.Center(ui.Root, "r2", 0, 0, d2 + r2.Pad * 2, d2 + r2.Pad * 2), small ? _ring2S : _ring2, Color.white);
            ui.Dot = Ui.Img(Ui.Center(ui.Root, "d", 0, 0, small ? 4 : 6, small ? 4 : 6), _dotSprite, Color.white);
            return;
        }
        float icon;
        if (plate)
        {
            bool boss = kind == 1;
            // Picks the disc and outline sprite, and the style whose Pad sizes the image, by map
            // size and whether the pin is a boss.
            var fs = small ? boss ? _fillBossS : _fillS : boss ? _fillBoss : _fill;
            var es = small ? boss ? _edgeBossS : _edgeS : boss ? _edgeBoss : _edge;
            var fb = small ? boss ? FillBossStyleS : FillStyleS : boss ? FillBossStyle : FillStyle;
            var eb = small ? boss ? EdgeBossStyleS : EdgeStyleS : boss ? EdgeBossStyle : EdgeStyle;
            ui.Bg = Ui.Img(Ui.Center(ui.Root, "bg", 0, 0, px + fb.Pad * 2, px + fb.Pad * 2), fs, Color.white);
            ui.Edge = Ui.Img(Ui.Center(ui.Root, "edge", 0, 0, px + eb.Pad * 2, px + eb.Pad * 2), es, Color.white);
            // Icon sizes on the plate: 14 or 11 on the small map, 22 or 17 on the large, boss
            // first.
            icon = small ? boss ? 14 : 11 : boss ? 22 : 17;
        }
        else
        {
            // The halo look draws a radial shade 1.25 times the disc size on the small map and
            // 1.35 times on the large.
            float h = px * (small ? 1.25f : 1.35f);
            ui.Bg = Ui.Img(Ui.Center(ui.Root, "halo", 0, 0, h, h), _halo, Color.white);
            icon = small ? kind == 1 ? 18 : 15 : kind == 1 ? 30 : 24;
        }
        // No sprite yet; Sync assigns it on the first pass.
        ui.Icon = Ui.Icon(ui.Root, "i", null, Color.white, 0.5f, 0.5f, 0, 0, icon);
        ui.Icon.preserveAspect = true;
        // Starting at white means Sync writes the first real tint.
        ui.IconColor = Color.white; ui.EdgeColor = Color.white;
        // A thin bar 8 pixels wider than the disc, turned 45°. It sits under the element rather
        // than Root, so it is unaffected by the merge fade and scale, and TickMoves toggles it
        // instead.
        var sx = Ui.Center(ui.El, "x", 0, 0, px + 8, 2);
        sx.localRotation = Quaternion.Euler(0, 0, 45);
        ui.Strike = Ui.Img(sx, null, Palette.Hex(0xD06A5A));
        // Stays hidden until the pin is checked.
        sx.gameObject.SetActive(false);
    }

    static void Label(Minimap.PinData pin, PinUi ui, int kind)
    {
        var nd = pin.m_NamePinData;
        // A pin without a name text gets no label changes.
        if (nd == null || nd.PinNameText == null) return;
        var t = nd.PinNameText;

        // The full restyle runs once per text object, tracked by reference, and again if the game
        // replaces it.
        if (!ReferenceEquals(ui.Name, t))
        {
            ui.Name = t;
            var st = kind == 1 ? TextStyles.PinLabelBoss : TextStyles.PinLabel;
            // Auto-sizing is switched off because the size is set explicitly below.
            t.enableAutoSizing = false;
            t.font = st.Font;
            if (st.Material != null) t.fontSharedMaterial = st.Material;
            t.fontSize = st.Size;
            t.characterSpacing = st.Spacing;
            t.color = st.Color;
            t.alignment = TextAlignmentOptions.Top;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow; // wider than its pin is drawn over the map, not clipped
            t.raycastTarget = false;
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 1); // hangs below its point rather than floating over it
            // A 300-wide box twice the font height, so names wider than the pin still have room.
            rt.sizeDelta = new Vector2(300, st.Size * 2);
            bool plate = _look == Plugin.PinLook.Plate;
            // Distance below the pin centre: 34 for a ping; 24 (plate) or 19 (halo) for a boss; 20
            // or 15 for the rest.
            ui.LabelY = kind == 4 ? 34f : kind == 1 ? plate ? 24f : 19f : plate ? 20f : 15f;
            // -1 forces the size and position update below on this first pass.
            ui.LabelSize = -1;

            // A ping's label names who sent it, without anything after the last ": ".
            if (kind == 4)
            {
                string raw = pin.m_name;
                // The name is cut at the last ": " only when it appears after the first character.
                int colon = raw.LastIndexOf(": ", StringComparison.Ordinal);
                if (colon > 0) raw = raw.Substring(0, colon);
                string who = Localization.instance.Localize(raw);
                t.text = Loc.PinPing + " · " + who;
            }
        }
        // The style's font size times the label scale.
        float inras = (kind == 1 ? TextStyles.PinLabelBoss : TextStyles.PinLabel).Size * _labelScale;
        // Negative because y points up; the gap grows and shrinks with the icon. For example, an
        // ordinary plate pin (LabelY 20) at icon scale 0.89 sits 17.8 below.
        float dist = -ui.LabelY * _iconScale;
        // Writes only when the size or offset has moved by more than 0.05.
        if (Mathf.Abs(inras - ui.LabelSize) > 0.05f || Mathf.Abs(ui.LabelAt - dist) > 0.05f)
        {
            ui.LabelSize = inras;
            ui.LabelAt = dist;
            if (t.enableAutoSizing) t.enableAutoSizing = false;
            t.fontSize = inras;
            t.rectTransform.anchoredPosition = new Vector2(0, dist);
        }
        // Names are always upper case, with a strikethrough once checked.
        var style = (pin.m_checked ? FontStyles.Strikethrough : FontStyles.Normal) | FontStyles.UpperCase;
        if (t.fontStyle != style) t.fontStyle = style;
        var c = kind == 1 ? TextStyles.PinLabelBoss.Color : TextStyles.PinLabel.Color;
        // Alpha follows the same rule as the icon: 0.55 checked, 0.75 shared, 1 otherwise.
        c.a = pin.m_checked ? 0.55f : pin.m_ownerID != 0 ? 0.75f : 1f;
        if (t.color != c) t.color = c;
        // Ping labels are forced visible.
        if (kind == 4 && nd.PinNameGameObject && !nd.PinNameGameObject.activeSelf) nd.PinNameGameObject.SetActive(true);
    }

    // Pins that sit within a few pixels of each other on the open map fold into one counted marker.
    static int _clusters;
    /// <summary>
    /// The earliest unscaled time Declutter may recompute; 0 makes the next call run at once.
    /// </summary>
    static float _mutedNext;
    static Sprite _clFill, _clEdge, _clGlow;
    /// <summary>
    /// A full-size container under the large pin root that holds every cluster marker.
    /// </summary>
    static RectTransform _clRoot;
    /// <summary>
    /// Cached by ClusterUnder; cleared when the container is rebuilt.
    /// </summary>
    static Canvas _clCanvas;
    /// <summary>
    /// The pin Flash is playing, with the elapsed time; -1 means idle.
    /// </summary>
    static Minimap.PinData _flash;
    static float _flashT = -1f;
    /// <summary>
    /// Set when a split ends, so TickMoves asks for pins again once every glide has finished.
    /// </summary>
    static bool _splitDone;
    /// <summary>
    /// The next game time at which Animate rescans the pin list.
    /// </summary>
    static float _animScan;

    /// <summary>
    /// The cluster disc and its outline; the outline is white so Show can tint it.
    /// </summary>
    static readonly BoxStyle ClFillStyle = new BoxStyle(17, Palette.Rgba(0x12, 0x0E, 0x0B, 0.92f), Palette.Clear, 0).With(new[] { Shadow.Drop(0, 2, 8, Palette.Black60) });
    static readonly BoxStyle ClEdgeStyle = new(17, Palette.Clear, Color.white, 1.5f);
    /// <summary>
    /// Reused Cluster objects; only the first _clusters entries are valid after a pass.
    /// </summary>
    static readonly List<Cluster> Pool = new(16);
    /// <summary>
    /// Labels Declutter switched off, kept so Unmute can turn them back on.
    /// </summary>
    static readonly List<TMP_Text> Muted = new(32);
    static readonly List<Vector4> Taken = new(64); // x, y, half-width, half-height
    /// <summary>
    /// Grid cell key to the index of the cluster seeded in that cell, rebuilt every Group.
    /// </summary>
    static readonly Dictionary<long, int> Cells = new(128);
    /// <summary>
    /// Pins folded into a cluster on this pass.
    /// </summary>
    static readonly HashSet<Minimap.PinData> Grouped = new();
    /// <summary>
    /// The same pins in list order, kept for Tick's per-frame label hiding and for Unhide.
    /// </summary>
    static readonly List<Minimap.PinData> GroupedList = new(64);
    /// <summary>
    /// Each grouped pin's cluster centre in map pixels.
    /// </summary>
    static readonly Dictionary<Minimap.PinData, Vector2> Centers = new(64);
    /// <summary>
    /// Pins whose merge or split glide is still running.
    /// </summary>
    static readonly List<Minimap.PinData> Moving = new(32);
    /// <summary>
    /// Every marker ever made; a marker that has fully popped out is reused.
    /// </summary>
    static readonly List<Marker> Markers = new(16);
    /// <summary>
    /// The marker of each cluster keyed by its first pin, for this pass and the previous one. They
    /// swap after each Group, so a cluster with the same first pin keeps its marker and pop state.
    /// </summary>
    static Dictionary<Minimap.PinData, Marker> _bySeed = new(16);
    static Dictionary<Minimap.PinData, Marker> _nextSeed = new(16);
    /// <summary>
    /// UIs built since the last Group, cleared at the end of it.
    /// </summary>
    static readonly List<PinUi> Fresh = new(32);
    /// <summary>
    /// Pins the game flags to animate, and event areas to pulse, refreshed by Animate's scan.
    /// </summary>
    static readonly List<Minimap.PinData> Anim = new(4);
    static readonly List<Minimap.PinData> Areas = new(2);

    public static int ClusterCount => _clusters;
    /// <summary>
    /// Out-of-range indexes return null.
    /// </summary>
    public static Cluster ClusterAt(int i) => i < 0 || i >= _clusters ? null : Pool[i];

    public static bool IsAuto(Minimap.PinType type) => type == Ore || type == Dungeon;
    public static bool IsGrouped(Minimap.PinData pin) => Grouped.Contains(pin);

    /// <summary>
    /// True while any merge or split glide is in progress.
    /// </summary>
    public static bool Animating => Moving.Count > 0;

    static bool Groupable(Minimap.PinData pin, RectTransform root)
    {
        var el = pin.m_uiElement;
        // Only large-map pins that are visible count; Hide shrinks a hidden pin to scale zero.
        if (el == null || el.parent != root || el.localScale.x <= 0) return false;
        var t = pin.m_type;
        if (t == Minimap.PinType.Shout || t is Minimap.PinType.Player or Minimap.PinType.RandomEvent
            or Minimap.PinType.Ping or Minimap.PinType.EventArea) return false;
        // Vehicles, the LiveMarks types and the ship being steered are never grouped.
        return pin.m_type != Vehicle && !LiveMarks.Is(pin.m_type) && !ReferenceEquals(pin, Riding);
    }

    static void Group(List<Minimap.PinData> pins, RectTransform root, bool open)
    {
        var mm = Minimap.instance;
        // Clustering runs only on the open map with the setting on, MapView enabled and the zoom
        // past 1.2 times the minimum; otherwise every pin ends up ungrouped below.
        bool on = open && Plugin.MapClusters.Value && MapView.Enabled && mm && mm.LargeZoom > mm.m_minZoom * 1.2f;
        _clusters = 0;
        Cells.Clear();
        Grouped.Clear();
        Centers.Clear();
        if (on)
        {
            // The cell size equals the reach, so any pin within reach of a seed lies at most one
            // cell away, hence the 3 by 3 search. At icon scale 1, cells are 26 pixels and a pin
            // at (60, 10) falls in cell (2, 0).
            float cell = ClusterPx * _iconScale;
            float reach = cell * cell;
            for (int i = 0; i < pins.Count; ++i)
            {
                var pin = pins[i];
                if (!Groupable(pin, root)) continue;
                Vector2 at = pin.m_uiElement.anchoredPosition;
                int cx = Mathf.FloorToInt(at.x / cell), cy = Mathf.FloorToInt(at.y / cell);
                int found = -1;
                for (int dx = -1; dx <= 1 && found < 0; ++dx)
                    for (int dy = -1; dy <= 1; ++dy)
                        if (Cells.TryGetValue(CellKey(cx + dx, cy + dy), out int idx) && (Pool[idx].Seed - at).sqrMagnitude < reach) { found = idx; break; }
                int color = ColorOf(pin.m_pos);
                if (found < 0)
                {
                    // With no seed nearby this pin starts a new cluster, and only its own cell is
                    // recorded.
                    found = Take();
                    var fresh = Pool[found];
                    fresh.Seed = at;
                    fresh.Sum = Vector2.zero;
                    fresh.World = Vector3.zero;
                    fresh.Color = color;
                    fresh.Mark = null;
                    fresh.Pins.Clear();
                    Cells[CellKey(cx, cy)] = found;
                }
                var c = Pool[found];
                // Pins of different colours leave the cluster at 0, which draws the gold outline.
                if (c.Color != color) c.Color = 0;
                c.Pins.Add(pin);
                c.Sum += at;
                c.World += pin.m_pos;
            }
        }
        EnsureRoot(root);
        _nextSeed.Clear();
        // Clusters with two or more pins are packed to the front of Pool, so ClusterAt's indexes
        // match _clusters.
        int kept = 0;
        for (int i = 0; i < _clusters; ++i)
        {
            var c = Pool[i];
            // A single pin is not a cluster and stays ungrouped.
            if (c.Pins.Count < 2) continue;
            if (i != kept) { Pool[i] = Pool[kept]; Pool[kept] = c; }
            var seed = c.Pins[0];
            if (_bySeed.TryGetValue(seed, out var m)) _bySeed.Remove(seed);
            else { m = FreeMarker(); m.Pop = AllFresh(c) ? 1f : 0f; }
            m.Out = false;
            c.Mark = m;
            _nextSeed[seed] = m;
            Vector2 center = c.Sum / c.Pins.Count;
            for (int j = 0; j < c.Pins.Count; ++j) { Grouped.Add(c.Pins[j]); Centers[c.Pins[j]] = center; }
            Show(c, m);
            kept++;
        }
        // Markers whose seed pin no longer leads a cluster pop out.
        foreach (var kv in _bySeed) kv.Value.Out = true;
        (_bySeed, _nextSeed) = (_nextSeed, _bySeed);
        // From here on only the kept clusters count.
        _clusters = kept;

        GroupedList.Clear();
        for (int i = 0; i < pins.Count; ++i)
        {
            var pin = pins[i];
            var el = pin.m_uiElement;
            if (el == null || el.parent != root) continue;
            bool grouped = Grouped.Contains(pin);
            if (grouped) GroupedList.Add(pin);
            var nd = pin.m_NamePinData;
            bool has = Uis.TryGetValue(pin, out var ui);
            // Stamps grouped pins, so labels stay hidden for 0.4 seconds after a split.
            if (grouped && has) ui.HiddenAt = Time.unscaledTime;
            bool recent = has && Time.unscaledTime - ui.HiddenAt < 0.4f;
            if ((grouped || recent) && nd != null && nd.PinNameGameObject && nd.PinNameGameObject.activeSelf) nd.PinNameGameObject.SetActive(false);
            // Pins with no UI, pings and destroyed markers simply have their element shown or
            // hidden, without animation.
            if (!has || ui.Kind == 4 || !ui.Root)
            {
                if (el.gameObject.activeSelf == grouped) el.gameObject.SetActive(!grouped);
                continue;
            }
            float goal = grouped ? 1f : 0f;
            // The offset from the pin to its cluster centre, which the merge glides along.
            if (grouped && Centers.TryGetValue(pin, out var to)) ui.To = to - el.anchoredPosition;
            // Fresh UIs jump straight to their state instead of gliding.
            if (ui.Fresh)
            {
                ui.Merge = goal;
                ui.Goal = goal;
                if (el.gameObject.activeSelf == grouped) el.gameObject.SetActive(!grouped);
            }
            else if (ui.Goal != goal)
            {
                // A change of goal starts a glide; a splitting pin's element is shown again first
                // so it can glide out.
                ui.Goal = goal;
                if (!grouped && !el.gameObject.activeSelf) el.gameObject.SetActive(true);
                if (!Moving.Contains(pin)) Moving.Add(pin);
            }
            else if (ui.Merge == goal && el.gameObject.activeSelf == grouped) el.gameObject.SetActive(!grouped);
        }
        // Nothing is fresh any more once this pass has placed it.
        for (int i = 0; i < Fresh.Count; ++i) Fresh[i].Fresh = false;
        Fresh.Clear();
        // Keeping the cluster container last draws markers above the pins.
        if (_clRoot && _clRoot.GetSiblingIndex() != _clRoot.parent.childCount - 1) _clRoot.SetAsLastSibling();
        Declutter(pins, open);
    }

    // Labels that would overlap an earlier one are switched off; the player's own pins claim their space before ore and
    // dungeon pins. Rechecked a few times a second.
    static void Declutter(List<Minimap.PinData> pins, bool open)
    {
        // With the option off or the map closed, every muted label is turned back on.
        if (!open || !Plugin.MapNameOverlap.Value || !MapView.Enabled)
        {
            if (Muted.Count > 0) Unmute();
            return;
        }
        float now = Time.unscaledTime;
        // Recomputed at most five times a second.
        if (now < _mutedNext) return;
        _mutedNext = now + 0.2f;
        // Each pass starts with every label back on.
        Unmute();
        Taken.Clear();
        // Pass 0 places the player's pins and pass 1 the ore and dungeon pins, so the player's
        // pins claim their space first. Once 240 boxes are placed, the remaining labels are left
        // as they are.
        for (int pass = 0; pass < 2; ++pass)
            for (int i = 0; i < pins.Count && Taken.Count < 240; ++i)
            {
                var pin = pins[i];
                // Grouped pins are skipped; their labels are already hidden.
                if (IsAuto(pin.m_type) != (pass == 1) || Grouped.Contains(pin)) continue;
                var nd = pin.m_NamePinData;
                if (nd == null || !nd.PinNameGameObject || !nd.PinNameGameObject.activeInHierarchy || !nd.PinNameText || !nd.PinNameText.enabled) continue;
                var t = nd.PinNameText;
                if (t.text.Length == 0) continue;
                Bounds b = t.textBounds;
                Vector3 c = t.rectTransform.TransformPoint(b.center);
                Vector3 s = t.rectTransform.lossyScale;
                // Half extents of the drawn text in world units, padded by 1.5 and 1.
                float hw = b.extents.x * s.x + 1.5f, hh = b.extents.y * s.y + 1f;
                bool hit = false;
                for (int j = 0; j < Taken.Count; ++j)
                {
                    var o = Taken[j];
                    // Boxes overlap when the centres are closer than the summed half extents on
                    // both axes.
                    if (Mathf.Abs(c.x - o.x) < hw + o.z && Mathf.Abs(c.y - o.y) < hh + o.w) { hit = true; break; }
                }
                if (hit) { t.enabled = false; Muted.Add(t); }
                else Taken.Add(new Vector4(c.x, c.y, hw, hh));
            }
    }

    static void Unmute()
    {
        // Labels destroyed since muting fail Unity's null check and are skipped.
        for (int i = 0; i < Muted.Count; ++i)
            if (Muted[i]) Muted[i].enabled = true;
        Muted.Clear();
    }

    /// <summary>
    /// True only when every pin in the cluster has a UI built this pass.
    /// </summary>
    static bool AllFresh(Cluster c)
    {
        for (int i = 0; i < c.Pins.Count; ++i)
            if (!Uis.TryGetValue(c.Pins[i], out var ui) || !ui.Fresh) return false;
        return true;
    }

    /// <summary>
    /// Packed the same way as KeyOf, so negative cells do not collide through sign extension.
    /// </summary>
    static long CellKey(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// The pool grows only when every existing Cluster is in use.
    /// </summary>
    static int Take()
    {
        if (_clusters >= Pool.Count) Pool.Add(new Cluster());
        return _clusters++;
    }

    static void EnsureRoot(RectTransform root)
    {
        // Kept while it still hangs under the same pin root.
        if (_clRoot != null && _clRoot.parent == root) return;
        // A new root means the old markers go away, and the seed map is forgotten with them.
        if (_clRoot != null) UnityEngine.Object.Destroy(_clRoot.gameObject);
        Markers.Clear(); _bySeed.Clear();
        _clRoot = Ui.Node(root, "LanlaNia_Clusters");
        _clRoot.anchorMin = Vector2.zero; _clRoot.anchorMax = Vector2.one;
        _clRoot.offsetMin = _clRoot.offsetMax = Vector2.zero;
        // The canvas is looked up again for the new container.
        _clCanvas = null;
    }

    static Marker FreeMarker()
    {
        for (int i = 0; i < Markers.Count; ++i)
        {
            var old = Markers[i];
            // An inactive marker has finished popping out and can be reused.
            if (old.Root && !old.Root.gameObject.activeSelf) return old;
        }
        var f = ClFillStyle;
        var e = ClEdgeStyle;
        var m = new Marker();
        m.Root = Ui.Center(_clRoot, "cl", 0, 0, 34, 34);
        m.Group = m.Root.gameObject.AddComponent<CanvasGroup>();
        m.Group.blocksRaycasts = false;
        m.Group.interactable = false;
        // A 58-pixel soft glow behind the 34-pixel disc.
        Ui.Img(Ui.Center(m.Root, "glow", 0, 0, 58, 58), _clGlow, Color.white);
        Ui.Img(Ui.Center(m.Root, "bg", 0, 0, 34 + f.Pad * 2, 34 + f.Pad * 2), _clFill, Color.white);
        m.Edge = Ui.Img(Ui.Center(m.Root, "edge", 0, 0, 34 + e.Pad * 2, 34 + e.Pad * 2), _clEdge, Palette.Gold);
        var cs = TextStyles.ClusterCount;
        m.Count = Ui.Text(Ui.Stretch(m.Root, "n", 0), cs, TextAlignmentOptions.Center);
        m.Count.textWrappingMode = TextWrappingModes.NoWrap;
        m.EdgeColor = Palette.Gold;
        Markers.Add(m);
        return m;
    }

    static void Show(Cluster c, Marker m)
    {
        var first = c.Pins[0].m_uiElement;
        var el = m.Root;
        // Copies the first pin's anchors so the anchored position is measured in the same space as
        // the pins.
        if (el.anchorMin != first.anchorMin || el.anchorMax != first.anchorMax)
        {
            el.anchorMin = first.anchorMin; el.anchorMax = first.anchorMax;
        }
        // The marker sits at the mean of its pins' map positions.
        el.anchoredPosition = c.Sum / c.Pins.Count;
        // World is divided in place, so it holds the mean world position only after Show runs once
        // on this pass.
        c.World /= c.Pins.Count;
        // Smoothstep of the pop value: a Pop of 0.25 gives 0.156, and 0.5 gives 0.5.
        float e = m.Pop * m.Pop * (3 - 2 * m.Pop);
        // Grows from 55% to full icon scale as it pops in.
        float scale = _iconScale * (0.55f + 0.45f * e);
        if (el.localScale.x != scale) el.localScale = new Vector3(scale, scale, 1);
        if (m.Group.alpha != e) m.Group.alpha = e;
        if (m.Shown != c.Pins.Count) { m.Shown = c.Pins.Count; m.Count.SetText("{0}", (float)c.Pins.Count); } // raw float: no boxing
        // Gold when the pins have no shared colour.
        var swatch = c.Color > 0 ? PinColors[c.Color] : Palette.Gold;
        if (m.EdgeColor != swatch) { m.EdgeColor = swatch; m.Edge.color = swatch; }
        if (!el.gameObject.activeSelf) el.gameObject.SetActive(true);
    }

    static void TickMoves()
    {
        float dt = Time.unscaledDeltaTime;

        // The merge: every grouped pin glides into its cluster's centre while its own label fades out.
        if (Moving.Count > 0)
        {
            float ms = dt / MergeTime;
            // Walks backwards so finished pins can be removed in place.
            for (int i = Moving.Count - 1; i >= 0; --i)
            {
                var pin = Moving[i];
                // Pins whose UI or element is gone are dropped from the glide.
                if (!Uis.TryGetValue(pin, out var ui) || !ui.Root || !ui.El) { Moving.RemoveAt(i); continue; }
                ui.Merge = Mathf.MoveTowards(ui.Merge, ui.Goal, ms);
                // Smoothstep easing of the merge progress.
                float e = ui.Merge * ui.Merge * (3 - 2 * ui.Merge);
                // A fully merged pin shrinks to 55% while sliding to the centre.
                float scale = _iconScale * (1f - 0.45f * e);
                ui.Root.anchoredPosition = ui.To * e;
                ui.Root.localScale = new Vector3(scale, scale, 1);
                // -1 makes the next Sync restore the scale.
                ui.Scale = -1;
                ui.Group.alpha = ui.Alpha * (1f - e);
                // The strike shows only on a checked pin at rest.
                if (ui.Strike && ui.Strike.gameObject.activeSelf != (ui.Checked && e < 0.01f)) ui.Strike.gameObject.SetActive(ui.Checked && e < 0.01f);
                var nd = pin.m_NamePinData;
                if (e > 0 && nd != null && nd.PinNameGameObject && nd.PinNameGameObject.activeSelf) nd.PinNameGameObject.SetActive(false);
                if (ui.Merge != ui.Goal) continue;
                Moving.RemoveAt(i);
                // A finished merge hides the whole element; its marker stands in for it.
                if (ui.Goal >= 1) ui.El.gameObject.SetActive(false);
                else
                {
                    // A finished split puts the marker back at rest over its pin.
                    ui.Root.anchoredPosition = Vector2.zero;
                    ui.Root.localScale = new Vector3(_iconScale, _iconScale, 1);
                    ui.Scale = _iconScale;
                    ui.Group.alpha = ui.Alpha;
                    _splitDone = true;
                }
            }
        }

        // Cluster markers pop in and out.
        float step = dt / PopTime;
        // Active markers ease toward fully shown, or toward nothing once marked out.
        for (int i = 0; i < Markers.Count; ++i)
        {
            var m = Markers[i];
            if (!m.Root || !m.Root.gameObject.activeSelf) continue;
            float target = m.Out ? 0 : 1;
            if (m.Pop == target) continue;
            m.Pop = Mathf.MoveTowards(m.Pop, target, step);
            float e = m.Pop * m.Pop * (3 - 2 * m.Pop);
            float scale = _iconScale * (0.55f + 0.45f * e);
            m.Group.alpha = e;
            m.Root.localScale = new Vector3(scale, scale, 1);
            // A fully popped-out marker is deactivated and becomes free for FreeMarker.
            if (m.Out && m.Pop <= 0) m.Root.gameObject.SetActive(false);
        }

        // Once every split pin is back in place, the pins are asked for again.
        if (_splitDone && Moving.Count == 0)
        {
            // Pins are requested once, after the last split glide ends.
            _splitDone = false;
            var mm = Minimap.instance;
            if (mm) MapView.RequestPins(mm);
        }
    }

    // Which pile the pointer holds, as the index ClusterAt takes — or -1 over plain map.
    public static int ClusterUnder(Vector2 screen)
    {
        if (_clusters == 0 || _clRoot == null) return -1;
        if (_clCanvas == null) _clCanvas = _clRoot.GetComponentInParent<Canvas>();
        // Overlay canvases take a null camera in RectTransformUtility.
        var cam = _clCanvas == null || _clCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _clCanvas.worldCamera;
        int best = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < _clusters; ++i)
        {
            var root = Pool[i].Root;
            Vector2 c = RectTransformUtility.WorldToScreenPoint(cam, root.position);
            // The hit radius is the screen distance to a point 20 local units right of the centre,
            // so it follows the marker's scale.
            float r = (RectTransformUtility.WorldToScreenPoint(cam, root.TransformPoint(new Vector3(20, 0, 0))) - c).magnitude;
            float d = (screen - c).sqrMagnitude;
            // The nearest marker whose circle holds the pointer wins.
            if (d <= r * r && d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    public static void HideShared(Minimap mm, bool hide)
    {
        _sharedHidden = hide;
        var pins = Pins.Invoke(mm);
        for (int i = 0; i < pins.Count; ++i)
        {
            var p = pins[i];
            bool shared = p.m_ownerID != 0, custom = p.m_type == Minimap.PinType.Icon3;
            // Icon3 pins also keep their kind filter; pins that are neither shared nor Icon3 are
            // left untouched.
            if (shared || custom) Hide(p, hide && shared || custom && KindHidden[Kind(p)]);
        }
    }

    public static int Kind(Minimap.PinData pin)
    {
        int c = CustomOf(pin.m_pos);
        // CustomOf yields 0 or a stored 1..4; the range check keeps the result inside KindCounts.
        return c >= 0 && c < KindCounts.Length ? c : 0;
    }

    public static void Blink(Minimap.PinData pin, float k)
    {
        // Ignored while a pin is merging or merged, so it does not fight TickMoves over the alpha.
        if (pin == null || !Uis.TryGetValue(pin, out var ui) || !ui.Group || ui.Merge > 0) return;
        float a = ui.Alpha * k;
        if (ui.Group.alpha != a) ui.Group.alpha = a;
    }

    public static void Flash(Minimap.PinData pin)
    {
        // Tick plays the flash from here.
        _flash = pin;
        _flashT = 0f;
    }

    // The vehicle pin of the ship the player steers, hidden while they ride it.
    public static Minimap.PinData Riding { get; private set; }

    static void Hide(Minimap.PinData pin, bool hide)
    {
        // Hides by scaling to zero rather than deactivating; Groupable reads that scale, and the
        // element's active state stays with the grouping code.
        if (pin == null) return;
        var scale = hide ? Vector3.zero : Vector3.one;
        if (pin.m_uiElement && pin.m_uiElement.localScale != scale) pin.m_uiElement.localScale = scale;
        var nd = pin.m_NamePinData;
        if (nd != null && nd.PinNameRectTransform && nd.PinNameRectTransform.localScale != scale) nd.PinNameRectTransform.localScale = scale;
    }

    public static void Animate(Minimap mm)
    {
        float now = Time.time;
        // The pin list is rescanned twice a second; the pulses below run every call.
        if (now >= _animScan)
        {
            _animScan = now + 0.5f;
            Anim.Clear();
            Areas.Clear();
            var pins = Pins.Invoke(mm);
            var player = Player.m_localPlayer;
            Ship ship = player ? player.GetControlledShip() : null;
            Minimap.PinData nearest = null;
            // Only vehicle pins closer than RideRadius, compared squared, can be the ridden ship.
            float best = RideRadius * RideRadius;
            for (int i = 0; i < pins.Count; ++i)
            {
                var pin = pins[i];
                if (pin.m_animate) Anim.Add(pin);
                if (pin.m_type == Minimap.PinType.EventArea) Areas.Add(pin);
                if (ship && pin.m_type == Vehicle)
                {
                    Vector3 d = pin.m_pos - ship.transform.position;
                    d.y = 0;
                    float sq = d.sqrMagnitude;
                    if (sq < best) { best = sq; nearest = pin; }
                }
            }
            // When the ridden pin changes, the previous one is shown again.
            if (nearest != Riding) { Hide(Riding, false); Riding = nearest; }
        }
        // Reapplied on every call, not only after a scan.
        if (Riding != null) Hide(Riding, true);
        if (Areas.Count > 0)
        {
            // Area alpha swings between 0.6 and 1.0.
            var pulse = new Color(1, 1, 1, 0.8f + 0.2f * Mathf.Sin(now * 1.6f));
            for (int i = 0; i < Areas.Count; ++i)
            {
                var img = Areas[i].m_iconElement;
                // Only areas that carry the generated sprites are pulsed.
                if (img && (img.sprite == _area || img.sprite == _quest)) img.color = pulse;
            }
        }
        if (Anim.Count == 0) return;
        float size = mm.m_mode == Minimap.MapMode.Large ? mm.m_pinSizeLarge : mm.m_pinSizeSmall;
        // Animated pins beat between 0.6 and 1.0 of their normal size.
        float beat = 0.8f + Mathf.Sin(now * 5) * 0.2f;
        for (int i = 0; i < Anim.Count; ++i)
        {
            var el = Anim[i].m_uiElement;
            if (!el) continue;
            float s = (Anim[i].m_doubleSize ? size * 2 : size) * beat;
            el.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s);
            el.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s);
        }
    }

    public static void Tick()
    {
        foreach (var kv in Uis)
        {
            var ui = kv.Value;
            // Pings keep pulsing between refreshes.
            if (ui.Ring != null && ui.El) Ping(ui);
        }
        // Grouped pins' labels are hidden again every frame, not only on Sync.
        for (int i = 0; i < GroupedList.Count; ++i)
        {
            var nd = GroupedList[i].m_NamePinData;
            if (nd != null && nd.PinNameGameObject && nd.PinNameGameObject.activeSelf) nd.PinNameGameObject.SetActive(false);
        }
        TickMoves();
        if (_flashT < 0) return;
        _flashT += Time.unscaledDeltaTime;
        if (_flash == null || !Uis.TryGetValue(_flash, out var flash) || !flash.Root) { _flashT = -1f; return; }
        // The flash lasts 1.4 seconds.
        float p = Mathf.Clamp01(_flashT / 1.4f);
        // One and a half sine waves with a 45% peak that fades linearly to nothing by the end.
        float s = _iconScale * (1 + Mathf.Sin(p * Mathf.PI * 3) * 0.45f * (1 - p));
        flash.Root.localScale = new Vector3(s, s, 1);
        // -1 makes Sync restore the scale if a flash is cut short.
        flash.Scale = -1;
        if (p >= 1)
        {
            // Ends at exactly the current icon scale.
            flash.Root.localScale = new Vector3(_iconScale, _iconScale, 1);
            flash.Scale = _iconScale;
            _flashT = -1f;
            _flash = null;
        }
    }

    /// <summary>
    /// Removing the UI makes the next Sync rebuild the pin's marker from scratch.
    /// </summary>
    public static void Invalidate(Minimap.PinData pin)
    {
        if (!Uis.TryGetValue(pin, out var ui)) return;
        if (ui.Root) UnityEngine.Object.Destroy(ui.Root.gameObject);
        if (ui.Strike) UnityEngine.Object.Destroy(ui.Strike.gameObject);
        Uis.Remove(pin);
    }

    public static void Restore(Minimap mm)
    {
        foreach (var kv in Uis)
        {
            var ui = kv.Value;
            if (ui.Root) UnityEngine.Object.Destroy(ui.Root.gameObject);
            if (ui.Strike) UnityEngine.Object.Destroy(ui.Strike.gameObject);
            var pin = kv.Key;
            // The game's icons come back on once the markers are gone.
            if (pin.m_iconElement) pin.m_iconElement.enabled = true;
        }
        Uis.Clear();
        Unhide();
    }

    public static void Unhide()
    {
        Unmute();
        // Zero lets the next Declutter run at once.
        _mutedNext = 0f;
        for (int i = 0; i < GroupedList.Count; ++i)
        {
            var el = GroupedList[i].m_uiElement;
            if (el && !el.gameObject.activeSelf) el.gameObject.SetActive(true);
        }
        // Pins caught mid-glide are snapped back to rest.
        for (int i = 0; i < Moving.Count; ++i)
        {
            if (Uis.TryGetValue(Moving[i], out var ui) && ui.Root)
            {
                ui.Root.anchoredPosition = Vector2.zero;
                ui.Merge = 0f;
                ui.Goal = 0f;
            }
        }
        GroupedList.Clear();
        Grouped.Clear();
        Moving.Clear();
        Fresh.Clear();
        _bySeed.Clear();
        _clusters = 0;
        // Every marker is hidden; FreeMarker can reuse them later.
        for (int i = 0; i < Markers.Count; ++i)
            if (Markers[i].Root && Markers[i].Root.gameObject.activeSelf) Markers[i].Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// The last state written to each pin's marker, so Sync and the animations write only what
    /// changed.
    /// </summary>
    sealed class PinUi
    {
        /// <summary>
        /// The game element this marker was built on; a different element means a rebuild.
        /// </summary>
        public RectTransform El;
        public RectTransform Root;
        public CanvasGroup Group;
        public Image Bg;
        public Image Edge;
        public Image Icon;
        /// <summary>
        /// Hangs under El rather than Root.
        /// </summary>
        public Image Strike;
        public Image Ring;
        public Image Ring2;
        public Image Dot;
        public Color EdgeColor;
        public Color IconColor;
        public string IconName;
        public Sprite IconSprite;
        /// <summary>
        /// The checked and shared state last painted.
        /// </summary>
        public bool Checked;
        public bool CheckedMuted;
        public bool Shared;
        public TMP_Text Name;
        public bool Small;
        /// <summary>
        /// Unscaled distance of the label below the pin, set when the label is first styled.
        /// </summary>
        public float LabelY;
        /// <summary>
        /// Merge is the progress from 0 (at the pin) to 1 (at the cluster centre), Goal is where it
        /// is heading, and To is the offset to the centre.
        /// </summary>
        public float Merge;
        public float Goal;
        public Vector2 To;
        public bool Fresh;
        public bool Painted;
        /// <summary>
        /// -1 means not built yet.
        /// </summary>
        public int Kind = -1;
        /// <summary>
        /// -1 forces the next Sync to write the scale.
        /// </summary>
        public float Scale = -1f;
        public float LabelSize = -1f;
        public float LabelAt = float.NaN;
        public float Alpha = 1f;
        /// <summary>
        /// Starts far in the past so a pin never counts as recently hidden before it is grouped.
        /// </summary>
        public float HiddenAt = float.NegativeInfinity;
    }

    /// <summary>
    /// One drawn cluster marker, reused across passes by seed pin or once it has popped out.
    /// </summary>
    internal sealed class Marker
    {
        public RectTransform Root;
        public CanvasGroup Group;
        public Image Edge;
        public TextMeshProUGUI Count;
        public Color EdgeColor;
        /// <summary>
        /// 0 hidden to 1 fully shown; Out sends it back toward 0.
        /// </summary>
        public float Pop;
        public bool Out;
        /// <summary>
        /// -1 forces the count text on first show.
        /// </summary>
        public int Shown = -1;
    }

    public sealed class Cluster
    {
        internal Marker Mark;
        /// <summary>
        /// The first pin's map position; later pins are measured against it.
        /// </summary>
        public Vector2 Seed;
        public Vector2 Sum;
        public Vector3 World;
        /// <summary>
        /// The shared colour id, or 0 for mixed or uncoloured pins.
        /// </summary>
        public int Color;
        public RectTransform Root => Mark?.Root;
        public TextMeshProUGUI Count => Mark?.Count;
        public readonly List<Minimap.PinData> Pins = new(8);
    }
}
