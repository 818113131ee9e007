// Stand-in for the game's RandEventSystem (not the game): the raid running now, if any (the stand-in's
// world starts none), and its clock.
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

    public RandomEvent GetActiveEvent() => m_activeEvent;

    // The running raid's clock; it ends when its time is up.
    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) m_activeEvent = null;
    }
}
