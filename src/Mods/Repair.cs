/*
 * Reads the selected repair preview and its material costs from another loaded assembly through
 * reflection, and copies them into static fields for the repair button. Probe finds three types by
 * simple name and resolves their members. On becomes true only when every required member was
 * found, and Refresh and Next do nothing while it is false. Refresh clears the cached item, cost
 * rows and count, asks the selection state for the player's preview, and copies the item, the
 * payment kind and each cost row into Cost objects. Next moves the selection by an offset. An
 * exception in Refresh switches On off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaNia.Core;
using Object = UnityEngine.Object;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Repair Requires Materials bridge: reads its selected repair preview and material costs
    /// for the repair button and cycles its selection, all through reflection.
    /// </summary>
    public static class Repair
    {
        /// <summary>
        /// One cost row copied out of the mod's cost object: display name, icon, required amount
        /// and amount available.
        /// </summary>
        public sealed class Cost
        {
            public string Name;
            public Sprite Icon;
            public int Need;
            public int Have;
        }

        public static bool On;
        public static ItemDrop.ItemData Item;
        /// <summary>
        /// Reused across refreshes: Refresh clears it before filling, so it only holds rows for the
        /// latest preview.
        /// </summary>
        public static readonly List<Cost> Costs = new List<Cost>(4);
        /// <summary>
        /// Count and Index are read before the preview is checked, so they still update when no
        /// preview comes back.
        /// </summary>
        public static int Count;
        public static int Index;

        /// <summary>
        /// Covers instance and static, public and non-public members, so lookups succeed whatever
        /// the member's visibility.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static MethodInfo _tryGet, _selectOffset;
        private static PropertyInfo _count, _index, _pItem, _pKind, _pCosts, _cReq, _cNeed, _cHave;
        public static bool Free;
        /// <summary>
        /// Argument arrays reused for each reflective call; after Invoke, Args3[1] holds the value
        /// written to the out parameter.
        /// </summary>
        private static readonly object[] Args2 = new object[2];
        private static readonly object[] Args3 = new object[3];

        internal static void Probe()
        {
            var type = ModHub.Find("sighsorry.RepairRequiresMaterials", out _);
            if (type == null) return;
            var asm = type.Assembly;
            Type state = null, preview = null, cost = null;
            // Matches by simple name only: if two types share a name, the last one enumerated
            // wins.
            foreach (var t in asm.GetTypes())
                if (t.Name == "RepairSelectionState") state = t;
                else if (t.Name == "RepairPreview") preview = t;
                else if (t.Name == "RepairMaterialCost") cost = t;
            if (state == null || preview == null || cost == null) return;
            _tryGet = state.GetMethod("TryGetSelectedPreview", Any);
            _selectOffset = state.GetMethod("SelectOffset", Any);
            _count = state.GetProperty("CandidateCount", Any);
            _index = state.GetProperty("SelectedIndex", Any);
            _pItem = preview.GetProperty("Item", Any);
            _pKind = preview.GetProperty("PaymentKind", Any);
            _pCosts = preview.GetProperty("Costs", Any);
            _cReq = cost.GetProperty("SourceRequirement", Any);
            _cNeed = cost.GetProperty("RequiredAmount", Any);
            _cHave = cost.GetProperty("AvailableAmount", Any);
            // _count, _index and _pKind are optional. Without them Count and Index read as 0, and
            // Free is false.
            On = _tryGet != null && _selectOffset != null && _pItem != null
                && _pCosts != null && _cReq != null && _cNeed != null && _cHave != null;
            if (On) Plugin.Log.LogInfo("RepairRequiresMaterials detected: repair cost shown on the repair button.");
        }

        /// <summary>Selection and preview for the bench's current piece, cost rows copied out
        /// (the mod's preview is rebuilt on every query).</summary>
        public static void Refresh(Player player)
        {
            Item = null;
            Costs.Clear();
            Count = 0;
            if (!On || !player) return;
            try
            {
                Args3[0] = player;
                // Reset to null so that a preview left over from the previous call cannot be read
                // when the mod writes nothing.
                Args3[1] = null;
                Args3[2] = false;
                bool ok = (bool)_tryGet.Invoke(null, Args3);
                Count = _count != null ? (int)_count.GetValue(null) : 0;
                Index = _index != null ? (int)_index.GetValue(null) : 0;
                var preview = Args3[1];
                if (!ok || preview == null) return;
                Item = _pItem.GetValue(preview) as ItemDrop.ItemData;
                // any payment kind other than 1 labels the button free
                Free = _pKind != null && Convert.ToInt32(_pKind.GetValue(preview)) != 1;
                if (_pCosts.GetValue(preview) is System.Collections.IEnumerable costs)
                    foreach (var c in costs)
                    {
                        var req = _cReq.GetValue(c) as Piece.Requirement;
                        Costs.Add(new Cost
                        {
                            Name = req != null && req.m_resItem ? Loc.Item(req.m_resItem.m_itemData.m_shared.m_name) : "?",
                            Icon = req != null && req.m_resItem ? req.m_resItem.m_itemData.GetIcon() : null,
                            Need = (int)_cNeed.GetValue(c),
                            Have = (int)_cHave.GetValue(c)
                        });
                    }
            }
            catch (Exception ex)
            {
                // After this, Refresh and Next return immediately until a later Probe finds every
                // member again and sets On.
                On = false;
                Plugin.Log.LogWarning("RepairRequiresMaterials integration disabled: " + ex.Message);
            }
        }

        public static void Next(Player player, int offset)
        {
            if (!On || !player) return;
            Args2[0] = player;
            Args2[1] = offset;
            // Failures in the mod's selection call are ignored; the next Refresh shows whatever
            // selection the mod ended up with.
            try { _selectOffset.Invoke(null, Args2); } catch { }
        }
    }
}
