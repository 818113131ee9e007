using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Path of Valheiman's gear cells: the rows under the main grid where it keeps worn pieces,
    /// tools, arrows, potions, keys, rings and its purse. While its gear owns the inventory, the
    /// cells are read here for the slot layout (as AzuLayout reads AzuEPI's), and drops, take-outs
    /// and checks on them go through its own State. Reached by name only, never compiled against.
    /// With [Mods] PovOwnSlots = true (when its gear patches can be held), its gear patches are
    /// held and this mod keeps the inventory; the choice is made in FejdStartup.Start, and a change
    /// while a world is loaded waits for the main menu.
    /// </summary>
    /// <remarks>
    /// Its State methods carry the names of the wrappers below that call them: Cell and Open
    /// (a slot's grid cell and whether it is unlocked), IsStorage, Routed, Accepts, Assign, TakeOut,
    /// IsRing and TickRows. Its Slot names tell the kind of each cell.
    /// </remarks>
    public static class PovGear
    {
        private const string GearNs = "PassiveTree.Gear";
        /// <summary>Restore group of its gear patches, held while this mod keeps the inventory.</summary>
        private const string Group = "PoVGear";

        private static bool _tried, _ok, _init, _can, _ours, _pending, _warned;
        private static MethodInfo _cell, _open, _storage, _routed, _accepts, _assign, _takeOut, _ring, _tickRows;
        private static ConfigEntry<KeyboardShortcut>[] _toolKeys;
        private static ConfigEntry<KeyboardShortcut> _arrowKey;

        /// <summary>Its slot values in value order, each with the enum value to pass back.</summary>
        private static int[] _values;
        private static readonly Dictionary<int, Info> ByValue = new Dictionary<int, Info>(64);

        /// <summary>What the last read found: the slots that have a cell, their names and the purse.</summary>
        private static readonly HashSet<int> Cells = new HashSet<int>();
        private static readonly HashSet<string> Drawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _wallet = -1;
        private static Vector2i _walletCell = new Vector2i(-1, -1);

        /// <summary>Argument arrays reused by every call, all from the main thread.</summary>
        private static readonly object[] A1 = new object[1];
        private static readonly object[] A2 = new object[2];
        private static readonly object[] A3 = new object[3];

        private sealed class Info
        {
            public object Value;
            public string Name;
            public int Kind, KindIndex;
            public bool Quick, Potion;
        }

        /// <summary>Its gear is installed and could be read.</summary>
        public static bool Present => Bind();

        /// <summary>Its gear cells hold the inventory's layout.</summary>
        public static bool Owns => Bind() && !_ours;

        /// <summary>This mod keeps the inventory although its gear is installed: what its cells held is kept, not dropped.</summary>
        public static bool Ours => Bind() && _ours;

        /// <summary>Its gear patches can be held, so this mod can take the slots over.</summary>
        public static bool CanOwnSlots => Bind() && _can;

        /// <summary>The player wants this mod's own slots; it takes effect at the main menu.</summary>
        public static bool OwnSlots => CanOwnSlots && Plugin.PovOwnSlots.Value;

        /// <summary>Its gear is the chosen owner, also while that choice waits for the main menu.</summary>
        public static bool Chosen => Present && !OwnSlots;

        /// <summary>The tools can be shown on the HUD: its layout has tool cells.</summary>
        public static bool ToolsOnHud => Owns && AzuModel.ToolCount > 0;

        public static string ArrowKeyName => Bind() && _arrowKey != null ? KeyName(_arrowKey.Value) : "";

        public static string ToolKeyName(int i)
        {
            if (!Bind() || _toolKeys == null || i < 0 || i >= _toolKeys.Length || _toolKeys[i] == null) return "";
            return KeyName(_toolKeys[i].Value);
        }

        private static string KeyName(KeyboardShortcut k) => k.MainKey == KeyCode.None ? "" : Plugin.KeyName(k);

        /// <summary>Its own translation, so the words match its windows.</summary>
        public static string Word(string key) => Pov.On ? Pov.T(key) : key;

        private static bool Bind()
        {
            if (_tried) return _ok;
            // Until the tree is found (or known absent) nothing is bound, and the next call looks again.
            if (!Pov.On) return false;
            _tried = true;
            try
            {
                Type state = TypeLookup.Find(GearNs + ".State");
                Type slot = TypeLookup.Find(GearNs + ".Slot");
                if (state == null || slot == null || !slot.IsEnum) return false;
                _cell = AccessTools.Method(state, "Cell", new[] { typeof(Player), slot });
                _open = AccessTools.Method(state, "Open", new[] { typeof(Player), slot });
                if (_cell == null || _open == null) return false;
                _storage = AccessTools.Method(state, "IsStorage", new[] { slot });
                _routed = AccessTools.Method(state, "Routed", new[] { slot });
                _accepts = AccessTools.Method(state, "Accepts", new[] { typeof(Player), slot, typeof(ItemDrop.ItemData) });
                _assign = AccessTools.Method(state, "Assign", new[] { typeof(Player), slot, typeof(ItemDrop.ItemData) });
                _takeOut = AccessTools.Method(state, "TakeOut", new[] { typeof(Player), slot });
                _ring = AccessTools.Method(state, "IsRing", new[] { typeof(ItemDrop.ItemData) });
                _tickRows = AccessTools.Method(state, "TickRows", new[] { typeof(Player) });
                Type plugin = TypeLookup.Find("PassiveTree.Plugin");
                _toolKeys = plugin != null ? AccessTools.Field(plugin, "ToolKeys")?.GetValue(null) as ConfigEntry<KeyboardShortcut>[] : null;
                _arrowKey = plugin != null ? AccessTools.Field(plugin, "ArrowKey")?.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
                Kinds(slot);
                _ok = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman gear could not be read: " + e.Message);
            }
            if (!_ok) Plugin.Log.LogWarning("Path of Valheiman gear: its cells were not found, this mod keeps the inventory.");
            return _ok;
        }

        /// <summary>
        /// Each slot's kind from its name: Tool, Arrow, Wallet, Key and Ring cells are counted per
        /// kind in value order; Potion and Food cells are quick cells; the rest are worn pieces.
        /// </summary>
        private static void Kinds(Type slot)
        {
            Array all = Enum.GetValues(slot);
            _values = new int[all.Length];
            var seen = new int[AzuModel.KindRing + 1];
            for (int i = 0; i < all.Length; i++)
            {
                object v = all.GetValue(i);
                int value = Convert.ToInt32(v);
                _values[i] = value;
                string name = Enum.GetName(slot, v) ?? "";
                int kind = Starts(name, "Tool") ? AzuModel.KindTool : Starts(name, "Arrow") ? AzuModel.KindArrow
                    : Starts(name, "Wallet") ? AzuModel.KindWallet : Starts(name, "Key") ? AzuModel.KindKey
                    : Starts(name, "Ring") ? AzuModel.KindRing : 0;
                bool potion = Starts(name, "Potion");
                ByValue[value] = new Info
                {
                    Value = v, Name = name, Kind = kind, KindIndex = kind > 0 ? seen[kind]++ : 0,
                    Quick = potion || Starts(name, "Food"), Potion = potion,
                };
            }
            Array.Sort(_values);
        }

        private static bool Starts(string s, string prefix) => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        //--------------------------------------------------------------------
        // Who keeps the inventory
        //--------------------------------------------------------------------

        public static void Init()
        {
            // Later FejdStartup.Start calls only apply a change that waited while a world was loaded.
            if (_init)
            {
                Settle();
                return;
            }
            _init = true;
            if (!Bind()) return;
            _can = CountGear() > 0;
            Apply();
            Plugin.PovOwnSlots.SettingChanged += delegate { Request(); };
        }

        private static void Request()
        {
            // With a world loaded the change waits; the next main menu applies it.
            if (Player.m_localPlayer)
            {
                _pending = OwnSlots != _ours;
                return;
            }
            Apply();
        }

        private static void Settle()
        {
            if (_pending && !Player.m_localPlayer) Apply();
        }

        private static void Apply()
        {
            _pending = false;
            bool ours = OwnSlots;
            if (ours == _ours) return;
            if (ours)
            {
                // The list is copied first: holding patches changes the set being walked.
                List<MethodBase> methods = new List<MethodBase>(Harmony.GetAllPatchedMethods());
                for (int i = 0; i < methods.Count; i++)
                    ModHub.Strip(methods[i], GearNs, "[Mods] PovOwnSlots is on, this mod keeps the inventory", Group);
                Plugin.Log.LogInfo("Path of Valheiman: its gear cells are held, this mod keeps the inventory ([Mods] PovOwnSlots = true).");
            }
            else
            {
                ModHub.Restore(Group);
                Plugin.Log.LogInfo("Path of Valheiman: its gear cells hold the inventory's layout, this mod draws them.");
            }
            _ours = ours;
        }

        /// <summary>How many patches its gear has in place, which this mod could hold.</summary>
        private static int CountGear()
        {
            int n = 0;
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                n += Gear(info.Prefixes) + Gear(info.Postfixes) + Gear(info.Finalizers);
            }
            return n;
        }

        private static int Gear(IEnumerable<Patch> patches)
        {
            int n = 0;
            foreach (Patch p in patches)
            {
                string ns = p.PatchMethod?.DeclaringType?.Namespace;
                if (ns != null && (ns == GearNs || ns.StartsWith(GearNs + ".", StringComparison.Ordinal))) n++;
            }
            return n;
        }

        //--------------------------------------------------------------------
        // The layout
        //--------------------------------------------------------------------

        /// <summary>
        /// Each slot that has a cell in the player's inventory, with what lies there. The slots are
        /// taken from <paramref name="pool"/>, which grows as needed, so a read allocates nothing.
        /// </summary>
        public static int Read(Player player, List<AzuSlot> into, List<AzuSlot> pool)
        {
            into.Clear();
            Cells.Clear();
            Drawn.Clear();
            _wallet = -1;
            _walletCell = new Vector2i(-1, -1);
            if (!Owns || !player) return 0;
            Inventory inv = player.GetInventory();
            int w = inv.GetWidth();
            for (int i = 0; i < _values.Length; i++)
            {
                int v = _values[i];
                Info info = ByValue[v];
                A2[0] = player;
                A2[1] = info.Value;
                object cell = Call(_cell, A2);
                if (!(cell is Vector2i c) || c.x < 0 || c.y < 0) continue;
                A2[0] = player;
                A2[1] = info.Value;
                bool open = Call(_open, A2) is bool b && b;
                if (into.Count == pool.Count) pool.Add(new AzuSlot());
                AzuSlot s = pool[into.Count];
                s.Index = v;
                s.Name = info.Name;
                s.Original = info.Name;
                s.Quick = info.Kind == 0 && info.Quick;
                s.Equip = info.Kind == 0 && !info.Quick;
                s.Custom = false;
                s.Closed = !open;
                s.Ui = Vector2.zero;
                s.Grid = c;
                s.Linear = c.y * w + c.x;
                s.Item = inv.GetItemAt(c.x, c.y);
                s.Occupied = s.Item != null;
                s.Our = -1;
                s.Pov = v;
                s.QuickIndex = -1;
                s.Kind = info.Kind;
                s.KindIndex = info.KindIndex;
                into.Add(s);
                Cells.Add(v);
                Drawn.Add(info.Name);
                if (info.Kind == AzuModel.KindWallet && _wallet < 0)
                {
                    _wallet = v;
                    _walletCell = c;
                }
            }
            return into.Count;
        }

        /// <summary>Its row tick, run before each read while its gear owns the inventory.</summary>
        public static void TickRows(Player player)
        {
            if (!Owns || !player || _tickRows == null) return;
            A1[0] = player;
            Call(_tickRows, A1);
        }

        /// <summary>What lies in the i-th tool cell of the layout.</summary>
        public static ItemDrop.ItemData ToolItem(Inventory inv, int i)
        {
            Vector2i c = AzuModel.CellOfTool(i);
            return c.x < 0 || inv == null ? null : inv.GetItemAt(c.x, c.y);
        }

        /// <summary>The slot had a cell in the last read.</summary>
        public static bool HasCell(int slot) => Owns && Cells.Contains(slot);

        /// <summary>A linked slot its gear already draws as a cell of its own.</summary>
        public static bool DrawsSlot(TalmeVik.API.SlotDef d) => Owns && d != null && !string.IsNullOrEmpty(d.Id) && Drawn.Contains(d.Id);

        public static bool IsPotion(int slot) => slot >= 0 && Bind() && ByValue.TryGetValue(slot, out Info i) && i.Potion;

        /// <summary>A cell that keeps what lies in it without wearing it.</summary>
        public static bool IsStorage(int slot) => Ask(_storage, slot, false);

        /// <summary>A cell whose drops and take-outs go through its own handling.</summary>
        public static bool Routed(int slot) => Ask(_routed, slot, false);

        private static bool Ask(MethodInfo m, int slot, bool none)
        {
            if (slot < 0 || !Bind() || m == null || !ByValue.TryGetValue(slot, out Info i)) return none;
            A1[0] = i.Value;
            return Call(m, A1) is bool b ? b : none;
        }

        public static bool IsRing(ItemDrop.ItemData item)
        {
            if (item == null || !Bind() || _ring == null) return false;
            A1[0] = item;
            return Call(_ring, A1) is bool b && b;
        }

        /// <summary>Whether the cell takes the item; without its check every item may go in.</summary>
        public static bool Accepts(Player player, int slot, ItemDrop.ItemData item)
        {
            if (!Bind() || _accepts == null || !ByValue.TryGetValue(slot, out Info i)) return true;
            A3[0] = player;
            A3[1] = i.Value;
            A3[2] = item;
            return !(Call(_accepts, A3) is bool b) || b;
        }

        /// <summary>Puts the item into the cell through its own handling; true when it went in.</summary>
        public static bool Assign(Player player, int slot, ItemDrop.ItemData item)
        {
            if (!Bind() || _assign == null || !player || !ByValue.TryGetValue(slot, out Info i)) return false;
            A3[0] = player;
            A3[1] = i.Value;
            A3[2] = item;
            return Call(_assign, A3) is bool b && b;
        }

        /// <summary>Takes the cell's item out through its own handling; true when the click is used up.</summary>
        public static bool TakeOut(Player player, int slot)
        {
            if (!Bind() || _takeOut == null || !player || !ByValue.TryGetValue(slot, out Info i)) return false;
            A2[0] = player;
            A2[1] = i.Value;
            return Call(_takeOut, A2) is bool b && b;
        }

        /// <summary>
        /// Items resting in its storage cells are carried, not worn: their equipped flag is cleared
        /// before the game equips a loaded character, so they don't take the plain slots.
        /// </summary>
        public static void Unflag(Player player)
        {
            if (!Owns || !player || _storage == null) return;
            Inventory inv = player.GetInventory();
            for (int i = 0; i < _values.Length; i++)
            {
                Info info = ByValue[_values[i]];
                if (!IsStorage(_values[i])) continue;
                A2[0] = player;
                A2[1] = info.Value;
                if (!(Call(_cell, A2) is Vector2i c) || c.x < 0 || c.y < 0) continue;
                ItemDrop.ItemData it = inv.GetItemAt(c.x, c.y);
                if (it != null && it.m_equipped) it.m_equipped = false;
            }
        }

        //--------------------------------------------------------------------
        // The purse
        //--------------------------------------------------------------------

        /// <summary>The coins in its purse cell.</summary>
        public static int Purse(Player player)
        {
            if (!Owns || !player || _walletCell.x < 0) return 0;
            ItemDrop.ItemData it = player.GetInventory().GetItemAt(_walletCell.x, _walletCell.y);
            return Slots.IsCoin(it) ? it.m_stack : 0;
        }

        /// <summary>The purse cell is there and unlocked.</summary>
        public static bool WalletOn(Player player)
        {
            if (!Owns || !player || _wallet < 0) return false;
            A2[0] = player;
            A2[1] = ByValue[_wallet].Value;
            return Call(_open, A2) is bool b && b;
        }

        /// <summary>Moves the purse's coins into the main grid, in full stacks; what finds no room stays.</summary>
        public static void EmptyPurse(Player player)
        {
            if (!Owns || !player || _walletCell.x < 0) return;
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData it = inv.GetItemAt(_walletCell.x, _walletCell.y);
            if (!Slots.IsCoin(it)) return;
            Pouch.Split(inv, player, it, true);
            // The last stack, now no larger than one, leaves the purse cell too.
            if (it.m_stack <= it.m_shared.m_maxStackSize)
            {
                Vector2i free = Slots.FindMain(inv, false);
                if (free.x >= 0) it.m_gridPos = free;
            }
            Slots.Changed(inv);
        }

        private static object Call(MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(null, args);
            }
            catch (Exception e)
            {
                // One warning for the session; the caller falls back to its "none" answer.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Path of Valheiman gear: " + m.Name + " failed: " + (e.InnerException ?? e).Message);
                }
                return null;
            }
        }
    }
}
