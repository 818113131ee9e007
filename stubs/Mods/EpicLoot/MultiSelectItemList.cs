// Stand-in for Epic Loot's EpicLoot_UnityLib.MultiSelectItemList (not the mod): a list of items in
// the enchanting window, one element a row under its container; a click on a row selects it (one
// at a time), a read-only list selects nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class MultiSelectItemList : MonoBehaviour
    {
        public Transform ListContainer;
        public bool Multiselect;
        public bool ReadOnly;

        internal Action SelectionChanged;
        readonly List<MultiSelectItemListElement> _elements = new List<MultiSelectItemListElement>();

        internal static MultiSelectItemList Create(Transform parent, string name, bool readOnly)
        {
            var list = EpicLoot.Parts.Add<MultiSelectItemList>(parent, name);
            list.ReadOnly = readOnly;
            list.ListContainer = EpicLoot.Parts.Node(list.transform, "ListContainer").transform;
            return list;
        }

        // The selected item, kept when it is still listed.
        internal ItemDrop.ItemData Selected
        {
            get
            {
                foreach (MultiSelectItemListElement e in _elements)
                    if (e.gameObject.activeSelf && e.Selected) return e.GetItem();
                return null;
            }
        }

        internal void SetItems(List<ItemDrop.ItemData> items)
        {
            ItemDrop.ItemData keep = Selected;
            while (_elements.Count < items.Count) _elements.Add(MultiSelectItemListElement.Create(this));
            for (int i = 0; i < _elements.Count; i++)
            {
                MultiSelectItemListElement e = _elements[i];
                bool on = i < items.Count;
                e.gameObject.SetActive(on);
                e.SetItem(on ? items[i] : null, on && items[i] == keep);
            }
        }

        internal void OnClicked(MultiSelectItemListElement clicked)
        {
            if (ReadOnly) return;
            bool select = !clicked.Selected;
            foreach (MultiSelectItemListElement e in _elements)
                if (e.Selected && (e == clicked || !Multiselect)) e.SetSelected(false);
            if (select) clicked.SetSelected(true);
            SelectionChanged?.Invoke();
        }
    }
}
