// Stand-in for the game's RandomEvent (not the game): a raid on the world, with its range and duration.
using UnityEngine;

[System.Serializable]
public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 60f;
    public float m_eventRange = 60f;
    public string m_startMessage = "";
    public Vector3 m_pos = Vector3.zero;
    public float m_time;

    public float GetTime() => m_time;
    public string GetHudText() => m_startMessage;
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}
