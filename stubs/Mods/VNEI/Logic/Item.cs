// Stand-in for VNEI's VNEI.Logic.Item (not the mod): one indexed item or piece, with the recipes that
// make it (result) and use it (ingredient), whether the local player knows it, and its favourite mark.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VNEI.Logic
{
    public class Item
    {
        public string internalName, preLocalizeName, description;
        public GameObject prefab;
        public ItemType itemType;
        public string itemDropType;
        public int maxQuality;
        public bool isFavorite;
        public readonly List<RecipeInfo> result = new List<RecipeInfo>();
        public readonly List<RecipeInfo> ingredient = new List<RecipeInfo>();

        public Item(string internalName, string preLocalizeName, string description, GameObject prefab, ItemType type)
        {
            this.internalName = internalName;
            this.preLocalizeName = preLocalizeName;
            this.description = description;
            this.prefab = prefab;
            itemType = type;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            itemDropType = drop ? drop.m_itemData.m_shared.m_itemType.ToString() : "";
            maxQuality = drop ? drop.m_itemData.m_shared.m_maxQuality : 1;
        }

        public bool IsKnown
        {
            get
            {
                Player p = Player.m_localPlayer;
                return p && (p.IsMaterialKnown(preLocalizeName) || p.IsRecipeKnown(preLocalizeName));
            }
        }

        public Sprite GetIcon()
        {
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop) return drop.m_itemData.GetIcon();
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            return piece ? piece.m_icon : null;
        }

        public string GetTooltip(int quality) => Localization.instance.Localize(description);

        public string GetPrimaryName() => Localization.instance.Localize(preLocalizeName);

        // The mod whose plug-in assembly holds one of the prefab's components; the game's own otherwise.
        public string GetModName()
        {
            if (prefab)
                foreach (Component c in prefab.GetComponents<Component>())
                    foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                        if (info.Instance && info.Instance.GetType().Assembly == c.GetType().Assembly) return info.Metadata.Name;
            return "Valheim";
        }

        public void UpdateFavorite(bool on) => isFavorite = on;

        // The stations of the recipes that make it; "no station" for those made by hand.
        public IEnumerable<Item> GetStations() =>
            result.Select(r => r.Stations.Count > 0 ? r.Stations[0].item : VNEI.Plugin.Instance.noStation).Distinct();
    }
}
