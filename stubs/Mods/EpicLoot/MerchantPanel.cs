// Stand-in for Epic Loot's EpicLoot.Adventure.MerchantPanel (not the mod): the mod's page in the
// game's store: five panels, of which the first sells the mod's stock of magic items for coins (a
// click on a ware picks it, the panel's button buys it and shows it in the success dialog), and the
// player's coins. Used with the alternative use, the trader shows the mod's temper page instead.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public class MerchantPanel : MonoBehaviour
    {
        public List<MerchantListPanel> Panels = new List<MerchantListPanel>();
        public Text CoinsCount;

        // What the stash sells: an item, its rarity and its price in coins.
        static readonly (string Prefab, ItemRarity Rarity, int Price)[] Stock =
        {
            ("AxeStone", ItemRarity.Rare, 100), ("ShieldWood", ItemRarity.Magic, 60),
        };

        readonly List<BuyListElement> _wares = new List<BuyListElement>();
        static bool _temper;

        // The mod's pages, made with the game's store.
        internal static void AddTo(StoreGui __instance)
        {
            var mp = Parts.Add<MerchantPanel>(__instance.transform, "MerchantPanel", false);
            mp.CoinsCount = Parts.Text(mp.transform, "CoinsCount");
            for (int i = 0; i < 5; i++) mp.Panels.Add(MerchantListPanel.Create(mp.transform, i, i == 0 ? (UnityEngine.Events.UnityAction)mp.Buy : null));
            Parts.Add<TemperPanel>(__instance.transform, "TemperPanel", false);
        }

        // A trader used with the alternative use opens the temper page.
        internal static void BeforeTraderInteract(bool hold, bool alt)
        {
            if (!hold) _temper = alt;
        }

        internal static void AfterStoreShow(StoreGui __instance)
        {
            __instance.transform.Find("MerchantPanel").gameObject.SetActive(!_temper);
            var tp = __instance.transform.Find("TemperPanel").GetComponent<TemperPanel>();
            if (_temper) tp.Show();
            else tp.gameObject.SetActive(false);
        }

        internal static void AfterStoreHide(StoreGui __instance)
        {
            __instance.transform.Find("MerchantPanel").gameObject.SetActive(false);
            __instance.transform.Find("TemperPanel").gameObject.SetActive(false);
        }

        void OnEnable()
        {
            while (_wares.Count < Stock.Length) _wares.Add(BuyListElement.Create(Panels[0].List, _wares.Count, Pick));
            for (int i = 0; i < Stock.Length; i++) _wares[i].Set(Stock[i].Prefab, Stock[i].Rarity, Stock[i].Price);
        }

        void Pick(BuyListElement picked)
        {
            foreach (BuyListElement w in _wares) w.SelectedBackground.SetActive(w == picked);
        }

        static int Coins() => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems("$item_coins") : 0;

        void Update()
        {
            int coins = Coins();
            CoinsCount.text = coins.ToString();
            BuyListElement sel = null;
            foreach (BuyListElement w in _wares)
            {
                w.CanAfford = coins >= w.Price;
                w.CoinsCostText.color = w.CanAfford ? Color.white : Color.grey;
                if (w.SelectedBackground.activeSelf) sel = w;
            }
            Panels[0].MainButton.interactable = sel != null && sel.CanAfford;
        }

        void Buy()
        {
            BuyListElement sel = _wares.Find(w => w.SelectedBackground.activeSelf);
            Player p = Player.m_localPlayer;
            if (sel == null || !p || Coins() < sel.Price) return;
            ItemDrop.ItemData item = sel.Item();
            if (!p.GetInventory().AddItem(item)) return;
            p.GetInventory().RemoveItem("$item_coins", sel.Price);
            Crafting.CraftSuccessDialog.Create(transform).Show(item);
        }
    }
}
