using System;
using System.Reflection;
using HarmonyLib;

namespace LanlaNia.Core;

//  The game's cheat marker on items and the profile's bypass flag, both read by reflection
//  so that builds without them still work: an item counts as cheated only when the marker
//  exists, is set, and checks are not bypassed.
public static class Compat
{
	private static AccessTools.FieldRef<ItemDrop.ItemData, bool> _cheated;

	private static bool _cheatedProbed;

	public static bool Cheated(ItemDrop.ItemData item)
	{
		// Probed once; if the field is missing the answer stays false for the whole session.
		if (!_cheatedProbed)
		{
			_cheatedProbed = true;
			try
			{
				if (AccessTools.Field(typeof(ItemDrop.ItemData), "m_cheated") != null)
				{
					_cheated = AccessTools.FieldRefAccess<ItemDrop.ItemData, bool>("m_cheated");
				}
			}
			catch
			{
				_cheated = null;
			}
		}
		// The bypass is read last, so it is only looked up once an item is actually marked.
		return _cheated != null && item != null && _cheated(item) && !BypassCheatChecks;
	}

	private static bool _bypassProbed;

	private static Func<bool> _bypass;

	public static bool BypassCheatChecks
	{
		get
		{
			if (!_bypassProbed)
			{
				_bypassProbed = true;
				try
				{
					PropertyInfo p = AccessTools.Property(typeof(PlayerProfile), "s_bypassCheatChecks");
					FieldInfo f = AccessTools.Field(typeof(PlayerProfile), "s_bypassCheatChecks");
					// A static property getter is preferred; a static bool field is used only when
					// no such property exists.
					if (p != null && p.GetGetMethod(true) != null && p.GetGetMethod(true).IsStatic)
					{
						_bypass = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), p.GetGetMethod(true));
					}
					else if (f != null && f.IsStatic && f.FieldType == typeof(bool))
					{
						_bypass = () => (bool)f.GetValue(null);
					}
				}
				catch
				{
					_bypass = null;
				}
			}
			return _bypass != null && _bypass();
		}
	}
}
