// Stand-in for VNEI's plug-in class VNEI.Plugin (not the mod): its settings (its keys, attach to
// crafting, cheating, the blacklist), its main window, the "no station" marker, and its keys: the open
// key shows or hides its window; the index is built once a world's items exist.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VNEI.Logic;
using VNEI.UI;

namespace VNEI
{
    [BepInPlugin(Guid, "VNEI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.maxsch.valheim.vnei";

        public static Plugin Instance { get; private set; }

        public static ConfigEntry<KeyboardShortcut> viewRecipeHotkey, openHotkey;
        public static ConfigEntry<bool> attachToCrafting, cheating, cheatCreatures, useBlacklist;
        static ConfigEntry<string> _blacklist;

        public Item noStation;
        static MainVneiHandler _main;

        private void Awake()
        {
            Instance = this;
            viewRecipeHotkey = Config.Bind("Hotkeys", "View Recipe", new KeyboardShortcut(KeyCode.U), "Shows the recipes of the hovered item.");
            openHotkey = Config.Bind("Hotkeys", "Open", new KeyboardShortcut(KeyCode.N), "Opens the item browser.");
            attachToCrafting = Config.Bind("UI", "Attach To Crafting", true, "The browser as a tab of the crafting panel.");
            cheating = Config.Bind("Cheating", "Allow Cheating", true, "Spawning items from the browser where cheats are allowed.");
            cheatCreatures = Config.Bind("Cheating", "Allow Creatures", false, "Spawning creatures too.");
            useBlacklist = Config.Bind("Blacklist", "Use Blacklist", true, "Hides the blacklisted items.");
            _blacklist = Config.Bind("Blacklist", "Items", "", "Prefab names to hide, separated by commas.");
            noStation = new Item("NoStation", "$vnei_nostation", "$vnei_nostation_description", null, ItemType.Undefined);
            var ui = new GameObject("VNEI_UI");
            ui.transform.SetParent(transform, false);
            ui.SetActive(false);
            _main = ui.AddComponent<MainVneiHandler>();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            if (ObjectDB.instance && ZNetScene.instance && !Indexing.HasIndexed()) Indexing.IndexAll();
            if (openHotkey.Value.IsDown() && Player.m_localPlayer) _main.SetTabActive(!_main.gameObject.activeSelf);
        }

        public static VneiHandler GetMainUI() => _main;

        public static bool IsItemBlacklisted(Item item) =>
            item != null && _blacklist.Value.Split(',').Select(s => s.Trim()).Contains(item.internalName);
    }
}
