/*
 * Draws a stack of up to four boss health cards near the top of the HUD in place of the game's own
 * boss bars, which it hides by zeroing each bar's CanvasGroup alpha rather than disabling it. Tick
 * drives everything once per frame. Every 0.2 s Scan collects shown, living bosses sorted by
 * distance, and Assign binds them to card slots through Enter; then each card is positioned, faded
 * and animated by TickCard. Relabel lays out the name, star row and rules, while ApplyBar and
 * LookCard restyle cards when settings change. Tick does no work until Apply(true) has been
 * called.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Hud
{
    public sealed class BossBarView
    {
        /// <summary>
        /// Number of card slots built up front; bosses past this count only raise the "+N" label.
        /// </summary>
        public const int MaxCards = 4;
        public const int StarIcons = 8;

        /// <summary>
        /// Track height when the health text is drawn inside the bar, against BarH (14) when the
        /// text sits below it.
        /// </summary>
        private const float BarHInside = 20f;

        public const float W = 560f;
        public const float CardH = 82f;
        public const float Gap = 8f;
        /// <summary>
        /// Scale for every card after the first, so the nearest boss reads larger: a secondary card
        /// is 82 * 0.76 = 62.3 tall in the stack.
        /// </summary>
        public const float Secondary = 0.76f;

        // Bar geometry relative to the card's top-centre.
        private const float BarTop = 50f;
        private const float BarH = 14f;
        private const float Inset = 2f;
        private const float FaceD = 48f;
        // Gap between the name and the ruled strokes.
        private const float RuleGap = 16f;

        /// <summary>
        /// Shared track look: a rounded, dark, translucent box with a faint gold border and an
        /// inner shadow.
        /// </summary>
        static readonly BoxStyle TrackStyle = new BoxStyle(7f, Palette.Rgba(12, 9, 7, 0.78f), Palette.Rgba(214, 178, 110, 0.38f), 1f)
            .With(Shadow.In(0f, 2f, 5f, Palette.Black60));
        static readonly Color BloodTop = Palette.Hex(0xE86F5F, 1f);
        static readonly Color BloodBottom = Palette.Hex(0x9E2A22, 1f);
        static readonly Color GhostColor = Palette.Rgba(150, 62, 52, 0.7f);
        static readonly Color Rule = Palette.Rgba(217, 183, 109, 0.7f);
        /// <summary>
        /// All 101 percentage strings are built once, so per-frame updates assign a cached string
        /// instead of allocating a new one.
        /// </summary>
        static readonly string[] Pcts = MakePcts();

        /// <summary>
        /// Bound once through Harmony to EnemyHud's non-public TestShow, so Scan applies the game's
        /// own show test to each boss.
        /// </summary>
        static readonly Func<EnemyHud, Character, bool, bool> TestShow =
            AccessTools.MethodDelegate<Func<EnemyHud, Character, bool, bool>>(AccessTools.Method(typeof(EnemyHud), "TestShow"));

        /// <summary>
        /// Seconds between boss scans, measured on unscaled time.
        /// </summary>
        const float ScanEvery = 0.2f;
        /// <summary>
        /// Seconds a dead boss's card stays live before it starts fading out.
        /// </summary>
        const float HoldDead = 0.9f;
        /// <summary>
        /// Seconds the ghost bar holds at its pre-hit width after the latest hit before it starts
        /// shrinking.
        /// </summary>
        const float GhostDelay = 0.4f;
        public const float Sticky = 8f;
        const float StarW = 16f;

        // Prefab name -> trophy icon, null when the boss has none.
        static readonly Dictionary<string, Sprite> Faces = new Dictionary<string, Sprite>(16);
        /// <summary>
        /// Scratch tint buffer shared by all cards; Relabel fills it and reads it at once, so no
        /// card keeps a reference to it.
        /// </summary>
        static readonly Color[] StarTint = new Color[StarIcons];
        /// <summary>
        /// Star chip sprite, built by the first MakeCard and reused by the later ones.
        /// </summary>
        static Sprite _chip;

        sealed class Card
        {
            public int StarCfg = -1;
            // Pieces kept on the card so the look toggle can hide them per style.
            public Image Shade;
            public RectTransform Root;
            public RectTransform Body;
            public RectTransform Track, FaceRt;
            public int Mask;
            public CanvasGroup Group;
            public TextMeshProUGUI Name;
            public RectTransform Area, Fill, Ghost, Shine, RuleL, RuleR, DiaL, DiaR, NameRt;
            public TextMeshProUGUI Pct;
            public Image Face, Flash, Low;
            public int InsideShown = -1;
            public int Level = -1;
            public TextMeshProUGUI StarNum;
            public RectTransform StarChip;
            // Star icons, tinted in the boss's colour where it has one.
            public Image[] Stars;
            public Character Who;
            public string NameText;
            /// <summary>
            /// A is fade progress from 0 to 1 and Target is where it is heading; Value and
            /// GhostValue are health fractions; Hold is the ghost's pause timer; FlashA is the hit
            /// flash strength; Intro is count-up progress; Dead is the unscaled time death was
            /// first seen (0 while alive); Seed offsets the shine phase.
            /// </summary>
            public float A, Target, Value, GhostValue, Hold, FlashA, Intro, Dead, Seed;
            /// <summary>
            /// -1 means "nothing shown yet", which forces the next TickCard to rewrite the text.
            /// </summary>
            public int PctShown = -1, HpShown = -1, MaxShown = -1, ModeShown = -1;
            public bool Live, FlashNew;
            // Offset in the stack; NaN until the card is placed.
            public float Y = float.NaN;
            public float Scale = 1f, PctY0;
            /// <summary>
            /// Last applied fill and ghost widths, kept so sizeDelta is only written when the
            /// rounded width changes.
            /// </summary>
            public float LastFill = -1f, LastGhost = -1f;
        }

        readonly Card[] _cards = new Card[4];
        /// <summary>
        /// _want and _dist are parallel lists: the bosses Scan picked and their distances, both
        /// sorted nearest first.
        /// </summary>
        readonly List<Character> _want = new List<Character>(8);
        readonly List<float> _dist = new List<float>(8);
        /// <summary>
        /// Native boss bar objects whose CanvasGroup alpha this view zeroed, kept so Vanilla can
        /// restore them.
        /// </summary>
        readonly HashSet<GameObject> _hidden = new HashSet<GameObject>();
        readonly RectTransform _root;
        readonly TextMeshProUGUI _more;
        readonly Sprite _dia;
        readonly Sprite _faceRing;
        /// <summary>
        /// _extra counts bosses cut past MaxCards, and _extraShown is the value last written to the
        /// "+N" label; _look is the style last applied, and -1 forces the first Look to apply one.
        /// </summary>
        int _extraShown = -1, _extra, _look = -1;
        float _scanAt;
        /// <summary>
        /// The boss that led the previous scan; it gets a distance bonus so the lead does not flip
        /// back and forth.
        /// </summary>
        Character _primary;
        bool _applied;
        float _height;
        float _areaW;

        public float Height { get { return _height; } }
        /// <summary>
        /// True when the last Tick laid out anything; the 0.5 threshold absorbs float rounding near
        /// zero.
        /// </summary>
        public bool Shown { get { return _height > 0.5f; } }
        public RectTransform Root { get { return _root; } }

        public BossBarView(Transform layer)
        {
            // The root is anchored and pivoted at its top centre, so cards stack downward from the
            // position Tick passes in.
            _root = Ui.Place(Ui.Node(layer, "bosses"), 0.5f, 1f, 0f, 0f, W, CardH);
            _root.pivot = new Vector2(0.5f, 1f);
            _dia = Skin.Box(10, 10, new BoxStyle(1.5f, Palette.Gold, Palette.Clear, 0f), -1);
            _faceRing = Skin.Circle(48, new BoxStyle(0f, Palette.Rgba(20, 15, 11, 0.96f), Palette.Rgba(12, 9, 7, 0.96f), Palette.Gold, 2f).With(Shadow.Drop(0f, 3f, 8f, Palette.Black60)), -1);
            // Width of the fillable area: the track is 560 - 2 * 28 = 504 wide, and with the
            // 2-unit inset on each side that leaves 500, which matches W - 60.
            _areaW = W - 60f;
            for (int i = 0; i < MaxCards; i++) _cards[i] = MakeCard(i);

            TextStyle ep = TextStyle.SemiBold(12f, Palette.Linen, 2f).Shadow(new Color(0f, 0f, 0f, 0.8f), 1f, 3f, 0f);
            _more = Ui.Label(_root, "more", ep, 0.5f, 0f, ep.Baseline(1.3f), 200f, TextAlignmentOptions.Top);
            _more.gameObject.SetActive(false);

            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clamps out-of-range input, so Pct(150) returns "100%" and Pct(-3) returns "0%".
        /// </summary>
        public static string Pct(int pct)
        {
            return Pcts[Mathf.Clamp(pct, 0, 100)];
        }

        static string[] MakePcts()
        {
            string[] r = new string[101];
            for (int i = 0; i <= 100; i++) r[i] = i + "%";
            return r;
        }

        Card MakeCard(int i)
        {
            // The seed puts each card's shine sweep at a different phase: card 2 gets 2.74, which
            // starts its cycle 0.74 of the way through.
            Card c = new Card() { Seed = i * 1.37f };
            c.Root = Ui.Place(Ui.Node(_root, "boss" + i), 0.5f, 1f, 0f, 0f, W, CardH);
            c.Root.pivot = new Vector2(0.5f, 1f);
            c.Group = Ui.Group(c.Root);
            c.Group.alpha = 0f;
            c.Body = Ui.Stretch(c.Root, "body", 0f);
            c.Body.pivot = new Vector2(0.5f, 1f);

            // Dark wash behind name, bar and percentage.
            c.Shade = Ui.Img(Ui.Stretch(c.Body, "shade", 30f), Skin.Soft(64, new Color(0, 0, 0, 1)), new Color(1f, 1, 1, 0.42f));
            c.Shade.type = Image.Type.Sliced;

            TextStyle nameStyle = TextStyle.Display(23f, Palette.Gold, 3f).Shadow(new Color(0f, 0f, 0f, 0.9f), 2f, 8f, 0f);
            c.Name = Ui.Label(c.Body, "name", nameStyle, 0.5f, 0f, 2f + nameStyle.Baseline(1.2f), 440f, TextAlignmentOptions.Top);
            c.Name.overflowMode = TextOverflowModes.Ellipsis;
            c.NameRt = c.Name.rectTransform;

            // Puts the rules level with the middle of the name: 23 * 0.62 = 14.26, so ruleY =
            // -16.26.
            float ruleY = -(2f + nameStyle.Size * 0.62f);
            // Inner ends sit RuleGap from the name; a diamond caps each outer end.
            c.RuleL = Ui.Place(Ui.Node(c.Body, "rl"), 0.5f, 1f, 0f, ruleY, 60f, 1.5f);
            c.RuleL.pivot = new Vector2(1f, 0.5f);
            Ui.Img(c.RuleL, Skin.HGradient(128, Palette.Clear, Rule), Color.white);
            c.RuleR = Ui.Place(Ui.Node(c.Body, "rr"), 0.5f, 1f, 0f, ruleY, 60f, 1.5f);
            c.RuleR.pivot = new Vector2(0f, 0.5f);
            Ui.Img(c.RuleR, Skin.HGradient(128, Rule, Palette.Clear), Color.white);
            c.DiaL = Ui.Place(Ui.Node(c.Body, "dl"), 0.5f, 1f, 0f, ruleY, 7f, 7f);
            c.DiaL.pivot = new Vector2(0.5f, 0.5f);
            c.DiaL.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(c.DiaL, _dia, Color.white);
            c.DiaR = Ui.Place(Ui.Node(c.Body, "dr"), 0.5f, 1f, 0f, ruleY, 7f, 7f);
            c.DiaR.pivot = new Vector2(0.5f, 0.5f);
            c.DiaR.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(c.DiaR, _dia, Color.white);

            // Up to eight star icons; past the configured count a number and a single star stand in.
            c.Stars = new Image[StarIcons];
            TextStyle starStyle = TextStyle.SemiBold(19f, Palette.Parchment, 0f).Shadow(new Color(0f, 0f, 0f, 0.9f), 1f, 4f, 0f);
            // Backing chip behind the stars, kept hidden.
            c.StarChip = Ui.Place(Ui.Node(c.Body, "starchip"), 0.5f, 1f, 0f, 0f, 60f, 26f);
            c.StarChip.pivot = new Vector2(0f, 0.5f);
            // The chip sprite is created on the first call and cached in the static _chip for
            // later cards.
            Image chipImg = Ui.Img(c.StarChip, _chip ?? (_chip = Skin.Sliced(32, new BoxStyle(13f, Palette.Rgba(12, 9, 7, 0.8f), Palette.Rgba(217, 183, 109, 0.65f), 1f), -1)), Color.white);
            chipImg.type = Image.Type.Sliced;
            chipImg.raycastTarget = false;
            c.StarChip.gameObject.SetActive(false);

            // The star count label is re-anchored to the top centre with a left pivot, so Relabel
            // can place its left edge at the start of the star row.
            c.StarNum = Ui.Label(c.Body, "starnum", starStyle, 0.5f, 0f, 0f, 50f, TextAlignmentOptions.Left);
            c.StarNum.rectTransform.anchorMin = c.StarNum.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            c.StarNum.rectTransform.pivot = new Vector2(0f, 0.5f);
            c.StarNum.rectTransform.sizeDelta = new Vector2(50f, 22f);
            c.StarNum.raycastTarget = false;
            c.StarNum.gameObject.SetActive(false);
            for (int s = 0; s < c.Stars.Length; s++)
            {
                // These positions are provisional; Relabel sets each star's x and ApplyBar moves
                // all of them to y = -30.
                c.Stars[s] = Ui.Icon(c.Body, "star" + s, Icons.Get("star"), Palette.Gold, 0.5f, 1f, 0f, ruleY + 7f, 14f);
                c.Stars[s].preserveAspect = true;
                c.Stars[s].gameObject.SetActive(false);
            }

            float x = 28f;
            // The track starts 28 in from each side and 50 below the card top, giving a width of
            // 560 - 56 = 504.
            RectTransform track = c.Track = Ui.TL(c.Body, "track", x, BarTop, W - x * 2f, BarH);
            Ui.Skinned(track, Skin.Sliced(14, TrackStyle, -1), TrackStyle.Pad, true);

            // Low-health throb behind the track.
            c.Low = Ui.Img(Ui.Stretch(track, "low", 12f), Skin.Soft(24, Palette.Hex(0xE2675C, 1f)), new Color(1f, 1, 1, 0f));
            c.Low.type = Image.Type.Sliced;
            // Moved to first sibling so the throb draws beneath the track's other children instead
            // of over the fill.
            c.Low.rectTransform.SetAsFirstSibling();

            c.Area = Ui.Stretch(track, "area", -Inset);
            // Ghost is added before Fill, so the fill draws on top and the ghost shows only where
            // it is wider.
            c.Ghost = Ui.TL(c.Area, "ghost", 0f, 0f, 0f, BarH - 4f);
            Ui.Fill(c.Ghost, 5f, GhostColor, GhostColor);
            c.Fill = Ui.TL(c.Area, "fill", 0f, 0f, 0f, BarH - 4f);
            Ui.Fill(c.Fill, 5f, BloodTop, BloodBottom).SetGlow(new Color(1f, 1, 1, 0.16f), 2f);
            // Clips the shine and flash children to the current fill width, so the sweep never
            // shows over the empty part of the track.
            c.Fill.gameObject.AddComponent<RectMask2D>();
            // The shine starts 90 units left of the fill and is 90 wide, so each sweep enters from
            // outside the visible fill.
            c.Shine = Ui.TL(c.Fill, "shine", -90f, 0f, 90f, BarH - 4f);
            Ui.Img(c.Shine, Skin.HGradient(128, Palette.Clear, new Color(1f, 1, 1, 0.38f)), Color.white);
            // Fading tail after the shine.
            RectTransform stail = Ui.Stretch(c.Shine, "tail", 0f);
            stail.anchorMin = new Vector2(1f, 0f);
            stail.offsetMax = new Vector2(40f, 0f);
            Ui.Img(stail, Skin.HGradient(128, new Color(1f, 1, 1, 0.38f), Palette.Clear), Color.white);
            // The flash starts fully transparent; TickCard raises its alpha on each hit.
            c.Flash = Ui.Img(Ui.Stretch(c.Fill, "flash", 0f), null, new Color(1f, 1, 1, 0f));

            TextStyle pct = TextStyle.SemiBold(12f, Palette.Parchment, 1f).Shadow(new Color(0f, 0f, 0f, 0.85f), 1f, 3f, 0f);
            c.Pct = Ui.Label(c.Body, "pct", pct, 0.5f, 0f, BarTop + BarH + 1f + pct.Baseline(1.2f), 240f, TextAlignmentOptions.Top);
            // The label's original y is saved so ApplyBar can offset from it on every toggle
            // instead of stacking the offsets.
            c.PctY0 = c.Pct.rectTransform.anchoredPosition.y;

            // Dark ringed circle behind the portrait.
            RectTransform face = c.FaceRt = Ui.TL(c.Body, "face", 0f, BarTop + BarH / 2f - FaceD / 2f, FaceD, FaceD);
            Ui.Img(face, _faceRing, Color.white);
            c.Face = Ui.Icon(face, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 34f);
            c.Face.preserveAspect = true;
            // Brings the new card in line with the current style setting before Look has run.
            LookCard(c, Prefs.Bosses.Variant.Value);

            c.Root.gameObject.SetActive(false);
            return c;
        }

        /// <summary>
        /// Turns the custom bars on or off; repeated calls with the same value do nothing.
        /// </summary>
        public void Apply(bool on)
        {
            if (_applied == on) return;
            _applied = on;
            if (!on)
            {
                // When turned off, every card is unbound and snapped invisible at once, with no
                // fade.
                for (int i = 0; i < MaxCards; i++)
                {
                    Card c = _cards[i];
                    c.Who = null;
                    c.Live = false;
                    c.A = 0f;
                    c.Target = 0f;
                    c.Root.gameObject.SetActive(false);
                }
                _height = 0f;
                _root.gameObject.SetActive(false);
            }
            // The native bars are hidden while this view is on and restored when it is off.
            Vanilla(!on);
        }

        // CanvasGroup per child rather than disabling the root, so the native TestShow still runs.
        void Vanilla(bool show)
        {
            EnemyHud eh = EnemyHud.instance;
            if (!show)
            {
                if (eh) HideVanilla(eh);
                return;
            }
            // Restores only the objects this view hid, skipping any that have since been
            // destroyed.
            foreach (GameObject go in _hidden)
            {
                if (!go) continue;
                CanvasGroup cg = go.GetComponent<CanvasGroup>();
                if (cg) cg.alpha = 1f;
            }
            _hidden.Clear();
        }

        /// <summary>
        /// Hides native children of the EnemyHud root whose names contain "Boss". Objects already
        /// in the set are skipped, so each one is handled only once until Vanilla restores it.
        /// </summary>
        void HideVanilla(EnemyHud eh)
        {
            Transform ht = eh.m_hudRoot.transform;
            for (int i = 0; i < ht.childCount; i++)
            {
                GameObject go = ht.GetChild(i).gameObject;
                if (_hidden.Contains(go) || !go.name.Contains("Boss")) continue;
                _hidden.Add(go);
                // Reuses an existing CanvasGroup if there is one; turning off blocksRaycasts as
                // well stops the invisible bar from taking pointer input.
                CanvasGroup cg = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                cg.alpha = 0f;
                cg.blocksRaycasts = false;
            }
            // Destroyed objects are pruned once the set grows.
            if (_hidden.Count > 16) _hidden.RemoveWhere(g => !g);
        }

        /// <summary>
        /// Rebuilds _want with every boss that is not hidden, not dead and passes TestShow, sorted
        /// by distance to the player. It then keeps the nearest MaxCards and re-hides native bars,
        /// which catches any the game created since the last scan.
        /// </summary>
        void Scan(EnemyHud eh, Player p)
        {
            _want.Clear();
            _dist.Clear();
            _extra = 0;
            List<Character> all = Character.GetAllCharacters();
            Vector3 pp = p.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // TestShow, never re-deciding visibility: a sleeping fight must still show its boss.
                if (c == null || !c.IsBoss() || c.m_hideHud || c.IsDead() || !TestShow(eh, c, true)) continue;
                float d = Vector3.Distance(c.transform.position, pp);
                // Example: the current lead at 20 m counts as 12 m, so a rival only takes the lead
                // once it is more than 8 m closer.
                if (c == _primary) d -= 8f;
                // Insertion sort into a list that is never more than a handful long.
                int idx = _want.Count;
                while (idx > 0 && _dist[idx - 1] > d) idx--;
                _want.Insert(idx, c);
                _dist.Insert(idx, d);
            }
            // In the HUD editor's demo mode with no bosses around, the player stands in as a boss
            // so the layout can be previewed.
            if (_want.Count == 0 && HudEditor.Demo(Prefs.Bosses))
            {
                _want.Add(p);
                _dist.Add(0f);
            }
            _primary = _want.Count > 0 ? _want[0] : null;
            if (_want.Count > MaxCards)
            {
                _extra = _want.Count - MaxCards;
                // Example: six qualifying bosses leave _extra = 2; the two farthest are dropped
                // from both parallel lists, and the label reads "+2".
                _want.RemoveRange(MaxCards, _extra);
                _dist.RemoveRange(MaxCards, _extra);
            }
            HideVanilla(eh);
        }

        /// <summary>
        /// Applies the style variant to every card only when the setting has changed since the last
        /// call.
        /// </summary>
        void Look()
        {
            int v = Prefs.Bosses.Variant.Value;
            if (v == _look) return;
            _look = v;
            for (int i = 0; i < _cards.Length; i++)
                if (_cards[i] != null) LookCard(_cards[i], v);
        }

        static void LookCard(Card c, int v)
        {
            // Variant 0 shows the shade, rules, diamonds and portrait; variant 1 keeps only the
            // portrait; 2 and above show none of these.
            c.Shade.enabled = v == 0;
            c.RuleL.gameObject.SetActive(v == 0);
            c.RuleR.gameObject.SetActive(v == 0);
            c.DiaL.gameObject.SetActive(v == 0);
            c.DiaR.gameObject.SetActive(v == 0);
            c.FaceRt.gameObject.SetActive(v < 2);
        }

        /// <summary>
        /// Call once per frame. x and top place the stack's top centre, and dt is the frame time.
        /// Look runs before the _applied check, so the style stays current even while the view is
        /// off.
        /// </summary>
        public void Tick(float x, float top, float dt)
        {
            Look();
            if (!_applied) return;
            // Capped so a hitch cannot jump the animations.
            dt = Mathf.Min(dt, 0.05f);
            EnemyHud eh = EnemyHud.instance;
            Player p = Player.m_localPlayer;
            if (!eh || !p)
            {
                _height = 0f;
                // With no EnemyHud or local player, the view collapses to zero height until both
                // exist again.
                if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            // Unscaled time keeps scanning and animation running even when the game's time scale
            // changes.
            float now = Time.unscaledTime;
            if (now >= _scanAt)
            {
                _scanAt = now + ScanEvery;
                Scan(eh, p);
                Assign();
            }

            // The root stays active while any card is live or still fading, so exit fades can
            // finish after the last boss is gone.
            bool should = false;
            for (int i = 0; i < MaxCards; i++)
                if (_cards[i].Live || _cards[i].A > 0f) { should = true; break; }
            if (_root.gameObject.activeSelf != should) _root.gameObject.SetActive(should);
            if (!should)
            {
                _height = 0f;
                return;
            }
            Vector2 pos = new Vector2(x, -top);
            if (_root.anchoredPosition != pos) _root.anchoredPosition = pos;

            float stack = 0f;
            // Frame-rate independent smoothing factor: at 60 fps, 1 - e^(-14/60) ≈ 0.21 of the
            // remaining gap is closed each frame.
            float kf = 1f - Mathf.Exp(-14f * dt);
            for (int s = 0; s < _want.Count; s++)
            {
                Card c = Find(_want[s]);
                if (c == null) continue;
                float sc = s == 0 ? 1f : Secondary;
                // A card with no position yet snaps to its slot and scale; a placed card glides
                // there, so reordering animates instead of jumping.
                c.Scale = float.IsNaN(c.Y) ? sc : Mathf.Lerp(c.Scale, sc, kf);
                c.Y = float.IsNaN(c.Y) ? stack : Mathf.Lerp(c.Y, stack, kf);
                // Each card takes space in proportion to its eased fade, so cards below slide up
                // smoothly as one fades. Example: the lead at full alpha adds 82 + 8 = 90, and a
                // fully shown secondary adds 62.32 + 8.
                stack += (CardH * sc + Gap) * Ease(c.A);
            }
            // Every slot is ticked, including cards fading out that are no longer in _want; those
            // keep their last Y.
            for (int i = 0; i < MaxCards; i++) TickCard(_cards[i], dt, now, ref stack);
            _height = stack;

            bool showMore = _extra > 0;
            if (_more.gameObject.activeSelf != showMore) _more.gameObject.SetActive(showMore);
            if (showMore)
            {
                if (_extra != _extraShown)
                {
                    _extraShown = _extra;
                    _more.text = "+" + _extra;
                }
                // The "+N" label sits directly below the last card's space and adds 18 to the
                // reported height.
                Vector2 mp = new Vector2(0f, -stack);
                if (_more.rectTransform.anchoredPosition != mp) _more.rectTransform.anchoredPosition = mp;
                _height += 18f;
            }
        }

        /// <summary>
        /// Only live cards match, so a boss whose card is fading out gets a new card instead of
        /// reviving the old one.
        /// </summary>
        Card Find(Character who)
        {
            for (int i = 0; i < MaxCards; i++)
                if (_cards[i].Live && _cards[i].Who == who) return _cards[i];
            return null;
        }

        // A card that should be showing but is not takes the first free slot. Fading ones only in a last resort,
        // so a third boss at distance never contends with a dying one that has time to fade.
        void Assign()
        {
            // First pass: a dead boss keeps its live card but gets a death time if TickCard has
            // not set one, and a living boss that fell out of _want starts fading out.
            for (int i = 0; i < MaxCards; i++)
            {
                Card c = _cards[i];
                if (!c.Live) continue;
                if (c.Who == null || c.Who.IsDead())
                {
                    if (c.Dead == 0f) c.Dead = Time.unscaledTime;
                }
                else if (!_want.Contains(c.Who)) c.Live = false;
            }
            for (int s = 0; s < _want.Count; s++)
            {
                Character w = _want[s];
                if (Find(w) != null) continue;
                Card free = null;
                for (int i = 0; i < MaxCards && free == null; i++)
                    if (!_cards[i].Live && _cards[i].A <= 0f) free = _cards[i];
                for (int i = 0; i < MaxCards && free == null; i++)
                    if (!_cards[i].Live) free = _cards[i];
                if (free != null) Enter(free, w);
            }
        }

        /// <summary>
        /// Binds a boss to a card and resets every per-boss state, so no value from the previous
        /// occupant leaks into the new one.
        /// </summary>
        void Enter(Card c, Character who)
        {
            c.Who = who;
            c.Live = true;
            c.Dead = 0f;
            c.Intro = 0f;
            // The value and ghost start at current health, so a boss that is already wounded shows
            // no phantom damage on entry.
            c.Value = who.GetHealthPercentage();
            c.GhostValue = c.Value;
            c.Hold = 0f;
            c.FlashA = 0f;
            c.PctShown = c.HpShown = c.MaxShown = c.ModeShown = -1;
            c.LastFill = c.LastGhost = -1f;
            c.Level = -1;           // mod colours may arrive after the name; force a relabel
            c.NameText = null;
            c.Y = float.NaN;        // started from the stack position when that is known
            if (c.A <= 0f) c.A = 0f; // reuse from zero rather than snapping to full
            // Without a trophy icon the portrait falls back to a gold star at 22 units instead of
            // 36.
            Sprite face = FaceOf(who.gameObject);
            c.Face.sprite = face != null ? face : Icons.Get("star");
            c.Face.color = face != null ? Color.white : Palette.Gold;
            c.Face.rectTransform.sizeDelta = face != null ? new Vector2(36f, 36f) : new Vector2(22f, 22f);
            Relabel(c);
            c.Root.gameObject.SetActive(true);
            // Moved to last sibling so the newest card draws above any card still fading in the
            // same place.
            c.Root.SetAsLastSibling();
        }

        /// <summary>
        /// Rebuilds the name, star row and rules only when the name, star level, star setting or
        /// elite mask has changed since the last call.
        /// </summary>
        void Relabel(Card c)
        {
            Character who = c.Who;
            if (who == null) return;
            string nm = Localization.instance.Localize(who.GetHoverName());
            // Star level and colours come from Elite.
            int lvl = Elite.Stars(who) + 1;
            int cfg = Plugin.BossMaxStars.Value;
            int mask = Elite.Mask(who);
            if (nm == c.NameText && lvl == c.Level && cfg == c.StarCfg && mask == c.Mask) return;
            c.Mask = mask;
            Elite.Colors(who, StarTint);
            c.NameText = nm;
            c.Level = lvl;
            c.StarCfg = cfg;
            c.Name.text = nm;
            // Name width is measured from the text and capped at 420, so the ruled lines can be
            // placed just outside it.
            float nameW = Mathf.Min(Mathf.Ceil(Ui.Measure(c.Name, nm).x), 440f - 20f);
            int cap = Mathf.Max(0, lvl - 1);
            // When the star count exceeds the configured maximum, the row turns into a number
            // followed by one star. Example: 12 stars with a setting of 8 shows "12" and one star.
            bool showNum = cap > cfg;
            float numW = 0f;
            if (showNum)
            {
                c.StarNum.text = cap.ToString();
                numW = Mathf.Ceil(Ui.Measure(c.StarNum, c.StarNum.text).x);
            }
            // Example without the number: cap = 3 gives 3 * 16 + 2 * 1.5 = 51, so rowLeft = -25.5,
            // and the star centres land at -17.5, 0 and 17.5.
            float starRow = cap == 0 ? 0f : (showNum ? numW + 3f + StarW : cap * StarW + (cap - 1) * 1.5f);
            // Ruled lines reach toward the bar but keep a gap from the name; the name itself stays centred.
            float half = nameW * 0.5f;
            c.NameRt.sizeDelta = new Vector2(nameW + 4f, c.NameRt.sizeDelta.y);
            c.NameRt.anchoredPosition = new Vector2(0f, c.NameRt.anchoredPosition.y);
            if (c.StarNum.gameObject.activeSelf != showNum) c.StarNum.gameObject.SetActive(showNum);
            if (c.StarChip.gameObject.activeSelf) c.StarChip.gameObject.SetActive(false);
            float rowLeft = -starRow * 0.5f;
            c.StarNum.rectTransform.anchoredPosition = new Vector2(rowLeft, c.StarNum.rectTransform.anchoredPosition.y);
            for (int s = 0; s < c.Stars.Length; s++)
            {
                bool on = showNum ? s == 0 : s < cap;
                if (c.Stars[s].gameObject.activeSelf != on) c.Stars[s].gameObject.SetActive(on);
                if (!on) continue;
                RectTransform rt = (RectTransform)c.Stars[s].transform;
                // Stars whose tint was left with zero alpha fall back to gold.
                c.Stars[s].color = StarTint[s].a > 0f ? StarTint[s] : Palette.Gold;
                rt.sizeDelta = new Vector2(StarW, StarW);
                rt.anchoredPosition = new Vector2(showNum ? rowLeft + numW + 3f + StarW * 0.5f : rowLeft + s * (StarW + 1.5f) + StarW * 0.5f, rt.anchoredPosition.y);
            }
            // Example: nameW = 200 gives gap = 116 and rw = 134, so the diamonds sit at ±250. The
            // outer ends stay at ±250 until a long name pushes rw down to its 20 minimum.
            float gap = half + RuleGap;
            float rw = Mathf.Max(20f, 250f - gap);
            c.RuleL.anchoredPosition = new Vector2(-gap, c.RuleL.anchoredPosition.y);
            c.RuleL.sizeDelta = new Vector2(rw, 1.5f);
            c.RuleR.anchoredPosition = new Vector2(gap, c.RuleR.anchoredPosition.y);
            c.RuleR.sizeDelta = new Vector2(rw, 1.5f);
            c.DiaL.anchoredPosition = new Vector2(-gap - rw, c.DiaL.anchoredPosition.y);
            c.DiaR.anchoredPosition = new Vector2(gap + rw, c.DiaR.anchoredPosition.y);
        }

        /// <summary>
        /// Per-frame update for one card: fade, position, scale, label refresh, the health and
        /// ghost bars, the text, the hit flash, the shine and the low-health throb. Cards that are
        /// neither live nor visible return at once.
        /// </summary>
        void TickCard(Card c, float dt, float now, ref float stack)
        {
            if (!c.Live && c.A <= 0f) return;
            bool dead = c.Who == null || c.Who.IsDead();
            if (dead && c.Dead == 0f) c.Dead = now;
            // Death starts a 0.9 s hold with the card fully shown; after that the card is no
            // longer live and begins fading.
            if (dead && now - c.Dead > HoldDead) c.Live = false;

            c.Target = c.Live ? 1f : 0f;
            // At these rates a full fade-in takes about 0.31 s and a full fade-out about 0.38 s.
            c.A = Mathf.MoveTowards(c.A, c.Target, dt * (c.Live ? 3.2f : 2.6f));
            // Once fully faded, the card drops its boss and position and is deactivated, so the
            // slot is free for the preferred choice in Assign.
            if (c.A <= 0f && !c.Live)
            {
                c.Who = null;
                c.Y = float.NaN;
                c.Root.gameObject.SetActive(false);
                return;
            }
            // A card the stacking loop did not place starts at the current bottom of the stack at
            // secondary scale.
            if (float.IsNaN(c.Y))
            {
                c.Y = stack;
                c.Scale = Secondary;
            }
            // Quadratic ease-out: A = 0.5 gives 0.75, so motion is fast early and settles gently.
            float eA = Ease(c.A);

            // Rises in from below and drops away while fading out.
            c.Group.alpha = eA;
            // The vertical offset is BarH while entering and -10 while leaving, shrinking to zero
            // as eA reaches 1.
            Vector2 pos = new Vector2(0f, -c.Y + (1f - eA) * (c.Live ? BarH : -10f));
            if ((c.Root.anchoredPosition - pos).sqrMagnitude > 0.01f) c.Root.anchoredPosition = pos;
            // The card grows from 95% to 100% of its stack scale as it fades in.
            float sc = c.Scale * (0.95f + 0.05f * eA);
            if (Mathf.Abs(c.Body.localScale.x - sc) > 0.0005f) c.Body.localScale = new Vector3(sc, sc, 1f);

            // Re-read every 16 frames or when the star setting changes; Relabel skips unchanged input.
            if (!dead && ((Time.frameCount & 15) == 0 || c.StarCfg != Plugin.BossMaxStars.Value)) Relabel(c);

            bool inside = Plugin.HealthInside.Value;
            // InsideShown starts at -1, so the first tick always applies a bar layout.
            if ((inside ? 1 : 0) != c.InsideShown) ApplyBar(c, inside);

            float v = dead ? 0f : c.Who.GetHealthPercentage();
            // A drop of more than 0.05% counts as a hit. The ghost is raised to the pre-hit value
            // only when no hold is running, so rapid hits keep marking the first value, and each
            // hit restarts the 0.4 s hold.
            if (v < c.Value - 0.0005f)
            {
                if (c.Hold <= 0f) c.GhostValue = Mathf.Max(c.GhostValue, c.Value);
                c.Hold = GhostDelay;
                c.FlashA = 1f;
                c.FlashNew = true;
            }
            else if (v > c.Value)
            {
                // On healing the ghost is pulled up to the new value, so it never lags behind the
                // fill.
                c.GhostValue = Mathf.Max(c.GhostValue, v);
            }
            c.Value = v;

            c.Intro = Mathf.Min(1f, c.Intro + dt * 1.6f);
            if (c.Hold > 0f) c.Hold -= dt;
            else c.GhostValue = Mathf.MoveTowards(c.GhostValue, c.Value, dt * (0.25f + (c.GhostValue - c.Value) * 2f));

            // Ease-out count-up on entry.
            float f = 1f - c.Intro;
            // Intro reaches 1 in 0.625 s; halfway through, intro = 1 - 0.5³ = 0.875, which caps
            // both the fill and the ghost.
            float intro = 1f - f * f * f;
            float fill = Mathf.Min(v, intro);
            float g = Mathf.Min(Mathf.Max(c.GhostValue, fill), intro);
            // Widths are rounded to half units, which avoids constant tiny writes: 500 * 0.3333 *
            // 2 = 333.3 rounds to 333, so the width is 166.5.
            float fillW = Mathf.Round(_areaW * fill * 2f) * 0.5f;
            if (fillW != c.LastFill)
            {
                c.LastFill = fillW;
                c.Fill.sizeDelta = new Vector2(fillW, c.Fill.sizeDelta.y);
            }
            float ghostW = Mathf.Round(_areaW * g * 2f) * 0.5f;
            if (ghostW != c.LastGhost)
            {
                c.LastGhost = ghostW;
                c.Ghost.sizeDelta = new Vector2(ghostW, c.Ghost.sizeDelta.y);
            }

            // Mode 0 hides the text, 1 shows current over maximum health, and 2 shows a
            // percentage; a mode change clears the caches so the new text is written at once.
            int mode = (int)Policy.BossHealth;
            if (mode != c.ModeShown)
            {
                c.ModeShown = mode;
                c.PctShown = c.HpShown = -1;
                c.Pct.gameObject.SetActive(mode != 0);
            }
            if (mode == 2)
            {
                // Living bosses are clamped to 1–99%: 0.4% shows "1%" rather than "0%", and 99.6%
                // shows "99%" rather than "100%".
                int pl = v <= 0f ? 0 : v >= 1f ? 100 : Mathf.Clamp(Mathf.RoundToInt(v * 100f), 1, 99);
                if (pl != c.PctShown)
                {
                    c.PctShown = pl;
                    c.Pct.text = Pcts[pl];
                }
            }
            else if (mode == 1)
            {
                int cur = dead ? 0 : Mathf.CeilToInt(c.Who.GetHealth());
                // After death the last shown maximum is kept and the current value drops to 0; Max
                // guards the -1 left when no maximum was ever shown.
                int max = dead ? c.MaxShown : Mathf.RoundToInt(c.Who.GetMaxHealth());
                if (cur != c.HpShown || max != c.MaxShown)
                {
                    c.HpShown = cur;
                    c.MaxShown = max;
                    c.Pct.text = cur + " / " + Mathf.Max(max, 0);
                }
            }

            if (c.FlashA > 0f)
            {
                // The decay skips the hit frame, so the full-strength flash is drawn at least
                // once; after that it fades over 0.25 s.
                if (c.FlashNew) c.FlashNew = false;
                else c.FlashA = Mathf.Max(0f, c.FlashA - dt * 4f);
                c.Flash.color = new Color(1f, 0.93f, 0.82f, c.FlashA * 0.22f);
            }
            // The shine cycles every 1 / 0.32 ≈ 3.1 s and sweeps from -90 to 130 past the fill's
            // right edge, so its path lengthens as health rises.
            float t = (now * 0.32f + c.Seed) % 1f;
            float sx = -90f + t * (fillW + 90f + 130f);
            Vector2 sp = c.Shine.anchoredPosition;
            if (Mathf.Abs(sp.x - sx) > 0.25f) c.Shine.anchoredPosition = new Vector2(sx, sp.y);

            // Below 30% health the throb alpha swings between 0.05 and 0.65 with a period of about
            // 1.14 s; dead bosses do not throb.
            float lo = !dead && v < 0.3f ? 0.35f + 0.3f * Mathf.Sin(now * 5.5f) : 0f;
            if (Mathf.Abs(c.Low.color.a - lo) > 0.005f)
                c.Low.color = new Color(1f, 1f, 1f, lo);
        }

        // Inside: taller bar with the health text drawn over it.
        static void ApplyBar(Card c, bool inside)
        {
            // Example: inside gives a 20-high track with 16-high bars; the default gives 14 and
            // 10, matching the 10 set in MakeCard.
            c.InsideShown = inside ? 1 : 0;
            float h = inside ? BarHInside : BarH;
            float innerH = h - Inset * 2f;
            c.Track.sizeDelta = new Vector2(c.Track.sizeDelta.x, h);
            foreach (RectTransform rt in new[] { c.Ghost, c.Fill, c.Shine })
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, innerH);
            // Keeps the portrait centred on the bar at either height: 33 below the top for the
            // default and 36 for inside.
            c.FaceRt.anchoredPosition = new Vector2(c.FaceRt.anchoredPosition.x, -(BarTop + h / 2f - FaceD / 2f));
            float ticks = BarTop + h + 1f;
            float pctTop = inside ? BarTop + (h - 14.4f) * 0.5f : ticks;
            // With the text below the bar, pctTop = 65 and the label returns to PctY0. Inside,
            // pctTop = 50 + (20 - 14.4) / 2 = 52.8, which shifts the label by 12.2 to lie over the
            // bar.
            c.Pct.rectTransform.anchoredPosition = new Vector2(c.Pct.rectTransform.anchoredPosition.x, c.PctY0 + (65f - pctTop));
            float starY = -30f;
            c.StarNum.rectTransform.anchoredPosition = new Vector2(c.StarNum.rectTransform.anchoredPosition.x, starY - StarW / 2f + 1f);
            foreach (Image im in c.Stars)
                im.rectTransform.anchoredPosition = new Vector2(im.rectTransform.anchoredPosition.x, starY);
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, and is steeper near 0.
        /// </summary>
        static float Ease(float a) { return 1f - (1f - a) * (1f - a); }

        // Cached per prefab: a trophy among the drops, else the matching Trophy item.
        public static Sprite FaceOf(GameObject go)
        {
            string pn = Utils.GetPrefabName(go);
            Sprite s;
            if (Faces.TryGetValue(pn, out s)) return s;
            s = null;
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            if (cd != null)
            {
                for (int i = 0; i < cd.m_drops.Count && s == null; i++)
                {
                    GameObject dp = cd.m_drops[i].m_prefab;
                    ItemDrop id = dp != null ? dp.GetComponent<ItemDrop>() : null;
                    if (id != null && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        s = id.m_itemData.GetIcon();
                }
            }
            if (s == null && ObjectDB.instance != null)
            {
                GameObject tp = ObjectDB.instance.GetItemPrefab("Trophy" + pn);
                ItemDrop idt = tp != null ? tp.GetComponent<ItemDrop>() : null;
                if (idt != null) s = idt.m_itemData.GetIcon();
            }
            Faces[pn] = s;
            return s;
        }
    }
}
