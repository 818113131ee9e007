/*
 * After the handshake postfix finds the game's password window visible, Open builds the input
 * dialog, keeps it in _open, and keeps the window's CanvasGroup in _hide. Submit and Cancel clear
 * _open and call Unhide before acting. If Open throws, the window is restored so the game's own
 * stays usable. Shown reads _open.
 */
using HarmonyLib;
using TalmeVik.API;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace LanlaNia.Patches
{ 

// ===========================================================================
// The game's server password window is replaced by an input dialog. Ok hands
// the password to OnPasswordEntered, Cancel logs out. The game's window is
// hidden while the dialog is up so that it is not seen twice, and restored
// when it closes.
[HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
public static class PasswordPatches {

    /// <summary>
    /// OnPasswordEntered is reached by reflection; Submit invokes it with the typed password as its
    /// only argument.
    /// </summary>
    private static readonly MethodInfo Entered = AccessTools.Method(typeof(ZNet), "OnPasswordEntered");

    private static InputDialog _open;
    private static CanvasGroup _hide;

    public static bool Shown { get { return _open != null && _open.IsOpen; } }

    static void Postfix(ZNet __instance, bool needPassword) {
        if (!Plugin.Active || !needPassword || __instance == null || __instance.m_passwordDialog == null) return;
        if (!__instance.m_passwordDialog.gameObject.activeSelf) return;

        try { Open(__instance); }
        catch (Exception e) {
            // Open may already have hidden the game's window before throwing, so it is made
            // visible again for the fallback.
            Unhide();
            Plugin.Log.LogWarning("TalmeVik UI: the server password window failed, the game's own is used: " + e.Message);
        }
    }

    static void Open(ZNet net) {
        var dlg = net.m_passwordDialog;
        var field = dlg.GetComponentInChildren<TMP_InputField>(true);

        // The character limit comes from the game's input field, or 0 when none is found; the
        // validator rejects empty input.
        var d = Dialogs.Input(Title(dlg, field), "", pwd => Submit(net, pwd), () => Cancel(net),
            field != null ? field.characterLimit : 0, v => !string.IsNullOrEmpty(v), Core.Loc.ServerPasswordHint);
        // When no dialog opened, nothing is hidden and the game's window stays in use.
        if (d == null || !d.IsOpen) return;

        Hud.PopupView.Mask(d);
        _open = d;
        _hide = dlg.GetComponent<CanvasGroup>() ?? dlg.gameObject.AddComponent<CanvasGroup>();
        _hide.alpha = 0f; _hide.blocksRaycasts = false; _hide.interactable = false;
        if (field != null) field.DeactivateInputField();
    }

    /// <summary>
    /// The first non-empty text outside the input field becomes the title; failing that, the
    /// localized default is used.
    /// </summary>
    static string Title(RectTransform dlg, TMP_InputField field) {
        foreach (var t in dlg.GetComponentsInChildren<TMP_Text>(true))
            if (field == null || !t.transform.IsChildOf(field.transform))
                if (!string.IsNullOrEmpty(t.text)) return t.text;
        return Localization.instance.Localize("$menu_enterpassword");
    }

    static void Submit(ZNet net, string pwd) {
        // _open is cleared first so Shown is already false when the game handles the password.
        _open = null; Unhide();
        if (net != null && !string.IsNullOrEmpty(pwd)) Entered.Invoke(net, new object[] { pwd });
    }

    static void Cancel(ZNet net) {
        _open = null; Unhide();
        if (net != null && net.m_passwordDialog != null) net.m_passwordDialog.gameObject.SetActive(false);
        if (Game.instance != null) Game.instance.Logout(true, true);
    }

    static void Unhide() {
        if (!_hide) return;
        _hide.alpha = 1f; _hide.blocksRaycasts = true; _hide.interactable = true;
        // Clearing _hide makes any later Unhide a no-op.
        _hide = null;
    }
}
}
