// Stand-in for Skills Reworked's SkillsReworked.UI.SkillPanel.SkillUiController (not the mod): the
// local character's points planned into its attributes, and what the skills window's buttons do -
// apply the plan, reset it, take every point back (rebirth) or rise a prestige rank.
using System.Collections.Generic;
using SkillsReworked.Bootstrap;
using SkillsReworked.Persistence;
using SkillsReworked.Systems.Attributes;
using SkillsReworked.Systems.Prestige;
using UnityEngine;

namespace SkillsReworked.UI.SkillPanel
{
    public static class SkillUiController
    {
        // The points a new character starts with.
        public static int BaseAvailablePoints = 5;

        // Points planned, by attribute skill id.
        static readonly Dictionary<Skills.SkillType, int> Planned = new Dictionary<Skills.SkillType, int>();

        static Skills.Skill SkillOf(Player player, Skills.SkillType type) =>
            player.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == type);

        public static int GetAllocated(Skills.SkillType type) => Planned.TryGetValue(type, out int n) ? n : 0;

        public static int GetTotalAllocated()
        {
            int total = 0;
            foreach (int n in Planned.Values) total += n;
            return total;
        }

        public static int GetCurrentUnspent()
        {
            Player p = Player.m_localPlayer;
            return p ? AttributePointService.Earned(p) - PlayerProgressionStore.GetSpent(p) - GetTotalAllocated() : 0;
        }

        // The most the attribute may hold planned: what it has, plus the unspent points, up to the
        // highest level.
        public static int GetMaxAllocatable(Skills.SkillType type)
        {
            Player p = Player.m_localPlayer;
            if (!p || !AttributeRegistry.TryGetAttribute(type, out AttributeId a) || !AttributeMappingService.IsActive(a)) return 0;
            int room = (int)Skills.c_maxLevel - Mathf.FloorToInt(p.GetSkills().GetSkillLevel(type));
            return Mathf.Max(0, Mathf.Min(room, GetAllocated(type) + GetCurrentUnspent()));
        }

        public static void ChangeAllocated(Skills.SkillType type, int delta)
        {
            int n = Mathf.Clamp(GetAllocated(type) + delta, 0, GetMaxAllocatable(type));
            if (n == 0) Planned.Remove(type); else Planned[type] = n;
        }

        public static void OnResetClicked() { Planned.Clear(); }

        // The plan raises the attributes and its points are spent.
        public static void OnApplyConfirm()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            int spent = PlayerProgressionStore.GetSpent(p);
            foreach (KeyValuePair<Skills.SkillType, int> kv in Planned)
            {
                Skills.Skill s = SkillOf(p, kv.Key);
                if (s == null) continue;
                s.m_level = Mathf.Min(Skills.c_maxLevel, s.m_level + kv.Value);
                spent += kv.Value;
            }
            PlayerProgressionStore.SetSpent(p, spent);
            Planned.Clear();
        }

        // Every attribute back to nothing and its points back to spend.
        public static void OnRebirthConfirm()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            foreach (AttributeId a in AttributeRegistry.All)
            {
                Skills.Skill s = SkillOf(p, AttributeRegistry.GetSkillType(a));
                if (s != null) { s.m_level = 0f; s.m_accumulator = 0f; }
            }
            PlayerProgressionStore.SetSpent(p, 0);
            Planned.Clear();
        }

        // One prestige rank up: the level and the attributes start over.
        public static void OnPrestigeConfirm()
        {
            Player p = Player.m_localPlayer;
            if (!p || !PrestigeFlow.CanStart(p, out _)) return;
            PlayerProgressionStore.SetPrestigeRank(p, PlayerProgressionStore.GetPrestigeRank(p) + 1);
            Skills.Skill level = SkillOf(p, AttributeRegistry.LevelSkillType);
            if (level != null) { level.m_level = 0f; level.m_accumulator = 0f; }
            OnRebirthConfirm();
        }
    }
}
