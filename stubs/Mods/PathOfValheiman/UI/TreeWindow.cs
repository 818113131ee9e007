// Stand-in for Path of Valheiman's PassiveTree.UI.TreeWindow (not the mod): its passive tree window,
// made hidden on the game's HUD once a HUD is up. Ready once the local player's tree is known; the
// first time its root is shown it lays out one node a talent (the costly build).
using System;
using UnityEngine;

namespace PassiveTree.UI
{
    public class TreeWindow : MonoBehaviour
    {
        public static TreeWindow Instance;

        public GameObject root;

        public bool Ready => Progress.Current != null;

        public static bool IsOpen => Instance && Instance.root && Instance.root.activeSelf;

        internal static void Ensure()
        {
            Hud hud = Hud.instance;
            if (Instance || !hud) return;
            var go = new GameObject("PT_TreeWindow", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(hud.transform, false);
            Instance = go.AddComponent<TreeWindow>();
            Instance.root = go;
        }

        private void OnEnable()
        {
            if (transform.childCount > 0) return;
            foreach (string stat in Enum.GetNames(typeof(Stat)))
                new GameObject("Node_" + stat, typeof(RectTransform)).transform.SetParent(transform, false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
