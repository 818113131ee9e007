// Stand-in for the game's Windmill (not the game): drives a smelter (a mill) at the wind's strength.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public float m_minWindSpeed = 0.1f;

    // The wind's strength, nothing below the mill's minimum.
    public float GetPowerOutput()
    {
        float wind = EnvMan.instance ? EnvMan.instance.GetWindIntensity() : 0f;
        return wind < m_minWindSpeed ? 0f : wind;
    }
}
