// Stand-in for the game's Skills (not the game): the player's skills and their levels (0..100).
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    /// <summary>
    /// These values just count up from None, while the game's enum gives Jump and the skills after
    /// it numbers from 100 on, so the ints that Save writes for those skills differ from the
    /// game's.
    /// </summary>
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride,
        All = 999,
    }

    [System.Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        // Use needed for the next level.
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

    }

    public const float c_maxLevel = 100f;

    public List<SkillDef> m_skills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        foreach (SkillDef def in m_skills)
            if (def.m_skill == type)
            {
                s = new Skill(def);
                m_skillData[type] = s;
                return s;
            }
        return null;
    }

    public List<Skill> GetSkillList()
    {
        List<Skill> list = new List<Skill>();
        foreach (SkillDef def in m_skills)
        {
            Skill s = GetSkill(def.m_skill);
            if (s != null) list.Add(s);
        }
        return list;
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / c_maxLevel;

    public float GetTotalSkill()
    {
        float total = 0f;
        foreach (Skill s in m_skillData.Values) total += s.m_level;
        return total;
    }

    public float GetTotalSkillCap() => m_skills.Count * c_maxLevel;

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float acc = pkg.ReadSingle();
            Skill s = GetSkill(type);
            if (s == null) continue;
            s.m_level = level;
            s.m_accumulator = acc;
        }
    }
}
