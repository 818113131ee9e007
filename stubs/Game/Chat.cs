// Stand-in for the game's Chat (not the game): the chat window (a Terminal) and the texts shown in
// the world over the talkers (shouts, pings). Enter opens the input; a typed line is sent to
// everybody through the routed RPC "ChatMessage" (a line starting with '/' runs as a command).
// Received messages go to the chat log (the sender's name in orange) and become world texts that live m_worldTextTTL seconds.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public TMP_Text m_textMeshField;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    static Chat m_instance;
    public static Chat instance => m_instance;

    public float m_hideDelay = 10f;
    public float m_worldTextTTL = 5f;
    public GameObject m_worldTextBase;

    readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    float m_hideTimer = 9999f;
    bool m_wasFocused;

    public List<WorldTextInstance> WorldTexts => m_worldTexts;

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
        m_input.gameObject.SetActive(false);
        m_worldTextBase = GuiParts.Prefab("WorldText");
        GuiParts.Text(m_worldTextBase.transform, "Text");
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool HasFocus() => m_chatWindow && m_chatWindow.gameObject.activeInHierarchy && m_input.isFocused;

    void Update()
    {
        float dt = Time.deltaTime;
        m_hideTimer += dt;
        m_chatWindow.gameObject.SetActive(m_hideTimer < m_hideDelay || m_wasFocused);
        if (!m_wasFocused)
        {
            if ((ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetButtonDown("Chat")) && Player.m_localPlayer && !Console.IsVisible()
                && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen())
            {
                m_wasFocused = true;
                m_hideTimer = 0f;
                m_chatWindow.gameObject.SetActive(true);
                m_input.gameObject.SetActive(true);
                m_input.ActivateInputField();
            }
        }
        else
        {
            m_hideTimer = 0f;
            if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetKeyDown(KeyCode.Escape))
            {
                if (!ZInput.GetKeyDown(KeyCode.Escape) && m_input.text.Length > 0) InputText();
                m_input.text = "";
                m_input.DeactivateInputField();
                m_input.gameObject.SetActive(false);
                m_wasFocused = false;
            }
        }
        UpdateWorldTexts(dt);
    }

    protected override void InputText()
    {
        string text = m_input.text;
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (!player || ZRoutedRpc.instance == null) return;
        Vector3 pos = player.GetHeadPoint();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pos, (int)type, UserInfo.GetLocalUser(), text);
    }

    void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
        => OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        if (type != Talker.Type.Ping)
        {
            AddString("<color=orange>" + user.GetDisplayName() + "</color>: " + text);
            m_hideTimer = 0f;
        }
        AddInworldText(go, senderID, pos, type, user, text);
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance wt = m_worldTexts.Find(w => w.m_talkerID == senderID);
        if (wt == null)
        {
            wt = new WorldTextInstance { m_talkerID = senderID, m_gui = Instantiate(m_worldTextBase, transform) };
            wt.m_gui.SetActive(true);
            wt.m_textMeshField = wt.m_gui.transform.Find("Text").GetComponent<TMP_Text>();
            m_worldTexts.Add(wt);
        }
        wt.m_userInfo = user;
        wt.m_name = user.GetDisplayName();
        wt.m_type = type;
        wt.m_go = go;
        wt.m_position = position;
        wt.m_timer = 0f;
        wt.m_text = type == Talker.Type.Shout ? text.ToUpper() : type == Talker.Type.Ping ? "" : text;
        wt.m_textMeshField.text = type == Talker.Type.Ping ? wt.m_name : wt.m_text;
    }

    void UpdateWorldTexts(float dt)
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance wt = m_worldTexts[i];
            wt.m_timer += dt;
            if (wt.m_timer > m_worldTextTTL)
            {
                if (wt.m_gui) Destroy(wt.m_gui);
                m_worldTexts.RemoveAt(i);
                continue;
            }
            // Only the stored position follows the talker here; m_gui is never placed on screen,
            // while the game's chat moves each world text over its position through the camera
            // every frame.
            if (wt.m_go) wt.m_position = wt.m_go.transform.position + Vector3.up * 2f;
        }
    }
}
