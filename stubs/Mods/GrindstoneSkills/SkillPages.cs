// Stand-in for Grindstone Skills' GrindstoneSkills.SkillPages (not the mod): the book. A page is
// written from the mod's own table for the skill, in its words, at the player's level of the skill;
// a skill the book has nothing on gets an empty page.
using System.Collections.Generic;
using Translations;

namespace GrindstoneSkills
{
    public static class SkillPages
    {
        // Heading, then its lines (text key, term key or empty, tip key or empty).
        static readonly Dictionary<Skills.SkillType, (string About, (string Heading, (string Text, string Term, string Tip)[] Lines)[] Sections, (string Name, float Level, string Tip)[] Perks)> Book = new()
            {
                { Skills.SkillType.Axes, ("gs_axes_about",
                    new[]
                    {
                        ("gs_raised_by", new[] { ("gs_axes_raise", "", "") }),
                        ("gs_effects", new[] { ("gs_axes_chop", "gs_term_chop", "gs_term_chop_tip"), ("gs_axes_damage", "", "") }),
                    },
                    new[] { ("gs_perk_lumberjack", 25f, "gs_perk_lumberjack_tip"), ("gs_perk_cleave", 50f, "gs_perk_cleave_tip") }) },
                { Skills.SkillType.Blocking, ("gs_blocking_about",
                    new[] { ("gs_raised_by", new[] { ("gs_blocking_raise", "", "") }) },
                    new[] { ("gs_perk_bulwark", 30f, "gs_perk_bulwark_tip") }) },
            };

        public static SkillPage For(Player player, Skills.SkillDef def)
        {
            var entries = new List<PageEntry>();
            var perks = new List<PagePerk>();
            string about = "";
            if (Book.TryGetValue(def.m_skill, out var page))
            {
                about = Lang.Get(page.About);
                foreach (var section in page.Sections)
                {
                    entries.Add(new PageEntry { Text = Lang.Get(section.Heading), Term = "", Tip = "", IsHeading = true });
                    foreach (var line in section.Lines)
                        entries.Add(new PageEntry
                        {
                            Text = Lang.Get(line.Text),
                            Term = Lang.Get(line.Term),
                            Tip = Lang.Get(line.Tip),
                        });
                }
                foreach (var perk in page.Perks)
                    perks.Add(new PagePerk { Name = Lang.Get(perk.Name), Level = perk.Level, Tip = Lang.Get(perk.Tip) });
            }
            return new SkillPage
            {
                Level = player.GetSkills().GetSkillLevel(def.m_skill),
                About = about,
                Entries = entries,
                Perks = perks,
            };
        }
    }
}
