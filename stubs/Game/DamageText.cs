// Stand-in for the game's DamageText (not the game): the numbers that float up where damage lands.
// ShowText adds one text under this object (AddInworldText); each lives m_textDuration seconds.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    class WorldTextInstance { public Vector3 m_worldPos; public GameObject m_gui; public float m_timer; }

    static DamageText m_instance;
    public static DamageText instance => m_instance;

    public float m_textDuration = 1.5f;
    readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance t = m_worldTexts[i];
            t.m_timer += Time.deltaTime;
            // Only m_worldPos rises here; m_gui is never moved to the screen point of that
            // position, which the game's DamageText does through the camera every frame.
            t.m_worldPos += Vector3.up * Time.deltaTime;
            if (t.m_timer < m_textDuration) continue;
            Destroy(t.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        Player local = Player.m_localPlayer;
        float distance = local ? Vector3.Distance(local.transform.position, pos) : 0f;
        string text = type == TextType.Immune ? "$msg_immune" : type == TextType.TooHard ? "$msg_toohard" : type == TextType.Blocked ? "$msg_blocked" : Mathf.CeilToInt(dmg).ToString();
        AddInworldText(type, pos, distance, text, player);
    }

    /// <summary>
    /// The distance is ignored here, so texts appear at any range and at one size; the game's
    /// DamageText skips texts beyond its maximum distance and scales the rest by distance.
    /// </summary>
    void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        TMP_Text t = GuiParts.Text(transform, "text", Localization.instance.Localize(text));
        t.color = type == TextType.Heal ? new Color(0f, 1f, 0f) : mySelf ? Color.red : Color.white;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = t.gameObject });
    }
}
