// Stand-in for the game's EnvMan (not the game): the world's time of day and wind. Not rebuilt: weather.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity = 0.5f;

    // Seconds since the world began; a new world starts in the morning of day 1.
    private double m_totalSeconds;

    private void Awake()
    {
        instance = this;
        m_totalSeconds = m_dayLengthSec * 1.25;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_totalSeconds += Time.deltaTime;

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public Vector3 GetWindDir() => m_windDir.normalized;
    public float GetWindIntensity() => m_windIntensity;

    // Day from a quarter past to a quarter before midnight.
    public static bool IsDaylight()
    {
        if (!instance) return true;
        float f = instance.GetDayFraction();
        return f > 0.25f && f < 0.75f;
    }
}
