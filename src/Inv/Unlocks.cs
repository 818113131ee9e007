using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Inv
{

// ========================================================================
// WHAT THIS DOES
//
// Remembers, per character, what was learned by experience - new recipes, newly buildable pieces,
// materials seen for the first time. The file is keyed by the character's profile file name and
// lives under BepInEx/config.
//
// Pickup entries found in a stored file are dropped on load and the store is marked for rewriting.
// ========================================================================
public static class Unlocks
{
    /// <summary>
    /// Kind and cause-kind values are written to disk as single bytes, so existing numbers must not
    /// change.
    /// </summary>
    public const byte Recipe = 0, Piece = 1, Material = 2, Pickup = 3;
    public const byte ByItem = 0, ByStation = 1;

    // One shared store for all consumers. The player's localized display name is deliberately not a
    // key; it changes with language and is not unique.
    private const int Magic = 0x48554E53, FileVersion = 1;

    public sealed class Entry
    {
        public byte Kind;
        public string Key;
        public string Cause;
        public byte CauseKind;
        public string Station;
        public byte Level;
        public string Tool;
        public int Amount;
        public int Day;
        public short Minute;
        public long Real;
        public int Index;
    }

    public static readonly List<Entry> All = new List<Entry>(256);

    // Bumped whenever the store changes, so views can rebuild only when it moves.
    public static int Version;

    // The index of the first entry not yet seen. Everything at or beyond it is unread.
    public static int Seen;

    public static int Unseen
    {
        get
        {
            int n = 0;
            // Counts entries from Seen to the end; it gives 0 when Seen is at or past the count.
            for (int i = All.Count - 1; i >= Seen && i >= 0; i--) n++;
            return n;
        }
    }

    // Keyed by the character's profile filename.
    private static string _file;
    private static bool _dirty;
    private static string _cause;
    private static byte _causeKind;

    public static string StorePath { get { return _file; } }

    // ---------------------------------------------------------------- storage

    private static bool Local(Player p)
    {
        return p != null && p == Player.m_localPlayer && Game.instance != null;
    }

    private static string FilePath()
    {
        PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (prof == null || string.IsNullOrEmpty(prof.GetFilename())) return null;
        return Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "TalmeVik-UI"), "unlocks"),
            prof.GetFilename() + ".dat");
    }

    /// <summary>
    /// Switches the store when the active profile's file path changes, saving the previous store
    /// first if it has pending changes.
    /// </summary>
    public static void Ensure()
    {
        string f = FilePath();
        if (f == _file) return;
        if (_file != null && _dirty) Save();
        _file = f;
        _dirty = false;
        All.Clear();
        Seen = 0;
        Version++;
        // With no profile or no file the store stays empty, and the null path means Save writes
        // nothing.
        if (f == null || !File.Exists(f)) return;
        try { Load(f); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Unlock history could not be read, starting a new one: " + e.Message);
            All.Clear();
            Seen = 0;
        }
        Version++;
    }

    private static void Load(string f)
    {
        using (BinaryReader r = new BinaryReader(File.OpenRead(f)))
        {
            if (r.ReadInt32() != Magic) throw new IOException("bad header");
            int ver = r.ReadInt32();
            if (ver > FileVersion) throw new IOException("newer file version " + ver);

            // The string table comes first; entries store indices into it, and -1 or any
            // out-of-range index reads as null.
            string[] tab = new string[r.ReadInt32()];
            for (int i = 0; i < tab.Length; i++) tab[i] = r.ReadString();
            Seen = r.ReadInt32();
            int n = r.ReadInt32();

            // On every load Entry.Index is the position in the loaded list, not the index the
            // writing session assigned.
            All.Capacity = Mathf.Max(All.Capacity, n + 64);
            for (int i = 0; i < n; i++)
            {
                Entry e = new Entry();
                e.Kind = r.ReadByte();
                e.Key = Str(tab, r.ReadInt32());
                e.Cause = Str(tab, r.ReadInt32());
                e.CauseKind = r.ReadByte();
                e.Station = Str(tab, r.ReadInt32());
                e.Level = r.ReadByte();
                e.Tool = Str(tab, r.ReadInt32());
                e.Amount = r.ReadInt32();
                e.Day = r.ReadInt32();
                e.Minute = r.ReadInt16();
                e.Real = r.ReadInt64();
                e.Index = All.Count;
                // The entry is still read in full before it is skipped so the reader stays aligned
                // with the next record.
                if (e.Kind == Pickup) { _dirty = true; continue; }
                // Entries without a key are dropped.
                if (e.Key != null) All.Add(e);
            }
            // Seen is limited to the entry count because dropped entries can shorten the list.
            if (Seen > All.Count) Seen = All.Count;
        }
    }

    private static string Str(string[] t, int i) { return (i < 0 || i >= t.Length) ? null : t[i]; }

    public static void Save()
    {
        if (!_dirty || _file == null) return;
        // The flag is cleared before writing, so a failed save is not retried until something
        // changes again.
        _dirty = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));

            // Every string is written once into a table; entries refer to it by index.
            Dictionary<string, int> map = new Dictionary<string, int>(256);
            List<string> tab = new List<string>(256);
            string tmp = _file + ".tmp";
            // The table is built before writing because entries need final indices; each distinct
            // non-null string appears once.
            for (int i = 0; i < All.Count; i++)
            {
                Entry e = All[i];
                Intern(map, tab, e.Key);
                Intern(map, tab, e.Cause);
                Intern(map, tab, e.Station);
                Intern(map, tab, e.Tool);
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
            {
                w.Write(Magic);
                w.Write(FileVersion);
                w.Write(tab.Count);
                for (int i = 0; i < tab.Count; i++) w.Write(tab[i]);
                w.Write(Seen);
                w.Write(All.Count);
                for (int i = 0; i < All.Count; i++)
                {
                    Entry e = All[i];
                    w.Write(e.Kind);
                    w.Write(Idx(map, e.Key));
                    w.Write(Idx(map, e.Cause));
                    w.Write(e.CauseKind);
                    w.Write(Idx(map, e.Station));
                    w.Write(e.Level);
                    w.Write(Idx(map, e.Tool));
                    w.Write(e.Amount);
                    w.Write(e.Day);
                    w.Write(e.Minute);
                    w.Write(e.Real);
                }
            }
            // Replace by rename; the store is plain derivable data.
            if (File.Exists(_file)) File.Delete(_file);
            File.Move(tmp, _file);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Unlock history could not be saved: " + e.Message); }
    }

    private static void Intern(Dictionary<string, int> map, List<string> list, string s)
    {
        if (s == null || map.ContainsKey(s)) return;
        map[s] = list.Count;
        list.Add(s);
    }

    private static int Idx(Dictionary<string, int> map, string s)
    {
        int i;
        return (s == null || !map.TryGetValue(s, out i)) ? -1 : i;
    }

    // ------------------------------------------------------------ integration edges

    // Forget the loaded store so the next Ensure() picks up whichever character the active profile
    // file belongs to now.
    public static void Reload()
    {
        // Pending changes go to the old file before the path is forgotten.
        Save();
        _file = null;
        Ensure();
    }

    /// <summary>
    /// Marks the store changed after a caller edits entries directly.
    /// </summary>
    public static void Touch()
    {
        _dirty = true;
        Version++;
    }

    // Empties the loaded store and saves it right away.
    public static void Clear()
    {
        // Ensure runs first so the clear hits the current character's file, not a stale one.
        Ensure();
        All.Clear();
        Seen = 0;
        _dirty = true;
        Version++;
        Save();
    }

    // -------------------------------------------------------------- recording

    // The base name of an item. When an item has no drop prefab of its own, the items DB is
    // searched for a prefab with the same shared name.
    public static string ItemKey(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        // A drop prefab name wins; otherwise the first items-DB prefab with the same shared name
        // is used, or null if none matches.
        if (item.m_dropPrefab) return item.m_dropPrefab.name;
        ObjectDB db = ObjectDB.instance;
        if (!db) return null;
        List<GameObject> prefabs = db.m_items;
        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject go = prefabs[i];
            if (!go) continue;
            ItemDrop d = go.GetComponent<ItemDrop>();
            if (d && d.m_itemData.m_shared.m_name == item.m_shared.m_name) return go.name;
        }
        return null;
    }

    // What the local player is using right now: an inventory item or a crafting station. Unlocks
    // recorded until EndCause() are attributed to it.
    public static void CauseItem(Player p, ItemDrop.ItemData item)
    {
        // Only the local player's actions are recorded; other players' events are ignored.
        if (!Local(p) || item == null) return;
        _cause = ItemKey(item);
        _causeKind = ByItem;
    }

    public static void CauseStation(Player p, CraftingStation st)
    {
        if (!Local(p) || !st) return;
        _cause = Utils.GetPrefabName(st.gameObject);
        _causeKind = ByStation;
    }

    public static void EndCause()
    {
        // Only the name is cleared; the kind is overwritten by the next cause.
        _cause = null;
    }

    public static void OnRecipe(Player p, Recipe r)
    {
        if (!Local(p) || r == null || !r.m_item) return;
        Entry e = Add(Recipe, r.m_item.gameObject.name);
        if (r.m_craftingStation)
        {
            e.Station = Utils.GetPrefabName(r.m_craftingStation.gameObject);
            // Level is kept in 1..255 so it fits a byte, with 0 left for recipes without a
            // station.
            e.Level = (byte)Mathf.Clamp(r.m_minStationLevel, 1, 255);
        }
    }

    public static void OnPiece(Player p, Piece piece)
    {
        if (!Local(p) || !piece) return;
        Entry e = Add(Piece, piece.gameObject.name);
        if (piece.m_craftingStation) e.Station = Utils.GetPrefabName(piece.m_craftingStation.gameObject);

        // The tool that unlocks it is whichever build menu in the inventory lists it.
        List<ItemDrop.ItemData> items = p.GetInventory().GetAllItems();
        // Stops at the first matching tool, so only one is recorded when several list the piece.
        for (int i = 0; i < items.Count && e.Tool == null; i++)
        {
            PieceTable t = items[i].m_shared.m_buildPieces;
            if (t != null && t.m_pieces.Contains(piece.gameObject)) e.Tool = ItemKey(items[i]);
        }
    }

    public static void OnItem(Player p, ItemDrop.ItemData item)
    {
        if (!Local(p) || item == null) return;
        string key = ItemKey(item);
        // A material names itself as its cause; Add never assigns the active cause to materials.
        if (key != null) Add(Material, key).Cause = key;
    }

    private static Entry Add(byte kind, string key)
    {
        Ensure();
        Entry e = new Entry();
        e.Kind = kind;
        e.Key = key;
        e.Real = DateTime.UtcNow.Ticks;
        e.Index = All.Count;

        EnvMan envMan = EnvMan.instance;
        if (envMan)
        {
            e.Day = envMan.GetDay();
            // Day fraction to minute of day, clamped so 1.0 cannot become 1440; e.g. 0.5 gives
            // 720.
            e.Minute = (short)Mathf.Clamp(Mathf.FloorToInt(envMan.GetDayFraction() * 1440f), 0, 1439);
        }

        if (kind != Material && _cause != null)
        {
            e.Cause = _cause;
            e.CauseKind = _causeKind;
        }

        All.Add(e);
        _dirty = true;
        Version++;
        return e;
    }

    // Marks everything read.
    public static void MarkSeen()
    {
        if (Seen == All.Count) return;
        Seen = All.Count;
        _dirty = true;
        Version++;
    }
}
}
