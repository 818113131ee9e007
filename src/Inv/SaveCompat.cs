using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable

namespace LanlaNia.Inv
{
    // Keeps items in extra inventory rows from being lost when a save is written.
    //
    // ``Slots`` may place items in rows beyond the vanilla ones. Just before saving, each such
    // item is moved into a free vanilla cell and a map of the moves is stored with the player;
    // right after the save the running inventory is put back exactly as it was. On load the map
    // is used to return the items to their original cells.
    public static class SaveCompat
    {
        public const string MapKey = "talmevik.vmap";

        private static readonly List<ItemDrop.ItemData> Outside = new List<ItemDrop.ItemData>(32);

        // What was moved, and where it was, so the restore is exact.
        private static readonly List<ItemDrop.ItemData> Moved = new List<ItemDrop.ItemData>(32);
        private static readonly List<Vector2i> Origin = new List<Vector2i>(32);

        public static void BeforeSave(Player player)
        {
            // Undoes any moves a previous save left in place because an exception skipped
            // AfterSave, and clears the old map, so each save starts from the live layout.
            AfterSave(); // single-threaded here: anything still out did not survive an exception
            player.m_customData.Remove(MapKey);

            if (!Plugin.SaveCompat.Value) return;

            Inventory inv = player.GetInventory();
            if (inv == null || !Slots.Ready(inv)) return;

            int width = inv.GetWidth();
            int rows = Slots.VanillaRows(player);
            // One flag per vanilla cell, row-major: cell index = y * width + x.
            bool[] held = new bool[width * rows];

            List<ItemDrop.ItemData> all = inv.GetAllItems();
            Outside.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                Vector2i p = all[i].m_gridPos;
                // Anything outside the vanilla width or rows, including negative positions, is a
                // candidate to move.
                if (p.x >= 0 && p.x < width && p.y >= 0 && p.y < rows) held[p.y * width + p.x] = true;
                else Outside.Add(all[i]);
            }
            if (Outside.Count == 0) return; // nothing to rescue

            // Equipped items first, then by position, so the order is the same every time.
            Outside.Sort((a, b) =>
                a.m_equipped != b.m_equipped ? (a.m_equipped ? -1 : 1) :
                (a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x)));

            System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
            // The cell index only moves forward, so free cells are filled in order; with width 8,
            // cell 13 is position (5, 1).
            for (int cell = 0, o = 0; o < Outside.Count; o++)
            {
                while (cell < held.Length && held[cell]) cell++;
                // Items left over stay in their extra rows and get no map entry.
                if (cell >= held.Length) break; // no free vanilla cell left

                ItemDrop.ItemData it = Outside[o];
                Vector2i from = it.m_gridPos;

                held[cell] = true; // a second item cannot also be given this cell
                it.m_gridPos = new Vector2i(cell % width, cell / width);

                Moved.Add(it);
                Origin.Add(from);

                // Each entry reads "savedX,savedY>originalX,originalY=name;", which Restore parses
                // back by the '>' and '=' separators.
                sb.Append(it.m_gridPos.x).Append(',').Append(it.m_gridPos.y).Append('>')
                  .Append(from.x).Append(',').Append(from.y).Append('=')
                  .Append(it.m_shared.m_name).Append(';');
            }
            Outside.Clear();

            // The key is written only when something moved, and removed otherwise, so a save never
            // carries a stale map.
            if (sb.Length > 0) player.m_customData[MapKey] = sb.ToString();
        }

        // Put everything back once the file has been written.
        public static void AfterSave()
        {
            // Origin[i] belongs to Moved[i]; both lists are filled together and cleared together.
            for (int i = 0; i < Moved.Count; i++) Moved[i].m_gridPos = Origin[i];
            Moved.Clear();
            Origin.Clear();
        }

        // Returns moved items to their original cells. An entry is applied only when the item in
        // the saved cell still has the recorded name and the original cell is free.
        public static void Restore(Player player)
        {
            string s;
            if (!player.m_customData.TryGetValue(MapKey, out s)) return;
            // The key is removed before use, so a map is applied once at most.
            player.m_customData.Remove(MapKey);

            Inventory inv = player.GetInventory();
            if (inv == null || string.IsNullOrEmpty(s)) return;

            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int cut = parts[i].IndexOf('>');
                int eq = parts[i].IndexOf('=');
                // The trailing empty piece after the last ';', and any malformed entry, are
                // skipped.
                if (cut < 0 || eq < cut || !Pos(parts[i].Substring(0, cut), out Vector2i back) ||
                    !Pos(parts[i].Substring(cut + 1, eq - cut - 1), out Vector2i from)) continue;

                ItemDrop.ItemData it = inv.GetItemAt(back.x, back.y);
                // The name check keeps an item that another change placed in the saved cell from
                // being moved.
                if (it == null || it.m_shared.m_name != parts[i].Substring(eq + 1)) continue;
                // An occupied original cell leaves the item in its vanilla cell.
                if (inv.GetItemAt(from.x, from.y) != null) continue;

                it.m_gridPos = from;
            }
        }

        private static bool Pos(string s, out Vector2i p)
        {
            p = default(Vector2i);
            int c = s.IndexOf(',');
            if (c < 0 || !int.TryParse(s.Substring(0, c), out int x) || !int.TryParse(s.Substring(c + 1), out int y))
                return false;
            p = new Vector2i(x, y);
            return true;
        }
    }
}
