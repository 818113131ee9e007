// Settings data: interface profiles and share codes, config conversion on upgrade, translations,
// add-ons, the compatibility self-check and the performance probe.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia;
using LanlaNia.Core;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Shares the game fixture; tests change global settings such as profiles, language and config
    /// flags, and put them back in finally.
    /// </summary>
    [Collection("game")]
    public class DataTests
    {
        readonly GameFixture _game;
        public DataTests(GameFixture game) { _game = game; }

        [Fact]
        public void ShareCodeCarriesTheInterfaceBack()
        {
            // The current interface is captured first so finally can put it back whatever the
            // asserts do.
            var before = Profiles.Capture();
            try
            {
                Profiles.ApplyPreset("souls");
                // Scale is changed after the preset so the code must carry a value the preset
                // alone doesn't give.
                Prefs.Scale.Value = 1.1f;
                var look = Profiles.Capture();
                string code = Profiles.Encode("My look", look, "Tester");
                // Switching to the original preset makes sure the later equality comes from
                // applying the decoded values.
                Profiles.ApplyPreset("original");
                Assert.NotEqual(look, Profiles.Capture());
                Assert.True(Profiles.Decode(code, out string name, out string author, out var values));
                Assert.Equal(("My look", "Tester"), (name, author));
                // The decoded values are applied on top, which must give back exactly the captured
                // look.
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
            // An old file: General and Crafting sections, a Server section, a Layout key and
            // version 1.1.9.
            File.WriteAllText(main, "[General]\nScale = 1\nLanguage = de\n\n[Crafting]\nSmelterFeed = false\nSmelterFuel = true\n"
                + "SmelterOrder = Copper\n\n[Server]\nMaxSlots = 48\n\n[Layout]\nHealthX = 0.3\n\n[Meta]\nConfigVersion = 1.1.9\n");
            // Reset is called before and after so the counters and Pending asserted here come from
            // this run only.
            ConfigMigration.Reset();
            try
            {
                var cfg = new ConfigFile(main, false);
                // Run converts the main file before any setting is bound.
                ConfigMigration.Run(cfg);
                var srv = new ConfigFile(server, true);
                // Split moves the Server section into the server file; one key, MaxSlots, moves.
                Assert.Equal(1, ConfigMigration.Split(cfg, srv, "Server"));
                var scale = cfg.Bind("Interface", "Scale", 0.8f, "");
                var smelters = cfg.Bind("Automation", "Smelters", false, "");
                var order = cfg.Bind("Automation", "SmelterOrder", "", "");
                var lang = cfg.Bind("Interface", "Language", "", "");
                var slots = srv.Bind("Server", "MaxSlots", 32, "");
                ConfigMigration.Stamp(cfg);
                // Scale comes back as the 0.8 default rather than the file's 1, the two smelter
                // flags end as Smelters true, and Language, SmelterOrder and MaxSlots keep their
                // old values.
                Assert.Equal((0.8f, true, "Copper", "de", 48), (scale.Value, smelters.Value, order.Value, lang.Value, slots.Value));
                string text = File.ReadAllText(main);
                // Stamp writes revision 3 and version 1.2.8, and the old sections and the layout
                // key are gone from the main file.
                Assert.Contains("ConfigRevision = 3", text);
                Assert.Contains("ConfigVersion = 1.2.8", text);
                Assert.DoesNotContain("[General]", text);
                Assert.DoesNotContain("HealthX", text);
                Assert.DoesNotContain("[Server]", text);
                // The original text is kept as a backup named after its old version, and the
                // layout values go to a separate backup.
                Assert.Contains("Scale = 1", File.ReadAllText(Path.Combine(dir, "old.1.1.9.bak")));
                Assert.True(File.Exists(Path.Combine(dir, "old.layout.bak")));
                // Four keys moved and one merge, the two smelter flags becoming one setting.
                Assert.Equal((4, 1), (ConfigMigration.Moved, ConfigMigration.Merged));
                // The main menu shows what changed, once.
                _game.EnterWorld();
                // ShowPending consumes the pending notice, so it is shown only once.
                ConfigMigration.ShowPending();
                Assert.False(ConfigMigration.Pending);
                // Waits up to 200 ticks for the notice modal to open.
                for (int i = 0; i < 200 && !LanlaNia.Hud.NoticeModal.Open; i++) _game.Tick();
                Assert.Equal(Loc.ConfigRebuiltTitle, GameObject.Find("LanlaNia_Notice").transform.Find("root/box/title")
                    .GetComponent<TMPro.TextMeshProUGUI>().text);
                // Escape closes the notice within 20 ticks.
                _game.Press(KeyCode.Escape);
                _game.Tick(20);
                Assert.False(LanlaNia.Hud.NoticeModal.Open);
            }
            finally { ConfigMigration.Reset(); }
        }

        [Fact]
        public void LanguageFileBesideTheDllFollowsTheGameAndTheChoice()
        {
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string file = Path.Combine(dir, "Languages", "de.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A minimal language file: display name, the game language it follows, the plural rule
            // and one string.
            File.WriteAllText(file, "name=Deutsch\ngame=German\nplural=en\nNoticeOk=Verstanden\n");
            try
            {
                // Loading reads the files beside the DLL; item names still come from the game, in
                // English here.
                Loc.Load(dir);
                Assert.Equal("Deutsch", Loc.Find("de").Name);
                Assert.Equal("Wood", Loc.Item("$item_wood"));
                // Switching the game to German makes the plug-in follow it after one tick.
                Localization.instance.SetLanguage("German");
                _game.Tick();
                Assert.Equal("Verstanden", Loc.NoticeOk);
                // Names cached in the old language go with it.
                Assert.Equal("Holz", Loc.Item("$item_wood"));
                // Cancel isn't in the file, so it stays English.
                Assert.Equal("Cancel", Loc.Cancel);
                Loc.Setting.Value = "en";
                // An explicit choice of en wins over the game's German.
                Assert.Equal(Loc.Find("en").Map["NoticeOk"], Loc.NoticeOk);
            }
            finally
            {
                // Clearing the choice, going back to English and reloading without the file leave
                // no German behind.
                Loc.Setting.Value = "";
                Localization.instance.SetLanguage("English");
                File.Delete(file);
                Loc.Load(dir);
                _game.Tick();
            }
        }

        // An add-on as another mod ships it: its plug-in id lives in this test assembly.
        [BepInEx.BepInPlugin("test.addon", "Test Addon", "1.0.0")]
        internal class TestAddon { }

        [Fact]
        public void AddonRegistersOnlyFromItsOwnDll()
        {
            // LogMark fixes where the log stood, so LogSince sees only lines written from here on.
            int mark = _game.LogMark;
            // This assembly is not the radar's DLL: refused, and the caller gets a throwaway.
            var radar = Addons.Register(Addons.RadarGuid, "Radar");
            // The refused registration is not Registered, is kept out of Addons.All, and a log
            // line names the id as ignored.
            Assert.False(radar.Registered);
            Assert.DoesNotContain(radar, Addons.All);
            Assert.Contains(_game.LogSince(mark), l => l.Contains("registration for \"" + Addons.RadarGuid + "\"") && l.Contains("ignored"));
            // Loaded as a plug-in of its own, this assembly registers its own id.
            BepInEx.Bootstrap.Chainloader.Register(typeof(TestAddon));
            // Its map hover answers only while it is loaded: the UI keeps hovers for the session.
            bool live = true;
            var spot = new GameObject("mark", typeof(RectTransform)).GetComponent<RectTransform>();
            try
            {
                // Register now succeeds because the id is the loaded plug-in's own.
                var a = Addons.Register("test.addon", "Test Addon", () => "desc", "https://thunderstore.io/c/valheim/p/x/", "https://example.com/x");
                a.Switch(() => "On", Plugin.DebugLog);
                // Registered and Installed are both set once the plug-in is loaded.
                Assert.True(a.Registered && a.Installed);
                Assert.Equal(("https://thunderstore.io/c/valheim/p/x/", null), (a.Thunderstore, a.Nexus));
                // Registering the same id again returns the same object, not a second entry.
                Assert.Same(a, Addons.Register("test.addon", "Test Addon"));
                Assert.Empty(a.Options);
                // Map hovers: the first that gives a mark and a tip wins; one that throws is dropped.
                Addons.MapHoverFn broken = (Vector2 at, out System.Func<LanlaNia.Components.Tip> tip) => throw new System.Exception("bad");
                Addons.MapHoverFn good = (Vector2 at, out System.Func<LanlaNia.Components.Tip> tip) =>
                {
                    tip = live ? () => null : null;
                    return live && at.x > 0 ? spot : null;
                };
                // The broken hover is asked first, so a result from good shows its failure didn't
                // stop the search.
                Addons.OnMapHover(broken);
                Addons.OnMapHover(good);
                // At x > 0 the good hover gives the mark and a tip function; at -1 it gives
                // neither.
                Assert.Same(spot, Addons.MapHover(Vector2.one, out var got));
                Assert.NotNull(got);
                Assert.Null(Addons.MapHover(-Vector2.one, out got));
                Assert.Null(got);
                // The failure is logged once although MapHover ran twice, since the broken hover
                // was dropped after the first call.
                Assert.Single(_game.LogSince(mark), l => l.Contains("map hover failed"));
                // The report lists each add-on as id@version#hash.
                Assert.Equal("test.addon@1.0.0#" + a.Hash, Addons.Report());
            }
            finally
            {
                // With live off the kept hover answers nothing after this test; the add-on and its
                // plug-in entry are removed so later tests don't see them.
                live = false;
                Object.Destroy(spot.gameObject);
                Addons.All.RemoveAll(x => x.Guid == "test.addon");
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("test.addon");
            }
        }

        [Fact]
        public void VanillaCheckHashesEveryReplacedGameMethod()
        {
            // The check has already run and logged how many game methods it covers.
            Assert.True(VanillaCheck.Done);
            Assert.Contains(_game.LogSince(0), l => l.Contains("vanilla check " + VanillaCheck.GameCount + " game and 0 mod methods"));
            var targets = VanillaCheck.Targets();
            // SetupPieceInfo is among the targets and Awake is not.
            var setup = AccessTools.Method(typeof(global::Hud), "SetupPieceInfo");
            Assert.Contains(targets, t => t.Method == setup);
            Assert.DoesNotContain(targets, t => t.Method == AccessTools.Method(typeof(global::Hud), "Awake"));
            // Targets and GameCount agree.
            Assert.Equal(targets.Count, VanillaCheck.GameCount);
            // The shipped table records every replaced method of this build, and none differs.
            Assert.Empty(VanillaCheck.MissingKeys());
            Assert.Empty(VanillaCheck.ChangedKeys());
            // The dump holds one key, tab, hash line per method.
            string dump = VanillaCheck.Dump();
            Assert.Contains(VanillaCheck.Key(setup) + "\t" + VanillaCheck.Hash(setup), dump);
            // Two different methods hash differently.
            Assert.NotEqual(VanillaCheck.Hash(setup), VanillaCheck.Hash(AccessTools.Method(typeof(global::Hud), "Awake")));
        }

        [Fact]
        public void PerformanceProbeLogsSpikesAndEveryFiveSeconds()
        {
            _game.EnterWorld();
            int mark = _game.LogMark;
            // Profiling is turned off in finally even if a tick throws.
            Plugin.Profile.Value = true;
            try
            {
                _game.Tick(35);
                // A 0.1 s frame logs a 100 ms spike; with the twelve 0.4 s frames (4.8 s) and the
                // 35 ticks before them, the total passes 5 s and the five-second line, with its
                // hud figure, is written.
                Frames.Tick(0.1f);
                for (int i = 0; i < 12; i++) Frames.Tick(0.4f);
            }
            finally { Plugin.Profile.Value = false; }
            string[] log = _game.LogSince(mark);
            Assert.Contains(log, l => l.Contains("[perf] spike 100 ms"));
            Assert.Contains(log, l => l.Contains("[perf] 5 s: fps") && l.Contains(" hud "));
            Assert.StartsWith("TalmeVik UI ", Perf.Screen);
            mark = _game.LogMark;
            // With profiling off even a 0.5 s frame writes no perf line.
            Frames.Tick(0.5f);
            Assert.DoesNotContain(_game.LogSince(mark), l => l.Contains("[perf]"));
        }

        [Fact]
        public void ProfileFilesAndCodesKeepTheirRules()
        {
            var values = new Dictionary<string, string> { ["Interface/Scale"] = "1.2", ["Layout/HealthX"] = "0.25" };
            // The name is trimmed and loses its colon and exclamation mark, so it is saved as Raid
            // mine.
            Assert.True(Profiles.Save(" Raid: mine! ", values, "Somebody"));
            try
            {
                Assert.Contains("Raid mine", Profiles.Saved());
                // Unique appends 2 because Raid mine is now taken.
                Assert.Equal("Raid mine 2", Profiles.Unique("Raid mine"));
                Assert.Equal("Somebody", Profiles.AuthorOf("Raid mine"));
                // Loading by the raw name finds the same profile, so names are cleaned the same
                // way on load.
                Assert.True(Profiles.Load("Raid: mine!", out var back));
                Assert.Equal(values, back);
            }
            finally { Profiles.Delete("Raid mine"); }
            // Delete takes it off the saved list.
            Assert.DoesNotContain("Raid mine", Profiles.Saved());

            // The older code form: the profile text, gzip, URL-safe base64 without padding.
            var gz = new MemoryStream();
            using (var z = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Compress))
            {
                byte[] t = System.Text.Encoding.UTF8.GetBytes(Profiles.Text("Old", values, "Elder"));
                z.Write(t, 0, t.Length);
            }
            // Prefix plus base64 with its padding trimmed and + and / swapped for - and _.
            string old = Profiles.Prefix + System.Convert.ToBase64String(gz.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.True(Profiles.Decode(old, out string name, out string author, out var decoded));
            Assert.Equal(("Old", "Elder"), (name, author));
            Assert.Equal(values, decoded);

            // A code is refused when damaged; a Cyrillic name comes through whole.
            string code = Profiles.Encode("Сага", values, "Автор");
            Assert.True(Profiles.Decode(code, out name, out author, out decoded));
            Assert.Equal(("Сага", "Автор"), (name, author));
            Assert.Equal("1.2", decoded["Interface/Scale"]);
            char last = code[code.Length - 1];
            // Changing the last character, A to B or anything else to A, damages the code and
            // Decode refuses it.
            Assert.False(Profiles.Decode(code.Substring(0, code.Length - 1) + (last == 'A' ? 'B' : 'A'), out _, out _, out _));
            // Text without the code's form is refused as well.
            Assert.False(Profiles.Decode("not a code", out _, out _));
        }

        [Fact]
        public void ConversionKeepsWhatTheUserChoseAndLeavesCurrentFilesAlone()
        {
            string dir = Path.Combine(_game.Root, "migration2");
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a.cfg"), b = Path.Combine(dir, "b.cfg");
            // Revision 2: only the Scale default changed since; the user's own 1.2 stays.
            File.WriteAllText(a, "[Interface]\nScale = 1.2\n\n[Meta]\nConfigVersion = 1.2.0\nConfigRevision = 2\n");
            // b is already at the current version and revision.
            File.WriteAllText(b, "[Interface]\nScale = 1\n\n[Meta]\nConfigVersion = 1.2.8\nConfigRevision = 3\n");
            try
            {
                ConfigMigration.Reset();
                var cfg = new ConfigFile(a, false);
                ConfigMigration.Run(cfg);
                // The user's 1.2 is kept over the 0.8 default.
                Assert.Equal(1.2f, cfg.Bind("Interface", "Scale", 0.8f, "").Value);
                // Pending is set although nothing was moved, merged or dropped, and the old file
                // is backed up under its version.
                Assert.True(ConfigMigration.Pending);
                Assert.Equal(0, ConfigMigration.Moved + ConfigMigration.Merged + ConfigMigration.Dropped);
                Assert.True(File.Exists(Path.Combine(dir, "a.1.2.0.bak")));

                ConfigMigration.Reset();
                cfg = new ConfigFile(b, false);
                ConfigMigration.Run(cfg);
                // A current file is read as it stands: no notice pending and no backup written.
                Assert.Equal(1f, cfg.Bind("Interface", "Scale", 0.8f, "").Value);
                Assert.False(ConfigMigration.Pending);
                Assert.False(File.Exists(Path.Combine(dir, "b.1.2.8.bak")));
            }
            finally { ConfigMigration.Reset(); }
        }
    }
}
