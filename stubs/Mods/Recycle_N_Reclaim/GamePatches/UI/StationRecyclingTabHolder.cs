// Stand-in for Recycle_N_Reclaim's StationRecyclingTabHolder (not the mod): its own Reclaim tab, a
// button in the crafting panel's tab bar that is shown at a crafting station and, pressed, reclaims
// every item it can.
using UnityEngine;
using UnityEngine.UI;

namespace Recycle_N_Reclaim.GamePatches.UI
{
    public class StationRecyclingTabHolder
    {
        GameObject _recyclingTabButtonGameObject;

        internal StationRecyclingTabHolder(InventoryGui gui)
        {
            _recyclingTabButtonGameObject = new GameObject("ReclaimTab");
            _recyclingTabButtonGameObject.AddComponent<RectTransform>();
            _recyclingTabButtonGameObject.transform.SetParent(gui.m_tabCraft.transform.parent, false);
            _recyclingTabButtonGameObject.transform.SetSiblingIndex(gui.m_tabUpgrade.transform.GetSiblingIndex() + 1);
            Button button = _recyclingTabButtonGameObject.AddComponent<Button>();
            button.targetGraphic = _recyclingTabButtonGameObject.AddComponent<Image>();
            var label = new GameObject("Text");
            label.AddComponent<RectTransform>();
            label.transform.SetParent(_recyclingTabButtonGameObject.transform, false);
            label.AddComponent<TMPro.TextMeshProUGUI>().text = "Reclaim";
            button.onClick.AddListener(ReclaimAll);
            _recyclingTabButtonGameObject.SetActive(false);
        }

        internal void Show(bool on)
        {
            if (_recyclingTabButtonGameObject.activeSelf != on) _recyclingTabButtonGameObject.SetActive(on);
        }

        static void ReclaimAll()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            foreach (var context in Recycling.Reclaimer.GetRecyclingAnalysisForInventory(player.GetInventory(), player))
                if (context.RecyclingImpediments.Count == 0)
                    Recycling.Reclaimer.DoInventoryChanges(context, player.GetInventory(), player, true);
        }
    }
}
