// Stand-in for the game's Valheim.UI.RadialBase (not the game): the radial menu. Open(config) lets
// the config build the elements, ConstructRadial places them around the ring (a click interacts
// with one), Escape or B closes it; the centre shows the element info.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public class RadialBase : MonoBehaviour
    {
        ElementInfo m_elementInfo;
        RectTransform m_highlighter;
        RectTransform m_cursor;
        readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        void Awake()
        {
            m_elementInfo = GuiParts.Add<ElementInfo>(transform, "ElementInfo");
            m_highlighter = GuiParts.Rect(transform, "Highlighter");
            m_highlighter.gameObject.AddComponent<Image>();
            m_cursor = GuiParts.Rect(transform, "Cursor");
            m_cursor.gameObject.AddComponent<Image>();
            GuiParts.Node(transform, "InventoryInfo");
        }

        void Update()
        {
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) Close();
        }

        public void Open(IRadialConfig config)
        {
            gameObject.SetActive(true);
            m_elementInfo.Set(config.LocalizedName, "");
            config.InitRadialConfig(this);
        }

        public void Close() => gameObject.SetActive(false);

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            foreach (RadialMenuElement e in m_elements) if (e) Destroy(e.gameObject);
            m_elements.Clear();
            for (int i = 0; i < elements.Count; i++)
            {
                RadialMenuElement e = elements[i];
                float angle = elements.Count > 0 ? i * Mathf.PI * 2f / elements.Count : 0f;
                e.transform.SetParent(transform, false);
                ((RectTransform)e.transform).anchoredPosition = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 200f;
                e.gameObject.SetActive(true);
                e.GetComponent<Button>().onClick.AddListener(() => e.Interact(this));
                m_elements.Add(e);
            }
        }
    }
}
