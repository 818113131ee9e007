// Stand-in for Epic Loot's EpicLoot_UnityLib.EnchantingTableUIPanelBase (not the mod): the panel on
// each page of the enchanting window: its list of usable items, its cost list and its main button,
// which runs the page's operation after a short spin-up.
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public abstract class EnchantingTableUIPanelBase : MonoBehaviour
    {
        const float SpinUp = 0.8f;

        // What each page's operation costs: one coal.
        const string CostItem = "$item_coal";
        const int CostAmount = 1;

        public Button MainButton;
        public MultiSelectItemList AvailableItems;
        public MultiSelectItemList CostList;
        public Text CostLabel;
        protected bool _inProgress;
        protected float _countdown;

        // Makes the page's children, once, when the window is created.
        internal void Build()
        {
            AvailableItems = MultiSelectItemList.Create(transform, "AvailableItems", false);
            AvailableItems.SelectionChanged = Refresh;
            CostLabel = EpicLoot.Parts.Text(transform, "CostLabel", Localization.instance.Localize("$mod_epicloot_cost"));
            CostList = MultiSelectItemList.Create(transform, "CostList", true);
            MainButton = EpicLoot.Parts.Button(transform, "MainButton", Localization.instance.Localize(ActionLabel), OnMainButton);
            BuildMore();
        }

        protected virtual void BuildMore() { }

        protected abstract string ActionLabel { get; }

        // The items this page may work on, from what the table may use.
        protected abstract bool Usable(ItemDrop.ItemData item);

        protected abstract void DoMainAction(ItemDrop.ItemData item);

        protected virtual void OnEnable()
        {
            if (AvailableItems) RefreshItems();
        }

        internal void RefreshItems()
        {
            var items = InventoryManagement.GetItems().FindAll(Usable);
            AvailableItems.SetItems(items);
            Refresh();
        }

        // The cost list and the main button follow the selection.
        protected void Refresh()
        {
            ItemDrop.ItemData sel = AvailableItems.Selected;
            var cost = new System.Collections.Generic.List<ItemDrop.ItemData>();
            bool afford = false;
            if (sel != null)
            {
                GameObject prefab = FindPrefab(CostItem);
                if (prefab)
                {
                    ItemDrop.ItemData c = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    c.m_stack = CostAmount;
                    cost.Add(c);
                }
                afford = InventoryManagement.Count(CostItem) >= CostAmount;
            }
            CostList.SetItems(cost);
            MainButton.interactable = sel != null && afford && !_inProgress;
        }

        static GameObject FindPrefab(string name)
        {
            if (!ObjectDB.instance) return null;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop d = go ? go.GetComponent<ItemDrop>() : null;
                if (d && d.m_itemData.m_shared.m_name == name) return go;
            }
            return null;
        }

        void OnMainButton()
        {
            if (_inProgress || AvailableItems.Selected == null) return;
            _inProgress = true;
            _countdown = SpinUp;
            MainButton.interactable = false;
        }

        protected virtual void Update()
        {
            if (!_inProgress) return;
            _countdown -= Time.deltaTime;
            if (_countdown > 0f) return;
            _inProgress = false;
            ItemDrop.ItemData item = AvailableItems.Selected;
            if (item != null && InventoryManagement.Take(CostItem, CostAmount) >= CostAmount)
                DoMainAction(item);
            RefreshItems();
        }
    }
}
