// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.Notifications_UI (not the
// mod): the outcome of an attempt goes to everybody as a routed call; each side queues the notices and
// shows them one at a time in its notice window (a GameObject with the result, the item's name and
// level, and its icon) for a few seconds.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace kg.ValheimEnchantmentSystem.UI
{
    public static class Notifications_UI
    {
        public class Notification
        {
            public string PlayerName, ItemPrefab;
            public int Type, PrevLevel, Level;
        }

        const string Rpc = "VES_EnchantNotification";

        public static GameObject UI;
        public static Text ResultText, ItemNameText;
        public static Image ItemIcon;

        static readonly Queue<Notification> Queued = new Queue<Notification>();
        static float _hideAt;

        internal static void Init(Transform parent)
        {
            UI = new GameObject("VES_Notification");
            UI.transform.SetParent(parent, false);
            ResultText = Child<Text>("result");
            ItemNameText = Child<Text>("name");
            ItemIcon = Child<Image>("icon");
            UI.SetActive(false);
        }

        static T Child<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(UI.transform, false);
            return go.AddComponent<T>();
        }

        internal static void Send(Notification n)
        {
            var pkg = new ZPackage();
            pkg.Write(n.PlayerName ?? "");
            pkg.Write(n.ItemPrefab ?? "");
            pkg.Write(n.Type);
            pkg.Write(n.PrevLevel);
            pkg.Write(n.Level);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        static void Receive(long sender, ZPackage pkg)
        {
            Queued.Enqueue(new Notification
            {
                PlayerName = pkg.ReadString(), ItemPrefab = pkg.ReadString(), Type = pkg.ReadInt(), PrevLevel = pkg.ReadInt(), Level = pkg.ReadInt(),
            });
        }

        // Each frame: a notice shown long enough goes, then the next queued one shows.
        internal static void Tick()
        {
            if (UI.activeSelf && Time.time >= _hideAt) Hide();
            if (!UI.activeSelf && Queued.Count > 0) ShowNotification(Queued.Dequeue());
        }

        static void ShowNotification(Notification n)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(n.ItemPrefab) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : n.ItemPrefab;
            ResultText.text = Localization.instance.Localize(n.Type == 0 ? "$enchantment_success" : n.Type == 1 ? "$enchantment_fail_down" : "$enchantment_fail_broke");
            ItemNameText.text = n.PlayerName + ": <color=#FFB13B>" + name + "</color> +" + n.PrevLevel + " → +" + n.Level;
            ItemIcon.sprite = drop != null ? drop.m_itemData.GetIcon() : null;
            _hideAt = Time.time + 4f;
            UI.SetActive(true);
        }

        public static void Hide() => UI.SetActive(false);

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class RegisterRpc
        {
            static void Postfix(ZRoutedRpc ___m_routedRpc) => ___m_routedRpc.Register<ZPackage>(Rpc, Receive);
        }
    }
}
