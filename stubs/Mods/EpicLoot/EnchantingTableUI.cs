// Stand-in for Epic Loot's EpicLoot_UnityLib.EnchantingTableUI (not the mod): the enchanting window,
// made once under the game's GUI the first time a table is used: a panel with a tab per operation
// (enchant, augment), each tab's page carrying its panel; it opens on the first tab. Escape or walking away closes it.
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; set; }

        public EnchantingTable SourceTable { get; private set; }

        public GameObject Root;
        public TabHandler TabHandler;
        public GameObject TabScrim;
        public AudioSource Audio;

        const float UseDistance = 5f;

        internal static void Show(EnchantingTable table)
        {
            if (!instance) CreateUI();
            instance.SourceTable = table;
            instance.Root.SetActive(true);
            instance.TabHandler.SetActiveTab(0);
        }

        public static void Hide()
        {
            if (!instance) return;
            instance.Root.SetActive(false);
            instance.SourceTable = null;
        }

        public static bool IsVisible() => instance && instance.Root.activeSelf;

        /// <summary>
        /// The window is put together here from empty nodes in code, with no art or layout, while
        /// Epic Loot instantiates its enchanting window from a prefab in its asset bundle.
        /// </summary>
        static void CreateUI()
        {
            Transform gui = Hud.instance ? Hud.instance.transform.parent : null;
            var go = EpicLoot.Parts.Node(gui, "EnchantingUI");
            var ui = go.AddComponent<EnchantingTableUI>();
            instance = ui;
            ui.Audio = go.AddComponent<AudioSource>();
            ui.Root = EpicLoot.Parts.Node(go.transform, "Panel", false);
            ui.TabHandler = EpicLoot.Parts.Add<TabHandler>(ui.Root.transform, "Tabs");
            ui.TabScrim = EpicLoot.Parts.Node(ui.Root.transform, "TabScrim", false);
            Transform content = EpicLoot.Parts.Node(ui.Root.transform, "Content").transform;
            ui.AddTab<EnchantUI>(content, "EnchantContent", "$mod_epicloot_enchant");
            ui.AddTab<AugmentUI>(content, "AugmentContent", "$mod_epicloot_augment");
        }

        void AddTab<T>(Transform content, string page, string label) where T : EnchantingTableUIPanelBase
        {
            var rt = (RectTransform)EpicLoot.Parts.Node(content, page, false).transform;
            rt.gameObject.AddComponent<T>().Build();
            var button = EpicLoot.Parts.Button(TabHandler.transform, page + "Tab", Localization.instance.Localize(label), null);
            TabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = rt });
        }

        // A tab click plays the window's sound.
        void Start()
        {
            foreach (TabHandler.Tab t in TabHandler.m_tabs)
                t.m_button.onClick.AddListener(Audio.Play);
        }

        void Update()
        {
            if (!Root.activeSelf) return;
            Player p = Player.m_localPlayer;
            if (!p || !SourceTable || Vector3.Distance(p.transform.position, SourceTable.transform.position) > UseDistance
                || ZInput.GetKeyDown(KeyCode.Escape))
                Hide();
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
