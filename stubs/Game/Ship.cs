// Stand-in for the game's Ship (not the game): a boat's sail setting, rudder and the wind on it; using
// it takes (or leaves) the helm. Not rebuilt: sailing physics.
using UnityEngine;

public class Ship : MonoBehaviour, Hoverable, Interactable
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public Transform m_controlGuiPos;

    private Speed m_speed = Speed.Stop;
    private float m_rudder;
    private float m_rudderValue;

    public Speed GetSpeedSetting() => m_speed;
    public float GetRudder() => m_rudder;
    public float GetRudderValue() => m_rudderValue;

    // The sail setting, one step up or down (stop lies between backward and slow).
    public void Forward() => m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed == Speed.Full ? Speed.Full : m_speed + 1;
    public void Backward() => m_speed = m_speed == Speed.Slow ? Speed.Stop : m_speed == Speed.Stop || m_speed == Speed.Back ? Speed.Back : m_speed - 1;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || !player) return false;
        if (player.GetControlledShip() == this) player.StopShipControl();
        else player.StartShipControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => name;

    // The wind's angle to the ship's heading, in degrees.
    public float GetWindAngle()
    {
        Vector3 wind = EnvMan.instance ? EnvMan.instance.GetWindDir() : Vector3.forward;
        float a = Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg - transform.eulerAngles.y;
        return Mathf.Repeat(a + 180f, 360f) - 180f;
    }
}
