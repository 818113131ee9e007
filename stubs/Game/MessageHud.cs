// Stand-in for the game's MessageHud (not the game): the top-left message feed, the centre
// message, the unlock card queue and the biome banner (its stinger is a sound, not played), plus the message log. Update shows one
// queued top-left message per second, one unlock card per 4 s and one biome banner per 4 s; a shown
// message text is drawn at alpha 1, a cleared one at 0.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    class MsgData { public Sprite m_icon; public string m_text; public int m_amount; }
    class UnlockMsg { public Sprite m_icon; public string m_topic; public string m_description; }
    class BiomeMessage { public string m_text; public bool m_playStinger; }

    static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    public TMP_Text m_messageText;
    public Image m_messageIcon;
    public TMP_Text m_messageCenterText;
    public GameObject m_biomeFoundStinger;

    GameObject m_unlockMsg;
    TMP_Text m_biomeFoundName;
    readonly Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    readonly Queue<BiomeMessage> m_biomeFoundQueue = new Queue<BiomeMessage>();
    readonly List<string> m_messageLog = new List<string>();
    float m_msgQueueTimer = 10f, m_centerTimer, m_unlockTimer, m_biomeTimer;

    void Awake()
    {
        m_instance = this;
        m_messageText = GuiParts.Text(transform, "TopLeftMessage");
        m_messageIcon = GuiParts.Add<Image>(transform, "TopLeftIcon");
        m_messageCenterText = GuiParts.Text(transform, "CenterMessage");
        m_unlockMsg = GuiParts.Node(transform, "UnlockMessage", false);
        GuiParts.Add<Image>(m_unlockMsg.transform, "Icon");
        GuiParts.Text(m_unlockMsg.transform, "Topic");
        GuiParts.Text(m_unlockMsg.transform, "Description");
        m_biomeFoundName = GuiParts.Text(transform, "BiomeFound");
        m_biomeFoundStinger = GuiParts.Prefab("sfx_biome_found");
        // Nothing shows until a message comes: the texts are drawn at alpha 0.
        m_messageText.canvasRenderer.SetAlpha(0f);
        m_messageIcon.canvasRenderer.SetAlpha(0f);
        m_messageCenterText.canvasRenderer.SetAlpha(0f);
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        UpdateUnlockMsg(dt);
        UpdateMessage(dt);
        UpdateBiomeFound(dt);
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool log = true)
    {
        if (Hud.IsUserHidden()) return;
        text = Localization.instance.Localize(text);
        if (type == MessageType.TopLeft)
        {
            m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
            if (log) AddLog(text);
        }
        else if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            m_messageCenterText.canvasRenderer.SetAlpha(1f);
            // The centre text stays fully drawn for 4 s and is then cut to alpha 0 at once by
            // UpdateMessage. The game's MessageHud fades it out gradually with CrossFadeAlpha
            // instead.
            m_centerTimer = 4f;
        }
    }

    void UpdateMessage(float dt)
    {
        m_msgQueueTimer += dt;
        m_centerTimer -= dt;
        if (m_centerTimer <= 0f) { m_messageCenterText.text = ""; m_messageCenterText.canvasRenderer.SetAlpha(0f); }
        if (m_msgQeue.Count > 0 && m_msgQueueTimer >= 1f)
        {
            MsgData msg = m_msgQeue.Dequeue();
            m_messageText.text = msg.m_amount > 1 ? msg.m_text + " x" + msg.m_amount : msg.m_text;
            m_messageIcon.sprite = msg.m_icon;
            m_messageIcon.enabled = msg.m_icon;
            m_messageText.canvasRenderer.SetAlpha(1f);
            m_messageIcon.canvasRenderer.SetAlpha(msg.m_icon ? 1f : 0f);
            m_msgQueueTimer = 0f;
        }
        else if (m_msgQueueTimer > 4f)
        {
            m_messageText.text = "";
            m_messageText.canvasRenderer.SetAlpha(0f);
            m_messageIcon.canvasRenderer.SetAlpha(0f);
        }
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = Localization.instance.Localize(topic), m_description = Localization.instance.Localize(description) });
        AddLog(topic + ": " + description);
    }

    void UpdateUnlockMsg(float dt)
    {
        m_unlockTimer -= dt;
        if (m_unlockTimer > 0f) return;
        m_unlockMsg.SetActive(false);
        if (m_unlockMsgQueue.Count == 0) return;
        UnlockMsg msg = m_unlockMsgQueue.Dequeue();
        m_unlockMsg.SetActive(true);
        m_unlockMsg.transform.Find("Icon").GetComponent<Image>().sprite = msg.m_icon;
        m_unlockMsg.transform.Find("Topic").GetComponent<TMP_Text>().text = msg.m_topic;
        m_unlockMsg.transform.Find("Description").GetComponent<TMP_Text>().text = msg.m_description;
        m_unlockTimer = 4f;
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        m_biomeFoundQueue.Enqueue(new BiomeMessage { m_text = text, m_playStinger = playStinger });
    }

    void UpdateBiomeFound(float dt)
    {
        m_biomeTimer -= dt;
        if (m_biomeTimer > 0f) return;
        m_biomeFoundName.text = "";
        if (m_biomeFoundQueue.Count == 0) return;
        BiomeMessage msg = m_biomeFoundQueue.Dequeue();
        m_biomeFoundName.text = Localization.instance.Localize(msg.m_text);
        m_biomeTimer = 4f;
    }

    void AddLog(string logText)
    {
        m_messageLog.Add(logText);
        while (m_messageLog.Count > 50) m_messageLog.RemoveAt(0);
    }

    public List<string> GetLog() => m_messageLog;
}
