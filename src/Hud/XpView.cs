/*
 * Draws a bar with level and percent labels for one skill found on the player, fading the whole
 * group in and out. Tick runs each frame: it places the root at the bottom offset or above a
 * caller-supplied panel top, and it looks the skill up at most every 120 frames per player. It
 * then fades the group, rewrites the labels only when level or percent changes, and eases the bar
 * toward the new fraction.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

namespace LanlaNia.Hud
{
    // Progress bar for the modded skill's level, lifted above the panel top when one is given.
    public sealed class XpView
    {
        public XpView(Transform root)
        {
            _root = Ui.BC(root, "xp", 0f, Bottom, Width, Height);
            _group = Ui.Group(_root);
            // Starts invisible; Tick fades it in only once the skill shows progress.
            _group.alpha = 0f;
            _bar = new Meter(_root, "bar", (int)Width, (int)BarH, Styles.Track, 2f, 3f,
                Palette.Hex(0xF0D060), Palette.Hex(0xC99A2A),
                new Color(1f, 1f, 1f, 0.25f), 4f, false);
            Ui.Place(_bar.Root, 0f, 0f, 0f, 0f, Width, BarH);
            TextStyle l = TextStyles.CardLabel;
            _level = Ui.Label(_root, "level", l, 0.0f, 0f, l.Baseline(1.3f), 224f, TextAlignmentOptions.TopLeft);
            _percent = Ui.Label(_root, "pct", l, 1f, 0f, l.Baseline(1.3f), 96f, TextAlignmentOptions.TopRight);
        }

        /// <summary>
        /// Counts any partial fade as shown, not just full opacity.
        /// </summary>
        public bool Shown => _group.alpha > 0f;

        public void Tick(Player player, float dt, float panelTop)
        {
            // A positive panelTop puts the bar 8 above it but never below 80; e.g. panelTop 100
            // gives 108, and 0 gives 80.
            float want = panelTop > 0f ? Mathf.Max(Bottom, panelTop + Clear) : Bottom;
            if (want != _y) { _y = want; _root.anchoredPosition = new Vector2(0f, want); }
            Skills.Skill skill = null;
            if (Sr.On && Sr.Ready && Plugin.SrXpBar.Value && player && !((Character)player).IsDead())
            {
                int f = Time.frameCount;
                // The list is rescanned for a new player, after 120 frames, or if the frame count
                // is below the cached one; _skillAt starting at -1000 forces a scan on the first
                // call.
                if (player != _skillOf || f - _skillAt >= 120 || f < _skillAt)
                {
                    _skillAt = f; _skillOf = player; _skill = null;
                    var list = ((Character)player).GetSkills().GetSkillList();
                    for (int i = 0; i < list.Count; i++)
                        if (list[i].m_info.m_skill == Sr.LevelType) { _skill = list[i]; break; }
                }
                skill = _skill;
            }
            int level = skill != null ? Mathf.FloorToInt(skill.m_level) : 0;
            float goal = skill != null ? Mathf.Clamp01(skill.GetLevelPercentage()) : 0f;
            float alpha = skill != null && (level > 0 || goal > 0f) ? 1f : 0f;          // Hidden until the skill has any progress.
            // Alpha moves 4 per second, so a full fade takes 0.25 s; once fully hidden, the return
            // below skips text and bar work.
            if (_group.alpha != alpha) _group.alpha = Mathf.MoveTowards(_group.alpha, alpha, dt * 4f);
            if (_group.alpha <= 0f) return;
            string stamp = Loc.Stamp;
            // A language change relocalises the name and resets _key so both labels are rewritten.
            if (stamp != _lang) { _lang = stamp; _name = Localization.instance.Localize("$m2_sr_skill_name"); _key = int.MinValue; }
            int pct = Mathf.FloorToInt(goal * 100f);
            // pct stays within 0-100, under 128, so each level and percent pair gets its own key;
            // level 12 at 37% gives 1573.
            int key = level * 128 + pct;                                                // Text changes only with level or percent.
            if (key != _key) { _key = key; _level.text = _name + " " + level; _percent.text = pct + "%"; }
            _goal = goal;
            // -1 means nothing drawn yet; a drop of more than half, as when 0.95 becomes 0.02 at a
            // new level, snaps. Otherwise each frame closes 1-exp(-8·dt) of the gap, about 12.5%
            // at 60 fps, and snaps once within 0.001; an unchanged value returns before Set.
            if (_shown < 0f || _goal < _shown - 0.5f) _shown = _goal;                   // New level snaps.
            else if (_goal != _shown) _shown = Mathf.Abs(_goal - _shown) < 0.001f ? _goal : _shown + (_goal - _shown) * (1f - Mathf.Exp(-8f * dt));
            else return;
            _bar.Set(_shown);
        }

        private readonly RectTransform _root;
        private readonly Meter _bar;
        private readonly TextMeshProUGUI _level, _percent;
        private readonly CanvasGroup _group;
        /// <summary>
        /// _y holds the applied height so anchoredPosition is written only when it changes; _key
        /// starting at int.MinValue forces the first label write.
        /// </summary>
        private float _goal, _shown = -1f, _y = Bottom;
        private string _lang, _name;
        private Skills.Skill _skill;
        private Player _skillOf;
        private int _key = int.MinValue, _skillAt = -1000;

        private const float Width = 320f, Bottom = 80f, BarH = 10f, Height = 28f;
        private const float Clear = 8f;
        public const float Lift = 16f;
    }
}
