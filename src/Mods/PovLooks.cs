/*
 * Reaches static members of another mod by type and member name through reflection and wraps them
 * in typed methods. These methods read and change how worn items look, and drive a preview
 * portrait. Bind resolves everything on first use and caches whether the needed members exist;
 * methods that read or change looks call it first and fall back to null, false, zero or "empty"
 * when it failed. All reflected calls share the argument arrays A1, A2 and A4, so two calls must
 * never overlap, as they would from another thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Path of Valheiman's appearances (looks). They are reached here by name,
    /// never compiled against, so nothing breaks when that mod is not installed.
    /// </summary>
    public static class PovLooks
    {
        //--------------------------------------------------------------------
        // Runes for naming a look
        //--------------------------------------------------------------------

        /// <summary>The rune item a look is made with.</summary>
        public const string RunePrefab = "PT_RuneOfGuise";

        //--------------------------------------------------------------------
        // Binding
        //
        // Looked up once, by name. A missing member leaves the appearance
        // window empty rather than failing on every call.
        //--------------------------------------------------------------------

        private static bool _tried;
        /// <summary>
        /// _tried makes Bind look up once; _ok is the cached answer for every later call and stays
        /// false after an exception.
        /// </summary>
        private static bool _ok;

        private static Type _portrait;
        private static Type _slot;

        private static MethodInfo _item, _skins, _unlocked, _look, _same, _skinnable, _canHide;
        private static MethodInfo _refusal, _apply, _reset, _runes;
        private static FieldInfo  _hidden;

        private static MethodInfo _pTick, _pHide, _pDispose;
        private static FieldInfo  _pTryOn, _pBack;

        /// <summary>Slot names, so a display index becomes the engine's enum.</summary>
        private static object[] _slots;

        /// <summary>
        /// Reused for every reflected call instead of allocating. Each is overwritten just before
        /// its Invoke, and its last arguments stay referenced until the next call.
        /// </summary>
        private static readonly object[] A1 = new object[1];
        private static readonly object[] A2 = new object[2];
        private static readonly object[] A4 = new object[4];

        public static bool Ready { get { return Bind(); } }

        /// <summary>The armor that is switched off, or null.</summary>
        public static ItemDrop.ItemData Hidden
        {
            get
            {
                return Bind() && _hidden != null
                    ? _hidden.GetValue(null) as ItemDrop.ItemData : null;
            }
        }

        private static bool Bind()
        {
            // The first outcome stands for good: a failed bind is never retried, even if the types
            // would resolve later.
            if (_tried) return _ok;
            _tried = true;

            try
            {
                // A missing type makes the lookups on it come back null or throw. Either way _ok
                // ends up false, through the check below or through the catch.
                Type state = AccessTools.TypeByName("PassiveTree.Gear.State");
                _slot     = AccessTools.TypeByName("PassiveTree.Gear.Slot");
                _portrait = AccessTools.TypeByName("PassiveTree.Gear.Portrait");

                _item      = AccessTools.Method(state, "Item");
                _skins     = AccessTools.Method(state, "Skins");
                _unlocked  = AccessTools.Method(state, "Unlocked");
                _look      = AccessTools.Method(state, "Look");
                _same      = AccessTools.Method(state, "SameLook");
                _skinnable = AccessTools.Method(state, "Skinnable");
                _canHide   = AccessTools.Method(state, "CanHide");
                _refusal   = AccessTools.Method(state, "RefusalFor");
                _apply     = AccessTools.Method(state, "ApplyAll");
                _reset     = AccessTools.Method(state, "ResetItem");
                _runes     = AccessTools.Method(state, "Runes");
                _hidden    = AccessTools.Field(state, "Hidden");

                _pTick    = AccessTools.Method(_portrait, "Tick");
                _pHide    = AccessTools.Method(_portrait, "Hide");
                _pDispose = AccessTools.Method(_portrait, "Dispose");
                _pTryOn   = AccessTools.Field(_portrait, "TryOn");
                _pBack    = AccessTools.Field(_portrait, "ShowBackground");

                // Maps each enum value's integer to the boxed value, so a display index converts
                // back to the enum for Invoke. For example, if the values are 0 to 5, then
                // _slots[3] holds the value whose integer is 3. The array is only as long as the
                // number of values, so this works only while they run from 0 without gaps.
                var names = Enum.GetValues(_slot);
                _slots = new object[names.Length];
                for (int i = 0; i < names.Length; i++)
                    _slots[(int)names.GetValue(i)] = names.GetValue(i);

                // _pHide and _pBack are not required; their only users check them for null first.
                _ok = _item != null && _skins != null && _unlocked != null && _look != null
                   && _same != null && _skinnable != null && _canHide != null && _refusal != null
                   && _apply != null && _reset != null && _runes != null && _hidden != null
                   && _pTick != null && _pDispose != null && _pTryOn != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman appearance could not be read: " + e.Message);
            }

            // Also reached after an exception, because _ok is still false then, so a failed bind
            // logs both warnings.
            if (!_ok)
                Plugin.Log.LogWarning("Path of Valheiman appearance: some of its members are missing, the appearance window stays empty.");
            return _ok;
        }

        //--------------------------------------------------------------------
        // Read
        //--------------------------------------------------------------------

        /// <summary>What is worn in `slot` (a Slot index), or null.</summary>
        public static ItemDrop.ItemData Item(Player p, int slot)
        {
            // The index is bounded by the number of slot values before _slots is read. An
            // out-of-range index, or a player Unity treats as null, gives null instead of an
            // exception.
            if (!Bind() || !p || slot < 0 || slot >= _slots.Length) return null;
            A2[0] = p; A2[1] = _slots[slot];
            return _item.Invoke(null, A2) as ItemDrop.ItemData;
        }

        /// <summary>Everything the chooser can dress `item` with.</summary>
        public static void Skins(ItemDrop.ItemData item, List<ItemDrop.ItemData> into)
        {
            // Cleared first, so an unbound state, a null item or a null result leaves an empty
            // list rather than stale entries. Elements that are not ItemData are dropped.
            into.Clear();
            if (!Bind() || item == null) return;

            A1[0] = item;
            var all = _skins.Invoke(null, A1) as System.Collections.IEnumerable;
            if (all == null) return;

            foreach (object o in all)
            {
                var skin = o as ItemDrop.ItemData;
                if (skin != null) into.Add(skin);
            }
        }

        public static bool Unlocked(ItemDrop.ItemData skin)
        {
            return Bind() && skin != null && (bool)Call1(_unlocked, skin);
        }

        public static bool Skinnable(ItemDrop.ItemData item)
        {
            return Bind() && item != null && (bool)Call1(_skinnable, item);
        }

        public static bool CanHide(int slot)
        {
            // Uses the same bounds test as Item before turning the index into the enum value.
            return Bind() && slot >= 0 && slot < _slots.Length && (bool)Call1(_canHide, _slots[slot]);
        }

        /// <summary>The item `p` appears to wear in place of `item`.</summary>
        public static ItemDrop.ItemData Look(Player p, ItemDrop.ItemData item)
        {
            if (!Bind() || item == null) return null;
            A2[0] = p; A2[1] = item;
            return _look.Invoke(null, A2) as ItemDrop.ItemData;
        }

        public static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (!Bind()) return false;
            A2[0] = a; A2[1] = b;
            return (bool)_same.Invoke(null, A2);
        }

        /// <summary>Why this look cannot be put on now, or null when it can.</summary>
        public static string Refusal(Player p, ItemDrop.ItemData item,
            ItemDrop.ItemData skin, bool canHide)
        {
            // A non-null string means refused, so the unbound case returns the text "empty" to
            // block the choice; null here would read as allowed.
            if (!Bind()) return "empty";
            A4[0] = p; A4[1] = item; A4[2] = skin; A4[3] = canHide;
            return _refusal.Invoke(null, A4) as string;
        }

        /// <summary>Every choice in one step.</summary>
        public static string Apply(Player p, List<ValueTuple<ItemDrop.ItemData, ItemDrop.ItemData, bool>> looks)
        {
            if (!Bind()) return "empty";
            // The caller's list itself is passed, not a copy, and the other mod's answer is
            // returned as it is.
            A2[0] = p;
            A2[1] = looks;
            return _apply.Invoke(null, A2) as string;
        }

        /// <summary>Take the look away.</summary>
        public static void Reset(Player p, ItemDrop.ItemData item)
        {
            if (!Bind() || item == null) return;
            A2[0] = p; A2[1] = item;
            _reset.Invoke(null, A2);
        }

        public static int Runes(Player p)
        {
            // Gives 0 when unbound or when there is no player.
            return Bind() && p ? (int)Call1(_runes, p) : 0;
        }

        /// <summary>The rune's own icon.</summary>
        public static Sprite RuneIcon
        {
            get
            {
                // Works without Bind. A missing ObjectDB, a missing prefab with that name or a
                // missing ItemDrop component each gives a null icon.
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(RunePrefab) : null;
                var item   = prefab ? prefab.GetComponent<ItemDrop>() : null;
                return item ? item.m_itemData.GetIcon() : null;
            }
        }

        //--------------------------------------------------------------------
        // Preview portrait
        //--------------------------------------------------------------------

        /// <summary>
        /// A render stage of the player's own, drawn onto `target`.
        ///
        /// `tryOn` swaps a staged item for the one it is dressed as, so the
        /// portrait shows the choice rather than what is worn. Null when the
        /// portrait cannot be made.
        /// </summary>
        public static object NewPortrait(RawImage target, Func<ItemDrop.ItemData, ItemDrop.ItemData> tryOn)
        {
            // The portrait's constructor is found at run time and called with target as its only
            // argument. If there is none, Activator throws, and the catch below turns that into
            // null.
            if (!Bind() || _portrait == null) return null;

            try
            {
                object portrait = Activator.CreateInstance(_portrait, new object[] { target });
                // TryOn is always set. The background is switched off only when that field exists.
                _pTryOn.SetValue(portrait, tryOn);
                if (_pBack != null) _pBack.SetValue(portrait, false);
                return portrait;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman portrait: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// These portrait helpers skip Bind, because a portrait object exists only after
        /// NewPortrait succeeded with a successful bind.
        /// </summary>
        public static void PortraitTick(object portrait, Player p)
        {
            if (portrait == null || !p) return;
            A1[0] = p;
            _pTick.Invoke(portrait, A1);
        }

        public static void PortraitHide(object portrait)
        {
            // Hide is optional, so this does nothing when the member was not found.
            if (portrait != null && _pHide != null) _pHide.Invoke(portrait, null);
        }

        public static void PortraitDispose(object portrait)
        {
            if (portrait != null) _pDispose.Invoke(portrait, null);
        }

        private static object Call1(MethodInfo m, object a)
        {
            // Shares A1 with Skins and PortraitTick, so the next one-argument call overwrites this
            // argument.
            A1[0] = a;
            return m.Invoke(null, A1);
        }
    }
}
