/*
 * Connects server-side policy settings to settings-screen controls by reading and writing the
 * static Policy config values directly. Each option has a getter/setter pair. Slider options also
 * take a formatter that turns the slider's float into label text. Each range slider adds an
 * Enabled check and a hint that depend on Enforced() and on its parent toggle. Integer settings
 * are stored through Mathf.RoundToInt, and ranges through Mathf.Round, so each stored value
 * matches the rounded number its label shows.
 */
using System;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Net;

namespace LanlaNia.Inv
{
	public sealed partial class SettingsView
	{
		[Serializable]
		private sealed partial class ServerOptions
		{
			/// <summary>
			/// Single shared instance; the class holds no fields of its own, so every call goes
			/// straight to Policy.
			/// </summary>
			public static readonly ServerOptions Instance = new ServerOptions();

			/// <summary>
			/// Gives the Need text for the enforce option while Enforced() is false, and null once
			/// it is true.
			/// </summary>
			internal string EnforceHint()
			{
				if (!SettingsView.Enforced())
				{
					return SettingsView.Need(Loc.SrvOptEnforce);
				}
				return null;
			}

			internal bool GetEnforce()
			{
				return Policy.Enforce.Value;
			}

			internal void SetEnforce(bool v)
			{
				Policy.Enforce.Value = v;
			}

			internal string FormatSlots(float v)
			{
				// The slider float is rounded before localizing, e.g. 11.7 gives SlotsCount(12).
				return Loc.SlotsCount(Mathf.RoundToInt(v));
			}

			internal float GetSlots()
			{
				return Policy.CfgSlots.Value;
			}

			internal void SetSlots(float v)
			{
				// Uses the same rounding as FormatSlots, so the stored int equals the number the
				// label showed.
				Policy.CfgSlots.Value = Mathf.RoundToInt(v);
			}

			internal bool GetFromChests()
			{
				return Policy.CfgFromChests.Value;
			}

			internal void SetFromChests(bool v)
			{
				Policy.CfgFromChests.Value = v;
			}

			internal string FormatChestRange(float v)
			{
				return Mathf.RoundToInt(v).ToString() + " " + Loc.M;
			}

			internal float GetChestRange()
			{
				return Policy.CfgChestRange.Value;
			}

			internal void SetChestRange(float v)
			{
				// Mathf.Round keeps the float type but drops the fraction, e.g. 7.6 is stored as
				// 8, matching the "8 " + Loc.M label from FormatChestRange.
				Policy.CfgChestRange.Value = Mathf.Round(v);
			}

			internal bool ChestRangeEnabled()
			{
				// The range slider is usable only when enforcement is on and chest crafting is
				// enabled.
				return SettingsView.Enforced() && Policy.CfgFromChests.Value;
			}

			internal string ChestRangeHint()
			{
				// Enforcement is checked first, so if both conditions fail the enforce hint is
				// shown; SrvOptCraft is named only when enforced but the crafting toggle is off.
				return !SettingsView.Enforced() ? SettingsView.Need(Loc.SrvOptEnforce) : SettingsView.Need(Loc.SrvOptCraft);
			}

			internal bool GetBuildFromChests()
			{
				return Policy.CfgBuildFromChests.Value;
			}

			internal void SetBuildFromChests(bool v)
			{
				Policy.CfgBuildFromChests.Value = v;
			}

			internal string FormatBuildRange(float v)
			{
				return Mathf.RoundToInt(v).ToString() + " " + Loc.M;
			}

			internal float GetBuildRange()
			{
				return Policy.CfgBuildRange.Value;
			}

			internal void SetBuildRange(float v)
			{
				Policy.CfgBuildRange.Value = Mathf.Round(v);
			}

			internal bool BuildRangeEnabled()
			{
				// Follows the chest-range pattern, with CfgBuildFromChests as the parent toggle.
				return SettingsView.Enforced() && Policy.CfgBuildFromChests.Value;
			}

			internal string BuildRangeHint()
			{
				return !SettingsView.Enforced() ? SettingsView.Need(Loc.SrvOptEnforce) : SettingsView.Need(Loc.SrvOptBuild);
			}

			internal bool GetQuickStack()
			{
				return Policy.CfgQuickStack.Value;
			}

			internal void SetQuickStack(bool v)
			{
				Policy.CfgQuickStack.Value = v;
			}

			internal string FormatStackRange(float v)
			{
				return Mathf.RoundToInt(v).ToString() + " " + Loc.M;
			}

			internal float GetStackRange()
			{
				return Policy.CfgStackRange.Value;
			}

			internal void SetStackRange(float v)
			{
				Policy.CfgStackRange.Value = Mathf.Round(v);
			}

			internal bool StackRangeEnabled()
			{
				// Follows the same pattern, gated on CfgQuickStack.
				return SettingsView.Enforced() && Policy.CfgQuickStack.Value;
			}

			internal string StackRangeHint()
			{
				return !SettingsView.Enforced() ? SettingsView.Need(Loc.SrvOptEnforce) : SettingsView.Need(Loc.SrvOptStack);
			}

			internal bool GetShowAll()
			{
				return Policy.CfgShowAll.Value;
			}

			internal void SetShowAll(bool v)
			{
				Policy.CfgShowAll.Value = v;
			}

			internal bool GetAreaPickup()
			{
				return Policy.CfgAreaPickup.Value;
			}

			internal void SetAreaPickup(bool v)
			{
				Policy.CfgAreaPickup.Value = v;
			}

			internal string FormatAreaRange(float v)
			{
				return Mathf.RoundToInt(v).ToString() + " " + Loc.M;
			}

			internal float GetAreaRange()
			{
				return Policy.CfgAreaRange.Value;
			}

			internal void SetAreaRange(float v)
			{
				Policy.CfgAreaRange.Value = Mathf.Round(v);
			}

			internal bool AreaRangeEnabled()
			{
				// Follows the same pattern, gated on CfgAreaPickup.
				return SettingsView.Enforced() && Policy.CfgAreaPickup.Value;
			}

			internal string AreaRangeHint()
			{
				return !SettingsView.Enforced() ? SettingsView.Need(Loc.SrvOptEnforce) : SettingsView.Need(Loc.SrvOptArea);
			}

			internal string FormatQuickSlots(float v)
			{
				// Zero shows Loc.ValueOff instead of a number, e.g. 0.4 rounds to 0 and gives the
				// off text, while 0.6 gives "1".
				if (Mathf.RoundToInt(v) != 0)
				{
					return Mathf.RoundToInt(v).ToString();
				}
				return Loc.ValueOff;
			}

			internal float GetQuickSlots()
			{
				return Policy.CfgQuickSlots.Value;
			}

			internal void SetQuickSlots(float v)
			{
				// Stored as an int, so a slider rounded to 0 saves 0, the value the formatter
				// labels as off.
				Policy.CfgQuickSlots.Value = Mathf.RoundToInt(v);
			}

			internal string FormatActionSlots(float v)
			{
				if (Mathf.RoundToInt(v) != 0)
				{
					return Mathf.RoundToInt(v).ToString();
				}
				return Loc.ValueOff;
			}

			internal float GetActionSlots()
			{
				return Policy.CfgActionSlots.Value;
			}

			internal void SetActionSlots(float v)
			{
				Policy.CfgActionSlots.Value = Mathf.RoundToInt(v);
			}

			/// <summary>
			/// This and the toggles after it write straight to Policy with no Enabled check or
			/// hint.
			/// </summary>
			internal bool GetKeySlots()
			{
				return Policy.CfgKeySlots.Value;
			}

			internal void SetKeySlots(bool v)
			{
				Policy.CfgKeySlots.Value = v;
			}

			internal bool GetWallet()
			{
				return Policy.CfgWallet.Value;
			}

			internal void SetWallet(bool v)
			{
				Policy.CfgWallet.Value = v;
			}

			internal bool GetCoinWeight()
			{
				return Policy.CfgCoinWeight.Value;
			}

			internal void SetCoinWeight(bool v)
			{
				Policy.CfgCoinWeight.Value = v;
			}

			internal bool GetOreDetect()
			{
				return Policy.CfgOreDetect.Value;
			}

			internal void SetOreDetect(bool v)
			{
				Policy.CfgOreDetect.Value = v;
			}
		}
	}
}
