// Stand-in for the game's Terminal (not the game): the base of the console and the chat. Console
// commands are registered by name in the static table `commands` (a ConsoleCommand registers itself
// in its constructor); TryRunCommand splits a typed line into arguments, finds the command by its
// first word, checks it may run (cheat commands need `devcommands`) and runs it. Output lines go to
// the chat buffer (AddString) shown in m_output. The game's own commands built here: help,
// devcommands, debugmode, nocost, fly, ghost, god, spawn, event, stopevent.
using System;
using System.Collections.Generic;
using System.Text;
using GUIFramework;
using TMPro;
using UnityEngine;

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
            => parameterIndex < Length && int.TryParse(this[parameterIndex], out int v) ? v : defaultValue;

        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f)
            => parameterIndex < Length && float.TryParse(this[parameterIndex], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;

        public bool HasArgumentAnywhere(string value, int firstIndexToCheck = 0, bool toLower = true)
        {
            for (int i = firstIndexToCheck; i < Length; i++)
                if ((toLower ? this[i].ToLowerInvariant() : this[i]) == value) return true;
            return false;
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        readonly ConsoleEvent action;
        readonly ConsoleEventFailable actionFailable;
        readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher)
            => this.action = action;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher)
            => actionFailable = action;

        ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null)
            {
                action(args);
                return true;
            }
            return actionFailable(args);
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
            => skipAllowedCheck || ((!IsCheat || m_cheat) && (!OnlyServer || (ZNet.instance && ZNet.instance.IsServer())));
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    static bool s_terminalInitialized;

    public RectTransform m_chatWindow;
    public GuiInputField m_input;
    public TextMeshProUGUI m_output;
    public TMP_Text m_search;
    public int m_maxVisibleBufferLength = 30;

    protected List<string> m_chatBuffer = new List<string>();
    protected int m_scrollHeight;

    protected virtual void Awake()
    {
        m_chatWindow = GuiParts.Rect(transform, "Chat_box");
        m_output = GuiParts.Text(m_chatWindow, "Output");
        m_input = GuiParts.Add<GuiInputField>(m_chatWindow, "Input");
        m_input.textComponent = GuiParts.Text(m_input.transform, "Text");
        m_input.placeholder = GuiParts.Text(m_input.transform, "Placeholder");
        m_search = GuiParts.Text(m_chatWindow, "Search");
        InitTerminal();
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + words[0] + "' is not valid in the current context.");
            return;
        }
        object result = command.RunAction(new ConsoleEventArgs(text, this));
        if (result is bool ok && !ok) AddString("Error executing command. Check parameters and context.\n   " + command.Command + " - " + command.Description);
        else if (result is string error) AddString("Error executing command: " + error);
    }

    protected virtual void InputText()
    {
        string text = m_input.text;
        AddString(text);
        TryRunCommand(text);
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 300) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    protected void UpdateChat()
    {
        var sb = new StringBuilder();
        int first = Mathf.Max(0, m_chatBuffer.Count - m_maxVisibleBufferLength - m_scrollHeight);
        int last = Mathf.Max(0, m_chatBuffer.Count - m_scrollHeight);
        for (int i = first; i < last; i++) sb.Append(m_chatBuffer[i]).Append('\n');
        m_output.text = sb.ToString();
    }

    static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        // Lists every command at once and ignores any page number, unlike the game's help, which
        // splits the list into the pages its description offers.
        new ConsoleCommand("help", "Shows a list of console commands (optional: help 2 for the second page)", args =>
        {
            foreach (ConsoleCommand c in commands.Values)
                if (!c.IsSecret && c.IsValid(args.Context)) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
            args.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
            if (m_cheat && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Cheats);
        });
        new ConsoleCommand("debugmode", "fly mode", args =>
        {
            Player.m_debugMode = !Player.m_debugMode;
            args.Context.AddString("Debugmode " + Player.m_debugMode);
        }, isCheat: true);
        new ConsoleCommand("nocost", "no build cost", args =>
        {
            if (Player.m_localPlayer) args.Context.AddString("No placement cost " + Player.m_localPlayer.ToggleNoPlacementCost());
        }, isCheat: true);
        new ConsoleCommand("fly", "fly mode", args =>
        {
            if (Player.m_localPlayer) args.Context.AddString("Fly " + Player.m_localPlayer.ToggleDebugFly());
        }, isCheat: true);
        new ConsoleCommand("ghost", "", args =>
        {
            if (!Player.m_localPlayer) return;
            Player.m_localPlayer.SetGhostMode(!Player.m_localPlayer.InGhostMode());
            args.Context.AddString("Ghost mode " + Player.m_localPlayer.InGhostMode());
        }, isCheat: true);
        new ConsoleCommand("god", "", args =>
        {
            if (!Player.m_localPlayer) return;
            Player.m_localPlayer.SetGodMode(!Player.m_localPlayer.InGodMode());
            args.Context.AddString("God mode " + Player.m_localPlayer.InGodMode());
        }, isCheat: true);
        new ConsoleCommand("event", "[name] - start event", args =>
        {
            if (args.Length < 2 || !RandEventSystem.instance || !Player.m_localPlayer) return false;
            if (!RandEventSystem.instance.HaveEvent(args[1])) args.Context.AddString("Random event not found:" + args[1]);
            else RandEventSystem.instance.SetRandomEventByName(args[1], Player.m_localPlayer.transform.position);
            return true;
        }, isCheat: true, onlyServer: true);
        new ConsoleCommand("stopevent", "stop current event", args =>
        {
            if (RandEventSystem.instance) RandEventSystem.instance.ResetRandomEvent();
        }, isCheat: true, onlyServer: true);
        new ConsoleCommand("spawn", "[amount] [level] [radius] [p/e/i] - spawn something. (End word with a star (*) to create each object containing that word.) Add a 'p' after to try to pick up the spawned items, adding 'e' will try to use/equip, 'i' will only spawn and pickup if you don't have one in your inventory.",
            (ConsoleEventFailable)Spawn, isCheat: true, optionsFetcher: () => ZNetScene.instance ? new List<string>(ZNetScene.instance.GetPrefabNames()) : new List<string>());
    }

    static object Spawn(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (args.Length <= 1 || !ZNetScene.instance || !player) return false;
        string name = args[1];
        int count = args.TryParameterInt(2, 1);
        int level = args.TryParameterInt(3, 1);
        float radius = args.TryParameterFloat(4, 0.5f);
        bool pickup = args.HasArgumentAnywhere("p", 2);
        bool equip = args.HasArgumentAnywhere("e", 2);
        bool onlyIfMissing = args.HasArgumentAnywhere("i", 2);
        var prefabs = new List<GameObject>();
        if (name.EndsWith("*"))
        {
            string part = name.Substring(0, name.Length - 1).ToLowerInvariant();
            foreach (string n in ZNetScene.instance.GetPrefabNames())
                if (n.ToLowerInvariant().Contains(part)) prefabs.Add(ZNetScene.instance.GetPrefab(n));
        }
        else if (ZNetScene.instance.GetPrefab(name)) prefabs.Add(ZNetScene.instance.GetPrefab(name));
        if (prefabs.Count == 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, "Missing object " + name);
            return true;
        }
        foreach (GameObject prefab in prefabs)
        {
            ItemDrop proto = prefab.GetComponent<ItemDrop>();
            if (onlyIfMissing && proto && player.GetInventory().HaveItem(proto.m_itemData.m_shared.m_name)) continue;
            player.Message(MessageHud.MessageType.TopLeft, "Spawning object " + prefab.name);
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = player.transform.position + player.transform.forward * 2f + Vector3.up + UnityEngine.Random.insideUnitSphere * radius;
                GameObject go = Instantiate(prefab, pos, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop)
                {
                    ItemDrop.OnCreateNew(go, true);
                    if (level > 1) drop.SetQuality(level);
                    if ((pickup || equip || onlyIfMissing) && player.Pickup(go, false, false) && equip)
                        player.UseItem(player.GetInventory(), drop.m_itemData, false);
                }
            }
        }
        return true;
    }
}
