/*
 * Static helpers that report whether the pause menu or the connection stats panel is shown, detect
 * an Esc-style press, and hide the stats panel, the console window or the menu. Each closer checks
 * the instance and its root first, so calling it with nothing open does nothing.
 */
using UnityEngine;
namespace LanlaNia.Patches
{
    // Probes and closers for the menu, the connection stats panel and the console.
    public static class Overlays
    {
        /// <summary>
        /// Frame in which Esc closed the stats panel; -1 matches no frame. MenuPatches compares it
        /// with Time.frameCount to swallow that press.
        /// </summary>
        public static int EscFrame = -1;

        /// <summary>
        /// Keyboard Escape, gamepad B, or the gamepad menu button while the alt-keys button is not
        /// held.
        /// </summary>
        public static bool EscDown() =>
            ZInput.GetKeyDown(KeyCode.Escape) ||
            ZInput.GetButtonDown("JoyButtonB") ||
            (ZInput.GetButtonDown("JoyMenu") && !ZInput.GetButton("JoyAltKeys"));

        public static bool MenuOpen()
        {
            Menu m = Menu.instance;
            return m && m.m_root && m.m_root.gameObject.activeSelf;
        }

        public static bool StatsOpen()
        {
            ConnectPanel p = ConnectPanel.instance;
            return p && p.m_root && p.m_root.gameObject.activeSelf;
        }

        public static void CloseStats()
        {
            ConnectPanel p = ConnectPanel.instance;
            if (p && p.m_root && p.m_root.gameObject.activeSelf) p.m_root.gameObject.SetActive(false);
        }

        public static void CloseConsole()
        {
            Console c = Console.instance;
            if (c && c.m_chatWindow && c.m_chatWindow.gameObject.activeSelf) c.m_chatWindow.gameObject.SetActive(false);
        }

        public static void CloseMenu()
        {
            // Hide is called only when the menu root is active.
            if (MenuOpen()) Menu.instance.Hide();
        }
    }
}
