// Stand-in for the game's StatusEffect (not the game): a timed (or lasting) effect on a character, with an
// icon shown on the HUD.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_hidden;
    public string m_tooltip = "";
    public float m_ttl;
    public float m_cooldown;
    public string m_startMessage = "";
    public string m_stopMessage = "";

    [System.NonSerialized] public Character m_character;
    [System.NonSerialized] public float m_time;

    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => Object.Instantiate(this);

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(MessageHud.MessageType.Center, m_startMessage);
    }

    public virtual void Stop()
    {
        if (m_character && !string.IsNullOrEmpty(m_stopMessage)) m_character.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;


    // Minutes left while above a minute, else seconds; nothing for a lasting effect.
    public virtual string GetIconText()
    {
        if (m_ttl <= 0f) return "";
        float left = m_ttl - m_time;
        return left >= 60f ? Mathf.CeilToInt(left / 60f) + "m" : Mathf.CeilToInt(left) + "s";
    }

    public virtual string GetTooltipString() => m_tooltip;
}
