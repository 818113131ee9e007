// The plug-in starts as in the host example: no error in its log, its config files are written with
// the bound entries, and every patch it declares is applied to the game stand-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void StartsCleanWritesConfigAndAppliesEveryPatch()
        {
            Assert.True(LanlaNia.Plugin.Active);
            Assert.DoesNotContain(_game.LogSince(0), l => l.StartsWith("Error") || l.StartsWith("Fatal"));
            Assert.DoesNotContain("Exception", _game.Errors.ToString());

            string cfg = File.ReadAllText(_game.ConfigFile("talmeVik.valheim.ui.cfg"));
            Assert.Contains("[Interface]", cfg);
            Assert.Contains("QuickSlot1 = Z", cfg);
            string server = File.ReadAllText(_game.ConfigFile("talmeVik.valheim.ui.server.cfg"));
            Assert.Contains("[Server]", server);
            // A setting changed in game is written to the file at once.
            int lines = LanlaNia.Plugin.ChatLines.Value;
            LanlaNia.Plugin.ChatLines.Value = lines + 3;
            Assert.Contains("ChatLines = " + (lines + 3), File.ReadAllText(_game.ConfigFile("talmeVik.valheim.ui.cfg")));
            LanlaNia.Plugin.ChatLines.Value = lines;

            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var declared = typeof(LanlaNia.Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any() && Wanted(t)).ToList();
            Assert.NotEmpty(declared);
            Assert.Empty(declared.Where(t => !applied.Contains(t)).Select(t => t.FullName));
        }

        // Every icon name the code asks for has its placeholder: none is missing at start, in the
        // world, in the inventory, on the map, in the settings window or in the HUD editor.
        [Fact]
        public void NoIconTheScreensAskForIsMissing()
        {
            _game.EnterWorld();
            _game.Press(UnityEngine.KeyCode.Tab);
            _game.Tick(20);
            _game.Press(UnityEngine.KeyCode.Escape);
            _game.Tick(20);
            _game.Press(UnityEngine.KeyCode.M);
            _game.Tick(40);
            _game.Press(UnityEngine.KeyCode.M);
            _game.Tick(40);
            _game.Press(UnityEngine.KeyCode.Escape);
            _game.Tick(20);
            Pointer.Click(Pointer.Find(global::Menu.instance.transform, "col/own"));
            _game.Tick(20);
            Pointer.Click(Pointer.Find(InventoryGui.instance.transform, "hudedit/btn"));
            _game.Tick(20);
            Assert.True(LanlaNia.Hud.HudEditor.Open);
            for (int i = 0; i < 4 && LanlaNia.Hud.HudEditor.Open; i++) { _game.Press(UnityEngine.KeyCode.Escape); _game.Tick(3); }
            Assert.DoesNotContain(_game.LogSince(0), l => l.Contains(" icon '") && l.Contains("' not found"));
        }

        // A patch class whose Prepare answers false is left out by design (another mod absent).
        static bool Wanted(Type t)
        {
            MethodInfo prepare = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "Prepare" || m.GetCustomAttributes<HarmonyPrepare>().Any());
            if (prepare == null || prepare.ReturnType != typeof(bool)) return true;
            object[] args = prepare.GetParameters().Select(p => p.ParameterType == typeof(MethodBase) ? null : (object)null).ToArray();
            return (bool)prepare.Invoke(null, args);
        }
    }
}
