// Stand-in for Path of Valheiman's PassiveTree.TimedStatus (not the mod): the status effects its tree puts
// on the local player: the tree's own carrier (named PassiveTree) while a tree is known, and one
// persistent effect a lasting talent: its energy shield counting the shield's points, its endurance
// running its ten-second cycle over and over.
using UnityEngine;

namespace PassiveTree
{
    public static class TimedStatus
    {
        public class SE_TreeTimed : StatusEffect
        {
            public bool Persistent;
            public string Counter;

            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                if (Persistent && m_ttl > 0f && m_time > m_ttl) m_time -= m_ttl;
            }

            public override bool IsDone() => !Persistent && base.IsDone();

            public override string GetIconText() => Counter ?? base.GetIconText();
        }

        private static Sprite _icon;

        internal static void Tick(Player player)
        {
            Progress p = Progress.Of(player);
            SEMan se = player.GetSEMan();
            if (!se.HaveStatusEffect("PassiveTree".GetStableHashCode()))
                se.AddStatusEffect(Make<StatusEffect>("PassiveTree", "$pt_tree"));
            SE_TreeTimed shield = Keep(se, "PT_EnergyShield", "$pt_energyshield", p.Stats.Has(Stat.EnergyShield), 0f);
            if (shield) shield.Counter = Mathf.CeilToInt(EnergyShield.Current).ToString();
            Keep(se, "PT_Endurance", "$pt_endurance", p.Stats.Has(Stat.Endurance), 10f);
        }

        private static SE_TreeTimed Keep(SEMan se, string name, string title, bool on, float cycle)
        {
            int hash = name.GetStableHashCode();
            var have = se.GetStatusEffect(hash) as SE_TreeTimed;
            if (!on)
            {
                if (have) se.RemoveStatusEffect(hash, true);
                return null;
            }
            if (have) return have;
            var made = Make<SE_TreeTimed>(name, title);
            made.Persistent = true;
            made.m_ttl = cycle;
            return se.AddStatusEffect(made) as SE_TreeTimed;
        }

        private static T Make<T>(string name, string title) where T : StatusEffect
        {
            if (!_icon) _icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            var made = ScriptableObject.CreateInstance<T>();
            made.name = name;
            made.m_name = title;
            made.m_icon = _icon;
            return made;
        }
    }
}
