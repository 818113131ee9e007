// Stand-in for the game's Ship (not the game): a boat's sail setting, rudder and the wind on it. Not
// rebuilt: sailing physics.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public Transform m_controlGuiPos;

    private Speed m_speed = Speed.Stop;
    private float m_rudder;
    private float m_rudderValue;

    public Speed GetSpeedSetting() => m_speed;
    public float GetRudder() => m_rudder;
    public float GetRudderValue() => m_rudderValue;

    // The wind's angle to the ship's heading, in degrees.
    public float GetWindAngle()
    {
        Vector3 wind = EnvMan.instance ? EnvMan.instance.GetWindDir() : Vector3.forward;
        float a = Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg - transform.eulerAngles.y;
        return Mathf.Repeat(a + 180f, 360f) - 180f;
    }
}
