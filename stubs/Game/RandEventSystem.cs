// Stand-in for the game's RandEventSystem (not the game): the raids the world knows, the raid running
// now, if any (the stand-in's world starts none by itself; the console's `event <name>` starts one),
// and its clock.
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public bool HaveEvent(string name) => m_events.Exists(e => e.m_name == name);

    // Starts a copy of the named raid at a spot, its clock at zero.
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.Find(e => e.m_name == name);
        if (ev == null) return;
        m_activeEvent = ev.Clone();
        m_activeEvent.m_pos = pos;
        m_activeEvent.m_time = 0f;
    }

    public void ResetRandomEvent() => m_activeEvent = null;

    // The running raid's clock; it ends when its time is up.
    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) m_activeEvent = null;
    }
}
