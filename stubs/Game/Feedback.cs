// Stand-in for the game's Feedback (not the game): the feedback form of the pause menu, open while
// its object is shown (the stand-in's menu does not offer one).
using UnityEngine;

public class Feedback : MonoBehaviour
{
    static Feedback m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.gameObject.activeInHierarchy;
}
