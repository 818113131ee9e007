using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Inv;

static class UseOnTarget
{
  /// <summary>
  /// Caches keyed by object identity: the label is worked out once per hovered unit, not every
  /// frame.
  /// </summary>
  static GameObject? _last, _nameOf; static string? _name;
  /// <summary>
  /// The component check in Find reruns only when the hovered unit changes.
  /// </summary>
  static GameObject? _checked; static bool _ok;

  public static bool On => Plugin.Active && Plugin.UseOnTarget.Value && !Mods.ZenUse.On;

  /// While the bag is closed, keep the last hovered unit, since vanilla
  /// forgets it once the bag opens; call this each frame.
  public static void Remember(Player p)
  {
    if (!p || InventoryGui.IsVisible()) return;
    var h = p.GetHoverObject();
    if (h != _last) _last = h;
  }
  /// Only when our aim is on.
  public static GameObject? Target(Player p) => On ? Find(p) : null;
  /// Either: so the hint and the use agree, and Feed is folded off when Zen Use takes over.
  public static GameObject? Hinted(Player p)
  {
    if (!On && !(Plugin.Active && Mods.ZenUse.On)) return null;
    return Find(p);
  }
  static GameObject? Find(Player p)
  {
    // With a container open, the hover belongs to it, so no target is offered.
    if (!p || (InventoryGui.instance && InventoryGui.instance.IsContainerOpen())) return null;
    var h = p.GetHoverObject();
    // Once the bag is open the live hover is empty, so the unit remembered before opening stands
    // in.
    if (!h) h = _last;
    if (!h || !h.activeInHierarchy) return null;

    if (h != _checked)
    {
      _checked = h;
      _ok = h.GetComponentInParent<Hoverable>() != null
        && h.GetComponentInParent<Interactable>() != null;
    }
    if (!_ok) return null;
    // Two units of slack over the interact reach, so a unit that drifts just out of range while
    // the bag is open stays usable.
    return Vector3.Distance(h.transform.position, p.transform.position)
      <= p.m_maxInteractDistance + 2 ? h : null;
  }

  /// The unit's label.
  public static string? TargetName(GameObject? h)
  {
    if (!h) return null;
    if (h == _nameOf) return _name;
    _nameOf = h;
    var s = h.GetComponentInParent<Hoverable>()?.GetHoverName();
    _name = string.IsNullOrEmpty(s) ? "" : Localization.instance.Localize(s);
    return _name;
  }

  /// UseItem is vanilla's, everywhere: it repairs a smelter, switches on a fire.
  static readonly System.Action<Humanoid, GameObject?> Animate =
    AccessTools.MethodDelegate<System.Action<Humanoid, GameObject?>>(
      AccessTools.Method(typeof(Humanoid), "DoInteractAnimation"), null, true)!;

  public static bool Try(Player p, ItemDrop.ItemData? item)
  {
    // Returning false here lets the caller go on to its next handler.
    if (item == null) return false; // Feed is next in that case
    var h = Target(p);
    if (!h) return false;
    var n = h.GetComponentInParent<Interactable>();
    var i = (Humanoid)p;
    // True is returned even when the unit refuses the item, so the press is spent on the target
    // and goes no further.
    if (n != null && n.UseItem(i, item)) Animate(i, h);
    return true;
  }

  /// Over several actions in one go.
  public static bool Key() => Plugin.Held(Plugin.UseOnTargetKey.Value);
  /// Holding LT, the drop's own key.
  public static bool Pad()
    => Core.Pad.On && Core.Pad.Held(Core.Pad.Btn.LT);
}
