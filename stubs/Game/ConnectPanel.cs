// Stand-in for the game's ConnectPanel (not the game): the F2 network statistics panel (server,
// peers, ping and bandwidth from ZNet).
using TMPro;
using UnityEngine;

public class ConnectPanel : MonoBehaviour
{
    static ConnectPanel m_instance;
    public static ConnectPanel instance => m_instance;

    public Transform m_root;
    TMP_Text m_serverField;
    TMP_Text m_statsText;

    void Awake()
    {
        m_instance = this;
        m_root = GuiParts.Rect(transform, "Panel", false);
        m_serverField = GuiParts.Text(m_root, "Server");
        m_statsText = GuiParts.Text(m_root, "Stats");
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F2)) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
        if (!m_root.gameObject.activeInHierarchy || !ZNet.instance) return;
        m_serverField.text = ZNet.GetServerString();
        ZNet.instance.GetNetStats(out float local, out float remote, out int ping, out float outBytes, out float inBytes);
        m_statsText.text = "Peers " + ZNet.instance.GetPeerConnections() + "  ping " + ping + " ms  out " + (int)outBytes + " B/s  in " + (int)inBytes + " B/s";
    }
}
