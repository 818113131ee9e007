// Stand-in for the game's EnemyHud (not the game): the name/health cards over characters near the
// local player. Each LateUpdate shows a card (a clone of m_baseHud, m_baseHudBoss or m_baseHudPlayer
// under m_hudRoot) for every character that passes TestShow, updates its bars and drops the cards
// of characters that left or died.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    /// <summary>
    /// Each card keeps only its name and a fast health bar. The game's card also carries a slow
    /// health bar that trails the fast one, level stars and alert marks, and none of these exist
    /// here.
    /// </summary>
    class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public TMP_Text m_name;
    }

    static EnemyHud m_instance;
    public static EnemyHud instance => m_instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public GameObject m_baseHudPlayer;
    public GameObject m_baseHudMount;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;

    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake()
    {
        m_instance = this;
        m_hudRoot = GuiParts.Node(transform, "huds");
        m_baseHud = Card("Hud");
        m_baseHudBoss = Card("BossHud");
        m_baseHudPlayer = Card("PlayerHud");
        m_baseHudMount = Card("MountHud");
    }

    // The card prefab: name and health bar.
    static GameObject Card(string name)
    {
        GameObject go = GuiParts.Prefab(name);
        GuiParts.Text(go.transform, "Name");
        GuiParts.Add<GuiBar>(GuiParts.Rect(go.transform, "Health"), "health_fast");
        return go;
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c && c != player && !c.m_hideHud && TestShow(c, true)) ShowHud(c);
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            HudData hud = kv.Value;
            if (!hud.m_character || hud.m_character.IsDead() || !TestShow(hud.m_character, true))
            {
                Destroy(hud.m_gui);
                gone.Add(kv.Key);
                continue;
            }
            hud.m_name.text = Localization.instance.Localize(hud.m_character.m_name);
            hud.m_healthFast.SetValue(hud.m_character.GetHealthPercentage());
        }
        foreach (Character c in gone) m_huds.Remove(c);
    }

    bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (!player || !isVisible) return false;
        float range = c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance;
        return (c.transform.position - player.transform.position).sqrMagnitude < range * range;
    }

    void ShowHud(Character c)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject prefab = c is Player ? m_baseHudPlayer : c.IsBoss() ? m_baseHudBoss : m_baseHud;
        var hud = new HudData { m_character = c, m_gui = Instantiate(prefab, m_hudRoot.transform) };
        hud.m_gui.SetActive(true);
        hud.m_name = hud.m_gui.transform.Find("Name").GetComponent<TMP_Text>();
        hud.m_healthFast = hud.m_gui.transform.Find("Health/health_fast").GetComponent<GuiBar>();
        hud.m_healthFast.SetMaxValue(1f);
        m_huds.Add(c, hud);
    }

    public bool ShowingBossHud()
    {
        foreach (HudData hud in m_huds.Values)
            if (hud.m_character && hud.m_character.IsBoss()) return true;
        return false;
    }
}
