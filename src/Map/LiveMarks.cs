/*
 * Keeps map pins on ships, carts and portals following those objects, and lets the player hide
 * single ones, storing the hidden set in the local character's custom data as a comma-joined
 * string. Tick is the per-frame driver: it reloads the hidden set when the character changes,
 * reacts to a kind being switched back on, runs Check every half second, builds the prefab table
 * once through Init, then spreads a walk of the object sectors over several frames before
 * Reconcile adds, refreshes and drops tracks. Move then carries each pin along every frame. Tracks
 * is the one owner of live pins, while Found, Gone, Removed and HidCache are reused scratch lists.
 * Hidden objects get no pin unless ShowHidden is on, when they are drawn with m_checked set.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Splatform;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Map
{
    /// <summary>
    /// Live map pins for ships, carts and portals, with a hidden set kept on the character.
    /// </summary>
    public static class LiveMarks
    {
        // Ships and carts are found by walking the sectors; portals come from the game's own list.
        static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// Set to true after any pin change so the map redraws its pins.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>
        /// The three types sit just past MapPins.Vehicle, so if that is N they are N+1, N+2 and
        /// N+3; AddTrack extends the map's tables to cover each before adding a pin.
        /// </summary>
        public static readonly Minimap.PinType PinShip = (Minimap.PinType)((int)MapPins.Vehicle + 1);
        public static readonly Minimap.PinType PinCart = (Minimap.PinType)((int)MapPins.Vehicle + 2);
        public static readonly Minimap.PinType PinPortal = (Minimap.PinType)((int)MapPins.Vehicle + 3);

        /// <summary>
        /// Null sectors are skipped without counting, so a sparse array can be walked further than
        /// this in one frame.
        /// </summary>
        const int Chunk = 250;          // sectors examined per frame
        /// <summary>
        /// Seconds from the end of one full pass to the start of the next.
        /// </summary>
        const float PassGap = 2f;
        /// <summary>
        /// Seconds between Check runs.
        /// </summary>
        const float CheckGap = 0.5f;

        /// <summary>
        /// Stable hash of a prefab name to its kind, for ships and carts only; portals always use
        /// PortalKind.
        /// </summary>
        static readonly Dictionary<int, Kind> Prefabs = new Dictionary<int, Kind>(16);
        /// <summary>
        /// One track per pinned object, keyed by its ZDOID.
        /// </summary>
        static readonly Dictionary<ZDOID, Track> Tracks = new Dictionary<ZDOID, Track>(32);
        static readonly List<Track> Gone = new List<Track>(8);
        static readonly List<Track> Removed = new List<Track>(4);
        /// <summary>
        /// Objects gathered over the frames of a pass; Reconcile consumes and clears it.
        /// </summary>
        static readonly List<KeyValuePair<ZDO, Kind>> Found = new List<KeyValuePair<ZDO, Kind>>(32);
        /// <summary>
        /// Keys built by KeyOf, saved per character under HideKey.
        /// </summary>
        static readonly HashSet<string> Hidden = new HashSet<string>();
        /// <summary>
        /// One shared instance for every portal; ToggleHidden compares against it by reference.
        /// </summary>
        static readonly Kind PortalKind = new Kind { Type = PinPortal };

        /// <summary>
        /// _ready once Init has built the table, _scanning while a pass is mid-walk, _loaded once a
        /// hidden set has been read.
        /// </summary>
        static bool _ready, _scanning, _loaded;
        /// <summary>
        /// Start true, so a kind already on at the first Tick is not taken as just switched on and
        /// its hidden keys survive.
        /// </summary>
        static bool _wasShips = true, _wasCarts = true, _wasPortals = true;
        static int _sector;
        static float _nextPass, _nextCheck;
        /// <summary>
        /// The character whose hidden set is loaded; a different one triggers a reload in Tick.
        /// </summary>
        static Player _hiddenOf;

        /// <summary>
        /// When true, hidden objects still get pins, drawn as checked.
        /// </summary>
        public static bool ShowHidden;

        static readonly Dictionary<Minimap.PinData, string> HiddenKeys = new Dictionary<Minimap.PinData, string>(8);
        /// <summary>
        /// Hidden objects seen in the last pass while not shown, so ToggleHidden can pin them at
        /// once instead of waiting for a scan.
        /// </summary>
        static readonly List<KeyValuePair<ZDO, Kind>> HidCache = new List<KeyValuePair<ZDO, Kind>>(8);
        /// <summary>
        /// Scratch set for PurgeOrphans.
        /// </summary>
        static readonly HashSet<Minimap.PinData> Own = new HashSet<Minimap.PinData>();

        /// <summary>
        /// Key in the player's m_customData that holds the hidden set.
        /// </summary>
        public const string HideKey = "talmevik.livehide";

        /// <summary>
        /// Links one object to its pin, its hidden key and the position last written to the pin.
        /// </summary>
        sealed class Track
        {
            public ZDO Zdo;                 // held for reading each frame; refreshed by each scan
            public ZDOID Id;
            public Minimap.PinData Pin;
            public Minimap.PinType Type;
            public string Key;
            /// <summary>
            /// Seen is cleared at the start of Reconcile and set when the pass finds the object;
            /// Hid mirrors whether the key is in Hidden while the pin is shown.
            /// </summary>
            public bool Seen, Hid;
            /// <summary>
            /// Move only writes the pin when the object has moved away from this.
            /// </summary>
            public Vector3 Last;
        }

        public static int Count => Tracks.Count;
        public static int HiddenCount => Hidden.Count;
        /// <summary>
        /// A pin type with the localized name shown on its pins.
        /// </summary>
        sealed class Kind
        {
            public Minimap.PinType Type;
            public string Name;
        }

        /// <summary>
        /// Still the same object under that id. A held ZDO may be dead and keep answering,
        /// so the manager has to say so itself.
        /// </summary>
        static bool Alive(Track t)
        {
            ZDO z = t.Zdo;
            // A null or invalid ZDO, or one now carrying another id, counts as dead.
            if (z == null || !z.IsValid() || z.m_uid != t.Id) return false;
            ZDOMan man = ZDOMan.instance;
            // With no manager, the checks above are all there is to go on.
            return man == null || man.GetZDO(t.Id) == z;
        }

        /// <summary>Destination half of the pair.</summary>
        static ZDOID TargetOf(ZDO z)
        {
            ZDOID id = z.GetZDOID("XPortal_TargetId");
            // A stored target id wins; otherwise the game's portal connection is used.
            return id != ZDOID.None ? id : z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        }

        /// <summary>
        /// The other end of the portal you hover: first by target id, then by a shared tag.
        /// </summary>
        public static void PortalLinked(Minimap.PinData hover, List<Minimap.PinData> into)
        {
            // Cleared first, so the caller only ever gets this call's result.
            into.Clear();
            Track subject = null;
            // Pins are not keyed, so the hovered track is found by a linear search.
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
                if (kv.Value.Pin == hover) { subject = kv.Value; break; }
            // Anything but a tracked, living portal yields an empty list.
            if (subject == null || subject.Type != PinPortal || !Alive(subject)) return;

            ZDOID me = subject.Id;
            ZDOID wants = TargetOf(subject.Zdo);

            // The named target counts only when it is tracked with a visible pin.
            if (wants != ZDOID.None && Tracks.TryGetValue(wants, out Track named)
                && named.Pin != null && !named.Hid) into.Add(named.Pin);

            // Either end can name the other.
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
            {
                Track t = kv.Value;
                // Skips the hovered portal itself, other kinds, pinless and hidden tracks.
                if (t == subject || t.Type != PinPortal || t.Pin == null || t.Hid) continue;
                // Dead tracks are skipped, and a pin already added by the direct target is not
                // added twice.
                if (!Alive(t) || into.Contains(t.Pin)) continue;
                if (TargetOf(t.Zdo) == me) into.Add(t.Pin);
            }
            // Any id link found wins, and tags are never looked at.
            if (into.Count > 0) return;

            // When neither end names the other, match by tag; taken only when exactly one other portal has it.
            string tag = subject.Zdo.GetString(ZDOVars.s_tag);
            // An empty tag never matches anything.
            if (tag.Length == 0) return;
            Track only = null;
            int hits = 0;
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
            {
                Track t = kv.Value;
                if (t == subject || t.Type != PinPortal || t.Pin == null || t.Hid) continue;
                if (!Alive(t) || t.Zdo.GetString(ZDOVars.s_tag) != tag) continue;
                only = t; hits++;
            }
            // Three portals tagged alike leave two others, so hits is 2 and nothing is added.
            if (hits == 1) into.Add(only.Pin);
        }

        /// <summary>Stand-in pins for every hidden key, named from the object when it still exists.</summary>
        public static List<Minimap.PinData> HiddenPins()
        {
            // Fresh pins each call, never added to the map; they describe hidden keys for a list.
            var list = new List<Minimap.PinData>(Hidden.Count);
            ZDOMan man = ZDOMan.instance;
            // Only pins from this call can be passed to Unhide afterwards.
            HiddenKeys.Clear();
            foreach (string k in Hidden)
            {
                // The first letter picks the type, and anything not 's' or 'c' is taken as a
                // portal.
                Minimap.PinType type = k[0] == 's' ? PinShip : k[0] == 'c' ? PinCart : PinPortal;
                int colon = k.IndexOf(':');
                ZDO z = null;
                // For "s123:45" the colon is at 4, the user id is "123" and the object id is "45";
                // colon > 1 needs at least one user digit, and an unparseable key leaves z null.
                if (man != null && colon > 1
                    && long.TryParse(k.Substring(1, colon - 1), out long user)
                    && uint.TryParse(k.Substring(colon + 1), out uint id))
                    z = man.GetZDO(new ZDOID(user, id));

                // Kept when the object can't be found.
                string name = Core.Loc.HiddenGone;
                if (z != null)
                {
                    // A portal's tag comes first, then the prefab's kind name, then the shared
                    // portal name.
                    string tag = type == PinPortal ? z.GetString(ZDOVars.s_tag) : "";
                    if (!string.IsNullOrEmpty(tag)) name = tag;
                    else if (Prefabs.TryGetValue(z.GetPrefab(), out Kind kind)) name = kind.Name;
                    else if (type == PinPortal) name = PortalKind.Name;
                }

                // A missing object is placed at the origin; m_checked marks the pin as hidden.
                var pin = new Minimap.PinData
                {
                    m_type = type,
                    m_name = name,
                    m_pos = z != null ? z.GetPosition() : Vector3.zero,
                    m_icon = Theme.Icons.Get(MapPins.IconFor(type, 0)),
                    m_checked = true,
                };
                // Keyed by the pin instance, so Unhide needs this exact object.
                HiddenKeys[pin] = k;
                list.Add(pin);
            }
            return list;
        }

        public static void Unhide(Minimap.PinData pin)
        {
            Player player = Player.m_localPlayer;
            // Pins not from the latest HiddenPins call are ignored.
            if (!(bool)player || !HiddenKeys.TryGetValue(pin, out string key)) return;
            Hidden.Remove(key);
            HiddenKeys.Remove(pin);
            SaveHidden(player);
            // Zero lets the next Tick start a pass at once, so the object gets its pin back
            // promptly.
            _nextPass = 0f;
        }

        /// <summary>
        /// Drops hidden keys whose object no longer exists. Only done on the server, which knows that for sure.
        /// </summary>
        static void PruneHidden()
        {
            ZDOMan man = ZDOMan.instance;
            Player player = Player.m_localPlayer;
            // Runs only on the server, with a player and something hidden.
            if (man == null || !(bool)player || Hidden.Count == 0
                || !(bool)ZNet.instance || !ZNet.instance.IsServer()) return;

            Gone.Clear();

            // Stale keys are gathered first because the set can't be changed while it is
            // enumerated.
            List<string> stale = new List<string>();
            foreach (string k in Hidden)
            {
                int colon = k.IndexOf(':');
                // Keys that don't parse are kept.
                if (colon > 1 && long.TryParse(k.Substring(1, colon - 1), out long user)
                    && uint.TryParse(k.Substring(colon + 1), out uint id)
                    && man.GetZDO(new ZDOID(user, id)) == null)
                    stale.Add(k);
            }

            // Nothing is saved when nothing was stale.
            if (stale.Count == 0) return;
            for (int i = 0; i < stale.Count; i++) Hidden.Remove(stale[i]);
            SaveHidden(player);
        }

        /// <summary>A live pin currently shown as hidden.</summary>
        public static bool IsHid(Minimap.PinData pin) => pin != null && pin.m_checked && Is(pin.m_type);

        /// <summary>
        /// Flips ShowHidden and brings the map into line at once, without waiting for the next
        /// pass.
        /// </summary>
        public static void ToggleHidden()
        {
            ShowHidden = !ShowHidden;
            _nextPass = 0f; // a scan held for the gap would read as the list ignoring a press
            Minimap mm = Minimap.instance;
            if (!(bool)mm || !(bool)Player.m_localPlayer) return;

            if (ShowHidden)
            {
                // Pins every cached hidden object straight away.
                for (int i = 0; i < HidCache.Count; i++)
                {
                    ZDO z = HidCache[i].Key;
                    Kind kind = HidCache[i].Value;
                    // Skips objects no longer valid, kinds switched off, and objects already
                    // tracked.
                    if (!z.IsValid() || !On(kind.Type) || Tracks.ContainsKey(z.m_uid)) continue;
                    if (kind != PortalKind && (!Prefabs.TryGetValue(z.GetPrefab(), out Kind now) || now != kind))
                        continue; // this one is gone; the next scan settles the cache
                    // Added as hidden, so the pin is drawn checked.
                    AddTrack(mm, z, kind, z.m_uid, KeyOf(kind.Type, z.m_uid), true);
                }
            }
            else
            {
                // Hidden tracks are gathered first because Drop removes them from Tracks.
                Gone.Clear();
                foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
                    if (kv.Value.Hid) Gone.Add(kv.Value);
                for (int i = 0; i < Gone.Count; i++) Drop(mm, Gone[i]);
                Gone.Clear();
            }
            // Redraws the map whichever way the flag went.
            PinUpdate(mm) = true;
        }

        /// <summary>Keyed by pin, because that is all the map hands the handlers.</summary>
        public static void Toggle(Minimap mm, Minimap.PinData pin)
        {
            // Flips one pin between shown and hidden and saves the set.
            Player player = Player.m_localPlayer;
            Track track = null;
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
                if (kv.Value.Pin == pin) { track = kv.Value; break; }
            if (track == null || !(bool)player) return;

            // Unhiding keeps the pin and only clears its mark.
            if (track.Hid)
            {
                Hidden.Remove(track.Key);
                track.Hid = false;
                pin.m_checked = false;
            }
            else
            {
                Hidden.Add(track.Key);
                // Hiding while hidden ones are shown keeps the pin marked; otherwise the pin and
                // track go, and the next Reconcile puts the object in HidCache.
                if (ShowHidden) { track.Hid = true; pin.m_checked = true; }
                else Drop(mm, track);
            }
            // Saved on every toggle.
            SaveHidden(player);
            PinUpdate(mm) = true;
        }

        /// <summary>
        /// Each kind needs the local setting and the server policy to allow live marks.
        /// </summary>
        static bool Ships => Plugin.MapShips.Value && Net.Policy.CanLiveMarks;
        static bool Carts => Plugin.MapCarts.Value && Net.Policy.CanLiveMarks;
        static bool Portals => Plugin.MapPortals.Value && Net.Policy.CanLiveMarks;

        /// <summary>
        /// Tells live-mark pin types apart from all others.
        /// </summary>
        public static bool Is(Minimap.PinType t) => t == PinShip || t == PinCart || t == PinPortal;
        public static bool IsPin(Minimap.PinData pin) => pin != null && Is(pin.m_type);
        /// <summary>
        /// Any type but ship or cart is treated as a portal.
        /// </summary>
        static bool On(Minimap.PinType t) => t == PinShip ? Ships : t == PinCart ? Carts : Portals;

        /// <summary>
        /// Clears every pin and all state, so a second character in the same sitting starts fresh.
        /// </summary>
        public static void Unload()
        {
            // Removes the pins from the map before the tracks are forgotten.
            Minimap mm = Minimap.instance;
            if ((bool)mm) DropAll(mm);
            Tracks.Clear();
            Found.Clear();
            Hidden.Clear();
            ShowHidden = false;
            _ready = false;
            _scanning = false;
            _loaded = false;
            _hiddenOf = null;
            // Zero lets the first Tick afterwards start a pass at once.
            _nextPass = 0f;
        }

        /// <summary>
        /// Returns without setting _ready while the prefab list is empty, so Tick keeps retrying.
        /// </summary>
        static void Init()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0) return;

            // Cleared so a rebuild starts from nothing.
            Prefabs.Clear();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (!go) continue;

                Minimap.PinType type;
                // Ship is tested before cart; a prefab with neither component is skipped.
                if (go.GetComponent<Ship>()) type = PinShip;
                else if (go.GetComponent<Vagon>()) type = PinCart;
                else continue;

                // Keyed by the stable hash of the prefab's name, which is what ZDO.GetPrefab gives back.
                Piece piece = go.GetComponent<Piece>();
                // The piece name is preferred, falling back to the object name.
                string raw = piece && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : go.name;
                Prefabs[go.name.GetStableHashCode()] = new Kind
                {
                    Type = type,
                    Name = Localization.instance.Localize(raw),
                };
            }
            // Name used for untagged portals.
            PortalKind.Name = Localization.instance.Localize("$piece_portal");
            _ready = true;
        }

        /// <summary>
        /// Replaces the hidden set with the one saved on this character.
        /// </summary>
        static void LoadHidden(Player player)
        {
            Hidden.Clear();
            _loaded = true;
            // Both are set before the read, so a character with nothing saved is not reloaded
            // every frame.
            _hiddenOf = player;
            string raw;
            if (!player.m_customData.TryGetValue(HideKey, out raw) || string.IsNullOrEmpty(raw)) return;
            string[] ids = raw.Split(',');
            for (int i = 0; i < ids.Length; i++)
                if (ids[i].Length > 2) Hidden.Add(ids[i]);
        }

        static void SaveHidden(Player player)
        {
            // An empty set removes the key instead of storing an empty string.
            if (Hidden.Count == 0) { player.m_customData.Remove(HideKey); return; }
            player.m_customData[HideKey] = string.Join(",", Hidden);
        }

        static string KeyOf(Minimap.PinType t, ZDOID id)
        {
            // A ship with UserID 123 and ID 45 gives "s123:45".
            return (t == PinShip ? "s" : t == PinCart ? "c" : "p") + id.UserID + ":" + id.ID;
        }

        /// <summary>
        /// Removes the pin from the map and forgets the track; callers must not be enumerating
        /// Tracks.
        /// </summary>
        static void Drop(Minimap mm, Track t)
        {
            if (t.Pin != null) mm.RemovePin(t.Pin);
            Tracks.Remove(t.Id);
        }

        /// <summary>
        /// Copies into Gone first because Drop edits Tracks.
        /// </summary>
        static void DropAll(Minimap mm)
        {
            Gone.Clear();
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks) Gone.Add(kv.Value);
            for (int i = 0; i < Gone.Count; i++) Drop(mm, Gone[i]);
            Gone.Clear();
        }

        /// <summary>
        /// Turning a kind back on forgets what was hidden of that kind. Taken once for each of the three.
        /// </summary>
        static void Toggled(Player player, bool now, ref bool was, char prefix)
        {
            // Portals switched off go true to false and nothing is cleared; switched on again,
            // false to true, every 'p' key is removed and saved.
            if (now == was) return;
            was = now;
            if (!now) return;
            bool had = false;
            Gone.Clear();
            foreach (string k in Hidden) if (k[0] == prefix) had = true;
            if (!had) return;
            Hidden.RemoveWhere(h => h[0] == prefix);
            SaveHidden(player);
        }

        public static void Tick(Minimap mm)
        {
            Player player = Player.m_localPlayer;
            // Does nothing without a map, a player, or the plugin active.
            if (!(bool)mm || !(bool)player || !Plugin.Active) return;

            // All off, and the last scan already saw to putting them away.
            if (!Ships && !Carts && !Portals && Tracks.Count == 0
                && _wasShips == Plugin.MapShips.Value && _wasCarts == Plugin.MapCarts.Value
                && _wasPortals == Plugin.MapPortals.Value) return;

            // A different character has been through here: their hidden set, and whatever pins
            // were left from the last one shown.
            if (!_loaded || _hiddenOf != player)
            {
                // Pins from the previous character go before the new hidden set is read.
                DropAll(mm);
                LoadHidden(player);
            }

            // Runs before any scan, so keys just cleared let their objects come back in this same
            // pass.
            Toggled(player, Plugin.MapShips.Value, ref _wasShips, 's');
            Toggled(player, Plugin.MapCarts.Value, ref _wasCarts, 'c');
            Toggled(player, Plugin.MapPortals.Value, ref _wasPortals, 'p');

            float now = Time.unscaledTime;
            // Check runs even before Init and returns at once while nothing is tracked.
            if (now >= _nextCheck) { _nextCheck = now + CheckGap; Check(mm, player); }

            // Init is retried each frame until the prefab list exists.
            if (!_ready) { Init(); if (!_ready) return; }

            // A fresh pass once the gap has run out.
            if (!_scanning && now >= _nextPass && (Ships || Carts || Portals)
                && ZDOMan.instance != null)
            {
                // A new pass starts from sector 0 with an empty Found.
                _scanning = true; _sector = 0; Found.Clear();
            }

            // A started pass goes on across frames until every sector is read.
            if (_scanning) Scan();
            // Pins move every frame while anything is tracked.
            if (Tracks.Count > 0) { Move(); PinUpdate(mm) = true; }
        }

        static void Scan()
        {
            ZDOMan man = ZDOMan.instance;
            // The sector array is read from the manager's private field.
            List<ZDO>[] sectors = man != null ? Sectors(man) : null;
            if (sectors == null) { _scanning = false; return; }

            int n = 0;
            while (_sector < sectors.Length && n < Chunk)
            {
                List<ZDO> list = sectors[_sector++];
                // Null sectors are skipped and don't count toward the chunk.
                if (list == null) continue;
                n++;
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO z = list[i];
                    Kind kind;
                    if (z != null && Prefabs.TryGetValue(z.GetPrefab(), out kind) && On(kind.Type))
                        Found.Add(new KeyValuePair<ZDO, Kind>(z, kind));
                }
            }
            // Not finished, so the walk resumes here next frame.
            if (_sector < sectors.Length) return;

            // Portals are added once, at the end of the walk, from the game's own portal list.
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> bays = Portals ? man.GetPortals() : null;
            if (bays != null)
                foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> kv in bays)
                    for (int i = 0; i < kv.Value.Count; i++)
                        if (kv.Value[i] != null) Found.Add(new KeyValuePair<ZDO, Kind>(kv.Value[i], PortalKind));

            _scanning = false;
            // The gap is counted from the end of a pass.
            _nextPass = Time.unscaledTime + PassGap;
            // Found is complete now, so it is applied in the same frame.
            Reconcile();
        }

        /// <summary>
        /// Takes out every live-mark pin in the map's list that no track owns right now,
        /// including whatever an earlier session left behind.
        /// </summary>
        static void PurgeOrphans(Minimap mm)
        {
            // Walked from the end, so removing an entry does not shift the ones still to be
            // checked.
            var list = MapPins.PinList(mm);
            Own.Clear();
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks) Own.Add(kv.Value.Pin);
            for (int i = list.Count - 1; i >= 0; i--)
                if (IsPin(list[i]) && !Own.Contains(list[i])) mm.RemovePin(list[i]);
            Own.Clear();
        }

        /// <summary>
        /// Applies a finished pass: refreshes found tracks, adds new ones, and drops those not
        /// found.
        /// </summary>
        static void Reconcile()
        {
            Minimap mm = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (!(bool)mm || !(bool)player) return;

            // Any track left unseen after the loop below is dropped.
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks) kv.Value.Seen = false;

            // Orphans go before new pins are added, while Tracks still holds only the owned ones.
            PurgeOrphans(mm);
            // Hidden keys whose object is gone are dropped once the sectors have come round.
            PruneHidden();
            // Rebuilt from this pass only.
            HidCache.Clear();

            // The ship you ride is skipped, so its track stays unseen and is dropped this pass.
            ZDOID riding = Riding(player);
            for (int f = 0; f < Found.Count; f++)
            {
                ZDO z = Found[f].Key;
                Kind kind = Found[f].Value;
                // Objects may have died, or their kind been switched off, in the frames since they
                // were found.
                if (!z.IsValid() || !On(kind.Type)) continue;
                ZDOID id = z.m_uid;
                if (id == riding) continue; // the boat you're on gets no pin

                string key = KeyOf(kind.Type, id);
                bool hid = Hidden.Contains(key);
                // Hidden and not shown: cached for ToggleHidden, and any old track is dropped
                // below as unseen.
                if (hid && !ShowHidden) { HidCache.Add(Found[f]); continue; }

                Track track;
                if (Tracks.TryGetValue(id, out track))
                {
                    track.Seen = true;
                    // Takes the instance from this pass, which Alive compares against the manager.
                    track.Zdo = z;
                    // Brings the pin mark in line with the hidden set.
                    if (track.Hid != hid) { track.Hid = hid; track.Pin.m_checked = hid; }
                    // Renamed portals pick up their new tag.
                    if (kind.Type == PinPortal) Name(track, kind);
                }
                else AddTrack(mm, z, kind, id, key, hid);
            }

            Gone.Clear();
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
                if (!kv.Value.Seen || !Alive(kv.Value)) Gone.Add(kv.Value);
            for (int i = 0; i < Gone.Count; i++) Drop(mm, Gone[i]);
            Gone.Clear();

            // Cleared so the next pass starts empty.
            Found.Clear();
        }

        static void AddTrack(Minimap mm, ZDO z, Kind k, ZDOID id, string key, bool hid)
        {
            // The map's tables must cover this type before a pin of it is added.
            MapPins.Extend(mm, (int)k.Type + 1);
            Vector3 pos = z.GetPosition();
            // The hidden flag goes in as the pin's checked state.
            Minimap.PinData pin = mm.AddPin(pos, k.Type, k.Name, false, hid, 0L, default(PlatformUserID));
            // No pin means no track, so the object is tried again next pass.
            if (pin == null) return;
            pin.m_icon = Theme.Icons.Get(MapPins.IconFor(k.Type, 0));

            var track = new Track
            {
                Zdo = z, Id = id, Pin = pin, Type = k.Type, Key = key,
                Seen = true, Hid = hid, Last = pos,
            };
            Tracks[id] = track;
            // Portals take their name straight away.
            if (k.Type == PinPortal) Name(track, k);
        }

        /// <summary>Player-set name when there is one, else what every portal's pin has always said.</summary>
        static void Name(Track t, Kind k)
        {
            string tag = t.Zdo.GetString(ZDOVars.s_tag);
            // An empty or missing tag falls back to the kind's name.
            string name = string.IsNullOrEmpty(tag) ? k.Name : tag;
            // Writes only when the name changed.
            if (t.Pin.m_name != name) t.Pin.m_name = name;
        }

        static ZDOID Riding(Player player)
        {
            // The ship being steered, else the one stood on; None when neither.
            Ship ship = player.GetControlledShip();
            if (!ship) ship = player.GetStandingOnShip();
            ZNetView nv = ship ? ship.GetComponent<ZNetView>() : null;
            return nv && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>What the player's own map list still has. Removed from it means hidden.</summary>
        static void Check(Minimap mm, Player player)
        {
            // Syncs pin marks with the tracks and turns pins removed from the map into hidden
            // keys.
            if (Tracks.Count == 0) return;

            List<Minimap.PinData> list = MapPins.PinList(mm);
            Gone.Clear(); Removed.Clear();
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
            {
                Track t = kv.Value;
                // Tracks whose kind is off or whose object died are dropped.
                if (!On(t.Type) || !Alive(t)) { Gone.Add(t); continue; }

                // Keeps the pin mark in line with the track.
                if (t.Pin.m_checked != t.Hid) t.Pin.m_checked = t.Hid;

                // A tracked pin missing from the map's list was removed on the map, which counts
                // as hiding it.
                if (!list.Contains(t.Pin)) Removed.Add(t);
            }
            for (int i = 0; i < Gone.Count; i++) Drop(mm, Gone[i]);
            for (int i = 0; i < Removed.Count; i++)
            {
                // Its key joins the hidden set and the track is forgotten without RemovePin.
                Hidden.Add(Removed[i].Key);
                Tracks.Remove(Removed[i].Id); // the pin is already gone
            }
            // Saved only when something was newly hidden.
            if (Removed.Count > 0) SaveHidden(player);
            Gone.Clear(); Removed.Clear();
        }

        /// <summary>
        /// Follows each tracked object: its loaded instance when there is one, else the synced position.
        /// </summary>
        static void Move()
        {
            // Keeps each pin on its object, and is called every frame from Tick.
            ZNetScene scene = ZNetScene.instance;
            foreach (KeyValuePair<ZDOID, Track> kv in Tracks)
            {
                Track t = kv.Value;
                ZDO z = t.Zdo;
                if (!Alive(t)) continue; // Check drops it next cycle

                // The loaded instance gives the current position; the synced one is used
                // otherwise.
                ZNetView view = scene ? scene.FindInstance(z) : null;
                Vector3 now = view ? view.transform.position : z.GetPosition();
                // 0.04 is 0.2 squared, so only moves of more than 0.2 units update the pin.
                if ((now - t.Last).sqrMagnitude > 0.04f) { t.Last = now; t.Pin.m_pos = now; }
            }
        }
    }
}
