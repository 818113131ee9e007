// Stand-in for Epic Loot's plug-in class EpicLoot.EpicLoot (not the mod): registered under the mod's
// GUID, it adds the mod's words, items (a ring) and its enchanting table, a piece the hammer builds, to
// the game and hooks the game where the mod's windows and tooltip text come in; it names each rarity
// and gives its colour.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(Guid, "Epic Loot", "0.10.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";

        /// <summary>
        /// A fixed English word list is added straight to the game's localization here, while Epic
        /// Loot loads its words from its translation files for each language.
        /// </summary>
        static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "mod_epicloot_Magic", "Magic" }, { "mod_epicloot_Rare", "Rare" }, { "mod_epicloot_Epic", "Epic" },
            { "mod_epicloot_Legendary", "Legendary" }, { "mod_epicloot_Mythic", "Mythic" },
            { "mod_epicloot_enchant", "Enchant" }, { "mod_epicloot_augment", "Augment" }, { "mod_epicloot_cost", "Cost" },
            { "mod_epicloot_magiceffects", "Magic effects" }, { "mod_epicloot_sockets", "Sockets" },
            { "item_silverring", "Silver ring" },
            { "piece_enchantingtable", "Enchanting table" }, { "piece_enchantingtable_description", "Enchants and augments magic items." },
            { "mod_epicloot_welcome_title", "Welcome to Epic Loot" }, { "mod_epicloot_welcome_text", "Magic items drop from creatures and chests." },
            { "mod_epicloot_merchant_bounties", "Bounties" }, { "mod_epicloot_merchant_secretstash", "Secret stash" },
            { "mod_epicloot_merchant_gamble", "Gamble" }, { "mod_epicloot_merchant_buy", "Buy" }, { "mod_epicloot_temper", "Temper" }, { "mod_epicloot_merchant_treasuremaps", "Treasure maps" },
        };

        /// <summary>
        /// The rarity colours are fixed here, one per rarity in enum order, while Epic Loot reads
        /// each rarity's colour from its configuration.
        /// </summary>
        static readonly Color[] Colors =
        {
            new Color(0.0f, 0.6f, 1.0f), new Color(1.0f, 0.9f, 0.2f), new Color(0.8f, 0.3f, 1.0f),
            new Color(0.1f, 0.9f, 0.3f), new Color(1.0f, 0.4f, 0.3f),
        };

        void Awake()
        {
            foreach (KeyValuePair<string, string> w in Words) Localization.instance.AddWord(w.Key, w.Value);
            WelcomeMessage.Seen = Config.Bind("Welcome", "Seen", false, "The welcome box on the main menu was closed.");
            var harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(EpicLoot), nameof(MagicTooltip)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
                postfix: new HarmonyMethod(typeof(API), nameof(API.AfterGridUpdate)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), prefix: new HarmonyMethod(typeof(EpicLoot), nameof(AddItems)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(EpicLoot), nameof(AddTable)));
            harmony.Patch(AccessTools.Method(typeof(Hud), "Awake"), postfix: new HarmonyMethod(typeof(Abilities.AbilityBar), nameof(Abilities.AbilityBar.AddTo)));
            harmony.Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.Start)), postfix: new HarmonyMethod(typeof(Adventure.MinimapController), nameof(Adventure.MinimapController.AddTo)));
            harmony.Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.SetMapMode)), postfix: new HarmonyMethod(typeof(Adventure.MinimapController), nameof(Adventure.MinimapController.AfterMapMode)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Start"), postfix: new HarmonyMethod(typeof(WelcomeMessage), nameof(WelcomeMessage.AddTo)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "Awake"), postfix: new HarmonyMethod(typeof(Adventure.MerchantPanel), nameof(Adventure.MerchantPanel.AddTo)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), nameof(StoreGui.Show)), postfix: new HarmonyMethod(typeof(Adventure.MerchantPanel), nameof(Adventure.MerchantPanel.AfterStoreShow)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), nameof(StoreGui.Hide)), postfix: new HarmonyMethod(typeof(Adventure.MerchantPanel), nameof(Adventure.MerchantPanel.AfterStoreHide)));
            harmony.Patch(AccessTools.Method(typeof(Trader), nameof(Trader.Interact)), prefix: new HarmonyMethod(typeof(Adventure.MerchantPanel), nameof(Adventure.MerchantPanel.BeforeTraderInteract)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide)),
                postfix: new HarmonyMethod(typeof(ShardStones.SocketsUI), nameof(ShardStones.SocketsUI.AfterInventoryHide)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                postfix: new HarmonyMethod(typeof(ShardStones.SocketsUI), nameof(ShardStones.SocketsUI.AfterUpdateContainer)));
        }

        // The mod's own item, a ring, made once and added to the game's item list as it wakes.
        static GameObject _root, _ring, _table;

        static Transform Root()
        {
            if (_root) return _root.transform;
            _root = new GameObject("EpicLoot_Prefabs");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
            return _root.transform;
        }

        static void AddItems(ObjectDB __instance)
        {
            if (!_ring) _ring = Ring();
            if (!__instance.m_items.Contains(_ring)) __instance.m_items.Add(_ring);
        }

        static GameObject Ring()
        {
            var go = new GameObject("SilverRing");
            go.transform.SetParent(Root(), false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "$item_silverring";
            s.m_description = "$item_silverring_description";
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_maxStackSize = 1;
            s.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        // Its enchanting table, made once: a crafting piece of wood, in the game's network prefabs and
        // among the hammer's pieces.
        static void AddTable(ZNetScene __instance)
        {
            GameObject wood = __instance.m_prefabs.Find(p => p && p.name == "Wood"), hammer = __instance.m_prefabs.Find(p => p && p.name == "Hammer");
            if (!_table)
            {
                // The table here is a bare object with no model, collider or drawn icon, while
                // Epic Loot's enchanting table is a prefab from its asset bundle with its own
                // model.
                _table = new GameObject("piece_enchantingtable");
                _table.transform.SetParent(Root(), false);
                _table.AddComponent<ZNetView>();
                Piece piece = _table.AddComponent<Piece>();
                piece.m_name = "$piece_enchantingtable";
                piece.m_description = "$piece_enchantingtable_description";
                piece.m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                piece.m_category = Piece.PieceCategory.Crafting;
                if (wood) piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10 } };
                _table.AddComponent<EpicLoot_UnityLib.EnchantingTable>();
            }
            if (!__instance.m_prefabs.Contains(_table)) __instance.m_prefabs.Add(_table);
            PieceTable tools = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (tools && !tools.m_pieces.Contains(_table)) tools.m_pieces.Add(_table);
        }

        public static string GetRarityDisplayName(ItemRarity rarity) => "$mod_epicloot_" + rarity;

        internal static Color GetRarityColor(ItemRarity rarity) => Colors[(int)rarity];

        // A magic item's tooltip ends with its rarity, under the magic effects heading.
        static void MagicTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null || !item.IsMagic()) return;
            __result += "\n\n<color=#" + ColorUtility.ToHtmlStringRGB(GetRarityColor(item.GetRarity())) + ">$mod_epicloot_magiceffects: "
                + GetRarityDisplayName(item.GetRarity()) + "</color>";
        }
    }
}
