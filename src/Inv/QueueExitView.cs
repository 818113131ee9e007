/*
 * Stops the inventory from closing while the craft queue has entries, and asks the player instead.
 * A Harmony prefix on InventoryGui.Hide calls Request; returning false skips the original Hide,
 * and setting _want makes Tick show the dialog on the following frames. Confirm clears the queue
 * and calls Hide again with Allow set, so the prefix lets that one call through. Cancel only drops
 * _want, which leaves the inventory open.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using Ui = LanlaNia.Components.Ui;
using Dialog = LanlaNia.Components.Dialog;
using SwitchBox = LanlaNia.Components.SwitchBox;
using GoldButton = LanlaNia.Components.GoldButton;

namespace LanlaNia.Inv
{
  /// <summary>Asks before the inventory closes while the craft queue holds anything.
  /// Allow lets a confirmed close through.</summary>
  public sealed class QueueExitView
  {
    private const float W = 500f;
    private const float H = 260f;

    /// <summary>
    /// True only for the duration of Confirm's own Hide call. The finally block resets it even if
    /// Hide throws.
    /// </summary>
    public static bool Allow;

    private readonly Dialog _dlg;
    private readonly TextMeshProUGUI _body;
    private readonly TextMeshProUGUI _askLabel;
    private readonly SwitchBox _ask;
    private readonly GoldButton _reset;
    private bool _want;
    private string _lang;

    public bool Shown => _dlg.Shown;

    /// <summary>
    /// -1 forces the body text to be written on the first shown frame.
    /// </summary>
    private int _shownTotal = -1;

    public QueueExitView(Transform parent)
    {
      _dlg = new Dialog(parent, "qexit", W, H, Cancel);
      var body = TextStyle.Body(16f, Palette.Linen);
      _body = Ui.Label(_dlg.Panel, "body", body, 0, Dialog.PadX, _dlg.ContentTop + body.Baseline(1.4f), _dlg.InnerW,
        TextAlignmentOptions.TopLeft);
      _body.textWrappingMode = TextWrappingModes.Normal;
      _body.rectTransform.sizeDelta = new Vector2(_dlg.InnerW, 80f);

      var ay = _dlg.ContentTop + 88f;
      // The switch means "don't ask again", so its value is stored inverted in ConfirmQueueExit.
      _ask = new LanlaNia.Components.SwitchBox(_dlg.Panel, "ask", v => Plugin.ConfirmQueueExit.Value = !v);
      Ui.Place(_ask.Root, 0, 1, Dialog.PadX, -ay, 40, 22);
      var askStyle = TextStyles.SkillName;
      _askLabel = Ui.Label(_dlg.Panel, "askl", askStyle, 0, Dialog.PadX + 40 + 12, ay + (22 - askStyle.Size * 1.3f) * 0.5f + askStyle.Baseline(),
        _dlg.InnerW - 40 - 12, TextAlignmentOptions.TopLeft);
      _reset = new GoldButton(_dlg.Panel, "reset", 200, Confirm);
      _dlg.PadDefault = _reset.Root;
    }

    /// <summary>The Harmony prefix's question: true = go ahead and close.</summary>
    public bool Request()
    {
      if (!Plugin.Active || Allow)
        return true;
      var p = Player.m_localPlayer;
      if (CraftQueue.Items.Count == 0)
        return true;
      // With no live player at a crafting station, the queue is cleared and the close is allowed
      // without asking.
      if (!p || p.IsDead() || !p.GetCurrentCraftingStation())
      {
        CraftQueue.Clear();
        return true;
      }
      // With confirmation turned off, closing clears the queue without a prompt.
      if (!Plugin.ConfirmQueueExit.Value)
      {
        CraftQueue.Clear();
        return true;
      }
      // Blocks this close; the dialog appears on the next Tick.
      _want = true;
      return false;
    }

    private void Cancel()
    {
      _want = false;
    }

    private void Confirm()
    {
      _want = false;
      CraftQueue.Clear();
      Allow = true;
      try
      {
        if (InventoryGui.instance)
          InventoryGui.instance.Hide();
      }
      finally
      {
        Allow = false;
      }
    }

    private void Relocalize()
    {
      _dlg.SetTitle(Loc.QueueExitTitle, Loc.Cancel);
      _askLabel.text = Loc.QueueExitAsk;
      _reset.SetLabel(Loc.QueueExitReset);
      _reset.SetWidth(Ui.Measure(_reset.Text, Loc.QueueExitReset).x + 72f);
      _dlg.LayoutFooter(_reset, 16f);
      // Resetting the cached total makes Tick rewrite the body with the new language's format
      // string.
      _shownTotal = -1;
    }

    public void Tick()
    {
      // Drops the request once the close no longer needs asking about, for example when the queue
      // emptied in the meantime.
      if (_want && (!Plugin.Active || !HudRoot.InventoryOpen || CraftQueue.Items.Count == 0))
        _want = false;
      _dlg.Show(_want);
      _dlg.Tick();
      if (!_dlg.Shown)
        return;
      if (_lang != Loc.Stamp)
      {
        _lang = Loc.Stamp;
        Relocalize();
      }
      var total = CraftQueue.Total();
      if (total != _shownTotal)
      {
        _shownTotal = total;
        _body.text = string.Format(Loc.QueueExitBody, total);
      }
      // Re-syncs the switch from the config each frame, so a change to the setting made elsewhere
      // shows here.
      _ask.Set(!Plugin.ConfirmQueueExit.Value, false);
      _ask.Tick();
    }
  }

  /// <summary>A Harmony prefix on InventoryGui.Hide, so every close path asks the
  /// queue view first.</summary>
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
  public static class QueueExitPatch
  {
    private static bool Prefix()
    {
      // With no queue view registered, every close goes through.
      var q = InventoryGuiPatches.QueueExit;
      return q == null || q.Request();
    }
  }
}
