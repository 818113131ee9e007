/*
 * Reads the extra equipment slots of the AzuEPI mod by reflection. Bind resolves the API methods
 * and the descriptor and snapshot properties once and caches them in static fields, and the public
 * entry points either call it or depend on what it sets. Read turns each slot snapshot into an
 * AzuSlot holding the item found at its grid cell. ModOf and IsEquipment consult two dictionaries
 * that Origins refills from GetSlots at most every two seconds. Failures in Bind, in Project and
 * in reading GetSlots switch that part off after one logged warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Inv;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Reads another mod's extra equipment slots through its own public API. Only the public
    /// class AzuEPI.API and the public AzuEPI.SlotDescriptor / AzuEPI.SlotSnapshot are used,
    /// by reflection, plus its optional layout projector.
    /// </summary>
    public static class AzuLayout
    {
        /// <summary>
        /// Doubles as the bound flag: Bind assigns it last, after the required members were found,
        /// so Ready is true only for a complete binding.
        /// </summary>
        private static Type _api;
        private static MethodInfo _count;
        private static MethodInfo _desc;
        private static MethodInfo _snap;
        private static PropertyInfo _dIndex;
        private static PropertyInfo _dName;
        private static PropertyInfo _dOrig;
        private static PropertyInfo _dQuick;
        private static PropertyInfo _dEquip;
        private static PropertyInfo _dCustom;
        private static PropertyInfo _dUi;
        private static PropertyInfo _sDesc;
        private static PropertyInfo _sOcc;
        private static PropertyInfo _sGrid;
        private static PropertyInfo _sLinear;
        /// <summary>
        /// Set once binding throws; Bind then returns false without another attempt for as long as
        /// the process runs.
        /// </summary>
        private static bool _failed;
        private static MethodInfo _project;
        private static MethodInfo _slotsInfo;
        /// <summary>
        /// EPI's own assembly; PluginOf maps getters declared there to null, so AzuEPI's built-in
        /// slots report no origin mod.
        /// </summary>
        private static Assembly _own;

        public static bool Ready => _api != null;

        /// <summary>
        /// Resolves AzuEPI's slot API once EPI's own plugin instance is alive, later calls are
        /// free. Retries on every call until then; a failed read is not retried.
        /// </summary>
        public static bool Bind()
        {
            if (_api != null)
            {
                return true;
            }
            // Instance is a Unity object, so the implicit bool test fails while the plugin is not
            // instantiated; this path does not set _failed, so a later call tries again.
            if (_failed || !Chainloader.PluginInfos.TryGetValue(Epi.Guid, out PluginInfo info) || !info.Instance)
            {
                return false;
            }
            try
            {
                Assembly epi = info.Instance.GetType().Assembly;
                // A type that is missing gives null here, so the member lookups below throw and
                // the catch marks binding as failed.
                Type api = epi.GetType("AzuEPI.API");
                Type desc = epi.GetType("AzuEPI.SlotDescriptor");
                Type snap = epi.GetType("AzuEPI.SlotSnapshot");
                _count = api.GetMethod("GetSlotCount", BindingFlags.Public | BindingFlags.Static);
                _desc = api.GetMethod("TryGetSlotDescriptor", BindingFlags.Public | BindingFlags.Static);
                _snap = api.GetMethod("TryGetSlotSnapshot", BindingFlags.Public | BindingFlags.Static);
                _dIndex = desc.GetProperty("Index");
                _dName = desc.GetProperty("Name");
                _dOrig = desc.GetProperty("OriginalName");
                _dQuick = desc.GetProperty("IsQuickSlot");
                _dEquip = desc.GetProperty("IsEquipmentSlot");
                _dCustom = desc.GetProperty("IsCustom");
                _dUi = desc.GetProperty("UiPosition");
                _sDesc = snap.GetProperty("Descriptor");
                _sOcc = snap.GetProperty("Occupied");
                _sGrid = snap.GetProperty("GridPos");
                _sLinear = snap.GetProperty("LinearGridIndex");
                // Only these five members are required; Read reads the other properties through
                // null-conditional calls with defaults.
                if (_count == null || _desc == null || _snap == null || _dIndex == null || _sGrid == null)
                {
                    throw new MissingMemberException("the slot API of AzuEPI has another shape");
                }
                // Optional: builds without GetSlots or the projector leave these null.
                _slotsInfo = api.GetMethod("GetSlots", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                _own = epi;
                _project = epi.GetType("AzuEPI.Core.InventoryHandlers.Layout")?.GetMethod(
                    "ProjectEquippedIntoGridTail", BindingFlags.Public | BindingFlags.Static);
                // Assigned last so that a throw above leaves Ready false.
                _api = api;
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("TalmeVik UI: AzuEPI's slot layout could not be read: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Argument buffer reused by every Project call to avoid an allocation per call, so calls
        /// must not overlap.
        /// </summary>
        private static readonly object[] _args = new object[2];

        /// <summary>
        /// AzuEPI's projection of equipped pieces into the tail of a grid, when the mod has it.
        /// Skipped while the player is loading; switched off after the first failure.
        /// </summary>
        public static void Project(Player player, InventoryGrid grid)
        {
            // The player check is Unity's null test; Loading reads the private m_isLoading field
            // through the cached field reference.
            if (_project == null || !player || Loading(player))
            {
                return;
            }
            try
            {
                _args[0] = player;
                _args[1] = grid;
                _project.Invoke(null, _args);
            }
            catch (Exception e)
            {
                // Clearing the method makes the null check above skip every later call.
                _project = null;
                Plugin.Log.LogWarning("TalmeVik UI: AzuEPI's equipment projection failed: " + e.Message);
            }
        }

        /// <summary>The mod an id came from (null for ours or unknown), mapped from GetSlots.</summary>
        public static string ModOf(string id)
        {
            // Refreshes the maps if their two-second interval has passed.
            Origins();
            // ModById holds only ids whose getter came from a plugin other than AzuEPI; AzuEPI's
            // own slots and unmapped ids fall through to CustomSlots.OriginOf, and null or empty
            // ids give null.
            if (id != null && ModById.TryGetValue(id, out string s))
            {
                return s;
            }
            // Another TalmeVik mod's own slot: the shared registry knows it.
            return string.IsNullOrEmpty(id) ? null : CustomSlots.OriginOf(id);
        }

        /// <summary>False only for a slot known as not an equipment slot.</summary>
        public static bool IsEquipment(string id)
        {
            // Null and unmapped ids give true; only an id stored with false gives false.
            Origins();
            // Unknown stays equipment.
            return id == null || !EquipById.TryGetValue(id, out bool eq) || eq;
        }

        /// <summary>
        /// Starts below zero so the first Origins call passes the time check.
        /// </summary>
        private static float _originAt = -10f;

        private static readonly Dictionary<string, string> ModById = new Dictionary<string, string>(16);

        private static readonly Dictionary<string, bool> EquipById = new Dictionary<string, bool>(16);

        private static readonly Dictionary<Assembly, string> ModByAsm = new Dictionary<Assembly, string>(8);

        /// <summary>
        /// Field reference to Player's private m_isLoading, read without per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> Loading = AccessTools.FieldRefAccess<Player, bool>("m_isLoading");

        /// <summary>
        /// Reads GetSlots at most every two seconds, each destination resolved to its mod by the
        /// plugin instance whose assembly declared its getter.
        /// </summary>
        private static void Origins()
        {
            if (Time.unscaledTime < _originAt)
            {
                return;
            }
            // The deadline is set before Bind, so an unbound or failing read also waits: a call at
            // 5.0 s blocks refreshes until 7.0 s.
            _originAt = Time.unscaledTime + 2f;
            if (!Bind() || _slotsInfo == null)
            {
                return;
            }
            try
            {
                object d = _slotsInfo.Invoke(null, null);
                if (d == null)
                {
                    return;
                }
                Type t = d.GetType();
                // An absent property yields null through ?.; a value of another type throws, and
                // the catch switches GetSlots off.
                string[] name = (string[])t.GetProperty("SlotNames")?.GetValue(d, null);
                string[] orig = (string[])t.GetProperty("OriginalSlotNames")?.GetValue(d, null);
                Array funcs = (Array)t.GetProperty("GetItemFuncs")?.GetValue(d, null);
                if (name == null)
                {
                    return;
                }
                // The maps are cleared only after names were read, so a null result keeps the
                // previous maps.
                ModById.Clear();
                EquipById.Clear();
                for (int i = 0; i < name.Length; i++)
                {
                    // Original names and getters are indexed in parallel with names; a shorter
                    // array gives null for the rest.
                    string o = orig != null && i < orig.Length ? orig[i] : null;
                    Delegate f = funcs != null && i < funcs.Length ? funcs.GetValue(i) as Delegate : null;
                    // The origin mod comes from the assembly that declares the getter delegate's
                    // method.
                    string mod = f != null ? PluginOf(f.Method.DeclaringType?.Assembly) : null;
                    // Slot index and out parameter; Invoke writes the descriptor back into
                    // refs[1].
                    object[] refs = { i, null };
                    // Stays true when the descriptor cannot be read; the empty catch keeps one bad
                    // slot from stopping the loop.
                    bool eq = true;
                    try
                    {
                        if ((bool)_desc.Invoke(null, refs) && refs[1] != null)
                        {
                            // If IsEquipmentSlot was not found, this throws, the catch swallows
                            // it, and eq stays true.
                            eq = (bool)_dEquip.GetValue(refs[1], null);
                        }
                    }
                    catch
                    {
                    }
                    // Both the current and the original name get the same values, so a lookup by
                    // either succeeds.
                    Put(name[i], mod, eq);
                    Put(o, mod, eq);
                }
            }
            catch (Exception e)
            {
                _slotsInfo = null;
                Plugin.Log.LogWarning("TalmeVik UI: AzuEPI GetSlots: " + e.Message);
            }
        }

        private static void Put(string id, string mod, bool eq)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // A null mod leaves any mapping already made for this id in the same pass.
            if (mod != null)
            {
                ModById[id] = mod;
            }
            EquipById[id] = eq;
        }

        /// <summary>
        /// Caches the result per assembly, including the fallback to the assembly's simple name
        /// when no live plugin instance comes from it; a plugin instantiated later is not picked up
        /// for that assembly.
        /// </summary>
        private static string PluginOf(Assembly a)
        {
            if (a == null || a == _own)
            {
                return null;
            }
            if (ModByAsm.TryGetValue(a, out string name))
            {
                return name;
            }
            name = a.GetName().Name;
            foreach (KeyValuePair<string, PluginInfo> p in Chainloader.PluginInfos)
            {
                if (p.Value.Instance && p.Value.Instance.GetType().Assembly == a)
                {
                    name = p.Value.Metadata.Name;
                    break;
                }
            }
            ModByAsm[a] = name;
            return name;
        }

        /// <summary>
        /// Each slot's cell under the player's inventory. None until bound; a slot whose
        /// snapshot cannot be read is skipped.
        /// </summary>
        public static int Read(Player player, List<AzuSlot> into)
        {
            // Cleared first, so the caller gets only this call's slots and an empty list on any
            // early return.
            into.Clear();
            if (!player || !Bind())
            {
                return 0;
            }
            Inventory inv = player.GetInventory();
            int n;
            try
            {
                // Unlike the other reads, a failure here is logged on every call and is not
                // switched off.
                n = (int)_count.Invoke(null, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("TalmeVik UI: AzuEPI GetSlotCount: " + e.Message);
                return 0;
            }
            for (int i = 0; i < n; i++)
            {
                // Inventory, slot index, and the out snapshot written back into refs[2].
                object[] refs = { inv, i, null };
                try
                {
                    if (!(bool)_snap.Invoke(null, refs) || refs[2] == null)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                object s = refs[2];
                object desc = _sDesc?.GetValue(s, null);
                if (desc == null)
                {
                    continue;
                }
                // Index and Grid are cast directly because Bind required their properties; Equip
                // defaults to true, the other flags to false.
                var slot = new AzuSlot
                {
                    Index = (int)_dIndex.GetValue(desc, null),
                    Name = (string)_dName?.GetValue(desc, null),
                    Original = (string)_dOrig?.GetValue(desc, null),
                    Quick = (bool)(_dQuick?.GetValue(desc, null) ?? false),
                    Equip = (bool)(_dEquip?.GetValue(desc, null) ?? true),
                    Custom = (bool)(_dCustom?.GetValue(desc, null) ?? false),
                    Ui = (Vector2)(_dUi?.GetValue(desc, null) ?? Vector2.zero),
                    Occupied = (bool)(_sOcc?.GetValue(s, null) ?? false),
                    Grid = (Vector2i)_sGrid.GetValue(s, null),
                    Linear = (int)(_sLinear?.GetValue(s, null) ?? 0),
                };
                // A negative coordinate means the slot has no cell: Grid (-1, 0) leaves Item null.
                slot.Item = slot.Grid.x >= 0 && slot.Grid.y >= 0 ? inv.GetItemAt(slot.Grid.x, slot.Grid.y) : null;
                into.Add(slot);
            }
            // Counts only the slots added, so it can be below the count the API reported.
            return into.Count;
        }
    }
}
