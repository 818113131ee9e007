// Stand-in for the game's UITooltip (not the game): the hover tooltip of a UI element. Hovering
// clones m_tooltipPrefab under the canvas and writes the topic and text into it; leaving removes it.
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    static UITooltip m_current;
    static GameObject m_tooltip;
    static GameObject s_defaultPrefab;

    void Awake()
    {
        if (!m_tooltipPrefab) m_tooltipPrefab = DefaultPrefab();
    }

    // Stand-in only: the plain tooltip plate (Bkg with Topic and Text) used when none is set.
    internal static GameObject DefaultPrefab()
    {
        if (s_defaultPrefab) return s_defaultPrefab;
        s_defaultPrefab = GuiParts.Prefab("InventoryTooltip");
        var bkg = GuiParts.Rect(s_defaultPrefab.transform, "Bkg");
        GuiParts.Text(bkg, "Topic");
        GuiParts.Text(bkg, "Text");
        return s_defaultPrefab;
    }

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (topic == m_topic && text == m_text) return;
        m_topic = topic;
        m_text = text;
        if (m_current == this && m_tooltip) UpdateTextElements();
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    public void OnHoverStart(GameObject go)
    {
        if (m_current) HideTooltip();
        if (m_tooltip || (m_text == "" && m_topic == "") || !m_tooltipPrefab) return;
        Canvas canvas = GetComponentInParent<Canvas>();
        m_tooltip = Instantiate(m_tooltipPrefab, canvas ? canvas.transform : transform.root);
        m_tooltip.SetActive(true);
        m_current = this;
        UpdateTextElements();
    }

    void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    void UpdateTextElements()
    {
        Transform text = m_tooltip.transform.Find("Bkg/Text");
        if (text) text.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(m_text);
        Transform topic = m_tooltip.transform.Find("Bkg/Topic");
        if (topic) topic.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(m_topic);
    }
}
