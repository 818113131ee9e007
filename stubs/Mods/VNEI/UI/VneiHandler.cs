// Stand-in for VNEI's VNEI.UI.VneiHandler (not the mod): a browser window and its recipe view.
using UnityEngine;

namespace VNEI.UI
{
    public class VneiHandler : MonoBehaviour
    {
        BaseUI _base;

        public BaseUI GetBaseUI()
        {
            if (_base) return _base;
            var go = new GameObject("BaseUI");
            go.transform.SetParent(transform, false);
            go.SetActive(false);
            return _base = go.AddComponent<BaseUI>();
        }
    }
}
