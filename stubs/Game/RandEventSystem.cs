// Stand-in for the game's RandEventSystem (not the game): the raid running now, if any; it ends after its
// duration.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) m_activeEvent = null;
    }

    public void SetActiveEvent(RandomEvent ev)
    {
        m_activeEvent = ev;
        if (ev != null) ev.m_time = 0f;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;
}
