/*
 * Caches the layout of the extra equipment, typed and quick slots below the main inventory grid,
 * read from PovGear or from AzuLayout. Tick throttles the reads and hashes each one into a
 * signature. An unchanged signature only refreshes the occupants; a changed one copies the slots
 * and rebuilds the lookup tables through Build, bumping Version. Build gives each slot a role in
 * Our: an equipment index of 0 or more, -2 quick, -3 unmapped extra, or -4 typed. It keys every
 * slot by cell as y * 64 + x, which the query methods read. Evict moves unequipped items out of
 * equipment cells back into the main grid.
 */
using System.Collections.Generic;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Inv
{
    /* The slot layout of the extended inventory (Azu's, or POV's),
       indexed by cell and by kind. */

    public static class AzuModel
    {
        /// <summary>
        /// Kind 0 marks a slot with no type; these constants name the typed kinds handled by Build.
        /// </summary>
        public const int KindTool = 1, KindArrow = 2, KindWallet = 3, KindPotion = 4,
            KindKey = 5, KindRing = 6;

        /// <summary>
        /// List holds the built layout. Fresh is refilled by every read. Pool is handed to
        /// PovGear.Read.
        /// </summary>
        static readonly List<AzuSlot> List = new List<AzuSlot>(32);
        static readonly List<AzuSlot> Fresh = new List<AzuSlot>(32);
        /// <summary>
        /// Maps cell key y * 64 + x to an index into List; cell (3, 5) has key 323.
        /// </summary>
        static readonly Dictionary<int, int> ByCell = new Dictionary<int, int>(32);
        /// <summary>
        /// Maps an equipment index from Map to a List index, with -1 for no slot; the per-kind
        /// arrays below work the same way.
        /// </summary>
        static readonly int[] OurCell = new int[15];
        static readonly int[] QuickCell = new int[16];
        static readonly List<AzuSlot> Extras = new List<AzuSlot>(8);
        static readonly List<AzuSlot> Pool = new List<AzuSlot>(40);
        /// <summary>
        /// Row of the topmost extended slot; -1 until a non-empty layout has been built.
        /// </summary>
        static int _main = -1;
        static readonly int[] ToolCell = new int[8];
        static readonly int[] ArrowCell = new int[3];
        static readonly int[] PotionCell = new int[3];
        static readonly int[] KeyCell = new int[8];
        static readonly int[] RingCell = new int[6];
        static int _tools, _arrows, _potions, _keys, _rings, _quick;

        static int _version, _sig = -1;
        /// <summary>
        /// Times in unscaled seconds before which Tick and Evict do nothing again.
        /// </summary>
        static float _next, _evictAt;

        public static bool On
        {
            // && binds tighter than ||, so this reads (Epi.Owns && AzuLayout.Ready) ||
            // PovGear.Owns.
            get { return Epi.Owns && AzuLayout.Ready || PovGear.Owns; }
        }
        public static bool Pov => PovGear.Owns;
        public static int ToolCount => _tools;
        public static int ArrowCount => _arrows;
        public static int PotionCount => _potions;
        public static int QuickPov(int i)
        {
            // Out-of-range or unfilled quick indices give -1.
            return i < 0 || i >= _quick || QuickCell[i] < 0 ? -1 : List[QuickCell[i]].Pov;
        }
        public static int KeyCount => _keys;
        public static int RingCount => _rings;
        public static int RingAt(int x, int y)
        {
            int i;
            // Gives the ring's KindIndex only when the cell holds a ring slot, and -1 for any
            // other or empty cell; the other At queries follow the same pattern.
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindRing ? List[i].KindIndex : -1;
        }

        public static bool Closed(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Closed;
        }

        public static int PotionAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindPotion ? List[i].KindIndex : -1;
        }

        public static int KeyAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindKey ? List[i].KindIndex : -1;
        }

        public static bool AnyKey
        {
            get
            {
                // Only the first _keys entries are searched, and gaps left by missing key indices
                // are skipped.
                for (int i = 0; i < _keys; i++)
                    if (KeyCell[i] >= 0 && List[KeyCell[i]].Item != null) return true;
                return false;
            }
        }

        public static int ToolAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindTool ? List[i].KindIndex : -1;
        }

        public static int ArrowAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindArrow ? List[i].KindIndex : -1;
        }

        public static bool WalletAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Kind == KindWallet;
        }

        public static Vector2i CellOfTool(int i)
        {
            return i < 0 || i >= _tools || ToolCell[i] < 0 ? new Vector2i(-1, -1) : List[ToolCell[i]].Grid;
        }

        public static int Version => _version;
        public static int QuickCount => _quick;
        public static List<AzuSlot> Other => Extras;

        /* The extended slots start at the lowest row they occupy;
           everything above that is the main grid. */
        public static int MainRows(Inventory inv)
        {
            // Before any layout is built, the whole inventory height counts as main grid.
            if (_main >= 0) return _main;
            return inv.GetHeight();
        }

        public static bool Ready(Inventory inv)
        {
            // True only once a layout exists and the inventory actually has rows below the main
            // grid.
            return inv != null && _main >= 0 && inv.GetHeight() > _main;
        }

        public static bool Has(int slot)
        {
            return slot >= 0 && slot < OurCell.Length && OurCell[slot] >= 0;
        }

        public static int SlotAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) ? List[i].Our : -1;
        }

        public static int QuickAt(int x, int y)
        {
            int i;
            if (!ByCell.TryGetValue(y * 64 + x, out i)) return -1;
            // Only slots Build marked -2 carry a quick index.
            return List[i].Our == -2 ? List[i].QuickIndex : -1;
        }

        public static AzuSlot At(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) ? List[i] : null;
        }

        /* One of Azu's own slots that none of ours covers. */
        public static AzuSlot ExtraAt(int x, int y)
        {
            int i;
            return ByCell.TryGetValue(y * 64 + x, out i) && List[i].Our == -3 ? List[i] : null;
        }

        public static Vector2i CellOfSlot(int slot)
        {
            if (!Has(slot)) return new Vector2i(-1, -1);
            return List[OurCell[slot]].Grid;
        }

        public static Vector2i CellOfQuick(int i)
        {
            return i < 0 || i >= _quick || QuickCell[i] < 0 ? new Vector2i(-1, -1) : List[QuickCell[i]].Grid;
        }

        /* An item lying unequipped in one of the equipment slots goes
           back to the main grid. */
        public static void Evict(Player player)
        {
            // Runs at most four times a second of unscaled time.
            if (!On || player == null || Time.unscaledTime < _evictAt) return;
            _evictAt = Time.unscaledTime + 0.25f;
            Inventory inv = player.GetInventory();
            /* POV storage slots keep their items. */
            bool pov = PovGear.Owns;
            for (int i = 0; i < List.Count; i++)
            {
                AzuSlot s = List[i];
                // Only non-quick equipment slots mapped to an equipment index are checked; typed
                // slots carry -4 and are skipped.
                if (s.Quick || !s.Equip || s.Our < 0) continue;
                // POV storage slots are skipped, so their items stay.
                if (pov && s.Pov >= 0 && PovGear.IsStorage(s.Pov)) continue;
                ItemDrop.ItemData it = inv.GetItemAt(s.Grid.x, s.Grid.y);
                // Empty cells and items that are equipped by either test stay where they are.
                if (it == null || it.m_equipped || player.IsItemEquiped(it)) continue;
                // Searches for a free cell within the main rows while respecting locked cells;
                // with none free the whole pass stops, and the remaining items wait for the next
                // call.
                Vector2i c = Slots.Find(inv, true, MainRows(inv), Slots.LocksOf(inv));
                if (c.x < 0) return;
                it.m_gridPos = c;
                Slots.Changed(inv);
            }
        }

        /* Rebuild only when the read changes. */
        public static void Tick(Player player)
        {
            bool pov = PovGear.Owns;
            /* POV brings its own layout, so it works without Epi. */
            if (!(Epi.Owns || pov) || player == null || Time.unscaledTime < _next
                || (!pov && !AzuLayout.Bind())) return;
            // POV layouts are re-read every 0.25 seconds, Azu layouts every second.
            _next = Time.unscaledTime + (pov ? 0.25f : 1f);
            if (pov) PovGear.TickRows(player);
            int n = pov ? PovGear.Read(player, Fresh, Pool) : AzuLayout.Read(player, Fresh);
            /* The signature covers slot names and kinds as well as cells. */
            int sig = n;
            // The hash mixes count, cell, original name, quick flag and kind, and wraps on
            // overflow; the same signature with the same count counts as an unchanged layout.
            for (int i = 0; i < n; i++)
                sig = sig * 31 + Fresh[i].Grid.x * 7 + Fresh[i].Grid.y * 13
                    + (Fresh[i].Original != null ? Fresh[i].Original.GetHashCode() : 0)
                    + (Fresh[i].Quick ? 3 : 0)
                    + Fresh[i].Kind * 101;
            if (sig == _sig && List.Count == n)
            {
                /* Same layout: only refresh the held occupants. */
                for (int i = 0; i < n; i++)
                {
                    // Updating in place keeps the same AzuSlot objects, so anything holding them
                    // sees the new occupants without a rebuild.
                    List[i].Item = Fresh[i].Item;
                    List[i].Occupied = Fresh[i].Occupied;
                    List[i].Closed = Fresh[i].Closed;
                }
                return;
            }
            _sig = sig;
            List.Clear();
            // List keeps the results of Copy rather than the Fresh entries the next read refills.
            for (int i = 0; i < n; i++) List.Add(Fresh[i].Copy());
            Build();
            // Version rises on every rebuild, so readers can compare it to spot a changed layout.
            _version++;
        }

        static void Build()
        {
            ByCell.Clear();
            Extras.Clear();
            for (int i = 0; i < OurCell.Length; i++) OurCell[i] = -1;
            for (int i = 0; i < QuickCell.Length; i++) QuickCell[i] = -1;
            for (int i = 0; i < ToolCell.Length; i++) ToolCell[i] = -1;
            for (int i = 0; i < ArrowCell.Length; i++) ArrowCell[i] = -1;
            for (int i = 0; i < PotionCell.Length; i++) PotionCell[i] = -1;
            for (int i = 0; i < KeyCell.Length; i++) KeyCell[i] = -1;
            for (int i = 0; i < RingCell.Length; i++) RingCell[i] = -1;
            _quick = 0;
            _tools = 0;
            _arrows = 0;
            _potions = 0;
            _keys = 0;
            _rings = 0;
            // Tracks the smallest row among all slots, which becomes _main.
            int top = int.MaxValue;
            for (int i = 0; i < List.Count; i++)
            {
                AzuSlot s = List[i];
                if (s.Grid.y < top) top = s.Grid.y;
                // Every slot starts as an unmapped extra, and only the branches below change that.
                s.Our = -3;
                s.QuickIndex = -1;
                if (s.Kind != 0)
                {
                    // Typed slots get -4 and never enter Extras or OurCell. A KindIndex beyond its
                    // array is dropped. Each count is the highest index plus one, so tool indices
                    // 0 and 2 give _tools = 3 with ToolCell[1] still -1.
                    s.Our = -4;
                    if (s.Kind == KindTool && s.KindIndex < ToolCell.Length)
                    {
                        ToolCell[s.KindIndex] = i;
                        _tools = Mathf.Max(_tools, s.KindIndex + 1);
                    }
                    else if (s.Kind == KindArrow && s.KindIndex < ArrowCell.Length)
                    {
                        ArrowCell[s.KindIndex] = i;
                        _arrows = Mathf.Max(_arrows, s.KindIndex + 1);
                    }
                    else if (s.Kind == KindPotion && s.KindIndex < PotionCell.Length)
                    {
                        PotionCell[s.KindIndex] = i;
                        _potions = Mathf.Max(_potions, s.KindIndex + 1);
                    }
                    else if (s.Kind == KindKey && s.KindIndex < KeyCell.Length)
                    {
                        KeyCell[s.KindIndex] = i;
                        _keys = Mathf.Max(_keys, s.KindIndex + 1);
                    }
                    else if (s.Kind == KindRing && s.KindIndex < RingCell.Length)
                    {
                        RingCell[s.KindIndex] = i;
                        _rings = Mathf.Max(_rings, s.KindIndex + 1);
                    }
                }
                else if (s.Quick)
                {
                    // Quick slots past the sixteenth keep -3 and end up in Extras.
                    if (_quick < QuickCell.Length)
                    {
                        s.Our = -2;
                        s.QuickIndex = _quick;
                        QuickCell[_quick++] = i;
                    }
                }
                else
                {
                    int o = Map(s);
                    // The first slot to map to an equipment index takes it; later ones with the
                    // same index stay extras.
                    if (o >= 0 && OurCell[o] < 0)
                    {
                        s.Our = o;
                        OurCell[o] = i;
                    }
                }
                if (s.Our == -3) Extras.Add(s);
                // A later slot on an already used cell replaces the earlier one in the lookup.
                ByCell[s.Grid.y * 64 + s.Grid.x] = i;
            }
            // An empty layout leaves _main at -1, so MainRows falls back to the full inventory
            // height.
            _main = top == int.MaxValue ? -1 : top;
        }

        static int Map(AzuSlot s)
        {
            // Matches on the original slot name when there is one, else the display name, without
            // regard to case.
            string n = (string.IsNullOrEmpty(s.Original) ? s.Name ?? "" : s.Original).ToLowerInvariant();
            // Tests run in order and the first match wins, so a name holding both "chest" and
            // "utility" maps to 2; "back" and "cape" match only as whole names.
            if (n.Contains("backpack")) return 8;
            if (n.Contains("helmet")) return 0;
            if (n.Contains("shoulder") || n == "back" || n == "cape") return 1;
            if (n.Contains("chest")) return 2;
            if (n.Contains("utility")) return 3;
            if (n.Contains("legs")) return 4;
            if (n.Contains("trinket")) return 5;
            if (n.Contains("quiver")) return 6;
            if (n.Contains("neck")) return 11;
            if (n.Contains("finger")) return 12;
            if (n.Contains("demister")) return 7;
            if (n.Contains("ring"))
            {
                // The first ring-named slot takes 9 and a second takes 10; any further ones also
                // return 10 and, with that index taken, stay extras.
                if (OurCell[9] >= 0) return 10;
                return 9;
            }
            return -1;
        }
    }
}
