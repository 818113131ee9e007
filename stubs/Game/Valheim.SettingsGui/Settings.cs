// Stand-in for the game's Valheim.SettingsGui.Settings (not the game): the settings window (from
// the pause menu and the main menu). Its panel holds the tab buttons and pages (controls,
// accessibility) and the Ok/Back buttons; Ok and Back (or Escape) close it.
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class Settings : MonoBehaviour
    {
        static GameObject s_prefab;

        // Stand-in only: the window's prefab, shared by the pause menu and the main menu. Like a
        // prefab asset it is active itself and sleeps in an inactive holder, so a clone wakes as
        // soon as it stands under an active parent.
        internal static GameObject Prefab()
        {
            if (s_prefab) return s_prefab;
            s_prefab = GuiParts.Node(GuiParts.Prefab("SettingsPrefab").transform, "Settings");
            s_prefab.AddComponent<Settings>();
            return s_prefab;
        }

        void Awake()
        {
            RectTransform panel = GuiParts.Rect(transform, "Panel");
            TabHandler tabs = GuiParts.Add<TabHandler>(panel, "TabButtons");
            RectTransform content = GuiParts.Rect(panel, "TabContent");
            RectTransform controls = GuiParts.Rect(content, "Controls");
            controls.gameObject.AddComponent<KeyboardMouseSettings>();
            RectTransform access = GuiParts.Rect(content, "Accessibility");
            access.gameObject.AddComponent<AccessibilitySettings>();
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabs.transform, "Controls", null), m_page = controls });
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabs.transform, "Accessibility", null), m_page = access });
            GuiParts.Button(panel, "Ok", OnOk);
            GuiParts.Button(panel, "Back", OnBack);
        }

        void Update()
        {
            if (ZInput.GetKeyDown(KeyCode.Escape)) OnBack();
        }

        public void OnOk() => Destroy(gameObject);

        public void OnBack()
        {
            foreach (AccessibilitySettings a in GetComponentsInChildren<AccessibilitySettings>(true)) a.OnBack();
            Destroy(gameObject);
        }

        void OnDestroy() { }
    }
}
