// The host example: stands in for the mod loader's start and the game's main loop (not the loader,
// not the game). It sets the loader's paths under a folder (first argument, default "game" beside
// the host), registers and creates the plug-in as the loader does, starts the game's main menu
// (or, with --world, enters a world), runs frames, writes the log to standard output and hands
// each line typed on standard input to the game's console. --frames N stops after N frames;
// otherwise it runs until standard input ends. --mods a,b loads those mod stand-ins (stubs/Mods/,
// by their dll's name) before the plug-in, as the loader loads the plug-ins it finds. --dump file
// writes the compatibility self-check's table (VanillaCheck.Dump) to that file when the run ends.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Boot
    {
        // What the loader does: its paths, each plug-in registered under its GUID, then added to
        // the manager object so that its Awake runs; the other mods first, then this plug-in.
        public static LanlaNia.Plugin Start(string root, params string[] mods)
        {
            BepInEx.Paths.Set(root);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string mod in mods)
                foreach (Type t in LoadMod(mod).GetTypes().Where(t => t.IsSubclassOf(typeof(BepInEx.BaseUnityPlugin)) && t.IsDefined(typeof(BepInEx.BepInPlugin), false)).OrderBy(t => t.FullName))
                {
                    Chainloader.Register(t);
                    manager.AddComponent(t);
                }
            Chainloader.Register(typeof(LanlaNia.Plugin));
            return manager.AddComponent<LanlaNia.Plugin>();
        }

        // A mod stand-in's assembly by its dll's name, any case, from beside the host.
        static Assembly LoadMod(string name)
        {
            string file = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            if (file == null) throw new ArgumentException("no mod stand-in named " + name);
            return Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(file)));
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Frames.Tick();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Path.Combine(AppContext.BaseDirectory, "game");
            bool world = false;
            int frames = -1;
            string[] mods = Array.Empty<string>();
            string dump = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--world") world = true;
                else if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (args[i] == "--mods" && i + 1 < args.Length) mods = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries);
                else if (args[i] == "--dump" && i + 1 < args.Length) dump = Path.GetFullPath(args[++i]);
                else root = Path.GetFullPath(args[i]);
            }
            BepInEx.Logging.Logger.Listeners.Add(BepInEx.Logging.Logger.Console);
            System.Console.WriteLine("[Host] loader paths under " + root);
            Boot.Start(root, mods);
            FejdStartup.CreateMainMenu();
            Boot.Run(1);
            if (world) FejdStartup.StartWorld();

            var lines = new ConcurrentQueue<string>();
            bool ended = false;
            new Thread(() => { string l; while ((l = System.Console.In.ReadLine()) != null) lines.Enqueue(l); ended = true; }) { IsBackground = true }.Start();
            for (int n = 1; frames < 0 || n <= frames; n++)
            {
                while (lines.TryDequeue(out string line))
                {
                    System.Console.WriteLine("[Host] console> " + line);
                    string before = global::Console.instance.m_output.text;
                    global::Console.instance.RunLine(line);
                    Frames.Tick();
                    foreach (string shown in Added(before, global::Console.instance.m_output.text))
                        System.Console.WriteLine("[Host] console: " + shown);
                }
                Frames.Tick();
                if (n % 60 == 0) System.Console.WriteLine("[Host] frame " + Time.frameCount + (world ? " in the world" : " on the main menu"));
                if (ended && lines.IsEmpty && frames < 0) break;
                Thread.Sleep(16);
            }
            if (dump != null) File.WriteAllText(dump, LanlaNia.Core.VanillaCheck.Dump());
            return 0;
        }

        // The lines the console's output gained: what follows the longest tail of the old text
        // that the new text starts with (the output keeps only its last lines).
        static string[] Added(string before, string after)
        {
            string[] a = before.TrimEnd('\n').Split('\n'), b = after.TrimEnd('\n').Split('\n');
            for (int skip = 0; skip < a.Length; skip++)
            {
                int n = a.Length - skip;
                if (n > b.Length) continue;
                bool same = true;
                for (int i = 0; i < n && same; i++) same = a[skip + i] == b[i];
                if (same) return b[n..];
            }
            return b;
        }
    }
}
