// Stand-in for the game's TextsDialog (not the game): the compendium. Setup fills m_texts with the
// message log, the active effects and the stats page, one list row each; a row shows its text.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;
        public GameObject m_selected;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public RectTransform m_listRoot;
    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    List<TextInfo> m_texts = new List<TextInfo>();

    void Awake()
    {
        var frame = GuiParts.Rect(transform, "Texts_frame");
        m_listRoot = GuiParts.Rect(frame, "TextList");
        m_textAreaTopic = GuiParts.Text(frame, "Topic");
        m_textArea = GuiParts.Text(frame, "TextArea");
    }

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        FillTextList();
        if (m_texts.Count > 0) OnSelectText(m_texts[0]);
        else { m_textAreaTopic.text = ""; m_textArea.text = ""; }
    }

    void FillTextList()
    {
        foreach (TextInfo t in m_texts) if (t.m_listElement) Destroy(t.m_listElement);
        UpdateTextsList();
        foreach (TextInfo t in m_texts)
        {
            TextInfo info = t;
            Button b = GuiParts.Button(m_listRoot, "TextElement", () => OnSelectText(info));
            b.GetComponentInChildren<TMP_Text>().text = t.m_topic;
            t.m_listElement = b.gameObject;
            t.m_selected = GuiParts.Add<Image>(b.transform, "selected").gameObject;
            t.m_selected.SetActive(false);
        }
    }

    /// <summary>
    /// The game's compendium also lists the player's known texts, which Setup draws from its player
    /// argument; this stub lists only the message log, the active effects and the stats, and never
    /// reads the player.
    /// </summary>
    void UpdateTextsList()
    {
        m_texts.Clear();
        AddLog();
        AddActiveEffects();
        AddStats();
    }

    void AddLog()
    {
        var sb = new System.Text.StringBuilder();
        if (MessageHud.instance) foreach (string line in MessageHud.instance.GetLog()) sb.Append(line).Append("\n\n");
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_logs"), sb.ToString()));
    }

    void AddActiveEffects()
    {
        var effects = new List<StatusEffect>();
        Player.m_localPlayer.GetSEMan().GetHUDStatusEffects(effects);
        var sb = new System.Text.StringBuilder();
        foreach (StatusEffect se in effects) sb.Append(Localization.instance.Localize(se.m_name)).Append('\n');
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_activeeffects"), sb.ToString()));
    }

    void AddStats()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        var sb = new System.Text.StringBuilder();
        foreach (KeyValuePair<PlayerStatType, float> s in profile.m_playerStats[0].m_stats)
            sb.Append(s.Key).Append(": ").Append(s.Value).Append('\n');
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_stats"), sb.ToString()));
    }

    void OnSelectText(TextInfo text)
    {
        foreach (TextInfo t in m_texts) if (t.m_selected) t.m_selected.SetActive(false);
        if (text.m_selected) text.m_selected.SetActive(true);
        m_textAreaTopic.text = Localization.instance.Localize(text.m_topic);
        m_textArea.text = Localization.instance.Localize(text.m_text);
    }

    public void OnClose() => gameObject.SetActive(false);
}
