// Stand-in for one of the five panels of Epic Loot's merchant page (not the mod): its heading, its
// list of elements, its refresh countdown and its button.
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public class MerchantListPanel
    {
        public Transform Header;
        public RectTransform List;
        public Text RefreshTime;
        public Button MainButton;

        static readonly string[] Headings = { "$mod_epicloot_merchant_secretstash", "$mod_epicloot_merchant_gamble", "$mod_epicloot_merchant_treasuremaps", "$mod_epicloot_merchant_bounties", "$mod_epicloot_merchant_bounties" };

        internal static MerchantListPanel Create(Transform parent, int i, UnityEngine.Events.UnityAction main)
        {
            Transform root = Parts.Node(parent, "Panel" + i).transform;
            var p = new MerchantListPanel
            {
                Header = Parts.Node(root, "Header").transform,
                List = (RectTransform)Parts.Node(root, "List").transform,
                RefreshTime = Parts.Text(root, "RefreshTime"),
                MainButton = Parts.Button(root, "MainButton", Localization.instance.Localize("$mod_epicloot_merchant_buy"), main),
            };
            Parts.Text(p.Header, "Text", Localization.instance.Localize(Headings[i]));
            return p;
        }
    }
}
