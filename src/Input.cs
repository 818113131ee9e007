using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

// Makes the game stop reading the keyboard while a field or dialog of this mod
// has focus. CraftView.Probe bypasses the lockout.
public static class ForeignKeyPatches
{
	public static void Apply(Harmony h)
	{
		var pre = new HarmonyMethod(typeof(ForeignKeyPatches), "Prefix");
		foreach (var m in Targets())
		{
			try
			{
				// A failing patch is logged and skipped so the remaining key queries still get
				// guarded.
				h.Patch(m, prefix: pre);
			}
			catch (Exception ex)
			{
				LanlaNia.Plugin.Log.LogWarning("TalmeVik UI: key guard skipped " + m.Name + ": " + ex.Message);
			}
		}
	}

	static IEnumerable<System.Reflection.MethodBase> Targets()
	{
		// Looked up by name so a missing legacy input module yields no targets instead of failing
		// to load.
		var input = TypeLookup.Find("UnityEngine.Input");
		if (input == null)
		{
			yield break;
		}
		string[] names = { "GetKey", "GetKeyDown", "GetKeyUp" };
		for (var i = 0; i < names.Length; i++)
		{
			// Each overload on its own: one missing overload must not drop the rest.
			var kc = AccessTools.Method(input, names[i], new[] { typeof(KeyCode) });
			if (kc != null)
			{
				yield return kc;
			}
			var str = AccessTools.Method(input, names[i], new[] { typeof(string) });
			if (str != null)
			{
				yield return str;
			}
		}
		// KeyboardShortcut's own key queries.
		var sc = typeof(KeyboardShortcut);
		string[] kn = { "IsDown", "IsPressed", "IsUp" };
		for (var i = 0; i < kn.Length; i++)
		{
			var m = AccessTools.Method(sc, kn[i]);
			if (m != null)
			{
				yield return m;
			}
		}
	}

	static bool Prefix(ref bool __result)
	{
		// Probe lets this mod read keys itself while the game is locked out.
		if (!TypingPatches.Any || LanlaNia.Inv.CraftView.Probe)
		{
			return true;
		}
		// Reports the key as not pressed and skips the real query.
		__result = false;
		return false;
	}
}
// The game's own typing consumers (chat, text input) test these.
[HarmonyPatch]
public static class FocusPatches
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(Chat), "HasFocus")]
	static void ChatFocus(ref bool __result)
	{
		// Only turns false into true, so real chat or text focus is never cleared.
		if (!__result && TypingPatches.Any)
		{
			__result = true;
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(TextInput), "IsVisible")]
	static void TextVisible(ref bool __result)
	{
		if (!__result && TypingPatches.Any)
		{
			__result = true;
		}
	}
}

[HarmonyPatch(typeof(ZInput))]
public static class TypingPatches
{
	static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
		AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetButtonDown))]
	static bool ButtonDown(ref bool __result)
	{
		return Pass(ref __result);
	}

	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetButton))]
	static bool Button(ref bool __result)
	{
		return Pass(ref __result);
	}

	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetButtonUp))]
	static bool ButtonUp(ref bool __result)
	{
		return Pass(ref __result);
	}

	// ZInput's own key queries.
	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetKeyDown))]
	static bool KeyDown(ref bool __result)
	{
		return Pass(ref __result);
	}

	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetKey))]
	static bool Key(ref bool __result)
	{
		return Pass(ref __result);
	}

	[HarmonyPrefix]
	[HarmonyPatch(nameof(ZInput.GetKeyUp))]
	static bool KeyUp(ref bool __result)
	{
		return Pass(ref __result);
	}

	public static bool Any
	{
		get
		{
			// True while any field types, a key is being captured, or a dialog of this mod is
			// open; every guard here keys off this.
			return LanlaNia.Inv.CraftView.Typing || LanlaNia.Hud.BuildMenuView.Typing || LanlaNia.Map.MapView.Typing
				|| LanlaNia.Inv.SettingsView.Capturing || LanlaNia.Inv.SmelterView.IsOpen
				|| LanlaNia.Hud.NoticeModal.Open || LanlaNia.Hud.PopupView.Open
				|| LanlaNia.Hud.ModsView.Open || LanlaNia.Hud.VneiView.Open
				|| LanlaNia.Hud.HudEditor.Open || LanlaNia.Inv.TextInputView.Typing;
		}
	}

	// Clears the button states ZInput.Update has just polled while a field or
	// dialog of this mod has focus, so held keys do not reach the game.
	// Mouse buttons stay; gamepad buttons stay while the pad drives this mod
	// and no field is typing.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(ZInput), "Update")]
	static void MuteButtons()
	{
		// ZInput.instance can be null before the game creates it.
		if (!Any || ZInput.instance == null)
		{
			return;
		}
		var bs = Buttons(ZInput.instance);
		if (bs == null)
		{
			return;
		}
		// Gamepad buttons pass only while the pad is on and no text field or key capture is
		// active, since those need the keystrokes.
		var ours = Pad.On
			&& !LanlaNia.Inv.CraftView.Typing && !LanlaNia.Hud.BuildMenuView.Typing && !LanlaNia.Map.MapView.Typing
			&& !LanlaNia.Inv.SettingsView.Capturing && !LanlaNia.Hud.PopupView.Typing;
		foreach (var kv in bs)
		{
			// Key names are compared by prefix, so any button named from Mouse is never reset.
			if (kv.Key.StartsWith("Mouse", StringComparison.Ordinal))
			{
				continue;
			}
			if (ours && kv.Key.StartsWith("Joy", StringComparison.Ordinal))
			{
				continue;
			}
			// Resetting after Update means this frame's polled state reads as idle to every later
			// query.
			kv.Value.ResetState();
		}
	}

	// Keeps the player controller from taking input while a menu of this mod
	// has focus.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlayerController), "TakeInput")]
	static void ControllerTakeInput(ref bool __result)
	{
		// Only forces false, so the controller's own refusal to take input is left as is.
		if (__result && Any)
		{
			__result = false;
		}
	}

	static bool Pass(ref bool result)
	{
		// Same rule as the Input prefix: pass through when nothing has focus or while Probe is
		// set.
		if (!Any || LanlaNia.Inv.CraftView.Probe)
		{
			return true;
		}
		result = false;
		return false;
	}
}
