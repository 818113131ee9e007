/*
 * Finds ore veins and dungeon entrances near the local player and keeps them as map pins. Harmony
 * postfixes on Awake and Start collect candidate rocks and interior locations into static lists.
 * Tick, called with the player and the frame time, runs a pass at most every 1.5 s: it loads the
 * player's saved spots when the player changes, discovers new spots that are in range (ores must
 * also be in sight), and then calls Refresh to match the pins to the known spots. Known spots are
 * stored in the player's custom data with the world id, and are written out again whenever one is
 * discovered, hidden or its percent changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Net;
using UnityEngine;

namespace LanlaNia.Map
{
    // Ore veins + dungeon entrances onto the map. Ores register on Awake and
    // are named from their hover text or drop tables. A vein is discovered
    // once it is in range and in sight; its pin shows the rock's health as
    // the percent of ore left. Pins outlive the piece, the skip-list hides
    // kinds, and known spots are saved per world.
    [HarmonyPatch]
    public static class OreScout
    {
        /// <summary>
        /// Player custom-data key for the serialized spot records; WorldKey holds the id of the
        /// world they belong to.
        /// </summary>
        private const string Key = "TalmeVik.Ores";
        private const string WorldKey = "TalmeVik.Ores.World";
        /// <summary>
        /// Custom mark value that MapPins.CustomOf reports for the plain Icon3 pins that
        /// PurgeLegacy removes.
        /// </summary>
        private const int OreIcon = 1;
        /// <summary>
        /// Horizontal distance in metres within which Refresh looks for the live rock behind a
        /// known ore spot.
        /// </summary>
        private const float Near = 40f;

        /// <summary>
        /// Player whose records are loaded into Known; when Tick is given a different player, Load
        /// runs.
        /// </summary>
        private static Player _of;
        /// <summary>
        /// Countdown in seconds to the next Tick pass.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Interior locations collected on Awake; Tick prunes destroyed entries.
        /// </summary>
        private static readonly List<Location> Places = new List<Location>(16);
        /// <summary>
        /// Every registered rock or ore deposit; this may hold destroyed objects until Tick prunes
        /// them.
        /// </summary>
        private static readonly List<Component> Rocks = new List<Component>(64);
        /// <summary>
        /// Per-rock cache of the display name from OreName, null for non-ore, so each rock's drop
        /// table is scanned only once.
        /// </summary>
        private static readonly Dictionary<Component, string> Kinds = new Dictionary<Component, string>(64);
        /// <summary>
        /// Per-rock kind key, taken from _lastKey right after OreName fills Kinds.
        /// </summary>
        private static readonly Dictionary<Component, string> Keys = new Dictionary<Component, string>(64);
        /// <summary>
        /// Discovered spots by id: "userID:ID" of the rock's ZDO for ores, "dX_Z" for dungeons.
        /// </summary>
        private static readonly Dictionary<string, Entry> Known = new Dictionary<string, Entry>(16);
        /// <summary>
        /// Rebuilt on each Tick pass with the network key of every valid ore rock.
        /// </summary>
        private static readonly Dictionary<string, Component> Live = new Dictionary<string, Component>(16);
        /// <summary>
        /// The unscaledTime at which a known ore in range was first found with no rock near it;
        /// cleared when a rock is seen again.
        /// </summary>
        private static readonly Dictionary<string, float> Gone = new Dictionary<string, float>(8);

        /// <summary>
        /// Kind keys paired with a localization token; the keys are the names used in the skip list
        /// and checked by Wanted.
        /// </summary>
        public static readonly string[][] Types = new[]
        {
            new[] { "copper", "$item_copperore" }, new[] { "tin", "$item_tinore" },
            new[] { "silver", "$item_silverore" }, new[] { "iron", "$item_ironscrap" },
            new[] { "flametal", "$item_flametalore" }, new[] { "other", null },
            new[] { "dungeon", null },
        };
        /// <summary>
        /// Kind of the last ore named by OreName or FromTable; a shared side channel that Tick
        /// reads straight after calling OreName.
        /// </summary>
        private static string _lastKey = "other";

        /// <summary>
        /// One known spot, as stored and shown; Pin is null while no map pin exists for it.
        /// </summary>
        private sealed class Entry
        {
            public string Id;
            public string Name;
            public ZDOID Zdo;
            public Vector3 Pos;
            /// <summary>
            /// Set when the player removes the pin; the spot stays known but is never pinned again.
            /// </summary>
            public bool Off;
            public bool Dungeon;
            public Minimap.PinData Pin;
            /// <summary>
            /// Last known percent of ore left, or -1 when there is no reading, as for dungeons.
            /// </summary>
            public int Pct = -1;
        }

        public static string KindOf(string token)
        {
            // The first match in this order wins, ignoring case: "$item_ironscrap" contains "iron"
            // and gives "iron", while anything unmatched, including null, gives "other".
            string n = (token ?? "").ToLowerInvariant();
            return n.Contains("silver") ? "silver" : n.Contains("copper") ? "copper" :
                n.Contains("flametal") ? "flametal" : n.Contains("iron") ? "iron" :
                n.Contains("tin") ? "tin" : "other";
        }

        // The cave's own localized name, picked by the Location object name;
        // a generic label when the game has no text for it.
        private static string DungeonName(Location loc)
        {
            string n = loc.name.ToLowerInvariant();
            // "sunkencrypt" is tested before "crypt" because it contains it.
            string key = n.Contains("sunkencrypt") ? "$location_sunkencrypt"
                       : n.Contains("crypt") ? "$location_forestcrypt"
                       : n.Contains("troll") ? "$location_trollcave"
                       : n.Contains("infested") ? "$location_infestedmine"
                       : n.Contains("mountaincave") ? "$location_mountaincave" : null;
            if (key != null)
            {
                string loc2 = Localization.instance.Localize(key);
                // A localized result starting with '[' is treated as having no text, so the
                // generic label is used instead.
                if (!loc2.StartsWith("[", StringComparison.Ordinal)) return loc2;
            }
            return Core.Loc.DungeonName;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Location), "Awake")]
        private static void PlaceAwake(Location __instance)
        {
            // Only locations with an interior are kept as dungeon candidates.
            if (__instance.m_hasInterior) Places.Add(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MineRock5), "Awake")]
        private static void RockAwake(MineRock5 __instance)
        {
            Rocks.Add(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MineRock), "Start")]
        private static void OldRockStart(MineRock __instance)
        {
            Rocks.Add(__instance);
        }

        // Stone deposits are Destructibles; only those that name an ore count.
        [HarmonyPostfix, HarmonyPatch(typeof(Destructible), "Awake")]
        private static void DepositAwake(Destructible __instance)
        {
            // Deposits with no ore name are never registered, so Tick never sees them.
            if (OreName(__instance) != null) Rocks.Add(__instance);
        }

        private static string WorldId()
        {
            // Empty when there is no network instance; Load and Save treat an empty id as an
            // unknown world.
            return ZNet.instance ? ZNet.instance.GetWorldUID().ToString() : "";
        }

        public static bool Wanted(string key)
        {
            // The skip list is comma separated; an empty setting splits into one empty item, so
            // every kind is wanted.
            return !(Plugin.OreSkip.Value ?? "").Split(',').Contains(key);
        }

        public static void Want(string key, bool on)
        {
            // Rebuilds the list without empty items or the key, then adds the key back only when
            // turning it off: "tin,,iron" with Want("iron", true) becomes "tin".
            List<string> parts = (Plugin.OreSkip.Value ?? "").Split(',')
                .Where(x => x.Length > 0 && x != key).ToList();
            if (!on) parts.Add(key);
            Plugin.OreSkip.Value = string.Join(",", parts);
        }

        public static int Count { get { return Known.Count; } }

        private static bool IsOre(string shared)
        {
            string n = shared.ToLowerInvariant();
            // Shared item names such as "$item_copperore" end in "ore", and "$item_ironscrap" ends
            // in "scrap".
            return n.EndsWith("ore") || n.Contains("ore_") || n.EndsWith("scrap");
        }

        // The first ore in a drop table names the vein and sets its kind.
        private static string FromTable(DropTable table)
        {
            if (table == null || table.m_drops == null) return null;
            for (int i = 0; i < table.m_drops.Count; i++)
            {
                var drop = table.m_drops[i].m_item;
                ItemDrop item = drop ? drop.GetComponent<ItemDrop>() : null;
                if (item && IsOre(item.m_itemData.m_shared.m_name))
                {
                    // Sets the kind as a side effect; a table with no ore leaves _lastKey
                    // unchanged.
                    _lastKey = KindOf(item.m_itemData.m_shared.m_name);
                    return Core.Loc.Item(item.m_itemData.m_shared.m_name);
                }
            }
            return null;
        }

        // Ore name from whatever data the rock exposes: the Destructible's
        // hover text, falling back to its drop table.
        private static string OreName(Component c)
        {
            if (c is Destructible d)
            {
                var hv = d.GetComponent<HoverText>();
                string raw = hv ? hv.m_text : null;
                string text = raw != null ? raw.ToLowerInvariant() : "";
                // Hover text that names a deposit counts, unless it names obsidian or flint.
                bool depositName = text.Contains("deposit") && !text.Contains("obsidian")
                    && !text.Contains("flint");
                var drops = d.GetComponent<DropOnDestroyed>();
                // The drop table is scanned even when the hover text decides, so FromTable may set
                // _lastKey first; for named deposits the next line overwrites it.
                string fromDrops = drops ? FromTable(drops.m_dropWhenDestroyed) : null;
                if (!depositName && fromDrops == null) return null;
                if (depositName) _lastKey = KindOf(raw);
                return depositName ? Localization.instance.Localize(raw) : fromDrops;
            }
            // MineRock5 and MineRock both keep their drops in m_dropItems; any other component
            // gives a null table and so a null name.
            return FromTable((c as MineRock5)?.m_dropItems ?? (c as MineRock)?.m_dropItems);
        }

        // Live ore: the rock's health as a percent, never 0 while any is left.
        private static int Percent(Component c)
        {
            int hp, max;
            // -1 means the health can't be read; Refresh then keeps the last stored percent.
            if (!TargetHpView.Read(c, out hp, out max) || max <= 0) return -1;
            if (hp <= 0) return 0;
            // For example, 450 of 600 gives 75, while 3 of 1000 rounds to 0 and is clamped up to
            // 1, so only an empty rock shows 0%.
            return Mathf.Clamp(Mathf.RoundToInt(hp * 100f / max), 1, 100);
        }

        // Cast buffer and layers for the sight test, so proximity alone
        // does not reveal ores through walls.
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        /// <summary>
        /// Layer mask for terrain, static solids and pieces, built on first use; -1 marks it as not
        /// built yet.
        /// </summary>
        private static int _sightMask = -1;

        // Whether the line from the eye to a point meets nothing but the ore.
        private static bool Clear(Vector3 eye, Vector3 to, Transform ore)
        {
            var dir = to - eye;
            float len = dir.magnitude;
            // A point at the eye counts as in sight.
            if (len < 0.1f) return true;
            int hits = Physics.RaycastNonAlloc(eye, dir / len, Hits, len, _sightMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
                if (!Hits[i].collider.transform.IsChildOf(ore)) return false;
            return true;
        }

        private static bool Visible(Component c, Vector3 eye)
        {
            if (_sightMask < 0)
                _sightMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            var cols = c.GetComponentsInChildren<Collider>();
            // With no colliders, only the rock's origin is tested.
            if (cols.Length == 0) return Clear(eye, c.transform.position, c.transform);
            var b = cols[0].bounds;
            // The bounds become the union of all child collider bounds.
            for (int i = 1; i < cols.Length; i++) b.Encapsulate(cols[i].bounds);
            // Nine sample points across the bounds; any clear line is enough.
            var ext = b.extents * 0.8f;
            for (int i = 0; i < 9; i++)
            {
                // x and z each run over -1, 0 and 1, giving a 3 by 3 grid: i = 0 is the (-1, -1)
                // corner and i = 4 is the centre. Points from i = 4 on are raised by the vertical
                // extent; the rest sit at centre height.
                int x = i % 3 - 1, z = i / 3 - 1;
                bool low = i >= 4;
                var point = b.center + new Vector3(x * ext.x, low ? ext.y : 0f, z * ext.z);
                if (Clear(eye, point, c.transform)) return true;
            }
            return false;
        }

        private static string Label(string name, int pct)
        {
            // For example, a name followed by " 75%".
            return name + " " + pct + "%";
        }

        // Shed plain pins that sit on a discovered ore and carry the ore mark.
        private static void PurgeLegacy(Minimap mm, List<Minimap.PinData> pins, Vector3 pos)
        {
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var p = pins[i];
                // Only Icon3 pins within 0.5 m of the spot (squared distance 0.25) are candidates.
                // The loop runs backwards so that a removal that shrinks the list does not skip an
                // item.
                if (p.m_type != Minimap.PinType.Icon3) continue;
                if ((p.m_pos - pos).sqrMagnitude >= 0.25f) continue;
                if (MapPins.CustomOf(p.m_pos) == OreIcon) mm.RemovePin(p);
            }
        }

        // Whether a known spot already sits within 4 m.
        private static bool NearKnown(Vector3 pos)
        {
            foreach (var e in Known.Values)
                if ((e.Pos - pos).sqrMagnitude < 16f) return true;
            return false;
        }

        private static Minimap.PinData Place(Minimap mm, Entry e, int pct)
        {
            if (e.Dungeon)
            {
                // Makes sure the pin-type tables cover this type's index before a pin is added.
                MapPins.Extend(mm, (int)MapPins.Dungeon + 1);
                var p = mm.AddPin(e.Pos, MapPins.Dungeon, e.Name, false, false, 0L,
                    default(Splatform.PlatformUserID));
                // Dungeon pins carry only the name, with no percent.
                if (p != null) p.m_icon = Theme.Icons.Get("dungeon");
                return p;
            }
            MapPins.Extend(mm, (int)MapPins.Ore + 1);
            // The pin is marked checked when the percent is at or below the threshold setting.
            var pin = mm.AddPin(e.Pos, MapPins.Ore, Label(e.Name, pct), false,
                pct <= Plugin.OreThreshold.Value, 0L, default(Splatform.PlatformUserID));
            if (pin != null) pin.m_icon = Theme.Icons.Get("ore");
            return pin;
        }

        private static void DropPins()
        {
            var mm = Minimap.instance;
            // Pins leave the map but the spots stay known, so Refresh places them again once
            // detection returns.
            foreach (var e in Known.Values)
                if (e.Pin != null)
                {
                    if (mm) mm.RemovePin(e.Pin);
                    e.Pin = null;
                }
        }

        // Removing an ore pin hides that spot for good.
        public static void Forget(Minimap.PinData pin)
        {
            var p = Player.m_localPlayer;
            var mm = Minimap.instance;
            // Only the first entry that owns the pin is hidden; a pin that no entry owns is left
            // alone.
            foreach (var e in Known.Values)
                if (e.Pin == pin)
                {
                    e.Off = true;
                    e.Pin = null;
                    if (mm) mm.RemovePin(pin);
                    if (p) Save(p);
                    return;
                }
        }

        // Raise a ping at the spot through the chat's ping handler.
        private static void Ping(Vector3 pos, string name)
        {
            Chat chat = Chat.instance;
            if ((UnityEngine.Object)chat != (UnityEngine.Object)null)
                chat.OnNewChatMessage((GameObject)null, ZNet.GetUID(), pos, Talker.Type.Ping, UserInfo.GetLocalUser(), "SNO|" + name);
        }

        private static void Discover(Player p, Minimap mm, Component c, string key, string name)
        {
            bool dungeon = c is Location;
            // For ores, the ZDO id is read from the ZNetView, which Tick has already checked as
            // valid.
            var e = new Entry { Id = key, Name = name, Pos = c.transform.position,
                Zdo = dungeon ? ZDOID.None : c.GetComponent<ZNetView>().GetZDO().m_uid, Dungeon = dungeon };
            // Dungeons have no percent; an unreadable ore also gives -1, and both are pinned as
            // 100%.
            int scrap = dungeon ? -1 : Percent(c);
            e.Pct = scrap;
            Known[key] = e;
            if (Plugin.OrePin.Value) e.Pin = Place(mm, e, scrap < 0 ? 100 : scrap);
            if (Plugin.OrePing.Value) Ping(e.Pos, name);
            // Every discovery is written to custom data right away.
            Save(p);
        }

        // The nearest live rock or deposit within 4 m of a world position.
        private static Component RockAt(Vector3 pos)
        {
            Component best = null;
            // Starting at 16 (4 m squared) means only rocks closer than 4 m qualify. Matching is
            // by position, not by ZDO id.
            float bestSq = 16f;
            for (int i = 0; i < Rocks.Count; i++)
            {
                var r = Rocks[i];
                if (!r) continue;
                float d = (r.transform.position - pos).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = r; }
            }
            return best;
        }

        private static void Refresh(Minimap mm, Vector3 at, Player p)
        {
            var pins = MapPins.PinList(mm);
            int thr = Plugin.OreThreshold.Value;
            bool show = Plugin.OrePin.Value;
            bool dirty = false;

            // Ore and dungeon pins that no known spot owns are strays.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                // Runs backwards so that removals keep the remaining indices valid; pins of other
                // types are never touched.
                if (pins[i].m_type != MapPins.Ore && pins[i].m_type != MapPins.Dungeon) continue;
                bool owned = false;
                foreach (var e in Known.Values)
                    if (e.Pin == pins[i]) { owned = true; break; }
                if (!owned) mm.RemovePin(pins[i]);
            }

            foreach (var e in Known.Values)
            {
                if (e.Off) continue;
                // With pins turned off, existing pins are taken down, but the spots stay known and
                // are not hidden.
                if (!show)
                {
                    if (e.Pin != null) { mm.RemovePin(e.Pin); e.Pin = null; }
                    continue;
                }
                // A pin gone from the map was removed by the player.
                if (e.Pin != null && !pins.Contains(e.Pin))
                {
                    // The hiding is saved through dirty at the end of the pass.
                    e.Off = true;
                    e.Pin = null;
                    dirty = true;
                    continue;
                }
                if (e.Dungeon)
                {
                    // A dungeon pin is placed once and never relabelled.
                    if (e.Pin == null) e.Pin = Place(mm, e, 100);
                    continue;
                }
                int pct = -1;
                // Beyond 40 m horizontally nothing is read, so the pin keeps its stored percent.
                bool close = Utils.DistanceXZ(at, e.Pos) < Near;
                Component rock = close ? RockAt(e.Pos) : null;
                if (rock)
                {
                    // A rock near the spot ends any mined-out timer.
                    Gone.Remove(e.Id);
                    pct = Percent(rock);
                }
                else if (close)
                {
                    // In range but no rock for a while: mined out.
                    float since;
                    // The first pass that finds no rock stamps the time. With passes every 1.5 s,
                    // the 4 s limit is passed on the third pass after that, at about 4.5 s. The
                    // stamp stays while the player is away, so a later visit more than 4 s on
                    // reads 0 at once.
                    if (!Gone.TryGetValue(e.Id, out since)) Gone[e.Id] = since = Time.unscaledTime;
                    if (Time.unscaledTime - since > 4f) pct = 0;
                }
                // The stored percent changes only when updating is on, and a change marks the
                // records for saving.
                if (pct >= 0 && Plugin.OreUpdate.Value && pct != e.Pct)
                {
                    e.Pct = pct;
                    dirty = true;
                }
                // With no reading yet, the pin shows 100%.
                int shown = e.Pct < 0 ? 100 : e.Pct;
                if (e.Pin == null)
                {
                    // Before a new pin is placed, plain ore-marked pins at the same spot are
                    // removed so the spot is not shown twice.
                    PurgeLegacy(mm, pins, e.Pos);
                    e.Pin = Place(mm, e, shown);
                }
                else if (Plugin.OreUpdate.Value)
                {
                    string label = Label(e.Name, shown);
                    // Only fields that changed are written to the pin.
                    bool low = shown <= thr;
                    if (e.Pin.m_name != label) e.Pin.m_name = label;
                    if (e.Pin.m_checked != low) e.Pin.m_checked = low;
                }
            }
            // dirty covers both a changed percent and a pin the player removed.
            if (dirty) Save(p);
        }

        public static void Tick(Player p, float dt)
        {
            // With detection off or not allowed, every call takes the pins down without touching
            // the known spots.
            if (!Plugin.Active || !p) return;
            if (!Plugin.OreDetect.Value || !Policy.CanOreDetect)
            {
                DropPins();
                return;
            }
            // dt counts down, so a pass runs at most every 1.5 s.
            _next -= dt;
            if (_next > 0f) return;
            _next = 1.5f;
            var mm = Minimap.instance;
            if (!mm) return;
            // Records are reloaded whenever Tick gets a different player object than last time.
            if (_of != p) Load(p, mm);

            Vector3 at = p.transform.position;
            float radius = Policy.OreRadius;
            Live.Clear();
            // The loop runs backwards so RemoveAt keeps it valid. Destroyed Unity objects test
            // false but still work as dictionary keys, so their cache entries can still be
            // removed.
            for (int i = Rocks.Count - 1; i >= 0; i--)
            {
                var rock = Rocks[i];
                if (!rock)
                {
                    Kinds.Remove(rock);
                    Keys.Remove(rock);
                    Rocks.RemoveAt(i);
                    continue;
                }
                string name;
                if (!Kinds.TryGetValue(rock, out name))
                {
                    // Name and kind are computed once per rock. Keys must be read straight after
                    // OreName because _lastKey is shared.
                    Kinds[rock] = name = OreName(rock);
                    Keys[rock] = _lastKey;
                }
                if (name == null) continue;
                var nview = rock.GetComponent<ZNetView>();
                if (!nview || !nview.IsValid()) continue;
                ZDOID uid = nview.GetZDO().m_uid;
                // For example, a ZDO with user 123 and id 45 gives "123:45", the same form that
                // Load parses back.
                string key = uid.UserID + ":" + uid.ID;
                Live[key] = rock;
                // Skips known ids, rocks within 4 m of a known spot and kinds on the skip list.
                if (Known.ContainsKey(key) || NearKnown(rock.transform.position) || !Wanted(Keys[rock])) continue;
                // Range uses squared 3D distance, and the costlier sight test runs only for rocks
                // in range.
                if ((rock.transform.position - at).sqrMagnitude <= radius * radius && Visible(rock, p.GetEyePoint()))
                    Discover(p, mm, rock, key, name);
            }

            if (Wanted("dungeon"))
            {
                for (int i = Places.Count - 1; i >= 0; i--)
                {
                    var loc = Places[i];
                    if (!loc)
                    {
                        Places.RemoveAt(i);
                        continue;
                    }
                    Vector3 pos = loc.transform.position;
                    // Interiors sit high above the world; only entrances count.
                    if (pos.y > 3000f || Utils.DistanceXZ(at, pos) > radius + loc.m_exteriorRadius) continue;
                    // Dungeons are keyed by rounded x and z, so (1234.6, 40, -87.2) gives
                    // "d1235_-87". No sight test applies, and the range is widened by the exterior
                    // radius.
                    string key = "d" + Mathf.RoundToInt(pos.x) + "_" + Mathf.RoundToInt(pos.z);
                    if (!Known.ContainsKey(key)) Discover(p, mm, loc, key, DungeonName(loc));
                }
            }
            // Refresh runs after discovery on every pass, so new pins and percents appear in the
            // same pass.
            Refresh(mm, at, p);
        }

        // Rebuild the known spots from the saved records of this world.
        private static void Load(Player p, Minimap mm)
        {
            // Known is cleared before any check, so a player with no usable records starts empty.
            _of = p;
            Known.Clear();
            if (!p.m_customData.TryGetValue(Key, out string data) || string.IsNullOrEmpty(data)) return;
            string world = WorldId();
            // Records without a world stamp are adopted where the map was explored.
            bool unstamped = !p.m_customData.TryGetValue(WorldKey, out string w);
            // With no world id, the data is kept but nothing is loaded; with a stamp from another
            // world, the records are dropped.
            if (world.Length == 0 || !unstamped && w != world)
            {
                if (world.Length > 0) p.m_customData.Remove(Key);
                return;
            }
            // Records are id|x|y|z|name|off|pct|dungeon, separated by ';'. Records with fewer than
            // five fields are skipped, and missing trailing fields read as not hidden, -1 and not
            // a dungeon.
            foreach (var rec in data.Split(';'))
            {
                var f = rec.Split('|');
                if (f.Length < 5) continue;
                bool dungeon = f.Length > 7 && f[7] == "1";
                var id = f[0].Split(':');
                long user = 0L;
                uint num = 0u;
                // Ore ids must parse as a long and a uint on either side of ':'; dungeon ids are
                // kept as they are.
                if (!dungeon && !(id.Length == 2 && long.TryParse(id[0], out user) && uint.TryParse(id[1], out num))) continue;
                if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                    !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
                Vector3 pos = new Vector3(x, y, z);
                // Unstamped records are kept only where the map is explored.
                if (unstamped && !MapView.IsExplored.Invoke(mm, pos)) continue;
                int hp = f.Length > 6 && int.TryParse(f[6], out int h) ? h : -1;
                Known[f[0]] = new Entry { Id = f[0], Zdo = dungeon ? ZDOID.None : new ZDOID(user, num), Pos = pos, Name = f[4], Off = f.Length > 5 && f[5] == "1", Pct = hp, Dungeon = dungeon };
            }
            // Stamping and saving right away rewrites the data with only the adopted records.
            if (unstamped)
            {
                p.m_customData[WorldKey] = world;
                Save(p);
            }
        }

        private static void Save(Player p)
        {
            // With nothing known, both the records and the world stamp are removed.
            if (Known.Count == 0) { p.m_customData.Remove(Key); p.m_customData.Remove(WorldKey); return; }
            string world = WorldId();
            // Without a world id, the old stamp is left as it is.
            if (world.Length > 0) p.m_customData[WorldKey] = world;
            var sb = new StringBuilder(Known.Count * 40);
            foreach (var e in Known.Values)
            {
                if (sb.Length > 0) sb.Append(';');
                // The "R" round-trip format and the invariant culture let Load parse back the same
                // floats. ';' and '|' in names become spaces so they cannot split a record.
                sb.Append(e.Id)
                    .Append('|').Append(e.Pos.x.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(e.Pos.y.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(e.Pos.z.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(e.Name.Replace(';', ' ').Replace('|', ' '))
                    .Append('|').Append(e.Off ? '1' : '0')
                    .Append('|').Append(e.Pct)
                    .Append('|').Append(e.Dungeon ? '1' : '0');
            }
            p.m_customData[Key] = sb.ToString();
        }
    }
}
