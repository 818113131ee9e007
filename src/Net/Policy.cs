/*
 * Decides which gameplay limits apply on this peer and carries them between host and clients over
 * one RPC. A host binds its limits as config entries, caches them as a Limits object in Own, and
 * sends them on request through Handle, or to everyone through Push whenever an entry changes. A
 * client calls Asked when it requests them. Handle and Read then turn the answer into _remote,
 * mark the peer free when the answer is empty, or let the grace time lapse into the vanilla
 * limits, which Tick settles. State and Cur pick the Limits in force from this shared static
 * state, and the many Can and Max properties read Cur with a permissive fallback when it is null.
 * Applied bumps Stamp and refreshes the readers after every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using LanlaNia.Core;
using LanlaNia.Mods;

namespace LanlaNia.Net
{
    /// <summary>
    /// Server policy.
    ///
    /// The host decides the limits of everything that changes gameplay and
    /// sends them to the clients in a packet. This runs on every peer, so
    /// every peer's code consults the *decision* through these properties
    /// instead of reading its own sliders directly.
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// Name of the one RPC used both for the client's empty request and for the server's
        /// answer. Handle tells the two apart by whether this peer is the server, not by the name.
        /// </summary>
        public const string RpcName = "LanlaNia_Policy";
        /// <summary>
        /// Format number written first in every package. Read rejects anything below 1 but accepts
        /// higher numbers and parses them with the same key/value layout.
        /// </summary>
        private const int Wire = 1;
        /// <summary>
        /// This build's version string. It is sent as Version in every package and compared by Read
        /// with the server's; a mismatch only produces a log warning.
        /// </summary>
        private const string Ours = "1.2.8";
        // Seconds a client waits for an answer before it assumes that the
        // server does not run this mod.
        private const float Grace = 5f;

        // The ceilings the SERVER may set for itself.
        public const float MaxRange = 100f;
        /// <summary>
        /// Besides the area pickup ceiling, this is also the floor of the radar and ore ranges in
        /// Own, Read and Bind (10 m), and the default of MaxQuickStackRange.
        /// </summary>
        public const float MaxArea = 10f;
        /// <summary>
        /// Limits.RadarRange defaults to this same 200, and MaxRadarRange falls back to it when no
        /// limits apply.
        /// </summary>
        public const float MaxRadar = 200f;
        public const float MaxOre = 60f;

        /// <summary>Whether this host pushes its limits to the players that join.</summary>
        public static ConfigEntry<bool> Enforce { get; private set; }

        // The host's own limits — what an enforcing server sends to
        // everyone who joins.
        private static ConfigEntry<int> _slots;
        private static ConfigEntry<bool> _fromChests;
        private static ConfigEntry<float> _chestRange;
        private static ConfigEntry<bool> _buildFromChests;
        private static ConfigEntry<float> _buildRange;
        private static ConfigEntry<bool> _quickStack;
        private static ConfigEntry<float> _stackRange;
        private static ConfigEntry<bool> _showAll;
        private static ConfigEntry<bool> _areaPickup;
        private static ConfigEntry<float> _areaRange;
        private static ConfigEntry<int> _quickSlots;
        private static ConfigEntry<int> _actionSlots;
        private static ConfigEntry<bool> _keySlots;
        private static ConfigEntry<bool> _wallet;
        private static ConfigEntry<bool> _coinWeight;
        private static ConfigEntry<RadarMode> _radar;
        private static ConfigEntry<float> _radarRange;
        private static ConfigEntry<bool> _radarMonsters;
        private static ConfigEntry<bool> _oreDetect;
        private static ConfigEntry<float> _oreRange;
        private static ConfigEntry<bool> _smelterAuto;
        private static ConfigEntry<bool> _liveMarks;
        private static ConfigEntry<bool> _coordinates;
        private static ConfigEntry<bool> _healthNumbers;
        private static ConfigEntry<bool> _chestPreview;
        private static ConfigEntry<bool> _hoverTimers;
        private static ConfigEntry<bool> _recycle;
        private static ConfigEntry<bool> _compass;
        private static ConfigEntry<bool> _clock;
        private static ConfigEntry<float> _recycleRate;
        private static ConfigEntry<bool> _recycleOwn;
        private static ConfigEntry<bool> _recycleUnknown;

        /// <summary>
        /// Cached Limits built from the host's entries; null means Own rebuilds it on its next
        /// read. Changed sets it back to null after any entry edit.
        /// </summary>
        private static Limits _own;
        /// <summary>
        /// Last limits read from the server. While non-null, a client is in Mode.Server whatever
        /// _free or the timer say. Asked and Clear drop it, and only a successful Read replaces it.
        /// </summary>
        private static Limits _remote;
        /// <summary>
        /// Set when the server answered with an empty package, meaning it runs the mod but enforces
        /// nothing, so the player's own settings apply. Asked, Clear and a successful Read reset
        /// it.
        /// </summary>
        private static bool _free;
        /// <summary>
        /// Whether a request is outstanding. Together with _askedAt it drives the grace timeout;
        /// realtimeSinceStartup ignores time scale, so a paused game does not stretch the wait.
        /// </summary>
        private static bool _asked;
        private static float _askedAt;
        /// <summary>
        /// True once an answer, a failed read or Tick has decided the outcome. Settled also turns
        /// true by the timer alone.
        /// </summary>
        private static bool _settled;

        /// <summary>Bumped every time the limits may have changed.</summary>
        public static int Stamp;

        /// <summary>
        /// These getters hand out the host's raw entries so other code can read or edit them. Each
        /// is null before Bind, and an edit fires Changed, which rebuilds Own and pushes to the
        /// peers.
        /// </summary>
        public static ConfigEntry<int> CfgSlots
        {
            get { return _slots; }
        }
        public static ConfigEntry<bool> CfgFromChests
        {
            get { return _fromChests; }
        }
        public static ConfigEntry<float> CfgChestRange
        {
            get { return _chestRange; }
        }
        public static ConfigEntry<bool> CfgBuildFromChests
        {
            get { return _buildFromChests; }
        }
        public static ConfigEntry<float> CfgBuildRange
        {
            get { return _buildRange; }
        }
        public static ConfigEntry<bool> CfgQuickStack
        {
            get { return _quickStack; }
        }
        public static ConfigEntry<float> CfgStackRange
        {
            get { return _stackRange; }
        }
        public static ConfigEntry<bool> CfgShowAll
        {
            get { return _showAll; }
        }
        public static ConfigEntry<bool> CfgAreaPickup
        {
            get { return _areaPickup; }
        }
        public static ConfigEntry<float> CfgAreaRange
        {
            get { return _areaRange; }
        }
        public static ConfigEntry<int> CfgQuickSlots
        {
            get { return _quickSlots; }
        }
        public static ConfigEntry<int> CfgActionSlots
        {
            get { return _actionSlots; }
        }
        public static ConfigEntry<bool> CfgKeySlots
        {
            get { return _keySlots; }
        }
        public static ConfigEntry<bool> CfgWallet
        {
            get { return _wallet; }
        }
        public static ConfigEntry<bool> CfgCoinWeight
        {
            get { return _coinWeight; }
        }
        public static ConfigEntry<RadarMode> CfgRadar
        {
            get { return _radar; }
        }
        public static ConfigEntry<float> CfgRadarRange
        {
            get { return _radarRange; }
        }
        public static ConfigEntry<bool> CfgRadarMonsters
        {
            get { return _radarMonsters; }
        }
        public static ConfigEntry<bool> CfgOreDetect
        {
            get { return _oreDetect; }
        }
        public static ConfigEntry<float> CfgOreRange
        {
            get { return _oreRange; }
        }
        public static ConfigEntry<bool> CfgSmelterAuto
        {
            get { return _smelterAuto; }
        }
        public static ConfigEntry<bool> CfgLiveMarks
        {
            get { return _liveMarks; }
        }
        public static ConfigEntry<bool> CfgCoordinates
        {
            get { return _coordinates; }
        }
        public static ConfigEntry<bool> CfgHealthNumbers
        {
            get { return _healthNumbers; }
        }
        public static ConfigEntry<bool> CfgChestPreview
        {
            get { return _chestPreview; }
        }
        public static ConfigEntry<bool> CfgHoverTimers
        {
            get { return _hoverTimers; }
        }
        public static ConfigEntry<bool> CfgRecycle
        {
            get { return _recycle; }
        }
        public static ConfigEntry<bool> CfgCompass
        {
            get { return _compass; }
        }
        public static ConfigEntry<bool> CfgClock
        {
            get { return _clock; }
        }
        public static ConfigEntry<float> CfgRecycleRate
        {
            get { return _recycleRate; }
        }
        public static ConfigEntry<bool> CfgRecycleOwn
        {
            get { return _recycleOwn; }
        }
        public static ConfigEntry<bool> CfgRecycleUnknown
        {
            get { return _recycleUnknown; }
        }

        /// <summary>True when this game hosts for others.</summary>
        public static bool Hosting
        {
            get
            {
                ZNet net = ZNet.instance;
                // All four conditions must hold, so both single player and a dedicated server
                // count as not hosting here. State, by contrast, returns Host on a dedicated
                // server while Enforce is on.
                return net != null && net.IsServer() && !ZNet.IsSinglePlayer && !Plugin.Dedicated;
            }
        }

        private static bool Settled
        {
            // && binds tighter than ||, so this is _settled, or a request is out and more than
            // Grace seconds have passed. Example: asked at 100.0 s, at 105.2 s this is already
            // true before Tick runs, so State reports NoMod.
            get { return _settled || _asked && UnityEngine.Time.realtimeSinceStartup - _askedAt > Grace; }
        }

        /// <summary>Who decides the limits right now.</summary>
        public static Mode State
        {
            // The checks run in order and the first match wins. A server decides from its own
            // config alone and ignores any _remote. A client prefers received rules, then the free
            // flag, then the waiting state.
            get
            {
                ZNet net = ZNet.instance;
                // Enforce is null until Bind, so this guard keeps State, and everything built on
                // Cur, usable at startup and outside a world.
                if (net == null || Enforce == null)
                    return Mode.Own;
                if (net.IsServer())
                {
                    // A single-player world never limits itself, even with Enforce on.
                    if (ZNet.IsSinglePlayer || !Enforce.Value)
                        return Mode.Own;
                    return Mode.Host;
                }
                // Received rules win on a client; _free and the timer only matter while none have
                // arrived.
                if (_remote != null)
                    return Mode.Server;
                if (_free)
                    return Mode.Own;
                // Not settled also covers a client that has not called Asked, for instance after
                // Clear while still connected. Such a client sits in Waiting rather than NoMod.
                if (!Settled)
                    return Mode.Waiting;
                // Reached once the grace time has passed, or once Tick or a failed Read set
                // _settled, with neither rules nor the free flag present.
                return Mode.NoMod;
            }
        }

        /// <summary>The limits in force, or null when the player's own
        /// settings apply.</summary>
        public static Limits Cur
        {
            get
            {
                // Only Mode.Own yields null, and null makes every reader below fall back to the
                // player's settings and its permissive defaults. In Host mode the host gets Own,
                // so it is bound by the same limits it sends.
                switch (State)
                {
                case Mode.Host:
                    return Own;
                case Mode.Server:
                    return _remote;
                case Mode.NoMod:
                    // A server that never answered is treated as running without this mod and gets
                    // the vanilla preset.
                    return Vanilla;
                case Mode.Waiting:
                    // While the answer is pending the client uses the Waiting preset, not its own
                    // settings.
                    return Waiting;
                default:
                    return null;
                }
            }
        }

        public static bool On
        {
            // True in every mode except Own, that is, whenever some Limits object applies.
            get { return Cur != null; }
        }

        /// <summary>The version the server reported, or ours when none did.</summary>
        public static string ServerVersion
        {
            // Before any rules arrive, or after Clear or Asked, this equals Ours.
            get { return _remote != null ? _remote.Version : Ours; }
        }

        /// <summary>The host's own limits, read from its Server section.</summary>
        public static Limits Own
        {
            get
            {
                // Returns the cached object until Changed clears it, so entry edits take effect on
                // the next read.
                if (_own != null)
                    return _own;
                // The clamps repeat the bounds given to each entry in Bind, so an entry holding an
                // out-of-range value still ends inside them. Example: MaxSlots 80 gives 64,
                // MaxAreaPickupRadius 0.5 gives 1, MaxRecycleRate 1.3 gives 1. RadarRange and
                // OreRange use MaxArea (10) as their floor.
                Limits l = new Limits
                {
                    Slots = UnityEngine.Mathf.Clamp(_slots.Value, 32, 64),
                    FromChests = _fromChests.Value,
                    ChestRange = UnityEngine.Mathf.Clamp(_chestRange.Value, 1f, MaxRange),
                    BuildFromChests = _buildFromChests.Value,
                    BuildRange = UnityEngine.Mathf.Clamp(_buildRange.Value, 1f, MaxRange),
                    QuickStack = _quickStack.Value,
                    StackRange = UnityEngine.Mathf.Clamp(_stackRange.Value, 1f, MaxRange),
                    ShowAll = _showAll.Value,
                    AreaPickup = _areaPickup.Value,
                    AreaRange = UnityEngine.Mathf.Clamp(_areaRange.Value, 1f, MaxArea),
                    QuickSlots = UnityEngine.Mathf.Clamp(_quickSlots.Value, 0, 6),
                    ActionSlots = UnityEngine.Mathf.Clamp(_actionSlots.Value, 0, 6),
                    KeySlots = _keySlots.Value,
                    Wallet = _wallet.Value,
                    CoinWeight = _coinWeight.Value,
                    Radar = _radar.Value,
                    RadarRange = UnityEngine.Mathf.Clamp(_radarRange.Value, MaxArea, MaxRadar),
                    RadarMonsters = _radarMonsters.Value,
                    OreDetect = _oreDetect.Value,
                    OreRange = UnityEngine.Mathf.Clamp(_oreRange.Value, MaxArea, MaxOre),
                    SmelterAuto = _smelterAuto.Value,
                    LiveMarks = _liveMarks.Value,
                    Coordinates = _coordinates.Value,
                    HealthNumbers = _healthNumbers.Value,
                    ChestPreview = _chestPreview.Value,
                    HoverTimers = _hoverTimers.Value,
                    Recycle = _recycle.Value,
                    Compass = _compass.Value,
                    Clock = _clock.Value,
                    RecycleRate = UnityEngine.Mathf.Clamp01(_recycleRate.Value),
                    RecycleOwnStation = _recycleOwn.Value,
                    RecycleUnknown = _recycleUnknown.Value,
                    Version = Ours
                };
                // The same object is returned by Cur in Host mode and read by Build. Changing its
                // fields would alter what is sent until the next Changed.
                _own = l;
                return l;
            }
        }

        public static int MaxSlots
        {
            get
            {
                Limits l = Cur;
                // With no limits, the ceiling is the full 64.
                return l != null ? l.Slots : 64;
            }
        }

        public static float MaxChestRange
        {
            get
            {
                Limits l = Cur;
                // Takes the smaller of the limit (MaxRange when none) and Pov.ChestReach, so both
                // must allow a range. Example: limit 15, reach 30 gives 15; no limits and reach 30
                // gives 30.
                return UnityEngine.Mathf.Min(l == null ? MaxRange : l.ChestRange, Pov.ChestReach);
            }
        }

        public static float MaxBuildRange
        {
            get
            {
                Limits l = Cur;
                // The build range is capped by the same Pov.ChestReach as the crafting range;
                // there is no separate build reach here.
                return UnityEngine.Mathf.Min(l == null ? MaxRange : l.BuildRange, Pov.ChestReach);
            }
        }

        public static float MaxStackRange
        {
            get
            {
                Limits l = Cur;
                // Unlike the chest ranges, the stack range has no Pov cap, only the limit or
                // MaxRange.
                return l != null ? l.StackRange : MaxRange;
            }
        }

        /// <summary>The server's craft-from-chests switch, on top of the
        /// other mods that may own chest crafting.</summary>
        public static bool CanFromChests
        {
            get
            {
                Limits l = Cur;
                // Needs the limit switch, or no limits, and none of the four other-mod flags. Any
                // one of Pov.ChestsLocked, Stock.RunicCraftingWins, Stock.PovWins or
                // Stock.CraftyWins turns crafting from chests off, whatever the server allows.
                return (l == null || l.FromChests) && !Pov.ChestsLocked && !Stock.RunicCraftingWins && !Stock.PovWins
                    && !Stock.CraftyWins;
            }
        }

        public static bool CanBuildFromChests
        {
            get
            {
                Limits l = Cur;
                // Building from chests is blocked by the same four flags as crafting, not just by
                // its own switch.
                return (l == null || l.BuildFromChests) && !Pov.ChestsLocked && !Stock.RunicCraftingWins && !Stock.PovWins
                    && !Stock.CraftyWins;
            }
        }

        public static bool CanQuickStack
        {
            get
            {
                Limits l = Cur;
                // Quick stack also yields to Pov.StackLocked.
                return (l == null || l.QuickStack) && !Pov.StackLocked;
            }
        }

        public static bool CanShowAll
        {
            get
            {
                Limits l = Cur;
                // Plain permission pattern, shared by the key slot, wallet, coin weight, radar
                // monster, ore, smelter, live mark, coordinate, preview, timer, health, recycle,
                // compass and clock switches: no limits allow, otherwise the flag decides.
                return l == null || l.ShowAll;
            }
        }

        public static bool CanAreaPickup
        {
            get
            {
                Limits l = Cur;
                // Area pickup also yields to Pov.PickupLocked.
                return (l == null || l.AreaPickup) && !Pov.PickupLocked;
            }
        }

        public static float MaxAreaRange
        {
            get
            {
                Limits l = Cur;
                // Takes the smaller of the limit (MaxArea when none) and Pov.PickupReach.
                return UnityEngine.Mathf.Min(l == null ? MaxArea : l.AreaRange, Pov.PickupReach);
            }
        }

        public static bool AreaPickup
        {
            // The player's switch is ANDed with the permission, so the player's switch alone can
            // never turn the feature on.
            get { return Plugin.AreaPickup.Value && CanAreaPickup; }
        }
        public static float AreaRange
        {
            // Example: a player radius of 8 with a server limit of 5 gives 5; with no limits, 8
            // stays 8 as long as Pov.PickupReach allows it.
            get { return UnityEngine.Mathf.Min(Plugin.AreaRadius.Value, MaxAreaRange); }
        }

        public static int MaxQuickSlots
        {
            get
            {
                Limits l = Cur;
                // With no limits this falls back to 6, while the host entry and the Limits field
                // both default to 3.
                return l != null ? l.QuickSlots : 6;
            }
        }

        public static int MaxActionSlots
        {
            get
            {
                Limits l = Cur;
                // With no limits all six action slots are allowed.
                return l != null ? l.ActionSlots : 6;
            }
        }

        public static bool CanKeySlots
        {
            get
            {
                Limits l = Cur;
                return l == null || l.KeySlots;
            }
        }

        public static bool CanWallet
        {
            get
            {
                Limits l = Cur;
                return l == null || l.Wallet;
            }
        }

        public static bool CanCoinWeight
        {
            get
            {
                Limits l = Cur;
                return l == null || l.CoinWeight;
            }
        }

        public static RadarMode Radar
        {
            get
            {
                Limits l = Cur;
                // With no limits the radar runs in full On mode.
                return l != null ? l.Radar : RadarMode.On;
            }
        }

        public static float MaxRadarRange
        {
            get
            {
                Limits l = Cur;
                // With no limits the full MaxRadar (200 m) is allowed.
                return l != null ? l.RadarRange : MaxRadar;
            }
        }

        public static bool RadarMonsters
        {
            get
            {
                Limits l = Cur;
                return l == null || l.RadarMonsters;
            }
        }

        public static bool CanOreDetect
        {
            get
            {
                Limits l = Cur;
                return l == null || l.OreDetect;
            }
        }

        public static float MaxOreRange
        {
            get
            {
                Limits l = Cur;
                // With no limits the full MaxOre (60 m) is allowed.
                return l != null ? l.OreRange : MaxOre;
            }
        }

        public static float OreRadius
        {
            // Example: a player radius of 40 on a server without the mod (Vanilla, OreRange 10)
            // gives 10.
            get { return UnityEngine.Mathf.Min(Plugin.OreRadius.Value, MaxOreRange); }
        }

        public static bool CanSmelterAuto
        {
            get
            {
                Limits l = Cur;
                return l == null || l.SmelterAuto;
            }
        }

        public static bool CanLiveMarks
        {
            get
            {
                Limits l = Cur;
                return l == null || l.LiveMarks;
            }
        }

        public static bool CanCoordinates
        {
            get
            {
                Limits l = Cur;
                return l == null || l.Coordinates;
            }
        }

        public static bool CanChestPreview
        {
            get
            {
                Limits l = Cur;
                return l == null || l.ChestPreview;
            }
        }

        public static bool CanHoverTimers
        {
            get
            {
                Limits l = Cur;
                return l == null || l.HoverTimers;
            }
        }

        public static bool CanHealthNumbers
        {
            get
            {
                Limits l = Cur;
                return l == null || l.HealthNumbers;
            }
        }

        public static bool CanRecycle
        {
            get
            {
                Limits l = Cur;
                return l == null || l.Recycle;
            }
        }

        public static bool CanCompass
        {
            get
            {
                Limits l = Cur;
                return l == null || l.Compass;
            }
        }

        public static bool CanClock
        {
            get
            {
                Limits l = Cur;
                return l == null || l.Clock;
            }
        }

        public static float MaxRecycleRate
        {
            get
            {
                Limits l = Cur;
                // With no limits the full share of 1 is allowed.
                return l != null ? l.RecycleRate : 1f;
            }
        }

        public static bool RecycleOwnStation
        {
            get
            {
                Limits l = Cur;
                // The reverse of the other switches: with no limits this is false, so the
                // restriction is not imposed. With limits it follows the flag, which Vanilla,
                // Waiting and the locked package all set true.
                return l != null && l.RecycleOwnStation;
            }
        }

        public static bool CanRecycleUnknown
        {
            get
            {
                Limits l = Cur;
                return l == null || l.RecycleUnknown;
            }
        }

        public static Plugin.BossHpMode EnemyHealth
        {
            // Health numbers fall back to Hidden when not allowed; otherwise the player's chosen
            // mode applies. BossHealth below works the same way.
            get { return CanHealthNumbers ? Plugin.EnemyHealth.Value : Plugin.BossHpMode.Hidden; }
        }

        public static Plugin.BossHpMode BossHealth
        {
            get { return CanHealthNumbers ? Plugin.BossHealth.Value : Plugin.BossHpMode.Hidden; }
        }

        public static bool TargetHealth
        {
            // Both the player's switch and the permission must be on.
            get { return Plugin.TargetHealth.Value && CanHealthNumbers; }
        }

        /// <summary>What the rest of the mod reads: the player's own value,
        /// kept inside the 32..MaxSlots window the limits allow.</summary>
        public static int Slots
        {
            // Keeps the player's choice between 32 and the allowed maximum. Example: preference 50
            // with MaxSlots 40 gives 40, and preference 20 gives 32. Max(32, …) keeps the upper
            // bound from dropping below the lower one.
            get { return UnityEngine.Mathf.Clamp(Prefs.Slots.Value, 32, UnityEngine.Mathf.Max(32, MaxSlots)); }
        }
        public static bool FromChests
        {
            // This and the properties below are what features read: the player's own setting
            // narrowed by the permission or ceiling above.
            get { return Plugin.FromChests.Value && CanFromChests; }
        }
        public static float ChestRange
        {
            // Example: a player range of 20 with MaxChestRange 15 gives 15.
            get { return UnityEngine.Mathf.Min(Plugin.ChestRange.Value, MaxChestRange); }
        }
        public static bool BuildFromChests
        {
            get { return Plugin.BuildFromChests.Value && CanBuildFromChests; }
        }
        public static float BuildRange
        {
            get { return UnityEngine.Mathf.Min(Plugin.BuildRange.Value, MaxBuildRange); }
        }
        public static float StackRange
        {
            get { return UnityEngine.Mathf.Min(Plugin.StackRange.Value, MaxStackRange); }
        }
        public static bool ShowAll
        {
            get { return Plugin.ShowAllRecipes.Value && CanShowAll; }
        }

        /// <summary>
        /// Binds the host's entries in the "Server" section, then subscribes Changed to each. This
        /// must run before Own, Build, Handle or Push are used, because they read the entries
        /// without null checks.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enforce = cfg.Bind("Server", "Enforce", true,
                "Push the limits below to the players that join, so nobody can give themselves a bigger "
                + "inventory or a longer chest range than this server allows. False = every player keeps "
                + "their own settings. Only used while this game hosts the world (dedicated server, or a "
                + "session opened to friends); it is pushed to every player that joins.");
            // The accepted range 32..64 matches the clamps in Own and Read, so all three agree on
            // the slot bounds.
            _slots = cfg.Bind("Server", "MaxSlots", 32,
                new ConfigDescription("Largest main inventory a player may set (32 = vanilla, up to 64). Only used while "
                + "this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<int>(32, 64)));
            _fromChests = cfg.Bind("Server", "AllowCraftFromChests", true,
                "Allow crafting and upgrading to take materials from nearby chests. Only used while this game "
                + "hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _chestRange = cfg.Bind("Server", "MaxCraftRange", 15f,
                new ConfigDescription("Largest crafting chest range a player may set, meters. Only used while this "
                + "game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(1f, MaxRange)));
            _buildFromChests = cfg.Bind("Server", "AllowBuildFromChests", true,
                "Allow building to take materials from nearby chests. Only used while this game hosts the world "
                + "(dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _buildRange = cfg.Bind("Server", "MaxBuildRange", 30f,
                new ConfigDescription("Largest building chest range a player may set, meters. Only used while this "
                + "game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(1f, MaxRange)));
            _quickStack = cfg.Bind("Server", "AllowQuickStack", true,
                "Allow the quick stack and restock buttons to reach into nearby chests. Consolidate works on your own "
                + "inventory only and is always allowed. Only used while this game hosts the world (dedicated server, or a session "
                + "opened to friends); it is pushed to every player that joins.");
            // The default is MaxArea (10 m), while values up to MaxRange are accepted.
            _stackRange = cfg.Bind("Server", "MaxQuickStackRange", MaxArea,
                new ConfigDescription("Largest quick stack / restock range a player may set, meters. Only used while "
                + "this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(1f, MaxRange)));
            _showAll = cfg.Bind("Server", "AllowShowAllRecipes", true,
                "Allow the crafting list to show recipes that are not unlocked yet. Only used while this game hosts "
                + "the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _areaPickup = cfg.Bind("Server", "AllowAreaPickup", true,
                "Allow area pickup: picking everything pickable around the target with one press. Only used "
                + "while this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _areaRange = cfg.Bind("Server", "MaxAreaPickupRadius", 5f,
                new ConfigDescription("Largest area pickup radius a player may set, meters. Only used while this game hosts "
                + "the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(1f, MaxArea)));
            // Default 3, the same fallback Read uses for an unreadable "quickslots" value.
            _quickSlots = cfg.Bind("Server", "MaxQuickSlots", 3,
                new ConfigDescription("Most food quick slots a player may have (0-6, 0 = no food quick slots). Only used while "
                + "this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<int>(0, 6)));
            _actionSlots = cfg.Bind("Server", "MaxActionSlots", 6,
                new ConfigDescription("Most action slots a player may have (0-6, 0 = none): extra slots for any item with their "
                + "own keys. Only used while this game hosts the world (dedicated server, or a session opened to friends); it is "
                + "pushed to every player that joins.",
                new AcceptableValueRange<int>(0, 6)));
            _keySlots = cfg.Bind("Server", "AllowKeySlots", true,
                "Allow the two slots for dungeon and door keys. Only used while this game hosts the world "
                + "(dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _wallet = cfg.Bind("Server", "AllowWallet", true,
                "Allow the coin wallet with no stack limit. Only used while this game hosts the world "
                + "(dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _coinWeight = cfg.Bind("Server", "AllowCoinWeight", true,
                "Allow players to make coins lighter ([Inventory] CoinWeight 0.05 or 0.01). False = coins weigh what the "
                + "game says. Only used while this game hosts the world (dedicated server, or a session opened to friends); "
                + "it is pushed to every player that joins.");
            _radar = cfg.Bind("Server", "Radar", RadarMode.On,
                "TalmeVik Radar add-on: On = creatures on the minimap and the world map; MinimapOnly = only on the minimap; "
                + "Off = the radar shows nothing on this server. Only used while this game hosts the world (dedicated server, "
                + "or a session opened to friends); it is pushed to every player that joins.");
            // The default sits at the ceiling, and the accepted range starts at MaxArea, as in Own
            // and Read.
            _radarRange = cfg.Bind("Server", "MaxRadarRange", MaxRadar,
                new ConfigDescription("Largest radar range a player may set, meters (10-200). Only used while this game hosts "
                + "the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(MaxArea, MaxRadar)));
            _oreDetect = cfg.Bind("Server", "AllowOreDetect", true,
                "Allow the automatic ore detection ([Map] OreDetect): deposits a player runs past are marked on the map "
                + "and pinged. Only used while this game hosts the world (dedicated server, or a session opened to friends); "
                + "it is pushed to every player that joins.");
            _oreRange = cfg.Bind("Server", "MaxOreRadius", 25f,
                new ConfigDescription("Largest ore detection radius a player may set, meters (10-60). Only used while this game "
                + "hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(MaxArea, MaxOre)));
            _smelterAuto = cfg.Bind("Server", "AllowSmelterAuto", true,
                "Allow furnaces, kilns, fires, torches and cooking stations to top themselves up from nearby chests "
                + "without pressing the use key ([Automation] SmelterAuto). Only used while this game hosts the world "
                + "(dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _liveMarks = cfg.Bind("Server", "AllowLiveMarks", true,
                "Allow ships, carts and portals to appear by themselves on the map, the minimap and the compass, with "
                + "the lines between linked portals ([Map] LiveShips, LiveCarts, LivePortals, PortalLinks, PortalLinkTime). "
                + "Only used while this game hosts the world (dedicated server, or a session opened to friends); it is "
                + "pushed to every player that joins.");
            _coordinates = cfg.Bind("Server", "AllowCoordinates", true,
                "Allow coordinates on the world map and under the minimap ([Map] Coordinates, PlayerCoordinates, "
                + "[Map] MinimapCoordinates). Only used while this game hosts the world (dedicated server, or a session "
                + "opened to friends); it is pushed to every player that joins.");
            _healthNumbers = cfg.Bind("Server", "AllowHealthNumbers", true,
                "Allow health numbers or percentages of creatures, bosses and targets (trees, rocks): [HUD] EnemyHealth, "
                + "BossHealth, TargetHealth. False = only the bars. Only used while this game hosts the world (dedicated "
                + "server, or a session opened to friends); it is pushed to every player that joins.");
            _chestPreview = cfg.Bind("Server", "AllowChestPreview", true,
                "Allow the preview of what is inside a chest or a grave under the crosshair ([HUD] ChestPreview). "
                + "False = the game's plain hover text. Only used while this game hosts the world (dedicated server, or a "
                + "session opened to friends); it is pushed to every player that joins.");
            _hoverTimers = cfg.Bind("Server", "AllowHoverTimers", true,
                "Allow the time left and the progress of plants, bushes, beehives, portals and the like in the hover "
                + "text ([Mods] PlantTimers and the mod's own timers). False = the game's plain hover text. Only used while "
                + "this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _compass = cfg.Bind("Server", "AllowCompass", true,
                "Allow the compass strip at the top of the screen with its markers (the game itself has no compass). "
                + "Only used while this game hosts the world (dedicated server, or a session opened to friends); it is "
                + "pushed to every player that joins.");
            _clock = cfg.Bind("Server", "AllowClock", true,
                "Allow the time and wind card (time of day, day number, wind direction and strength at any moment). "
                + "Only used while this game hosts the world (dedicated server, or a session opened to friends); it is "
                + "pushed to every player that joins.");
            _recycle = cfg.Bind("Server", "AllowRecycle", true,
                "TalmeVik Recycle add-on: allow taking crafted items apart into materials on this server. Only used while "
                + "this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            // A share between 0 and 1; Own applies Clamp01 on top of this range.
            _recycleRate = cfg.Bind("Server", "MaxRecycleRate", 0.5f,
                new ConfigDescription("Largest share of the materials a player's TalmeVik Recycle may give back (0-1). Only used "
                + "while this game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.",
                new AcceptableValueRange<float>(0f, 1f)));
            _recycleOwn = cfg.Bind("Server", "RecycleOwnStationOnly", true,
                "TalmeVik Recycle: items are recycled only at the station they are crafted at, whatever the player set. "
                + "Only used while this game hosts the world (dedicated server, or a session opened to friends); it is "
                + "pushed to every player that joins.");
            // Defaults to false, unlike most switches here.
            _recycleUnknown = cfg.Bind("Server", "AllowRecycleUnknownRecipes", false,
                "TalmeVik Recycle: allow recycling items whose recipe the player does not know yet. Only used while this "
                + "game hosts the world (dedicated server, or a session opened to friends); it is pushed to every player that joins.");
            _radarMonsters = cfg.Bind("Server", "RadarMonsters", true,
                "Allow the radar to show hostile monsters and bosses. False = it shows only animals, tamed creatures, "
                + "traders and peaceful NPCs. Only used while this game hosts the world (dedicated server, or a session "
                + "opened to friends); it is pushed to every player that joins.");

            // Enforce and each of the 32 limit entries trigger Changed. A new limit has to be
            // added here and also to Own, Build, Read, Describe and LockedPairs before it reaches
            // clients.
            Enforce.SettingChanged += Changed;
            _slots.SettingChanged += Changed;
            _fromChests.SettingChanged += Changed;
            _chestRange.SettingChanged += Changed;
            _buildFromChests.SettingChanged += Changed;
            _buildRange.SettingChanged += Changed;
            _quickStack.SettingChanged += Changed;
            _stackRange.SettingChanged += Changed;
            _showAll.SettingChanged += Changed;
            _areaPickup.SettingChanged += Changed;
            _areaRange.SettingChanged += Changed;
            _quickSlots.SettingChanged += Changed;
            _actionSlots.SettingChanged += Changed;
            _keySlots.SettingChanged += Changed;
            _wallet.SettingChanged += Changed;
            _coinWeight.SettingChanged += Changed;
            _radar.SettingChanged += Changed;
            _radarRange.SettingChanged += Changed;
            _radarMonsters.SettingChanged += Changed;
            _oreDetect.SettingChanged += Changed;
            _oreRange.SettingChanged += Changed;
            _smelterAuto.SettingChanged += Changed;
            _liveMarks.SettingChanged += Changed;
            _coordinates.SettingChanged += Changed;
            _healthNumbers.SettingChanged += Changed;
            _chestPreview.SettingChanged += Changed;
            _hoverTimers.SettingChanged += Changed;
            _recycle.SettingChanged += Changed;
            _compass.SettingChanged += Changed;
            _clock.SettingChanged += Changed;
            _recycleRate.SettingChanged += Changed;
            _recycleOwn.SettingChanged += Changed;
            _recycleUnknown.SettingChanged += Changed;
        }

        /// <summary>
        /// The order matters: _own is cleared first, so the readers refreshed by Applied and the
        /// Build called by Push see the new values. On a client Push returns at once, so only the
        /// local refresh happens.
        /// </summary>
        private static void Changed(object sender, EventArgs e)
        {
            _own = null;
            Applied();
            Push();
        }

        /// <summary>The client has asked the server for its rules; the
        /// answer is awaited from now on.</summary>
        public static void Asked()
        {
            // Drops everything from a previous answer so stale rules do not apply. State then
            // reads Waiting until an answer arrives or the grace time passes.
            PolicyNotice.Reset();
            _remote = null;
            _free = false;
            _settled = false;
            _asked = true;
            // Starts the grace timer read by Settled and Tick.
            _askedAt = UnityEngine.Time.realtimeSinceStartup;
            Applied();
        }

        /// <summary>A server that stays silent past the grace time does
        /// not run this mod.</summary>
        public static void Tick()
        {
            // Nothing to decide once settled, when no request is out, or when rules or an empty
            // answer have already arrived.
            if (_settled || !_asked || _remote != null || _free)
                return;
            // The wait must exceed Grace. Example: asked at 10.0 s, at 15.0 s the difference of 5
            // is not above 5 and waiting continues; at 15.1 s the client settles.
            if (UnityEngine.Time.realtimeSinceStartup - _askedAt <= Grace)
                return;
            // From here State reports NoMod and Cur returns Vanilla. Applied makes the readers
            // drop the Waiting preset.
            _settled = true;
            Plugin.Log.LogWarning("TalmeVik UI: the server did not answer, so it does not run this mod - the settings that "
                + "change gameplay are off and the inventory stays vanilla.");
            Applied();
        }

        /// <summary>Leaving the world: whatever was pushed must not carry
        /// over into the next one. The notice resets too, so it shows
        /// again in the next world.</summary>
        public static void Clear()
        {
            // Dropping _asked stops the grace timer; _askedAt is left as is, and Asked overwrites
            // it. On a client still connected, State reads Waiting until Asked runs again.
            PolicyNotice.Reset();
            _remote = null;
            _free = false;
            _asked = false;
            _settled = false;
            Applied();
        }

        /// <summary>What a client whose build the server did not accept
        /// receives: the vanilla limits, marked as locked.</summary>
        public static ZPackage BuildLocked()
        {
            // Uses the same layout as Build (wire, version, count, pairs), so Read parses both the
            // same way. The count comes from LockedPairs.Length, so the array can grow without
            // touching this. No nonce is included, so the client starts no Integrity answer for
            // it.
            ZPackage pkg = new ZPackage();
            pkg.Write(Wire);
            pkg.Write(Ours);
            pkg.Write(LockedPairs.Length);
            for (int i = 0; i < LockedPairs.Length; i++)
                Pair(pkg, LockedPairs[i][0], LockedPairs[i][1]);
            return pkg;
        }

        /// <summary>What the host sends: its Server limits as key/value
        /// pairs and nothing else — the rest of the host's own config must
        /// not leak to a client.</summary>
        public static ZPackage Build(string nonce = null)
        {
            // Build reads the cached, clamped Own, so what is sent matches what the host itself
            // runs under.
            Limits l = Own;
            ZPackage pkg = new ZPackage();
            pkg.Write(Wire);
            pkg.Write(l.Version);
            // This count must equal the Pair calls that follow: 32 limit pairs, plus one when a
            // nonce is sent. Read loops exactly this many times, so adding a pair without raising
            // both numbers makes Read drop the last pair or read past the end.
            pkg.Write(nonce != null ? 33 : 32);
            if (nonce != null)
                Pair(pkg, "nonce", nonce);
            // Numbers are written in the invariant culture, so a comma-decimal locale still writes
            // 15.5, which Num reads back with the same culture.
            Pair(pkg, "slots", l.Slots.ToString(CultureInfo.InvariantCulture));
            // Booleans travel as "1" or "0"; Read treats only the exact text "1" as true.
            Pair(pkg, "fromchests", l.FromChests ? "1" : "0");
            Pair(pkg, "chestrange", l.ChestRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "buildfromchests", l.BuildFromChests ? "1" : "0");
            Pair(pkg, "buildrange", l.BuildRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "quickstack", l.QuickStack ? "1" : "0");
            Pair(pkg, "stackrange", l.StackRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "showall", l.ShowAll ? "1" : "0");
            Pair(pkg, "areapickup", l.AreaPickup ? "1" : "0");
            Pair(pkg, "arearange", l.AreaRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "quickslots", l.QuickSlots.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "actionslots", l.ActionSlots.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "keyslots", l.KeySlots ? "1" : "0");
            Pair(pkg, "wallet", l.Wallet ? "1" : "0");
            Pair(pkg, "coinweight", l.CoinWeight ? "1" : "0");
            // The radar mode travels as its integer value, so the RadarMode numbers are part of
            // the package format.
            Pair(pkg, "radar", ((int)l.Radar).ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "radarrange", l.RadarRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "radarmonsters", l.RadarMonsters ? "1" : "0");
            Pair(pkg, "oredetect", l.OreDetect ? "1" : "0");
            Pair(pkg, "orerange", l.OreRange.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "smelterauto", l.SmelterAuto ? "1" : "0");
            Pair(pkg, "livemarks", l.LiveMarks ? "1" : "0");
            Pair(pkg, "coordinates", l.Coordinates ? "1" : "0");
            Pair(pkg, "healthnumbers", l.HealthNumbers ? "1" : "0");
            Pair(pkg, "chestpreview", l.ChestPreview ? "1" : "0");
            Pair(pkg, "hovertimers", l.HoverTimers ? "1" : "0");
            Pair(pkg, "recycle", l.Recycle ? "1" : "0");
            Pair(pkg, "compass", l.Compass ? "1" : "0");
            Pair(pkg, "clock", l.Clock ? "1" : "0");
            Pair(pkg, "recyclerate", l.RecycleRate.ToString(CultureInfo.InvariantCulture));
            Pair(pkg, "recycleown", l.RecycleOwnStation ? "1" : "0");
            Pair(pkg, "recycleunknown", l.RecycleUnknown ? "1" : "0");
            return pkg;
        }

        /// <summary>
        /// Writes the key, then the value, as two strings; Read consumes them in the same order.
        /// </summary>
        private static void Pair(ZPackage pkg, string key, string value)
        {
            pkg.Write(key);
            pkg.Write(value);
        }

        /// <summary>
        /// Handles both directions of the one RPC: the server answers a request, and a client
        /// applies the answer.
        /// </summary>
        public static void Handle(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer())
            {
                if (pkg != null && pkg.Size() > 0)
                {
                    // A client only asks with an empty package; it may not
                    // push limits onto the others.
                    Plugin.Log.LogWarning("TalmeVik UI: a client tried to push server rules, ignored.");
                    return;
                }
                // Three possible replies. With Enforce off the server sends an empty package,
                // which the client reads as free. A peer that failed Integrity gets BuildLocked.
                // Anyone else gets the full limits plus a nonce from Integrity.Issue, which the
                // client's Read returns so Handle can answer it.
                rpc.Invoke(RpcName, !Enforce.Value ? new ZPackage()
                    : Integrity.Failed(rpc) ? BuildLocked() : Build(Integrity.Issue(rpc)));
                return;
            }
            // A client treats a null package the same as an empty one.
            if (pkg == null || pkg.Size() == 0)
            {
                // An empty answer: the server runs the mod but enforces
                // nothing.
                _remote = null;
                _free = true;
                _settled = true;
                Plugin.Log.LogInfo("TalmeVik UI: the server runs this mod and enforces nothing, your own settings apply.");
                Applied();
                return;
            }
            // Only a package carrying a nonce triggers Integrity.Answer, so pushed updates from
            // Build(null) and locked packages get no reply.
            string nonce = Read(pkg);
            if (nonce != null)
                Integrity.Answer(rpc, nonce);
        }

        /// <summary>Reads and applies the server's rules; returns the nonce
        /// the server asked to be answered, if any.</summary>
        private static string Read(ZPackage pkg)
        {
            Limits l;
            string nonce = null;
            try
            {
                int wire = pkg.ReadInt();
                // Returns before touching any state, so _remote, _free and _settled keep their
                // values and the grace timer still runs.
                if (wire < 1)
                {
                    Plugin.Log.LogWarning("TalmeVik UI: unknown server rules format " + wire + ", ignored.");
                    return null;
                }
                // The baseline for keys the package lacks. Version is read here, right after the
                // wire number, as the layout requires. The listed features start off or at their
                // floor, and fields not listed keep the Limits defaults (for example Slots 64,
                // ChestRange 100 m, QuickSlots 3).
                l = new Limits
                {
                    Version = pkg.ReadString(),
                    ActionSlots = 0, KeySlots = false, Wallet = false, CoinWeight = false,
                    Radar = RadarMode.Off, RadarRange = MaxArea, RadarMonsters = false,
                    OreDetect = false, OreRange = MaxArea,
                    SmelterAuto = false, LiveMarks = false,
                    Coordinates = false, HealthNumbers = false, ChestPreview = false, HoverTimers = false,
                    Recycle = false, RecycleRate = 0f, RecycleOwnStation = true, RecycleUnknown = false
                };
                // A count of zero or less runs no iterations and leaves the baseline as it is.
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    string value = pkg.ReadString();
                    // Unknown keys fall through the switch and are skipped, so a peer may send
                    // keys this build does not read. A repeated key keeps its last value.
                    switch (key)
                    {
                    // Each number is parsed with a fallback and then clamped to the same bounds
                    // Own uses. Example: "80" gives 64, and "abc" falls back to 32.
                    case "slots": l.Slots = UnityEngine.Mathf.Clamp(Int(value, 32), 32, 64); break;
                    case "fromchests": l.FromChests = value == "1"; break;
                    case "chestrange": l.ChestRange = UnityEngine.Mathf.Clamp(Num(value, 1f), 1f, MaxRange); break;
                    case "buildfromchests": l.BuildFromChests = value == "1"; break;
                    case "buildrange": l.BuildRange = UnityEngine.Mathf.Clamp(Num(value, 1f), 1f, MaxRange); break;
                    case "quickstack": l.QuickStack = value == "1"; break;
                    case "stackrange": l.StackRange = UnityEngine.Mathf.Clamp(Num(value, 1f), 1f, MaxRange); break;
                    case "showall": l.ShowAll = value == "1"; break;
                    case "areapickup": l.AreaPickup = value == "1"; break;
                    case "arearange": l.AreaRange = UnityEngine.Mathf.Clamp(Num(value, 1f), 1f, MaxArea); break;
                    // An unreadable value falls back to 3; the result is kept within 0..6.
                    case "quickslots": l.QuickSlots = UnityEngine.Mathf.Clamp(Int(value, 3), 0, 6); break;
                    case "actionslots": l.ActionSlots = UnityEngine.Mathf.Clamp(Int(value, 0), 0, 6); break;
                    case "keyslots": l.KeySlots = value == "1"; break;
                    case "wallet": l.Wallet = value == "1"; break;
                    case "coinweight": l.CoinWeight = value == "1"; break;
                    // The integer is clamped to the three defined modes before the cast. Example:
                    // "5" gives On (2), "-1" gives Off (0), and unreadable text gives Off.
                    case "radar": l.Radar = (RadarMode)UnityEngine.Mathf.Clamp(Int(value, 0), 0, 2); break;
                    case "radarrange": l.RadarRange = UnityEngine.Mathf.Clamp(Num(value, MaxArea), MaxArea, MaxRadar); break;
                    case "radarmonsters": l.RadarMonsters = value == "1"; break;
                    case "oredetect": l.OreDetect = value == "1"; break;
                    case "orerange": l.OreRange = UnityEngine.Mathf.Clamp(Num(value, MaxArea), MaxArea, MaxOre); break;
                    case "smelterauto": l.SmelterAuto = value == "1"; break;
                    case "livemarks": l.LiveMarks = value == "1"; break;
                    case "coordinates": l.Coordinates = value == "1"; break;
                    case "healthnumbers": l.HealthNumbers = value == "1"; break;
                    case "chestpreview": l.ChestPreview = value == "1"; break;
                    case "hovertimers": l.HoverTimers = value == "1"; break;
                    case "recycle": l.Recycle = value == "1"; break;
                    case "compass": l.Compass = value == "1"; break;
                    case "clock": l.Clock = value == "1"; break;
                    // Example: "0.75" gives 0.75, "2" gives 1, and unreadable text gives 0.
                    case "recyclerate": l.RecycleRate = UnityEngine.Mathf.Clamp01(Num(value, 0f)); break;
                    case "recycleown": l.RecycleOwnStation = value == "1"; break;
                    case "recycleunknown": l.RecycleUnknown = value == "1"; break;
                    // The nonce is not part of Limits; it is returned so Handle can answer it.
                    case "nonce": nonce = value; break;
                    // Only the locked package sends this key.
                    case "locked": l.Locked = value == "1"; break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while parsing, such as a package that ends before all pairs are
                // read, lands here. It marks the client settled but keeps any earlier _remote;
                // with none, State reads NoMod and Cur gives Vanilla.
                Plugin.Log.LogWarning("TalmeVik UI: could not read the server rules (" + e.Message + ")"
                    + ", staying on the vanilla limits.");
                _settled = true;
                Applied();
                return null;
            }
            // The notice shows again when the server newly locks this build.
            if (l.Locked && (_remote == null || !_remote.Locked))
                PolicyNotice.Reset();
            // A successful read replaces the rules wholesale and clears the free flag, so the
            // client is in Mode.Server from now on.
            _remote = l;
            _free = false;
            _settled = true;
            // A version mismatch is only logged; the received rules apply anyway.
            if (l.Version != Ours)
                Plugin.Log.LogWarning("TalmeVik UI: the server runs version " + l.Version + ", you run " + Ours + ".");
            // A locked package still applies its limits. The log includes this build's hash from
            // Integrity.SelfHex.
            if (l.Locked)
                Plugin.Log.LogWarning("TalmeVik UI: the server did not accept this TalmeVik UI build (" + Ours + ", sha256 " + Integrity.SelfHex + ") - "
                    + "install the same build as the server; until then the settings that change gameplay are off.");
            else
                Plugin.Log.LogInfo("TalmeVik UI: server rules applied - " + Describe(l));
            // Applied runs after all state is set, so every reader it triggers already sees the
            // new Cur.
            Applied();
            return nonce;
        }

        /// <summary>The limits in one line for the log.</summary>
        public static string Describe(Limits l)
        {
            // Booleans print as True or False. RecycleRate is shown as a rounded percent, so 0.5
            // gives "50%". Not every field is included.
            return "slots " + l.Slots + ", craft from chests " + l.FromChests + " (" + l.ChestRange + "m), "
                + "build from chests " + l.BuildFromChests + " (" + l.BuildRange + "m), quick stack "
                + l.QuickStack + " (" + l.StackRange + "m), show all recipes " + l.ShowAll + ", "
                + "area pickup " + l.AreaPickup + " (" + l.AreaRange + "m), "
                + "quick slots " + l.QuickSlots + ", action slots " + l.ActionSlots + ", "
                + "key slots " + l.KeySlots + ", wallet " + l.Wallet + ", coin weight " + l.CoinWeight + ", "
                + "radar " + l.Radar + " (" + l.RadarRange + "m, monsters " + l.RadarMonsters + "), "
                + "compass " + l.Compass + ", clock " + l.Clock + ", "
                + "recycle " + l.Recycle + " (" + UnityEngine.Mathf.RoundToInt(l.RecycleRate * 100f) + "%, own station "
                + l.RecycleOwnStation + ", unknown " + l.RecycleUnknown + ").";
        }

        /// <summary>Never throws: a peer on another build may send values
        /// this build does not read.</summary>
        private static int Int(string s, int fallback)
        {
            int v;
            // Parses an integer with the invariant culture. Example: "12" gives 12, while "1.5",
            // an empty string or null give the fallback.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
        private static float Num(string s, float fallback)
        {
            float v;
            // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
            // spaces, but no thousands separator. Example: "1e1" gives 10, and "1,5" gives the
            // fallback.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>Sent to the peers already in the world.</summary>
        public static void Push()
        {
            // Only the server pushes; on a client this is a no-op, which Changed relies on.
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
                return;
            List<ZNetPeer> peers = net.GetConnectedPeers();
            if (peers == null)
                return;
            for (int i = 0; i < peers.Count; i++)
            {
                // Peers with no RPC connection are skipped.
                ZRpc rpc = peers[i] != null ? peers[i].m_rpc : null;
                if (rpc == null)
                    continue;
                try
                {
                    // Makes the same three-way choice as Handle, but calls Build(null), so pushed
                    // updates carry no nonce and start no integrity exchange. Peers that failed
                    // Integrity keep getting the locked package.
                    rpc.Invoke(RpcName, !Enforce.Value ? new ZPackage()
                        : Integrity.Failed(rpc) ? BuildLocked() : Build(null));
                }
                catch (Exception e)
                {
                    // One broken peer must not stop the others.
                    Plugin.Log.LogWarning("TalmeVik UI: could not send the server rules (" + e.Message + ").");
                }
            }
        }

        /// <summary>Everything that reads the limits is told that they
        /// may have changed.</summary>
        public static void Applied()
        {
            // Stamp is bumped first and on every peer, a dedicated server included, so code that
            // compares stamps sees every change.
            Stamp++;
            // A dedicated server returns here, before the inventory, view and patch refreshes.
            if (Plugin.Dedicated)
                return;
            // The calls below let the inventory slots, the craft view, Prefs readers, the coin
            // patches, RunicCrafting and Pov pick up the new Cur.
            LanlaNia.Inv.Slots.ApplyLater();
            LanlaNia.Inv.CraftView.Dirty = true;
            Prefs.Version++;
            Patches.CoinPatches.Apply();
            LanlaNia.Mods.RunicCrafting.Strip();
            Pov.Sync();
        }

        /// <summary>
        /// The preset for a server without the mod. Fields not set here keep their Limits defaults,
        /// for example QuickSlots 3 and Compass and Clock true. Its Slots also feeds LockedPairs.
        /// </summary>
        private static readonly Limits Vanilla = new Limits
        {
            Slots = 32, FromChests = false, ChestRange = 1f, BuildFromChests = false, BuildRange = 1f,
            QuickStack = false, StackRange = 1f, ShowAll = false, AreaPickup = false, AreaRange = 1f,
            ActionSlots = 0, KeySlots = false, Wallet = false, CoinWeight = false,
            Radar = RadarMode.Off, RadarRange = 10f, RadarMonsters = false,
            OreDetect = false, OreRange = 10f, SmelterAuto = false, LiveMarks = false,
            Coordinates = false, HealthNumbers = false, ChestPreview = false, HoverTimers = false,
            Recycle = false, RecycleRate = 0f, RecycleOwnStation = true, RecycleUnknown = false
        };
        // While the client waits for the server's answer: the full grid,
        // but the settings that change gameplay are off.
        private static readonly Limits Waiting = new Limits
        {
            Slots = 64, QuickSlots = 6, FromChests = false, ChestRange = 1f, BuildFromChests = false, BuildRange = 1f,
            QuickStack = false, StackRange = 1f, ShowAll = false, AreaPickup = false, AreaRange = 1f,
            CoinWeight = false,
            Radar = RadarMode.Off, RadarRange = 10f, RadarMonsters = false,
            OreDetect = false, OreRange = 10f, SmelterAuto = false, LiveMarks = false,
            Coordinates = false, HealthNumbers = false, ChestPreview = false, HoverTimers = false,
            Recycle = false, RecycleRate = 0f, RecycleOwnStation = true, RecycleUnknown = false
        };
        /// <summary>
        /// Static readonly initializers run in declaration order, and this array reads
        /// Vanilla.Slots, so Vanilla must stay declared above it; otherwise type initialization
        /// throws. Keys absent here, such as chestpreview and hovertimers, keep Read's baseline of
        /// false.
        /// </summary>
        private static readonly string[][] LockedPairs = new string[][]
        {
            new string[] { "slots", Vanilla.Slots.ToString(CultureInfo.InvariantCulture) },
            new string[] { "fromchests", "0" },
            new string[] { "chestrange", "1" },
            new string[] { "buildfromchests", "0" },
            new string[] { "buildrange", "1" },
            new string[] { "quickstack", "0" },
            new string[] { "stackrange", "1" },
            new string[] { "showall", "0" },
            new string[] { "areapickup", "0" },
            new string[] { "arearange", "1" },
            new string[] { "quickslots", 3.ToString(CultureInfo.InvariantCulture) },
            new string[] { "actionslots", "0" },
            new string[] { "keyslots", "0" },
            new string[] { "wallet", "0" },
            new string[] { "coinweight", "0" },
            new string[] { "radar", "0" },
            new string[] { "radarrange", "10" },
            new string[] { "radarmonsters", "0" },
            new string[] { "oredetect", "0" },
            new string[] { "orerange", "10" },
            new string[] { "smelterauto", "0" },
            new string[] { "livemarks", "0" },
            new string[] { "coordinates", "0" },
            new string[] { "healthnumbers", "0" },
            new string[] { "recycle", "0" },
            new string[] { "recyclerate", "0" },
            new string[] { "recycleown", "1" },
            new string[] { "recycleunknown", "0" },
            new string[] { "compass", "0" },
            new string[] { "clock", "0" },
            new string[] { "locked", "1" }
        };

        /// <summary>
        /// The field defaults are the most permissive values, matching the Max constants (100, 10,
        /// 200, 60) and a full recycle rate. Vanilla, Waiting and Read lower them.
        /// RecycleOwnStation and Locked default to false.
        /// </summary>
        public sealed class Limits
        {
            public bool RecycleOwnStation;
            public bool Locked;
            public int Slots = 64;
            public bool FromChests = true;
            public float ChestRange = 100f;
            public bool BuildFromChests = true;
            public float BuildRange = 100f;
            public bool QuickStack = true;
            public float StackRange = 100f;
            public bool ShowAll = true;
            public bool AreaPickup = true;
            public float AreaRange = 10f;
            public int QuickSlots = 3;
            public int ActionSlots = 6;
            public bool KeySlots = true;
            public bool Wallet = true;
            public bool CoinWeight = true;
            public RadarMode Radar = RadarMode.On;
            public float RadarRange = 200f;
            public bool RadarMonsters = true;
            public bool OreDetect = true;
            public float OreRange = 60f;
            public bool SmelterAuto = true;
            public bool LiveMarks = true;
            public bool Coordinates = true;
            public bool HealthNumbers = true;
            public bool ChestPreview = true;
            public bool HoverTimers = true;
            public bool Recycle = true;
            public bool Compass = true;
            public bool Clock = true;
            public float RecycleRate = 1f;
            public bool RecycleUnknown = true;
            /// <summary>
            /// Empty until Own or Read sets it to a real version string.
            /// </summary>
            public string Version = "";
        }

        /// <summary>
        /// Which source decides the limits, as computed by State; Cur maps each mode to a Limits
        /// object or to null.
        /// </summary>
        public enum Mode
        {
            Own = 0,
            Host = 1,
            Server = 2,
            Waiting = 3,
            NoMod = 4
        }

        /// <summary>
        /// The integer values are sent in the "radar" pair, and Read clamps them to 0..2, so
        /// renumbering or reordering them changes what other peers read.
        /// </summary>
        public enum RadarMode
        {
            Off = 0,
            MinimapOnly = 1,
            On = 2
        }
    }
}
