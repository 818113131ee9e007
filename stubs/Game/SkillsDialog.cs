// Stand-in for the game's SkillsDialog (not the game): the skills window opened from the inventory.
// Setup lists the player's skills with their levels.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    RectTransform m_listRoot;
    readonly List<GameObject> m_elements = new List<GameObject>();

    void Awake() => m_listRoot = GuiParts.Rect(transform, "SkillElements");

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject go in m_elements) Destroy(go);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var row = GuiParts.Node(m_listRoot, "SkillElement");
            GuiParts.Text(row.transform, "name", "$skill_" + skill.m_info.m_skill.ToString().ToLower());
            GuiParts.Text(row.transform, "leveltext", ((int)skill.m_level).ToString());
            m_elements.Add(row);
        }
    }

    public void OnClose() => gameObject.SetActive(false);
}
