/*
 * Replaces the game's save icon with a themed badge that copies the original icon's alpha and
 * floats above other bottom HUD rows. Tick runs each frame: it hides the game's image, takes its
 * alpha, computes a height from Reach over two layers, then Dodge around an optional menu, and
 * eases the badge toward that height.
 */
namespace LanlaNia.Hud;

using Components;
using Core;
using Theme;
using UnityEngine;

public sealed class SaveMark {
	private const float Size = 46f;
	private const float Bottom = 60f;
	private const float Gap = 16f;
	private const float MaxChild = 300f;

	private readonly RectTransform _root;
	private readonly CanvasGroup _group;
	private readonly global::Hud _hud;
	/// <summary>
	/// -1 means unset: the first Tick always writes alpha and snaps the height instead of easing.
	/// </summary>
	private float _alpha = -1f, _lift = -1f;
	private readonly Vector3[] _corners = new Vector3[4];

	public SaveMark(RectTransform parent, global::Hud hud) {
		_hud = hud;
		_root = Ui.BC(parent, "LanlaNia_Save", 0f, Bottom, Size, Size);
		_group = Ui.Group(_root);
		_group.alpha = 0f;

		Ui.Panel(_root, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
		Ui.Icon(_root, "i", Icons.Get("save"), Palette.Gold, 0.5f, 0.5f, 0f, 0f, 26f).preserveAspect = true;
		_root.gameObject.SetActive(false);
	}

	/// <summary>Highest occupied row in a row-chain vertical layer, measured up from the very bottom.</summary>
	private float Reach(RectTransform? layer, float top) {
		// A missing or inactive layer returns top unchanged, so chained calls pass through.
		if (!layer || !layer.gameObject.activeInHierarchy) return top;
		var bottom = ((RectTransform)_root.parent).rect.yMin;
		for (var i = 0; i < layer.childCount; i++)
			if (layer.GetChild(i) is RectTransform row && row.gameObject.activeInHierarchy && row.rect.height > 0f && row.rect.height <= MaxChild) {
				row.GetWorldCorners(_corners);
				// Corner 1 is the top-left; subtracting the parent's yMin turns it into height
				// above the parent's bottom edge.
				var y = _root.parent.InverseTransformPoint(_corners[1]).y - bottom;
				if (y > top) top = y;
			}
		return top;
	}

	private float Dodge(RectTransform menu, float want) {
		var parent = _root.parent;
		var bottom = ((RectTransform)parent).rect.yMin;
		menu.GetWorldCorners(_corners);
		var low = parent.InverseTransformPoint(_corners[0]).y - bottom;
		var high = parent.InverseTransformPoint(_corners[1]).y - bottom;
		// Example: menu spans 40 to 200 and want is 60, so they overlap; below gives 40 - 16 - 46
		// = -22, under the 16 minimum, so the badge goes above at 216.
		if (want >= high || want + Size <= low) return want;
		return low - Gap - Size >= Gap ? low - Gap - Size : high + Gap;
	}

	public void Tick(RectTransform pingA, RectTransform pingB, RectTransform? menu) {
		var icon = _hud.m_saveIconImage;
		var show = _hud.m_saveIcon && _hud.m_saveIcon.activeSelf && icon;
		if (icon && icon.enabled) icon.enabled = false;

		var was = show ? icon.color.a : 0f;
		if (show) {
			var lift = Mathf.Max(Bottom, Reach(pingB, Reach(pingA, 0f)) + Gap);
			if (menu) lift = Dodge(menu, lift);
			// Snaps on first show or when alpha rises from zero, otherwise moves at 600 units per
			// second.
			_lift = _lift < 0f || (was != _alpha && _alpha <= 0f) ? lift : Mathf.MoveTowards(_lift, lift, Time.unscaledDeltaTime * 600f);
			var p = _root.anchoredPosition;
			if (p.y != _lift) _root.anchoredPosition = new Vector2(p.x, _lift);
		} else
			_lift = -1f;

		// Alpha and active state are written only when the alpha changes.
		if (was == _alpha) return;
		_alpha = was;
		_group.alpha = was;
		var visible = was > 0f;
		if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
	}
}
