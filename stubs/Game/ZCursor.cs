// Stand-in for the game's ZCursor (not the game): the game's cursor state (lock mode, and the
// engine's Cursor.visible).
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }

    public static void Show() => Cursor.visible = true;
}
