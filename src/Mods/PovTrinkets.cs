/*
 * Registers six custom doll slots that show trinkets held in another mod's list, reached by name
 * through reflection. Ensure resolves that list and two seat-count getters, then adds one slot
 * definition per seat; its source, filter and visibility are closures over the seat number. Read
 * refreshes the counts at most once per frame and rewrites titles and hints only when the counts
 * or the language stamp change. Worn maps a seat number to the matching item the local player
 * carries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Path of Valheiman's extra trinket seats, shown as custom slots of the doll.
    /// </summary>
    public static class PovTrinkets
    {
        public const string Owner    = "talmeVik.valheim.ui.pov";
        public const int    MaxSeats = 6;

        private static readonly SlotDef[] Defs = new SlotDef[MaxSeats];
        // The trinket the engine itself wears; it is not one of the extra seats.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> MainRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        private static List<ItemDrop.ItemData> _extra;
        private static System.Func<int> _slots;
        private static System.Func<int> _ordinary;

        private static bool _done, _failed;
        /// <summary>
        /// _frame is the frame Read last ran in. The _titled fields hold the counts and language
        /// the titles were last written for; they start at -1 and null, so the first Read always
        /// writes them.
        /// </summary>
        private static int  _frame = -1, _count, _plain, _titledCount = -1, _titledPlain = -1;
        private static string _titledLang;

        public static bool Active => _done && !_failed;

        public static void Ensure()
        {
            if (_done || _failed || !Pov.On || !Plugin.Active) return;
            // Set before the lookups, so a failure sets _failed and Ensure stops trying. Remove
            // clears only _done, so after a failure Ensure does nothing.
            _done = true;
            try
            {
                var gear   = TypeLookup.Find("PassiveTree.Trinkets");
                _extra     = gear != null ? AccessTools.Field(gear, "extra")?.GetValue(null) as List<ItemDrop.ItemData> : null;
                _slots     = gear != null ? AccessTools.MethodDelegate<System.Func<int>>(AccessTools.PropertyGetter(gear, "Slots")) : null;
                _ordinary  = gear != null ? AccessTools.MethodDelegate<System.Func<int>>(AccessTools.PropertyGetter(gear, "OrdinarySlots")) : null;
                if (_extra == null || _slots == null || _ordinary == null) { _failed = true; return; }

                for (int i = 0; i < MaxSeats; i++)
                {
                    // Definition i holds seat i + 1, which is passed to Worn, and its first title
                    // shows seat + 1. For example, definition 0 is seat 1 and is titled 2.
                    int seat = i + 1;
                    SlotDef def = new SlotDef("trinket" + seat) {
                        Mode       = SlotMode.Show,
                        Place      = SlotPlace.Doll,
                        Order      = 100 + seat,
                        Origin     = "Path of Valheiman",
                        Icon       = Icons.Get("trinket"),
                        Title      = string.Format(Loc.PovTrinketSeat, seat + 1),
                        Hint       = Loc.PovTrinketHint,
                        EquipOnUse = false,
                        EquipTime  = 0f,
                        Source     = p => Worn(p, seat),
                        Accepts    = it => it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket,
                        Visible    = () =>
                        {
                            // Seat n shows only while the reported count is greater than n; with
                            // Slots() at 3, seats 1 and 2 show and seats 3 to 6 stay hidden. A
                            // seat is also hidden whenever PovGear owns the gear and has cell 45.
                            if (Seats() <= seat) return false;
                            if (PovGear.Owns && PovGear.HasCell(45)) return false;
                            return true;
                        }
                    };
                    Defs[i] = CustomSlots.Add(Owner, def);
                }
                Plugin.Log.LogInfo("Path of Valheiman: its extra trinket seats are drawn on the doll.");
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Path of Valheiman: trinket seats unavailable: " + e.Message);
            }
        }

        public static void Remove()
        {
            if (!_done) return;
            CustomSlots.RemoveAll(Owner);
            _done = false;
        }

        //--------------------------------------------------------------------
        // What is worn where
        //--------------------------------------------------------------------

        private static void Read()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            try
            {
                // The total is clamped to 1 to 7 (MaxSeats + 1), and the ordinary count to 1 up to
                // the total. A getter that throws sets both to 1.
                _count = Mathf.Clamp(_slots(), 1, MaxSeats + 1);
                _plain = Mathf.Clamp(_ordinary(), 1, _count);
            }
            catch { _count = _plain = 1; }

            string lang = Loc.Stamp;
            // Titles are rewritten only when a count or the language changed, which keeps string
            // formatting out of the per-frame path.
            if (_count == _titledCount && _plain == _titledPlain && lang == _titledLang) return;
            _titledCount = _count;
            _titledPlain = _plain;
            _titledLang  = lang;

            for (int i = 0; i < MaxSeats; i++)
            {
                var def = Defs[i];
                if (def == null) continue;
                // A seat becomes the hand seat when its number is at least the ordinary count and
                // there are more seats than ordinary ones. For example, with count 4 and ordinary
                // 3, seats 1 and 2 are titled 2 and 3, and seats 3 to 6 get the hand title. Of
                // these, only seat 3 is visible.
                bool hand = (i + 1) >= _plain && _count > _plain;
                def.Title = hand ? Loc.PovTrinketHand : string.Format(Loc.PovTrinketSeat, i + 2);
                def.Hint  = hand ? Loc.PovTrinketHandHint : Loc.PovTrinketHint;
            }
        }

        private static int Seats()
        {
            Read();
            return _count;
        }

        /// <summary>
        /// The `seat`th item of `extra`, counting from 1, that is carried and
        /// is not the main trinket; null when there is none.
        /// </summary>
        private static ItemDrop.ItemData Worn(Player p, int seat)
        {
            // Only the local player is served; anyone else, or a missing list, gives null.
            if (!p || p != Player.m_localPlayer || _extra == null) return null;

            var inv  = p.GetInventory();
            var main = MainRef(p);
            int n = 0;
            for (int i = 0; i < _extra.Count; i++)
            {
                var it = _extra[i];
                // Nulls, the engine's own trinket and items no longer in the inventory do not use
                // up a seat number. For example, with extra = [A, main, B] and both A and B
                // carried, A fills seat 1 and B fills seat 2.
                if (it == null || it == main || !inv.ContainsItem(it)) continue;
                if (++n == seat) return it;
            }
            return null;
        }
    }
}
