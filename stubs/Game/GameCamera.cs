// Stand-in for the game's GameCamera (not the game): the camera following the local player, and whether
// the mouse cursor is captured. Not rebuilt: rendering, camera motion beyond following.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;

    private Camera m_camera;
    private bool m_freeFly;
    private bool m_mouseCapture;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        Player p = Player.m_localPlayer;
        if (!p || m_freeFly) return;
        transform.position = p.GetHeadPoint() - p.transform.forward * m_distance;
        transform.rotation = p.transform.rotation;
    }

    // The cursor is captured while playing and free while a window is open.
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || Minimap.IsOpen() ||
                    StoreGui.IsVisible() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus());
        m_mouseCapture = Player.m_localPlayer && !free;
        Cursor.visible = !m_mouseCapture;
    }

    public static bool InFreeFly() => instance && instance.m_freeFly;


    public Camera GetCamera() => m_camera;
}
