using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Inv
{
    /// <summary>
    /// What "this is sorted by biome" means (see Sorting.md).
    ///
    /// Tiers: Meadows 0, Black Forest 1, Swamp 2, Mountain 3, Plains 4, Mistlands 5, Ashlands 6 –
    /// plus 8, everything with no biome of its own.
    ///
    /// An item's tier is its station's tier unless its recipe asks for something stronger, which
    /// is how Blackmetal outranks the plain forge it is cast at. The table below is keyed by the
    /// names a game item is recognised by (<c>$item_*</c>), which are not its display names; an
    /// ingredient the table does not know adopts the tier of its own recipe in
    /// <see cref="ObjectDB"/>.
    /// </summary>
    public static class Biomes
    {
        public const int Count = 9;
        public const int Other = 8;

        static readonly Dictionary<string, int> Items;
        static readonly Dictionary<string, int> Stations;
        static readonly Dictionary<Recipe, int> Memo = new Dictionary<Recipe, int>(512);
        static readonly Dictionary<string, Recipe> ByItem = new Dictionary<string, Recipe>(512);
        static ObjectDB _db;

        static Biomes()
        {
            Items = new Dictionary<string, int>(256);

            Add(0, "wood", "stone", "flint", "resin", "coal", "feathers", "leatherscraps", "deerhide", "bonefragments", "raspberry", "blueberries", "mushroom", "dandelion", "honey", "boar", "deer", "necktail", "neck_tail", "queensjam", "cookedmeat");
            Add(1, "finewood", "elderbark", "copper", "copperore", "tin", "tinore", "bronze", "bronzenails", "surtlingcore", "trollhide", "greydwarfeye", "guck", "ancientseed", "carrot", "carrotseeds", "thistle", "mushroomyellow", "jotunpuffs");
            Add(2, "ironscrap", "iron", "ironore", "chain", "bloodbag", "entrails", "ooze", "witheredbone", "root", "turnip", "turnipseeds", "chitin", "ancientbark", "bonemass", "mushroomblue");
            Add(3, "silver", "silverore", "wolfpelt", "wolffang", "wolfclaw", "wolfmeat", "dragontear", "obsidian", "crystal", "freezegland", "fenrishair", "onion", "onionseeds", "dragonegg", "ymirremains");
            Add(4, "blackmetal", "blackmetalscrap", "flax", "linenthread", "barley", "barleyflour", "cloudberry", "loxpelt", "loxmeat", "tar", "needle", "goblintotem", "deathsquitoose", "serpentscale", "serpentmeat");
            Add(5, "carapace", "eitr", "refinedeitr", "sap", "yggdrasilwood", "blackmarble", "blackcore", "jutered", "juteblue", "giantbloodsack", "royaljelly", "softtissue", "mechanicalspring", "sharpeningstone", "seekerbrute", "mandrakeroot");
            Add(6, "flametal", "flametalore", "charredbone", "moltencore", "grausten", "ashwood", "askhide", "fiddleheadfern", "morgenheart", "bellfetter", "charredcog");

            // Matched against the station's name token.
            Stations = new Dictionary<string, int>(16);
            Stations["$piece_workbench"] = 0;
            Stations["$piece_cauldron"] = 1;
            Stations["$piece_artisanstation"] = 1;
            Stations["$piece_stonecutter"] = 2;
            Stations["$piece_magetable"] = 5;
            Stations["$piece_blackforge"] = 5;
        }

        static void Add(int biome, params string[] names)
        {
            for (int i = 0; i < names.Length; i++) Items["$item_" + names[i]] = biome;
        }

        static void Sync()
        {
            ObjectDB db = ObjectDB.instance;
            // Tables rebuild only when the ObjectDB instance changes; a new database clears cached
            // tiers.
            if (db == _db) return;
            _db = db;
            Memo.Clear();
            ByItem.Clear();
            if (!db) return;

            List<Recipe> all = db.m_recipes;
            for (int i = 0; i < all.Count; i++)
            {
                Recipe r = all[i];
                if (!r || !r.m_item) continue;
                string item = r.m_item.m_itemData.m_shared.m_name;
                // The first recipe listed for an item wins; later ones for the same item are
                // ignored.
                if (!ByItem.ContainsKey(item)) ByItem[item] = r;
            }
        }

        // The forge's level as a tier: 1 up to level 1, 2 and 3 as they are, 4 from there on.
        static int ForgeTier(int level)
        {
            // Any level of one or below counts as tier 1, anything past 3 as tier 4.
            if (level <= 1) return 1;
            switch (level)
            {
                case 2: return 2;
                case 3: return 3;
                default: return 4;
            }
        }

        static int Tier(Recipe recipe, int depth)
        {
            int found;
            if (Memo.TryGetValue(recipe, out found)) return found;

            // Minus one means undecided; Of maps it to Other.
            int tier = -1;
            CraftingStation st = recipe.GetRequiredStation(1);
            if (st)
            {
                string name = st.m_name == null ? "" : st.m_name.ToLowerInvariant();
                // The forge has no fixed tier; its required level decides it.
                if (name == "$piece_forge")
                {
                    // The shared bench, with its level – which is what names the metal.
                    try { tier = ForgeTier(recipe.GetRequiredStationLevel(1)); }
                    catch { tier = -1; }
                }
                else if (Stations.TryGetValue(name, out found)) tier = found;
            }

            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                ItemDrop res = recipe.m_resources[i].m_resItem;
                if (!res) continue;
                string name = res.m_itemData.m_shared.m_name;

                int from = -1;
                // Known ingredients are looked up lower-cased; an unknown one recurses, a null
                // name counts as undecided.
                if (name != null && !Items.TryGetValue(name.ToLowerInvariant(), out from))
                {
                    // An intermediate with its own recipe adopts that recipe's tier, so cloth
                    // trims land at flax instead of guessing. Bounded against cycles.
                    Recipe sub;
                    // Recursion stops at depth six and skips a recipe naming itself, so cycles end
                    // as undecided.
                    from = depth < 6 && ByItem.TryGetValue(name, out sub) && sub != recipe ? Tier(sub, depth + 1) : -1;
                }
                // The highest tier among station and ingredients wins.
                if (from > tier) tier = from;
            }

            // Only top-level results are cached, since a nested result may have been cut short by
            // the depth limit.
            if (depth == 0) Memo[recipe] = tier;
            return tier;
        }

        /// <summary>0..6 for a biome; 8, "Other", when nothing decides it.</summary>
        public static int Of(Recipe recipe)
        {
            if (!recipe) return Other;
            Sync();
            int t = Tier(recipe, 0);
            // A recipe nothing decides falls into Other, 8, after the seven biomes.
            return t < 0 ? Other : t;
        }
    }
}
