// Stand-in for the game's SEMan (not the game): the status effects active on one character.
using System.Collections.Generic;

public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // Starts a copy of the effect; an effect already running only restarts its time when asked.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (!statusEffect) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have)
        {
            if (resetTime) have.ResetTime();
            return null;
        }
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect se = m_statusEffects[i];
            if (se.NameHash() != nameHash) continue;
            if (!quiet) se.Stop();
            m_statusEffects.RemoveAt(i);
            return true;
        }
        return false;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    // The effects shown on the HUD: those with an icon.
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.m_icon) effects.Add(se);
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.RemoveAt(i);
        }
    }
}
