// Stand-in for the game's HitData (not the game): one hit's damage by type, and damage modifiers.
using System.Collections.Generic;

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [System.Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        // A stronger protection (immune over resistant over normal) replaces a weaker one.
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair p in modifiers)
                switch (p.m_type)
                {
                    case DamageType.Blunt: Merge(ref m_blunt, p.m_modifier); break;
                    case DamageType.Slash: Merge(ref m_slash, p.m_modifier); break;
                    case DamageType.Pierce: Merge(ref m_pierce, p.m_modifier); break;
                    case DamageType.Chop: Merge(ref m_chop, p.m_modifier); break;
                    case DamageType.Pickaxe: Merge(ref m_pickaxe, p.m_modifier); break;
                    case DamageType.Fire: Merge(ref m_fire, p.m_modifier); break;
                    case DamageType.Frost: Merge(ref m_frost, p.m_modifier); break;
                    case DamageType.Lightning: Merge(ref m_lightning, p.m_modifier); break;
                    case DamageType.Poison: Merge(ref m_poison, p.m_modifier); break;
                    case DamageType.Spirit: Merge(ref m_spirit, p.m_modifier); break;
                }
        }

        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Ignore: return 6;
                case DamageModifier.Immune: return 5;
                case DamageModifier.VeryResistant: return 4;
                case DamageModifier.Resistant: return 3;
                case DamageModifier.Normal: return 2;
                case DamageModifier.Weak: return 1;
                default: return 0;
            }
        }

        private static void Merge(ref DamageModifier have, DamageModifier add)
        {
            if (Rank(add) > Rank(have) || have == DamageModifier.Weak || have == DamageModifier.VeryWeak) have = add;
        }
    }

    /// <summary>
    /// Only the damage amounts are kept in this stub; the game's HitData also carries other fields
    /// of a hit, such as its point, direction and push force.
    /// </summary>
    public DamageTypes m_damage;

    public float GetTotalPhysicalDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public float GetTotalElementalDamage() => m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning;
    public float GetTotalDamage() => m_damage.m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_damage.m_poison + m_damage.m_spirit;
}
