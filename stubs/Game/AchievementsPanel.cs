// Stand-in for the game's achievements panel of the inventory (not the game): the list of
// achievement rows (icon, name, description) and the detail view. The stand-in has no platform
// achievements, so the list stays empty.
using System.Collections.Generic;
using UnityEngine;

public class AchievementsPanel : MonoBehaviour
{
    public GameObject m_achievementDetails;
    public List<GameObject> m_achievementsList = new List<GameObject>();

    void Awake() => m_achievementDetails = GuiParts.Node(transform, "AchDetails", false);
}
