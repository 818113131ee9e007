using System;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // The raid timer, lifted off the vanilla page and set where the eye reads.
    //
    // Valheim paints it top-right, small and red against a white sky and
    // bumped up onto the debug text whenever that flag is on. This sits on the
    // HUD's own centre line, up by the health bar - the same spot the places
    // bar came down to - in copy of the same treatment: a hairpin of rules
    // that tapers to nothing, a fierce little glow behind it, and the boss
    // fight's frame. It reads the words the game already wrote - the event's
    // own localisation, and "Time Left" through Frost - so SLS's sentence
    // goes straight through untouched, which keeps it right under any
    // language the warden is running. If something else owns that line the
    // vanilla bar comes straight back.
    public sealed class EventView
    {
        /// <summary>
        /// The vanilla Hud this card stands in for; every use checks it with Unity's null test
        /// first, since it can be gone.
        /// </summary>
        private readonly global::Hud _hud;
        private readonly RectTransform _root;
        private readonly RectTransform _body;
        private readonly RectTransform _ruleL, _ruleR;
        private readonly RectTransform _bar, _fill;
        private readonly CanvasGroup _group;
        private readonly Image _iconL, _iconR;
        private readonly Image _halo;
        private readonly TextMeshProUGUI _label;
        private readonly TextMeshProUGUI _name;

        /// <summary>
        /// The vanilla event bar's own CanvasGroup, found or added on first use and kept, so its
        /// alpha can be put back when the card is switched off.
        /// </summary>
        private CanvasGroup _vanilla;
        /// <summary>
        /// The headline and the Loc.Stamp it was laid out under; Tick redoes Layout only when
        /// either differs.
        /// </summary>
        private string _text, _lang;
        /// <summary>
        /// _a runs from 0 to 1 as the fade-in progress; _barW is the bar's full width, set by
        /// Layout.
        /// </summary>
        private float _a, _barW;
        /// <summary>
        /// Last clock fraction drawn. -1 is the "no clock" value; Layout resets it to -2, which no
        /// fraction matches, so the next Tick always redraws the bar at the new width.
        /// </summary>
        private float _left = -1;
        private bool _applied;
        private bool _boss;
        /// <summary>
        /// Unscaled time before which the cached _boss answer from BossNear is reused.
        /// </summary>
        private float _bossAt;

        public bool Shown => _a > 0;
        public RectTransform Root => _root;
        public string Text => _name.text;

        private static readonly Color Blood = Palette.Hex(0xE2675C);
        private static readonly Color BloodSoft = Palette.Rgba(0xE2, 0x67, 0x5C, 0.55f);

        private static readonly BoxStyle CardStyle = new BoxStyle(
            10,
            Palette.Rgba(0x26, 0x14, 0x11, 0.90f),
            Palette.Rgba(0x0F, 0x0A, 0x09, 0.90f),
            Palette.Rgba(0xC9, 0x4A, 0x3D, 0.42f),
            1
        ).With(Theme.Shadow.Drop(0, 3, 8, Palette.Rgba(0x00, 0x00, 0x00, 0.4f)));

        /// <summary>
        /// Card height, also the height Layout keeps when it resizes the width.
        /// </summary>
        public const float H = 66;
        private const float Side = 30f;
        private const float Gap = 14f;
        private const float GlowR = 34f;
        private const float RuleW = 34f;
        private const float BarInset = 18f;

        public EventView(Transform layer, global::Hud hud)
        {
            _hud = hud;

            _root = Ui.Node(layer, "event");
            // Anchored top-centre with a top pivot, so the card hangs down from the y that Tick
            // sets.
            Ui.Place(_root, 0.5f, 1, 0, 0, 320f, H);
            _root.pivot = new Vector2(0.5f, 1);
            _group = Ui.Group(_root);
            // Starts transparent and inactive (see the end of the constructor); Tick fades it in.
            _group.alpha = 0;

            // The body carries the scale and slide of the entrance, while _root stays where it was
            // placed.
            _body = Ui.Stretch(_root, "body", 0);
            _body.pivot = new Vector2(0.5f, 1);

            _halo = Ui.Img(
                Ui.Stretch(_body, "glow", GlowR),
                Skin.Soft(64, Palette.Rgba(0xC9, 0x4A, 0x3D, 1f)),
                Color.white
            );
            // Sliced, so the soft glow's edges keep their size as Layout changes the card width.
            _halo.type = Image.Type.Sliced;
            _halo.raycastTarget = false;

            Ui.Skinned(_body, Skin.Sliced(32, CardStyle), CardStyle.Pad);

            // The red line under the card top: solid under the headline, nothing
            // at the ends - same hairpin the boss fight draws.
            var tr = Ui.Place(Ui.Node(_body, "top"), 0.5f, 1, 0, -1, 10, 1);
            tr.anchorMin = new Vector2(0, 1);
            tr.anchorMax = new Vector2(1, 1);
            tr.offsetMin = new Vector2(24, -2f);
            tr.offsetMax = new Vector2(-24, -1);

            // Left half fades from clear to Blood toward the centre; the right half mirrors it, so
            // the line is solid in the middle and clear at both ends.
            var tlol = Ui.Stretch(tr, "l", 0);
            tlol.anchorMax = new Vector2(0.5f, 1);
            Ui.Img(tlol, Skin.HGradient(128, Palette.Clear, Blood), Color.white);
            var tror = Ui.Stretch(tr, "r", 0);
            tror.anchorMin = new Vector2(0.5f, 0);
            Ui.Img(tror, Skin.HGradient(128, Blood, Palette.Clear), Color.white);

            // "Raid on the way", then the raid's own words, then bars both sides
            // - one colour running through the feed rows and their bars.
            var cap = TextStyle.SemiBold(11f, Blood, 3.5f);
            _label = Ui.Label(
                _body,
                "l",
                cap,
                0.5f,
                0,
                9f + cap.Baseline(1.3f),
                160f,
                TextAlignmentOptions.Top
            );
            _label.fontStyle = FontStyles.UpperCase;

            // Vertical centre of the caption's first line, with the top of the card as zero. The
            // icons and rules are placed on it so they line up with the caption.
            float beam = -(9f + cap.Size * 0.62f);
            _iconL = Ui.Icon(
                _body,
                "il",
                Icons.Get("swords"),
                Blood,
                0.5f,
                1,
                0,
                beam + 6.5f,
                13
            );
            _iconL.preserveAspect = true;
            _iconR = Ui.Icon(
                _body,
                "ir",
                Icons.Get("swords"),
                Blood,
                0.5f,
                1,
                0,
                beam + 6.5f,
                13
            );
            _iconR.preserveAspect = true;
            // Mirrored on x so the two sword icons face each other.
            _iconR.rectTransform.localScale = new Vector3(-1, 1, 1);

            _ruleL = Ui.Place(Ui.Node(_body, "rl"), 0.5f, 1, 0, beam, RuleW, 1);
            Ui.Img(
                _ruleL,
                Skin.HGradient(128, Palette.Clear, BloodSoft),
                Color.white
            );
            _ruleR = Ui.Place(Ui.Node(_body, "rr"), 0.5f, 1, 0, beam, RuleW, 1);
            Ui.Img(
                _ruleR,
                Skin.HGradient(128, BloodSoft, Palette.Clear),
                Color.white
            );

            var nm = TextStyle.Display(20f, Palette.Gold, 1.5f);
            _name = Ui.Label(
                _body,
                "n",
                nm,
                0.5f,
                0,
                27f + nm.Baseline(1.2f),
                600f,
                TextAlignmentOptions.Top
            );

            // The raid's clock. Hidden where the raid has no clock left to read.
            _bar = Ui.Place(Ui.Node(_body, "bar"), 0.5f, 0, 0, 9f, 100f, 2f);
            // Track of the clock bar; _fill is centred on it, so the fill shrinks toward the
            // middle from both sides.
            Ui.Fill(_bar, 1, Palette.Black60, Palette.Black60);
            _fill = Ui.Place(Ui.Node(_bar, "f"), 0.5f, 0.5f, 0, 0, 100f, 2f);
            Ui.Img(
                _fill,
                Skin.HGradient(128, Blood, Palette.Gold),
                Color.white
            );

            // Stays inactive until Tick finds something to show.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Switches between this card and the vanilla bar. A repeated value returns at once, so the
        /// vanilla group is touched only when the state changes.
        /// </summary>
        public void Apply(bool on)
        {
            if (_applied == on)
                return;

            _applied = on;

            if (_hud && _hud.m_eventBar)
            {
                if (_vanilla == null)
                    _vanilla =
                        _hud.m_eventBar.GetComponent<CanvasGroup>()
                        ?? _hud.m_eventBar.AddComponent<CanvasGroup>();

                // Hides the vanilla bar by alpha instead of deactivating it, so the game keeps
                // writing its text and activeSelf, which Tick reads for raids from other mods.
                _vanilla.alpha = on ? 0 : 1;
            }

            if (!on)
            {
                // Zeroing _a means Shown is false at once, with no fade-out, when the card is
                // turned off.
                _a = 0;
                _root.gameObject.SetActive(false);
            }
        }

        // The words change per raid and per language, not per frame - set them
        // once and let them sit. Sizing the card per raid keeps a short name from
        // sailing in a long raid's frame.
        private void Layout(string text)
        {
            _text = text;
            _lang = Loc.Stamp;

            _label.text = Loc.EventRaid;
            // Width of the caption as drawn, rounded up. Everything that flanks it is placed from
            // this number.
            float cap = Mathf.Ceil(Ui.Measure(_label, _label.text).x);
            _label.rectTransform.sizeDelta = new Vector2(
                cap + 8f,
                _label.rectTransform.sizeDelta.y
            );

            // Example: a 100 px caption puts the icons at ±62 and the rules at ±89. The card is
            // then at least (89+17)*2 = 212 wide before the 60 px of side padding.
            float beamx = cap * 0.5f + 12f;
            SetX(_iconL.rectTransform, -beamx);
            SetX(_iconR.rectTransform, beamx);
            float rulex = beamx + 10f + 17f;
            SetX(_ruleL, -rulex);
            SetX(_ruleR, rulex);

            _name.text = text;
            float w = Mathf.Ceil(Ui.Measure(_name, text).x);
            _name.rectTransform.sizeDelta = new Vector2(
                w + 8f,
                _name.rectTransform.sizeDelta.y
            );

            // The card fits whichever is wider, the name or the caption with its icons and rules,
            // plus Side on each side.
            float width = Mathf.Ceil(Mathf.Max(w, (rulex + 17f) * 2f) + Side * 2);
            _root.sizeDelta = new Vector2(width, H);

            // The bar stays BarInset in from each edge of the card.
            _barW = width - BarInset * 2;
            _bar.sizeDelta = new Vector2(_barW, 2f);

            _left = -2;
        }

        private static void SetX(RectTransform rt, float x)
        {
            var p = rt.anchoredPosition;
            rt.anchoredPosition = new Vector2(x, p.y);
        }

        // Whether the raid's own name is a warning of a boss rather than one of
        // the raids. The game decides from the names it brings its own raids
        // up by; a raid an addon makes and names's one is taken by what is
        // where the raid is - a boss lying there turns the card into a warning.
        private bool BossNear(RandomEvent ev)
        {
            // Any name starting with "boss", in any letter case, counts without a scan.
            if (
                ev.m_name != null
                && ev.m_name.StartsWith("boss", StringComparison.OrdinalIgnoreCase)
            )
                return true;

            // Asking the scene every frame the card shows would be a scan of every
            // living creature; the answer holds while the player is on the move.
            float now = Time.unscaledTime;
            if (now < _bossAt)
                return _boss;

            // Caches the result for half a second of unscaled time, so pausing does not keep the
            // cache from running out.
            _bossAt = now + 0.5f;
            _boss = false;

            var p = Player.m_localPlayer;
            // With no local player, the cached false stands until the next check.
            if (!p)
                return false;

            var o = p.transform.position;
            // Search radius is the event range, but never less than 100. Squared distances are
            // compared, so no square root is taken.
            float d = Mathf.Max(ev.m_eventRange, 100f);
            var beasts = Character.GetAllCharacters();
            for (int i = 0; i < beasts.Count; i++)
            {
                var b = beasts[i];
                if (b && b.IsBoss() && !b.IsDead())
                    if ((b.transform.position - o).sqrMagnitude < d * d)
                    {
                        _boss = true;
                        break;
                    }
            }

            return _boss;
        }

        // Runs whether or not the page is open, so the card is ready the moment
        // a raid comes up on the way.
        public void Tick(float x, float top, float dt)
        {
            // Does nothing until Apply(true); Apply(false) has already hidden the card.
            if (!_applied)
                return;

            var rs = RandEventSystem.instance;
            var ev = rs ? rs.GetActiveEvent() : null;
            // Defers to the vanilla boss health bar, so the two never show at once.
            bool boss = EnemyHud.instance && EnemyHud.instance.ShowingBossHud();

            // A raid lasts a while; a brief one is a raid walking off again.
            bool want = ev != null && !boss && ev.GetTime() > 3 && !BossNear(ev);

            // The raids that don't run on the active-event clock - SLS's, Lox's,
            // Frost's, whichever the game has up - ride in through the bar they
            // own. SLS keeps handing the bar its own cascade, its percentage and
            // its "Time Left" as it counts the wave down, so everything the page
            // needs is right there in it.
            string flow = null;
            // Only when no active event exists: a visible vanilla bar with text means another mod
            // is driving it, so that text is used as the headline.
            if (!want && ev == null && !boss && _hud && _hud.m_eventBar
                && _hud.m_eventBar.activeSelf && _hud.m_eventName
                && !string.IsNullOrEmpty(_hud.m_eventName.text))
            {
                flow = _hud.m_eventName.text;
                want = true;
            }

            float target = want ? 1f : 0;
            if (want)
            {
                // The raid's headline runs through the game's localisation first,
                // so a {0} or a {1} it still carries comes out as the raid's words
                // and not as the two digits.
                string now = flow
                    ?? Localization.instance.Localize(ev.GetHudText());
                if (now != _text || _lang != Loc.Stamp)
                    Layout(now);
            }

            // Fully faded out and nothing wanted: skip the work this frame.
            if (_a == target && !want)
                return;

            // Fades at 3 per second, so a full fade in or out takes about a third of a second.
            _a = Mathf.MoveTowards(_a, target, dt * 3f);
            bool visible = _a > 0;
            if (_root.gameObject.activeSelf != visible)
                _root.gameObject.SetActive(visible);
            if (!visible)
                return;

            // Ease-out of _a. For example, _a = 0.5 gives t = 0.75.
            float t = 1 - (1 - _a) * (1 - _a);
            _group.alpha = t;

            var pos = new Vector2(x, -top - Gap);
            if (_root.anchoredPosition != pos)
                _root.anchoredPosition = pos;

            // Grows from 94% to full size and settles from 10 px lower as t goes from 0 to 1.
            float s = 0.94f + 0.06f * t;
            _body.localScale = new Vector3(s, s, 1);
            _body.anchoredPosition = new Vector2(0, (1 - t) * 10);

            // A warning that keeps one shape on the wall reads as furniture.
            float clock = Time.unscaledTime;
            // Alpha swings between 0.2 and 1.0. The halo runs slower, from 0.11 to 0.23.
            float pulse = 0.6f + Mathf.Sin(clock * 3.2f) * 0.4f;
            var rule = new Color(Blood.r, Blood.g, Blood.b, pulse);
            _iconL.color = rule;
            _iconR.color = rule;
            _halo.color = new Color(1, 1, 1, 0.17f + Mathf.Sin(clock * 1.5f) * 0.06f);

            // Fraction of time left, 0 to 1, or -1 when there is no clock. A zero duration gives
            // -1 so the division never runs.
            float left =
                ev != null
                    ? (ev.m_duration > 0 ? Mathf.Clamp01(1 - ev.m_time / ev.m_duration) : -1f)
                    // SLS counts its own waves and e.g. the Horde Lord counts up to
                    // one with no clock at all, which is not an hour left.
                    : flow != null && Mods.Sls.On ? Mods.Sls.RaidLeft() : -1f;
            // Changes smaller than 0.001 skip the bar update, since the fill width is rounded to
            // whole pixels anyway.
            if (Mathf.Abs(left - _left) < 0.001f)
                return;

            _left = left;
            bool bar = left >= 0;
            if (_bar.gameObject.activeSelf != bar)
                _bar.gameObject.SetActive(bar);
            if (bar)
                _fill.sizeDelta = new Vector2(Mathf.Round(_barW * left), 2f);
        }
    }
}
