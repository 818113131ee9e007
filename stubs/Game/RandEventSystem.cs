// Stand-in for the game's RandEventSystem (not the game): the raid running now, if any (the stand-in's
// world starts none).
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
}
