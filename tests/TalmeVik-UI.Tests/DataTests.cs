// Settings data: interface profiles and share codes, config conversion on upgrade, translations,
// add-ons, the compatibility self-check and the performance probe.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LanlaNia;
using LanlaNia.Core;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class DataTests
    {
        readonly GameFixture _game;
        public DataTests(GameFixture game) { _game = game; }

        [Fact]
        public void ShareCodeCarriesTheInterfaceBack()
        {
            var before = Profiles.Capture();
            try
            {
                Profiles.ApplyPreset("souls");
                Prefs.Scale.Value = 1.1f;
                var look = Profiles.Capture();
                string code = Profiles.Encode("My look", look, "Tester");
                Profiles.ApplyPreset("original");
                Assert.NotEqual(look, Profiles.Capture());
                Assert.True(Profiles.Decode(code, out string name, out string author, out var values));
                Assert.Equal(("My look", "Tester"), (name, author));
                Profiles.Apply(values, true);
                Assert.Equal(look, Profiles.Capture());
            }
            finally { Profiles.Apply(before, false); }
        }

        [Fact]
        public void OldConfigIsConvertedBackedUpAndStamped()
        {
            string dir = Path.Combine(_game.Root, "migration");
            Directory.CreateDirectory(dir);
            string main = Path.Combine(dir, "old.cfg"), server = Path.Combine(dir, "old.server.cfg");
            File.WriteAllText(main, "[General]\nScale = 1\nLanguage = de\n\n[Crafting]\nSmelterFeed = false\nSmelterFuel = true\n"
                + "SmelterOrder = Copper\n\n[Server]\nMaxSlots = 48\n\n[Layout]\nHealthX = 0.3\n\n[Meta]\nConfigVersion = 1.1.9\n");
            ConfigMigration.Reset();
            try
            {
                var cfg = new ConfigFile(main, false);
                ConfigMigration.Run(cfg);
                var srv = new ConfigFile(server, true);
                Assert.Equal(1, ConfigMigration.Split(cfg, srv, "Server"));
                var scale = cfg.Bind("Interface", "Scale", 0.8f, "");
                var smelters = cfg.Bind("Automation", "Smelters", false, "");
                var order = cfg.Bind("Automation", "SmelterOrder", "", "");
                var lang = cfg.Bind("Interface", "Language", "", "");
                var slots = srv.Bind("Server", "MaxSlots", 32, "");
                ConfigMigration.Stamp(cfg);
                Assert.Equal((0.8f, true, "Copper", "de", 48), (scale.Value, smelters.Value, order.Value, lang.Value, slots.Value));
                string text = File.ReadAllText(main);
                Assert.Contains("ConfigRevision = 3", text);
                Assert.Contains("ConfigVersion = 1.2.8", text);
                Assert.DoesNotContain("[General]", text);
                Assert.DoesNotContain("HealthX", text);
                Assert.DoesNotContain("[Server]", text);
                Assert.Contains("Scale = 1", File.ReadAllText(Path.Combine(dir, "old.1.1.9.bak")));
                Assert.True(File.Exists(Path.Combine(dir, "old.layout.bak")));
                Assert.Equal((4, 1), (ConfigMigration.Moved, ConfigMigration.Merged));
                Assert.True(ConfigMigration.Pending);
            }
            finally { ConfigMigration.Reset(); }
        }

        [Fact]
        public void LanguageFileBesideTheDllFollowsTheGameAndTheChoice()
        {
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string file = Path.Combine(dir, "Languages", "de.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "name=Deutsch\ngame=German\nplural=en\nNoticeOk=Verstanden\n");
            try
            {
                Loc.Load(dir);
                Assert.Equal("Deutsch", Loc.Find("de").Name);
                Localization.instance.SetLanguage("German");
                _game.Tick();
                Assert.Equal("Verstanden", Loc.NoticeOk);
                Assert.Equal("Cancel", Loc.Cancel);
                Loc.Setting.Value = "en";
                Assert.Equal("NoticeOk", Loc.NoticeOk);
            }
            finally
            {
                Loc.Setting.Value = "";
                Localization.instance.SetLanguage("English");
                File.Delete(file);
                Loc.Load(dir);
                _game.Tick();
            }
        }
    }
}
