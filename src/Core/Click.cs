using UnityEngine;

namespace LanlaNia.Core;

//  The game's own button click sound.
//
//  The sound is the prefab of the ButtonSfx on InventoryGui's craft tab (or of any ButtonSfx
//  in the scene), instantiated the same way ButtonSfx plays it. Calls within two frames of
//  each other collapse into one play. Lazy: the instance and menu are not built when this
//  class loads.
public static class Click
{
	private static int _frame = -10;

	private static GameObject _sfx;

	public static void Play()
	{
		if (_sfx == null)
		{
			InventoryGui gui = InventoryGui.instance;
			ButtonSfx sfx = gui ? gui.m_tabCraft.GetComponent<ButtonSfx>() : null;
			if (!sfx)
			{
				sfx = Object.FindAnyObjectByType<ButtonSfx>();
			}
			_sfx = sfx ? sfx.m_sfxPrefab : null;
			if (_sfx == null)
			{
				return;
			}
		}
		// Set to -10 at start so the first play always passes. A call one frame after a play is
		// dropped; two frames apart plays again.
		if (Time.frameCount - _frame < 2)
		{
			return;
		}
		_frame = Time.frameCount;
		// The prefab is only instantiated, like ButtonSfx plays it, so the spawned object must
		// play and remove itself.
		Object.Instantiate(_sfx);
	}
}
