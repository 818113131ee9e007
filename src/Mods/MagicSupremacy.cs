/*
 * Connects to the Magic Supremacy plugin through reflection, so its tomes and its Inspiration
 * effect can be recognised without a compile-time reference. Probe must run first: it finds the
 * plugin in the BepInEx chainloader, binds delegates to its slot test and its optional hash and
 * per-point methods, compiles getters for the controller type, and sets On only when the slot test
 * exists. Tome and Owns then classify items. Sample reads the player's controller at a throttled
 * rate, IsInspiration matches status effects by name hash, and TickNative fades the mod's HUD
 * panel while Indicator holds. Reset drops the cached panel, player and controller.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Magic Supremacy: Inspiration tomes. The tome is kept apart from the bag grid and sits in its
    // own slot next to the belt. Its Inspiration is drawn in mod style ([Mods] MagicInspiration),
    // and the mod's own status UI is switched off while ours replaces it.
    //
    // API: Magic_Supremacy.CustomSlotSystem.IsCustomSlotItem(ItemData),
    //      Magic_Supremacy.InspirationSystem.GetVisualStatusEffectNameHash()
    public static class MagicSupremacy
    {
        /// <summary>
        /// Key into the chainloader's PluginInfos table.
        /// </summary>
        public const string Guid = "exampleauthor1.Magic_Supremacy";
        public const string Name = "Magic Supremacy";

        // the root of the mod's status UI panel
        private const string NativeRoot = "Magic_Supremacy_InspirationSystemUI";

        /// <summary>
        /// Set only by Probe; every public query tests it before touching any delegate.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Bound to the mod's static slot test; never null once On is true.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> _custom;
        /// <summary>
        /// Optional delegates; each stays null when the mod lacks that method, and callers test for
        /// that.
        /// </summary>
        private static Func<int> _visual;
        private static Func<float> _per;
        /// <summary>
        /// Controller component type, used with GetComponent on the player.
        /// </summary>
        private static Type _controller;
        /// <summary>
        /// Compiled getters on the controller; each is null when its method was not found.
        /// </summary>
        private static Func<Component, bool> _active;
        private static Func<Component, int> _points, _max;
        private static Func<Component, float> _progress;
        /// <summary>
        /// The player last sampled and that player's controller component, kept across Sample
        /// calls.
        /// </summary>
        private static Player _owner;
        private static Component _ctl;

        /// <summary>
        /// Slot-test results keyed by SharedData, so every item sharing that data reuses one
        /// answer.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>(16);

        public static void Probe()
        {
            // Cleared first, so any early return below leaves the integration off.
            On = false;
            BepInEx.PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info)
                || info.Instance == null)
                return;
            // Types are looked up by full name in the plugin's own assembly; the "+" joins a
            // nested type to its outer type.
            var asm = info.Instance.GetType().Assembly;
            var slot = asm.GetType("Magic_Supremacy.CustomSlotSystem");
            var insp = asm.GetType("Magic_Supremacy.InspirationSystem");
            var ctrl = asm.GetType("Magic_Supremacy.InspirationSystem+InspirationController");
            // The parameter list selects the overload taking ItemData.
            var mCustom = slot != null ? AccessTools.Method(slot, "IsCustomSlotItem",
                new[] { typeof(ItemDrop.ItemData) }) : null;
            var mVisual = insp != null ? AccessTools.Method(insp, "GetVisualStatusEffectNameHash") : null;
            var mPer = insp != null ? AccessTools.Method(insp, "GetProgressPerPoint") : null;
            // Only the slot test is required; the hash, per-point and controller parts may each be
            // missing.
            if (mCustom == null)
            {
                Plugin.Log.LogWarning("Magic Supremacy: its slot system was not found, tomes stay in the bag grid.");
                return;
            }
            // A static method bound as a typed delegate is called directly, without
            // MethodInfo.Invoke's argument array on each call.
            _custom = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                typeof(Func<ItemDrop.ItemData, bool>), mCustom);
            _visual = mVisual != null
                ? (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), mVisual) : null;
            _per = mPer != null ? (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), mPer) : null;
            _controller = ctrl;
            // Without the controller type the getters stay null, so Indicator and Sample report
            // inactive.
            if (ctrl != null)
            {
                _active = Getter<bool>(ctrl, "IsActive");
                _points = Getter<int>(ctrl, "GetCurrentPoints");
                _max = Getter<int>(ctrl, "GetCurrentMaxPoints");
                _progress = Getter<float>(ctrl, "GetCurrentProgress");
            }
            On = true;
            Plugin.Log.LogInfo("Magic Supremacy found: its tome sits next to the belt, its Inspiration "
                + "is drawn in mod style ([Mods] MagicInspiration).");
        }

        // a thin string-keyed view of the mod's controller - no hard assembly reference needed
        private static Func<Component, T> Getter<T>(Type type, string name)
        {
            // Returns null when the method is missing, which Indicator and Sample rely on.
            var mi = AccessTools.Method(type, name);
            if (mi == null) return null;
            var p = Expression.Parameter(typeof(Component));
            // Compiles (Component c) => ((ControllerType)c).Method() once; passing a component of
            // another type throws InvalidCastException.
            return Expression.Lambda<Func<Component, T>>(
                Expression.Call(Expression.Convert(p, type), mi), p).Compile();
        }

        // a Magic Supremacy tome
        public static bool Tome(ItemDrop.ItemData item)
        {
            // Only Utility items are asked about; any other type is false without calling into the
            // mod.
            if (!On || item == null || item.m_shared == null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
                return false;
            bool v;
            if (Cache.TryGetValue(item.m_shared, out v))
                return v;
            // An exception from the mod's test counts as "not a tome".
            try
            {
                v = _custom(item);
            }
            catch
            {
                v = false;
            }
            // Results are stored only for items with a drop prefab; others are tested again on
            // every call.
            if (item.m_dropPrefab) Cache[item.m_shared] = v;
            return v;
        }

        // the tome belongs in the special slots - unless Pov's dual utility slots take it
        public static bool Owns(ItemDrop.ItemData item)
        {
            // When Pov runs with dual utility slots, tomes are left to it, so Owns is false even
            // for a tome.
            return Tome(item) && !(Pov.On && Pov.DualUtility);
        }

        // our indicator replaces the mod's own UI
        public static bool Indicator
        {
            // Needs a successful probe, the IsActive getter, the override setting and the plugin's
            // Active flag all at once.
            get { return On && _active != null && Plugin.OverrideMagicInspiration.Value && Plugin.Active; }
        }

        /// <summary>
        /// A frame of -1 forces a refresh on the first call.
        /// </summary>
        private static int _sampleFrame = -1, _samplePoints, _sampleMax;
        private static bool _sampleOn;
        private static float _sampleProgress;

        // points/max/progress of the mod's controller, refreshed every 6 frames or on a new player
        public static bool Sample(Player player, out int points, out int max, out float progress)
        {
            int fr = Time.frameCount;
            // Refreshes when at least 6 frames have passed or the player changed: sampled at frame
            // 100, calls at 101 to 105 reuse the values, 106 reads again.
            if (fr - _sampleFrame >= 6 || _owner != player)
            {
                _sampleFrame = fr;
                // Cleared first, so a missing controller or an inactive one makes this refresh
                // return false.
                _sampleOn = false;
                if (_owner != player)
                {
                    _owner = player;
                    _ctl = player && _controller != null ? player.GetComponent(_controller) : null;
                }
                // While the component is missing, each refresh tries GetComponent again.
                if (!_ctl && player && _controller != null)
                    _ctl = player.GetComponent(_controller);
                if (_ctl && _active != null && _active(_ctl))
                {
                    _sampleOn = true;
                    _samplePoints = _points(_ctl);
                    _sampleMax = _max(_ctl);
                    // Progress is turned into a fraction of one point: 30 progress at 120 per
                    // point gives 0.25; a missing or non-positive per-point value gives 0.
                    _sampleProgress = _per != null && _per() > 0f ? _progress(_ctl) / _per() : 0f;
                }
            }
            // When the result is false these still hold the last active sample.
            points = _samplePoints;
            max = _sampleMax;
            progress = _sampleProgress;
            return _sampleOn;
        }

        private static int _visualHash;

        // the Inspiration effect of the mod
        public static bool IsInspiration(StatusEffect se)
        {
            if (!Indicator || _visual == null || !se) return false;
            // Zero means "not fetched yet", so the hash is asked for again until the mod returns a
            // non-zero value.
            if (_visualHash == 0) _visualHash = _visual();
            // A zero hash never matches.
            return _visualHash != 0 && se.NameHash() == _visualHash;
        }

        private static CanvasGroup _native;
        private static int _nativeFrame;

        // the mod's own status panel is hidden while our indicator replaces it, and shown again
        // otherwise; the panel is looked up at most every 30 frames until found
        public static void TickNative()
        {
            if (!On || _controller == null) return;
            bool hide = Indicator;
            // Once the panel already has the target alpha, each later call ends here after a
            // single comparison.
            if (_native && _native.alpha == (hide ? 0f : 1f)) return;
            int fc = Time.frameCount;
            if (!_native)
            {
                // While the panel is not found, lookups are spaced at least 30 frames apart.
                if (fc - _nativeFrame < 30) return;
                _nativeFrame = fc;
                var hud = global::Hud.instance;
                // Find looks for a direct child of the HUD root by that name.
                var panel = hud && hud.m_rootObject
                    ? (Transform)hud.m_rootObject.transform.Find(NativeRoot) : null;
                if (!panel) return;
                // A CanvasGroup is added when the panel has none, so alpha and input can be
                // controlled as one.
                _native = panel.GetComponent<CanvasGroup>() ?? panel.gameObject.AddComponent<CanvasGroup>();
            }
            // Hiding also turns off raycasts and interaction, so the invisible panel cannot catch
            // clicks.
            _native.alpha = hide ? 0f : 1f;
            _native.blocksRaycasts = !hide;
            _native.interactable = !hide;
        }

        // drops the cached panel and controller
        public static void Reset()
        {
            _native = null;
            _owner = null;
            _ctl = null;
            // Forces the next Sample call to refresh; _nativeFrame is kept, so the next panel
            // lookup still waits out its 30 frames.
            _sampleFrame = -1;
        }
    }
}
