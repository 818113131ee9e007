// Stand-in for the game's Valheim.UI.RadialData (not the game): the radial menu's element prefabs.
using UnityEngine;

namespace Valheim.UI
{
    public class RadialData : ScriptableObject
    {
        static RadialData s_so;

        public GroupElement GroupElement;
        public EmptyElement EmptyElement;
        public ItemElement ItemElement;

        public static RadialData SO => s_so ? s_so : (s_so = new RadialData
        {
            GroupElement = Prefab<GroupElement>("GroupElement"),
            EmptyElement = Prefab<EmptyElement>("EmptyElement"),
            ItemElement = Prefab<ItemElement>("ItemElement"),
        });

        static T Prefab<T>(string name) where T : RadialMenuElement
        {
            T element = GuiParts.Prefab(name).AddComponent<T>();
            element.Build();
            return element;
        }
    }
}
