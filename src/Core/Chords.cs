using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using Splatform;

namespace LanlaNia.Core;

//  Chords against the game's own bindings.
//
//  While one of our live shortcuts has its modifiers held, or any plugin's shortcut with an
//  Alt or Ctrl modifier is fully held, every game button bound to that shortcut's main key
//  answers false to ZInput's button queries, so the chord does not also fire the game's action.
//  A key pressed under one of our chords stays blocked until ZInput no longer reports it.
[HarmonyPatch(typeof(ZInput))]
public static class Chords
{
	/// <summary>
	/// Kinds of our own shortcuts; Claim decides from the kind whether a shortcut is live. KAlways
	/// is never tested by name and falls to the default, so it is always live.
	/// </summary>
	private const int KQuick = 0, KAction = 1, KToggle = 2, KAlways = 3, KChest = 4, KTrash = 5, KSearch = 6, KSort = 7;

	public static ConfigFile Cfg;

	private static readonly KeyCode[] Mods = { KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl };

	/// <summary>
	/// ZInput's private button table, keyed by button name; Names matches each entry's action path
	/// against a key's path.
	/// </summary>
	private static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
		AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

	/// <summary>
	/// Null when ZInput has no KeyCodeToPath(KeyCode, bool); Names then finds no buttons and
	/// nothing is blocked by name.
	/// </summary>
	private static readonly Func<KeyCode, bool, string> ToPath = Bind();

	//  Every keyboard-shortcut setting of this plugin and every other loaded plugin, rebuilt
	//  when the total number of settings changes.
	private static readonly List<ConfigEntry<KeyboardShortcut>> Entries = new List<ConfigEntry<KeyboardShortcut>>(48);

	private static AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> BindKeys()
	{
		try
		{
			// Read the shortcut's full key array directly when that private field exists; any
			// lookup failure leaves AllKeys null and Keys falls back to MainKey plus Modifiers.
			FieldInfo f = AccessTools.Field(typeof(KeyboardShortcut), "_allKeys");
			return f != null && f.FieldType == typeof(KeyCode[])
				? AccessTools.StructFieldRefAccess<KeyboardShortcut, KeyCode[]>(f) : null;
		}
		catch
		{
			return null;
		}
	}

	private static readonly AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> AllKeys = BindKeys();

	public static KeyCode[] Keys(KeyboardShortcut k)
	{
		if (AllKeys == null)
		{
			List<KeyCode> keys = new List<KeyCode>(4) { k.MainKey };
			keys.AddRange(k.Modifiers);
			return keys.ToArray();
		}
		// Either way the main key comes first, so callers treat index 0 as the main key and the
		// rest as modifiers.
		return AllKeys(ref k) ?? NoKeys;
	}

	private static Func<KeyCode, bool, string> Bind()
	{
		MethodInfo getter = AccessTools.Method(typeof(ZInput), nameof(ZInput.KeyCodeToPath),
			new[] { typeof(KeyCode), typeof(bool) });
		return getter == null ? null : AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(getter);
	}

	private static readonly List<KeyCode> Taken = new List<KeyCode>(8);

	private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.Ordinal);

	private static readonly Dictionary<KeyCode, string[]> ByKey = new Dictionary<KeyCode, string[]>(16);

	private static readonly List<string> Tmp = new List<string>(4);

	private static readonly KeyCode[] NoKeys = new KeyCode[0];

	private static readonly List<KeyCode> Latched = new List<KeyCode>(4);

	/// <summary>
	/// Starts at uint.MaxValue so the first query in any input frame runs Refresh.
	/// </summary>
	private static uint _frame = uint.MaxValue;

	private static bool _held;

	/// <summary>
	/// -1 forces the first Collect to rebuild, since any real total is zero or more.
	/// </summary>
	private static int _count = -1;

	private static bool _dirty = true;

	private struct Spec
	{
		public int Kind;

		public int Index;

		public KeyCode Main;

		public KeyCode[] Mods;
	}

	private static Spec[] _specs;

	/// <summary>
	/// Set after the first Build so each setting gets only one SettingChanged handler, however
	/// often Build runs again.
	/// </summary>
	private static bool _hooked;

	//  Re-read the shortcut settings of every plugin when their total count has changed.
	private static void Collect()
	{
		int total = Cfg != null ? Cfg.Count : 0;
		foreach (PluginInfo p in Chainloader.PluginInfos.Values)
		{
			ConfigFile c = ConfigOf(p);
			if (c != null && c != Cfg)
			{
				total += c.Count;
			}
		}
		// Only the total entry count is compared, so a plugin that swaps one shortcut setting for
		// another of equal count is not noticed until the count changes.
		if (_count == total)
		{
			return;
		}
		_count = total;
		Entries.Clear();
		if (Cfg != null)
		{
			Add(Cfg);
		}
		foreach (PluginInfo p in Chainloader.PluginInfos.Values)
		{
			ConfigFile c = ConfigOf(p);
			if (c != null && c != Cfg)
			{
				Add(c);
			}
		}
	}

	//  A plugin's configuration, or null when it has no instance yet.
	private static ConfigFile ConfigOf(PluginInfo pi)
	{
		try
		{
			return pi.Instance != null ? pi.Instance.Config : null;
		}
		catch
		{
			return null;
		}
	}

	private static void Add(ConfigFile cfg)
	{
		try
		{
			foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
			{
				ConfigEntry<KeyboardShortcut> e = kv.Value as ConfigEntry<KeyboardShortcut>;
				if (e != null)
				{
					Entries.Add(e);
				}
			}
		}
		catch
		{
		}
	}

	//  Once per input frame: settle which keys are taken by a held Alt or Ctrl chord and which
	//  game buttons are blocked.
	private static void Refresh()
	{
		_frame = InputState.updateCount;
		Taken.Clear();
		Blocked.Clear();
		// Latched keys are released before Claim runs, so a key still down stays latched and one
		// that has gone fully up stops blocking this frame.
		Release();

		Claim();
		for (int i = 0; i < Latched.Count; i++)
		{
			KeyCode key = Latched[i];
			// Latched keys stay blocked even after their modifiers are let go, so releasing Alt
			// before the main key does not leak the main key to the game.
			string[] names = Names(key);
			for (int j = 0; j < names.Length; j++)
			{
				Blocked.Add(names[j]);
			}
		}

		bool held = false;
		// Claim runs before this check, so our shortcuts without Alt or Ctrl still block while no
		// such modifier is held.
		for (int i = 0; i < Mods.Length && !held; i++)
		{
			held = ZInput.GetKey(Mods[i], false);
		}
		if (!held)
		{
			_held = false;
			return;
		}
		if (!_held)
		{
			_held = true;
			//  A new hold clears the name cache and re-reads the shortcut settings.
			ByKey.Clear();
			Collect();
		}

		for (int i = 0; i < Entries.Count; i++)
		{
			KeyboardShortcut s = Entries[i].Value;
			if (s.MainKey == KeyCode.None)
			{
				continue;
			}
			bool ours = false, held2 = true;
			KeyCode[] keys = Keys(s);
			// j starts at 1 to skip the main key. A shortcut with no modifiers, or only Shift-like
			// ones, leaves ours false and is skipped.
			for (int j = 1; j < keys.Length; j++)
			{
				KeyCode m = keys[j];
				if (Array.IndexOf(Mods, m) >= 0)
				{
					ours = true;
				}
				if (!ZInput.GetKey(m, false))
				{
					held2 = false;
					break;
				}
			}
			// Taken holds each main key once; a second shortcut on the same key adds nothing.
			if (!ours || !held2 || Taken.Contains(s.MainKey))
			{
				continue;
			}
			Taken.Add(s.MainKey);
			string[] names = Names(s.MainKey);
			for (int j = 0; j < names.Length; j++)
			{
				Blocked.Add(names[j]);
			}
		}
	}

	//  Forget a latched key once ZInput reports it neither held, pressed nor released.
	private static void Release()
	{
		for (int i = Latched.Count - 1; i >= 0; i--)
		{
			KeyCode k = Latched[i];
			if (!ZInput.GetKey(k, false) && !ZInput.GetKeyDown(k, false) && !ZInput.GetKeyUp(k, false))
			{
				Latched.RemoveAt(i);
			}
		}
	}

	//  Rebuild the list of our own shortcuts; a changed setting marks it for rebuilding.
	private static void Build()
	{
		List<Spec> list = new List<Spec>(32);
		for (int i = 0; i < Plugin.QuickKeys.Length; i++)
		{
			Add(list, Plugin.QuickKeys[i], KQuick, i);
		}
		for (int i = 0; i < Plugin.ActionKeys.Length; i++)
		{
			Add(list, Plugin.ActionKeys[i], KAction, i);
		}
		Add(list, Plugin.ToggleQuickSlots, KToggle, 0);
		for (int i = 0; i < Plugin.StackKeys.Length; i++)
		{
			Add(list, Plugin.StackKeys[i], KAlways, 0);
		}
		for (int i = 0; i < Plugin.ChestKeys.Length; i++)
		{
			Add(list, Plugin.ChestKeys[i], KChest, 0);
		}
		for (int i = 0; i < Plugin.SortKeys.Length; i++)
		{
			Add(list, Plugin.SortKeys[i], KSort, 0);
			// ChestSortKeys is indexed with SortKeys' length, so it must be at least as long.
			Add(list, Plugin.ChestSortKeys[i], KChest, 0);
		}
		Add(list, Plugin.TrashKey, KTrash, 0);
		Add(list, Plugin.SearchKey, KSearch, 0);
		Add(list, Prefs.SettingsKey, KAlways, 0);
		Add(list, Plugin.ModsKey, KAlways, 0);
		_specs = list.ToArray();
		_dirty = false;
		_hooked = true;
	}

	private static void Add(List<Spec> list, ConfigEntry<KeyboardShortcut> e, int kind, int index)
	{
		if (e == null)
		{
			return;
		}
		if (!_hooked)
		{
			e.SettingChanged += (_, __) => _dirty = true;
		}
		KeyboardShortcut s = e.Value;
		if (s.MainKey == KeyCode.None)
		{
			return;
		}
		list.Add(new Spec { Kind = kind, Index = index, Main = s.MainKey, Mods = new List<KeyCode>(s.Modifiers).ToArray() });
	}

	//  Block the game buttons of every one of our shortcuts that is live right now and whose
	//  modifiers are held; a shortcut without modifiers yields while Alt is held. A main key
	//  pressed under it is latched until released.
	private static void Claim()
	{
		Player p = Player.m_localPlayer;
		if (p == null)
		{
			return;
		}
		if (_dirty || _specs == null)
		{
			Build();
		}
		Inventory inv = p.GetInventory();
		bool shown = Inv.Slots.Draw(inv);
		// A hidden bar reports zero slots, so every quick and action shortcut is not live.
		int qq = shown ? Inv.Slots.QuickCount : 0, aq = shown ? Inv.Slots.ActionCount : 0;
		bool open = Hud.HudRoot.InventoryOpen;
		InventoryGui igui = InventoryGui.instance;
		bool chest = open && igui != null && igui.IsContainerOpen();
		bool bin = open && Plugin.Trash.Value;
		bool build = open || global::Hud.IsPieceSelectionVisible();

		// A modifier-free shortcut gives way while Alt is held, so Alt plus that key reaches the
		// game or another chord.
		bool game = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
		for (int i = 0; i < _specs.Length; i++)
		{
			Spec s = _specs[i];
			bool live;
			switch (s.Kind)
			{
				case KQuick:
					live = s.Index < qq && Inv.Slots.QuickItem(inv, s.Index) != null;
					break;
				case KAction:
					live = s.Index < aq && Inv.Slots.ActionItem(inv, s.Index) != null;
					break;
				case KToggle:
					live = shown;
					break;
				case KChest:
					live = chest;
					break;
				case KSort:
					live = open;
					break;
				case KTrash:
					live = bin;
					break;
				case KSearch:
					live = build;
					break;
				default:
					live = true;
					break;
			}
			if (!live || s.Mods.Length == 0 && game)
			{
				continue;
			}
			bool hold = true;
			for (int j = 0; j < s.Mods.Length && hold; j++)
			{
				hold = ZInput.GetKey(s.Mods[j], false);
			}
			if (!hold)
			{
				continue;
			}
			string[] names = Names(s.Main);
			for (int j = 0; j < names.Length; j++)
			{
				Blocked.Add(names[j]);
			}
			// GetKeyDown is checked too, so a key pressed and released within one frame is still
			// latched for that frame.
			if (!Latched.Contains(s.Main) && (ZInput.GetKey(s.Main, false) || ZInput.GetKeyDown(s.Main, false)))
			{
				Latched.Add(s.Main);
			}
		}
	}

	//  Every non-joystick button name bound to the key's input path, cached per key.
	private static string[] Names(KeyCode key)
	{
		if (ByKey.TryGetValue(key, out string[] cached))
		{
			return cached;
		}
		Tmp.Clear();
		ZInput z = ZInput.instance;
		Dictionary<string, ZInput.ButtonDef> buttons = z != null ? Buttons(z) : null;
		string path = null;
		if (buttons != null && ToPath != null)
		{
			try
			{
				path = ToPath(key, false);
			}
			catch
			{
				path = null;
			}
		}
		if (!string.IsNullOrEmpty(path))
		{
			foreach (KeyValuePair<string, ZInput.ButtonDef> kv in buttons)
			{
				// Button names starting with "Joy" are skipped, so gamepad bindings are never
				// blocked.
				if (kv.Key.StartsWith("Joy", StringComparison.Ordinal))
				{
					continue;
				}
				string def;
				try
				{
					def = kv.Value.GetActionPath(true);
				}
				catch
				{
					continue;
				}
				if (def != null && string.Equals(def, path, StringComparison.OrdinalIgnoreCase))
				{
					Tmp.Add(kv.Key);
				}
			}
		}
		// An empty result is cached too, so a key with no bound buttons is not looked up again
		// until the cache clears.
		cached = Tmp.ToArray();
		ByKey[key] = cached;
		return cached;
	}

	//  Whether a fully held shortcut with an Alt or Ctrl modifier has taken the key this frame.
	public static bool Chorded(KeyCode key)
	{
		if (_frame != InputState.updateCount)
		{
			Refresh();
		}
		// _held is false whenever no Alt or Ctrl is down, so Taken from an earlier frame is
		// ignored.
		return _held && Taken.Contains(key);
	}

	private static bool Block(string name)
	{
		if (!Plugin.Active || name == null)
		{
			return false;
		}
		if (_frame != InputState.updateCount)
		{
			Refresh();
		}
		// The Count check skips the hash lookup in the usual case of nothing blocked.
		return Blocked.Count > 0 && Blocked.Contains(name);
	}

	[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButtonDown))]
	private static bool DownPre(string name, ref bool __result)
	{
		// The prefix skips the original and any later prefixes; the postfix below still runs and
		// catches a true result set by other patches.
		if (!Block(name))
		{
			return true;
		}
		__result = false;
		return false;
	}

	/// <summary>
	/// Runs after other postfixes so a true they set is still cleared. It also clears the result
	/// while typing, unless Inv.CraftView.Probe is set.
	/// </summary>
	[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(nameof(ZInput.GetButtonDown))]
	private static void DownPost(string name, ref bool __result)
	{
		if (__result && (Block(name) || (TypingPatches.Any && !Inv.CraftView.Probe)))
		{
			__result = false;
		}
	}

	[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButton))]
	private static bool HeldPre(string name, ref bool __result)
	{
		if (!Block(name))
		{
			return true;
		}
		__result = false;
		return false;
	}

	[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(nameof(ZInput.GetButton))]
	private static void HeldPost(string name, ref bool __result)
	{
		if (__result && (Block(name) || (TypingPatches.Any && !Inv.CraftView.Probe)))
		{
			__result = false;
		}
	}

	//  Release is blocked too.
	[HarmonyPrefix, HarmonyPatch(nameof(ZInput.GetButtonUp))]
	private static bool UpPre(string name, ref bool __result)
	{
		if (!Block(name))
		{
			return true;
		}
		__result = false;
		return false;
	}

	[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(nameof(ZInput.GetButtonUp))]
	private static void UpPost(string name, ref bool __result)
	{
		if (__result && (Block(name) || (TypingPatches.Any && !Inv.CraftView.Probe)))
		{
			__result = false;
		}
	}
}
