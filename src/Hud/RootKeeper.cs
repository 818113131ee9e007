using UnityEngine;

namespace LanlaNia.Hud
{
    // Turns the inventory root back on when it was switched off while the animator's "visible" flag is still set.
    public sealed class RootKeeper : MonoBehaviour
    {
        private static readonly int VisibleId = Animator.StringToHash("visible");
        public InventoryGui Gui;
        private Animator _anim;

        private void LateUpdate()
        {
            if (!Gui || !Gui.m_inventoryRoot) return;
            if (_anim == null) _anim = Gui.GetComponent<Animator>();
            GameObject g = Gui.m_inventoryRoot.gameObject;
            // Only acts when the root is off yet the animator still says visible; a root closed by
            // the animator itself stays closed.
            if (g.activeSelf || !_anim || !_anim.GetBool(VisibleId)) return;
            g.SetActive(true);
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[diag] inventory root kept alive, frame " + Time.frameCount);
        }
    }
}
