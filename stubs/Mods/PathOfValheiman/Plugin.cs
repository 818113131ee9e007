// Stand-in for Path of Valheiman's PassiveTree.Plugin (not the mod): the loader's plug-in class. Its
// settings are static fields; Awake binds them and applies its own Harmony patches under its GUID;
// Update runs its ticks (the shield's refill, its rune item, its HUD parts, its trinket seats, the
// extra rows, its status effects, its rune reveal, its tidy keys).
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin(Guid, "Path of Valheiman", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";

        public enum Corner { TopLeft, LeftOfMinimap }

        public static ConfigEntry<bool> ShieldEnabled;
        public static ConfigEntry<Corner> HudCorner;
        public static ConfigEntry<Vector2> HudOffset;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<bool> DisableVanillaSkills;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;
        public static ConfigEntry<KeyboardShortcut> SortBagKey;
        public static ConfigEntry<KeyboardShortcut> ArrowKey;
        public static ConfigEntry<KeyboardShortcut>[] ToolKeys;

        // The runes of guise last counted, to see one come in.
        private int _runes = -1;

        private void Awake()
        {
            ShieldEnabled = Config.Bind("Hud", "ShieldEnabled", true, "The energy shield over health.");
            HudCorner = Config.Bind("Hud", "HudCorner", Corner.LeftOfMinimap, "Where its badges sit.");
            HudOffset = Config.Bind("Hud", "HudOffset", Vector2.zero, "Offset of its badges.");
            HudScale = Config.Bind("Hud", "HudScale", 1f, "Scale of its badges.");
            HudCorner.SettingChanged += (s, e) => UI.HudWidget.Replace();
            HudOffset.SettingChanged += (s, e) => UI.HudWidget.Replace();
            HudScale.SettingChanged += (s, e) => UI.HudWidget.Replace();
            DisableVanillaSkills = Config.Bind("Skills", "DisableVanillaSkills", false, "The tree replaces the game's skills.");
            QuickStackKey = Config.Bind("Keys", "QuickStack", new KeyboardShortcut(KeyCode.K), "Stacks the pack into nearby chests.");
            SortBagKey = Config.Bind("Keys", "SortBag", new KeyboardShortcut(KeyCode.J), "Sorts the pack.");
            ArrowKey = Config.Bind("Keys", "NextArrows", new KeyboardShortcut(KeyCode.B), "Takes the next arrow cell.");
            ToolKeys = new ConfigEntry<KeyboardShortcut>[Gear.State.Tools];
            for (int i = 0; i < ToolKeys.Length; i++)
                ToolKeys[i] = Config.Bind("Keys", "Tool" + (i + 1), new KeyboardShortcut(KeyCode.F5 + i), "Uses tool cell " + (i + 1) + ".");

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            EnergyShield.Tick(Time.deltaTime);
            if (ObjectDB.instance && !ObjectDB.instance.GetItemPrefab(Gear.State.RunePrefab)) Gear.State.AddRune(ObjectDB.instance);
            UI.HudWidget.Ensure();
            UI.TreeWindow.Ensure();
            UI.MonolithGuardBar.Ensure();
            UI.AilmentHudBridge.Tick();
            Trinkets.Draw();
            Player player = Player.m_localPlayer;
            if (!player) return;
            // Its rows follow its talents twice a second.
            if (Time.frameCount % 30 == 0) TradeMechanics.TickRows(player);
            TimedStatus.Tick(player);
            int runes = Gear.State.Runes(player);
            if (_runes >= 0 && runes > _runes) UI.RuneReveal.Show();
            _runes = runes;
            QuickStack.Tick(player);
        }
    }
}
