// Starts the real plug-in once for every test, as the host example does (loader paths, registry,
// the manager object, the main menu), and collects its log and the engine's error output. A test
// project of other mods names their stand-ins in its assembly metadata "mods" (a,b), and they
// are loaded before the plug-in as the host's --mods does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeVikUI.Tests
{
    public sealed class GameFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "talmevik-ui-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        public readonly StringWriter Errors = new StringWriter();
        public readonly LanlaNia.Plugin Plugin;

        public GameFixture()
        {
            System.Console.SetError(Errors);
            BepInEx.Logging.Logger.Listeners.Add((level, source, text) => { lock (Log) Log.Add(level + ": " + text); });
            string mods = typeof(GameFixture).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "mods")?.Value ?? "";
            // Its metadata "config" holds lines of the plug-in's settings file (split at '|'), as a
            // player left them before the start.
            string config = typeof(GameFixture).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "config")?.Value;
            if (config != null) { Directory.CreateDirectory(Path.Combine(Root, "config")); File.WriteAllText(ConfigFile("talmeVik.valheim.ui.cfg"), config.Replace('|', '\n')); }
            Plugin = Host.Boot.Start(Root, mods.Split(',', StringSplitOptions.RemoveEmptyEntries));
            FejdStartup.CreateMainMenu();
            Host.Boot.Run(3);
        }

        public string ConfigFile(string name) => Path.Combine(Root, "config", name);

        // Enters a world with the local player as the main menu's start does, once.
        public Player EnterWorld()
        {
            if (!Player.m_localPlayer)
            {
                FejdStartup.StartWorld();
                Host.Boot.Run(5);
            }
            return Player.m_localPlayer;
        }

        // Runs frames as the game's loop does.
        public void Tick(int frames = 1) => Host.Boot.Run(frames);

        // Presses a key with its modifiers held for one frame, then lets go.
        public void Press(KeyCode key, params KeyCode[] mods)
        {
            foreach (KeyCode m in mods) Input.Press(m);
            Input.Press(key);
            Tick();
            Input.Release(key);
            foreach (KeyCode m in mods) Input.Release(m);
            Tick();
        }

        public string[] LogSince(int mark) { lock (Log) return Log.Skip(mark).ToArray(); }
        public int LogMark { get { lock (Log) return Log.Count; } }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
