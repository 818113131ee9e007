// Stand-in for the game's Beehive (not the game): makes honey over time while in a fitting biome with
// room around it; the honey level (s_level), the time worked on the next unit (s_product) and the last
// update (s_lastTime) live in its ZDO.
using System;
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        long last = zdo.GetLong(ZDOVars.s_lastTime);
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        if (last == 0L || !CheckBiome() || !HaveFreeSpace()) return;
        float product = zdo.GetFloat(ZDOVars.s_product) + (float)(now - new DateTime(last)).TotalSeconds;
        if (product >= m_secPerUnit)
        {
            product -= m_secPerUnit;
            zdo.Set(ZDOVars.s_level, Mathf.Min(m_maxHoney, GetHoneyLevel() + 1));
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    private int GetHoneyLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    /// <summary>
    /// With no WorldGenerator every biome passes, while the game's Beehive always checks the biome
    /// at its position.
    /// </summary>
    private bool CheckBiome() => WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(transform.position) & m_biome) != 0;

    /// <summary>
    /// This always returns true, while the game's Beehive stops making honey when its spot is too
    /// covered.
    /// </summary>
    private bool HaveFreeSpace() => true;

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + " ( " + (GetHoneyLevel() > 0 ? m_honeyItem.m_itemData.m_shared.m_name + " x " + GetHoneyLevel() : "$piece_container_empty") + " )";
        if (GetHoneyLevel() > 0) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !PrivateArea.CheckAccess(transform.position)) return false;
        if (GetHoneyLevel() <= 0)
        {
            character.Message(MessageHud.MessageType.Center, "$piece_beehive_notready");
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.BeesHarvested, 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || !m_honeyItem) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        Vector3 at = m_spawnPoint ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < level; i++) Instantiate(m_honeyItem.gameObject, at, Quaternion.identity);
    }
}
