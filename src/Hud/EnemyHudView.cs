/*
 * Restyles the cards that the game's EnemyHud pools under its hud root, and the player's mount
 * panel, then keeps them current each frame. Tick is the driver: it spots each new card and styles
 * at most four per frame. For mob and player cards it also builds extra parts and records them in
 * dictionaries keyed by the card's root object. Map then reads the HUD's private card pool by
 * reflection to pair each recorded card with the Character it shows. TickMobs, TickPeers,
 * TickExtras and TickLook follow, each writing only what changed or spreading its work over
 * frames. Several static scratch lists and caches are shared by these methods and cleared after
 * each use, so their calls must not nest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Hud
{
    /// <summary>
    /// Per-HUD state: a card counts as handled once it is in _seen, and mob and player cards also
    /// get a Mob or Peer record; all three are wiped when EnemyHud.instance changes or the root
    /// empties.
    /// </summary>
    public sealed class EnemyHudView
    {
        /// <summary>
        /// Mob cards by root object, filled by MakeMob; a record's Who stays null until Map finds
        /// the card in the HUD's pool.
        /// </summary>
        private readonly Dictionary<GameObject, Mob> _mobs = new Dictionary<GameObject, Mob>(32);
        /// <summary>
        /// Player cards by root object, filled by MakePeer only while player bars are enabled.
        /// </summary>
        private readonly Dictionary<GameObject, Peer> _peers = new Dictionary<GameObject, Peer>(8);
        /// <summary>
        /// Every card already handled, templates included; a card missing here is treated as new by
        /// Tick. Destroyed entries are swept once the set holds more than 32 entries beyond the
        /// current child count.
        /// </summary>
        private readonly HashSet<GameObject> _seen = new HashSet<GameObject>();
        /// <summary>
        /// Number of star icons built per mob row and the length of StarTint; Layout shows at most
        /// as many icons as this pool holds.
        /// </summary>
        private const int StarIcons = 8;
        /// <summary>
        /// Cap on cards styled in one Tick: with six new cards, four are styled now and two sit at
        /// zero scale until the next frame.
        /// </summary>
        private const int MakePerFrame = 4;

        /// <summary>
        /// Track is the box behind non-mob, non-boss health bars and behind stamina bars; BossTrack
        /// is used for boss cards, MobTrack for mob and player bars. Bar reads each style's Radius
        /// and Pad.
        /// </summary>
        private static readonly BoxStyle Track = new BoxStyle(4f, Palette.Black55, Palette.BrassLine32, 1f)
            .With(Shadow.In(0f, 1f, 3f, Palette.Black60));
        private static readonly BoxStyle BossTrack = new BoxStyle(8f, Palette.Black55, Palette.BrassLine32, 1f)
            .With(Shadow.In(0f, 2f, 6f, Palette.Black60));

        /// <summary>
        /// Fill layer colors: blood for non-mob health, moss for friendly fills, amber for stamina;
        /// Ghost is the flat slow layer.
        /// </summary>
        private static readonly Color BloodTop = Palette.Hex(0xE2675C);
        private static readonly Color BloodBottom = Palette.Hex(0xA32D27);
        private static readonly Color MossTop = Palette.Hex(0xA8D284);
        private static readonly Color MossBottom = Palette.Hex(0x6E9C4B);
        private static readonly Color AmberTop = Palette.Hex(0xF2CF5C);
        private static readonly Color AmberBottom = Palette.Hex(0xC79A2A);
        private static readonly Color Ghost = Palette.Rgba(150, 62, 52, 0.7f);
        /// <summary>
        /// Tints for the Alerted and Aware icons set in Restyle.
        /// </summary>
        private static readonly Color Blood = Palette.Hex(0xC94A3D);
        private static readonly Color Amber = Palette.Hex(0xE0B53F);
        private static readonly BoxStyle MobTrack = new BoxStyle(5f, Palette.Rgba(12, 9, 7, 0.78f), Palette.Rgba(214, 178, 110, 0.38f), 1f)
            .With(Shadow.In(0f, 1f, 4f, Palette.Black60));
        /// <summary>
        /// Mob fill gradient, replaced in Restyle when an enemy accent is set; MobRule tints the
        /// gradient sprites of the rules beside the name.
        /// </summary>
        private static readonly Color MobTop = Palette.Hex(0xE8705F);
        private static readonly Color MobBottom = Palette.Hex(0x9E2A22);
        private static readonly Color MobGhost = Palette.Rgba(150, 62, 52, 0.7f);
        private static readonly Color MobRule = Palette.Rgba(217, 183, 109, 0.7f);

        /// <summary>
        /// Player-card colors by state: a peace pair and a PvP pair for the fill, each with a name
        /// color; TickPeers chooses among these and the blood colors.
        /// </summary>
        private static readonly Color PeaceTop = Palette.Hex(0x7FC4DE);
        private static readonly Color PeaceBottom = Palette.Hex(0x3C7FA3);
        private static readonly Color PeaceName = Palette.Hex(0xBFE3F0);
        private static readonly Color PvpTop = Palette.Hex(0xEA6B7E);
        private static readonly Color PvpBottom = Palette.Hex(0xA5243B);
        private static readonly Color PvpName = Palette.Hex(0xF2A7B2);
        private static readonly Color PeerGhost = Palette.Rgba(120, 130, 150, 0.6f);

        /// <summary>
        /// Child names probed under each card by TickSls; a card may carry any subset of them.
        /// </summary>
        private static readonly string[] SlsNames =
            { "SLS_level_2", "SLS_level_3", "SLS_level_4", "SLS_level_5", "SLS_level_6", "SLS_level_n" };

        /// <summary>
        /// Set when MakeMob or MakePeer records a card, so Map runs once after that frame's loop.
        /// </summary>
        private bool _needMap;
        /// <summary>
        /// Shared sprites built on the first MakeMob (_backSprite on its first use) and reused by
        /// every card.
        /// </summary>
        private static Sprite _dia, _ruleL, _ruleR, _backSprite;
        /// <summary>
        /// The EnemyHud seen last; a different instance means a new pool, so all records are
        /// dropped.
        /// </summary>
        private EnemyHud _eh;
        /// <summary>
        /// Built by InitStyles; _name being null is the signal that none exist yet.
        /// </summary>
        private TextStyle _name, _peerName, _boss, _small, _mobName;
        /// <summary>
        /// Mount panel already restyled, so TickMount works only when the hud hands over a
        /// different panel object.
        /// </summary>
        private GameObject _mountPanel;

        // Vanilla's card pool, read to match each card to the character it shows.
        private static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Field "m_gui" of the pool's value type, resolved by Prewarm or Map and kept for later
        /// reads.
        /// </summary>
        private static FieldInfo _guiField;
        /// <summary>
        /// State for a player card: the fills and name that TickPeers recolors, the icon beside the
        /// name, and the text the icon was last placed for.
        /// </summary>
        private sealed class Peer
        {
            public Character Who;
            public RoundedFill Fast, Friend;
            public TMP_Text Name;
            public Image Icon;
            public string Shown;
            public int State = -1;     // 2 = PvP, 1 = peace, 0 = blood
        }

        /// <summary>
        /// State for a mob card: nodes added by MakeMob and EnsureStars, plus snapshot values that
        /// let TickMobs skip Layout until something changes. Snapshots start at -1 or -100 so the
        /// first comparison always differs.
        /// </summary>
        private sealed class Mob
        {
            public Character Who;
            public TMP_Text Name;
            public string Shown;
            public RectTransform RuleL, RuleR, DiaL, DiaR;
            public RectTransform Back;
            public TextMeshProUGUI Hp;
            /// <summary>
            /// Half the measured name width, written by Layout.
            /// </summary>
            public float Half;
            public RectTransform Health;
            public RectTransform StarRoot;
            public Image[] Stars;
            public TextMeshProUGUI StarNum;
            /// <summary>
            /// Top edge of the health bar in its parent's space, recorded on the first Layout (see
            /// HealthTopSet) so later height changes grow the bar downward from a fixed top.
            /// </summary>
            public float HealthTop;
            /// <summary>
            /// Elite.Mask result at the last layout; a change reruns Layout.
            /// </summary>
            public int Mask;
            public CanvasGroup[] Sls;
            public RectTransform PovRow;
            /// <summary>
            /// Width of the shown star row, zero without stars; PovRow only steps below the star
            /// row when this is positive.
            /// </summary>
            public float StarW;
            public bool HealthTopSet;
            public CanvasGroup Group;
            public Image BackImg;
            /// <summary>
            /// Last look key, config code and star level fed to Layout; TickMobs builds each and
            /// compares against these.
            /// </summary>
            public float Key = -1f;
            public float Value = -1f;
            /// <summary>
            /// Health text mode last applied; A and B hold the last numbers written, so the text is
            /// rebuilt only when they change.
            /// </summary>
            public int Mode = -1;
            public int A = -1;
            public int B = -1;
            public int Cfg = -1;
            public int Lvl = -1;
            /// <summary>
            /// Frames of the last SLS scan, modifier-row placement and stray-star sweep. Starting
            /// at -100 makes the first check pass: at frame 10, 10 - (-100) = 110, above every
            /// interval used.
            /// </summary>
            public int SlsAt = -100;
            public int PovAt = -100;
            public int StrayAt = -100;
        }

        /// <summary>
        /// Scratch buffers shared by the static helpers: Cn receives world corners, Gfx and Foreign
        /// collect graphics and are cleared after each use.
        /// </summary>
        private static readonly Vector3[] Cn = new Vector3[4];
        private static readonly List<Graphic> Gfx = new List<Graphic>(16);
        private static readonly List<Graphic> Foreign = new List<Graphic>(8);
        /// <summary>
        /// Per-star colors from Elite.Colors for the mob being laid out; an entry with zero alpha
        /// falls back to gold.
        /// </summary>
        private static readonly Color[] StarTint = new Color[StarIcons];

        // Grow a plate bound to the visible chrome and its wording — anything that
        // renders to nothing is skipped.
        private static void Grow(Transform gui, Vector3 w, ref Vector2 lo, ref Vector2 hi)
        {
            // Maps a world point into the card's local space and widens the lo/hi box to include
            // it.
            Vector3 p = gui.InverseTransformPoint(w);
            if (p.x < lo.x) lo.x = p.x;
            if (p.y < lo.y) lo.y = p.y;
            if (p.x > hi.x) hi.x = p.x;
            if (p.y > hi.y) hi.y = p.y;
        }

        /// <summary>
        /// Sizes and centres the name plate backdrop over everything that renders on the card. It
        /// scans active children for enabled graphics, measures text by its rendered bounds and
        /// other graphics by their rect, and builds one box in card space; the plate's own subtree
        /// is skipped so it never measures itself.
        /// </summary>
        private void FitPlate(Transform gui, Mob m)
        {
            // Start inverted so the first point sets both ends; if nothing qualifies, lo.x stays
            // above hi.x.
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 hi = new Vector2(float.MinValue, float.MinValue);
            gui.GetComponentsInChildren(false, Gfx);
            for (int k = 0; k < Gfx.Count; k++)
            {
                Graphic g = Gfx[k];
                if (!g.enabled || g.transform.IsChildOf(m.Back)) continue;
                TMP_Text t = g as TMP_Text;
                if (t != null)
                {
                    // Text counts by its glyph bounds, not its rect, so an empty or zero-width
                    // label adds nothing and a wide rect around a short name does not stretch the
                    // plate.
                    if (string.IsNullOrEmpty(t.text)) continue;
                    Bounds b = t.textBounds;
                    if (b.size.x <= 0f) continue;
                    RectTransform rr = t.rectTransform;
                    Grow(gui, rr.TransformPoint(new Vector3(b.min.x, b.min.y, 0f)), ref lo, ref hi);
                    Grow(gui, rr.TransformPoint(new Vector3(b.max.x, b.max.y, 0f)), ref lo, ref hi);
                }
                else if (g.color.a > 0.05f)
                {
                    // Other graphics count only above 5% alpha; corners 0 and 2 are the rect's
                    // bottom-left and top-right.
                    g.rectTransform.GetWorldCorners(Cn);
                    Grow(gui, Cn[0], ref lo, ref hi);
                    Grow(gui, Cn[2], ref lo, ref hi);
                }
            }
            // Emptied so the shared buffer holds no references between calls.
            Gfx.Clear();
            // Nothing visible: the plate keeps its last size and place.
            if (lo.x > hi.x) return;

            // Pad the box by 12S a side horizontally and 7S vertically. Example with S = 1.2:
            // content from (-40, -10) to (40, 14) gives a plate centred at (0, 2), sized 108.8 by
            // 40.8.
            float padX = 12f * S, padY = 7f * S;
            m.Back.localPosition = new Vector3((lo.x + hi.x) * 0.5f, (lo.y + hi.y) * 0.5f, 0f);
            m.Back.sizeDelta = new Vector2(hi.x - lo.x + padX * 2f, hi.y - lo.y + padY * 2f);
        }

        /// <summary>
        /// Turning off clears _seen only, so on the next Tick every card on the root is treated as
        /// newly seen and styled again; Mob and Peer records are not touched here.
        /// </summary>
        public void Apply(bool on)
        {
            // Each bar is stamped new when its card appears.
            if (!on) _seen.Clear();
        }

        // The editor's mock card. Its accent lives in the key it is stamped with, so a
        // change between frames rebuilds it through the one real creation path.
        private GameObject _demo;
        /// <summary>
        /// Accent string the current mock card was built with; Demo compares it on each call.
        /// </summary>
        private string _demoKey;

        /// <summary>
        /// Scale of every size in this class; vanilla sizes are multiplied by it, and Bar divides
        /// by it to get sprite pixels.
        /// </summary>
        private static float S { get { return 1.2f; } }

        /// <summary>
        /// Keeps a mock mob card under the HUD root while the editor's enemy preview is on. It is a
        /// clone of the mob template, so Tick's loop treats it as a new mob card and styles it like
        /// a live one. It is never in the pool, so Map gives it no character and TickMobs never
        /// writes its health figure or stars.
        /// </summary>
        private void Demo(EnemyHud eh, Transform root)
        {
            // The mob template is needed to clone; without it no mock is shown.
            bool want = HudEditor.EnemyPreview && (bool)eh.m_baseHud;
            string key = Prefs.Enemies.AccentS.Value;

            // Destroyed when the preview closes or the accent changes; in the second case a fresh
            // clone is made further down the same call, and being a new object it is styled with
            // the new accent.
            if ((bool)_demo && (!want || key != _demoKey))
            {
                UnityEngine.Object.Destroy(_demo);
                _demo = null;
            }
            if (!want) return;

            if (!_demo)
            {
                _demoKey = key;
                // Through the real creation path, which stamps it — so its bar takes the
                // same colors and text treatment as every bar in the game.
                _demo = UnityEngine.Object.Instantiate(eh.m_baseHud, root);
                _demo.SetActive(true);
                HotReload.Track(_demo);

                // A sample name and 70 of 100 on every GuiBar, so the fill shows part-empty.
                Transform nm = _demo.transform.Find("Name");
                if (nm != null && nm.GetComponent<TMP_Text>() != null)
                    nm.GetComponent<TMP_Text>().text = Localization.instance.Localize("$enemy_greydwarf");
                GuiBar[] bars = _demo.GetComponentsInChildren<GuiBar>(true);
                for (int i = 0; i < bars.Length; i++)
                {
                    bars[i].SetMaxValue(100f);
                    bars[i].SetValue(70f);
                }
            }

            // Centred, so it shows where a live nameplate appears.
            _demo.transform.position = new Vector3(
                UnityEngine.Screen.width * 0.5f, UnityEngine.Screen.height * 0.66f, 0f);
        }

        /// <summary>
        /// Applies the enemy element's scale, opacity and backdrop tint to every mob card, on even
        /// frames only. Each value is written only when it differs.
        /// </summary>
        private void TickLook(Transform root)
        {
            if (((uint)Time.frameCount & 1u) != 0u) return;
            Prefs.Elem el = Prefs.Enemies;
            float scale = el.Scale;
            // Hidden wins over the chosen opacity.
            float alpha = el.Hidden ? 0f : el.Alpha;
            Color accent;
            // The backdrop takes the tint if one is set, else white, with its alpha replaced by
            // the backdrop setting.
            Color back = el.TryTint(out accent) ? accent : Color.white;
            back.a = el.Back;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = root.GetChild(i);
                Mob m;
                if (!_mobs.TryGetValue(t.gameObject, out m)) continue;
                // Only the x scale is compared; the card is always written back with equal x and
                // y.
                if (t.localScale.x != scale) t.localScale = new Vector3(scale, scale, 1f);
                // The CanvasGroup is found or added once and kept on the record.
                if (!m.Group)
                    m.Group = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
                if (m.Group.alpha != alpha) m.Group.alpha = alpha;
                if ((bool)m.BackImg && m.BackImg.color != back) m.BackImg.color = back;
            }
        }

        /// <summary>
        /// Mutation text lines styled in TickExtras, kept so their font size can be put back;
        /// destroyed ones are dropped on phase 0.
        /// </summary>
        private readonly List<TMP_Text> _extraLines = new List<TMP_Text>(8);
        /// <summary>
        /// Scratch list for Prune.
        /// </summary>
        private readonly List<GameObject> _dead = new List<GameObject>(8);
        /// <summary>
        /// Receives world corners in PovRow.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Stray-star verdicts keyed by graphic and sprite id; EcrKid caches the name check per
        /// transform id. Both are cleared outright once past 4096 entries.
        /// </summary>
        private static readonly Dictionary<long, bool> StarVerdict = new Dictionary<long, bool>(512);
        private static readonly Dictionary<int, bool> EcrKid = new Dictionary<int, bool>(512);

        // The other mods' stars and rows on a card. A quarter of the cards is visited
        // each frame; the mutation lines take our small text style.
        private void TickExtras(Transform root)
        {
            // Phase 0 to 3 from the frame count: card i is visited on frames where i mod 4 equals
            // the phase, so each card is handled once every four frames. With ten cards, phase 1
            // handles cards 1, 5 and 9.
            int phase = Time.frameCount & 3;
            // On phase 0 only, destroyed lines are dropped and the small font size is put back
            // wherever it changed.
            if (phase == 0)
            {
                for (int i = _extraLines.Count - 1; i >= 0; i--)
                {
                    TMP_Text t = _extraLines[i];
                    if (!t) _extraLines.RemoveAt(i);
                    else if (t.fontSize != _small.Size) t.fontSize = _small.Size;
                }
            }

            for (int i = phase; i < root.childCount; i += 4)
            {
                Transform gui = root.GetChild(i);
                Mob m;
                if (_mobs.TryGetValue(gui.gameObject, out m))
                {
                    HideForeignStars(gui);
                    HideStrayStars(gui, m);
                    TickSls(gui, m);
                    PovRow(gui, m);
                }

                // Applies to any card, not only mobs; each line is styled once, when first found,
                // and recorded.
                Transform mut = gui.Find("EliteCreaturesReborn_Mutations");
                if (mut)
                {
                    TMP_Text txt = mut.GetComponent<TMP_Text>();
                    if (txt && !_extraLines.Contains(txt))
                    {
                        _extraLines.Add(txt);
                        Text(txt, _small, TextAlignmentOptions.Center);
                        txt.outlineWidth = 0f;
                        txt.fontStyle = FontStyles.UpperCase;
                        txt.characterSpacing = 6f;
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the SLS rows on a card. Every 30 frames it counts which of SlsNames exist
        /// and, if the count differs from the cached array, rebuilds the array of their
        /// CanvasGroups, adding one where missing. Between scans the cached groups are used as they
        /// are.
        /// </summary>
        private static void TickSls(Transform gui, Mob m)
        {
            if (!Sls.On) return;
            int frames = Time.frameCount;
            // The first call sees m.Sls null and scans at once.
            if (m.Sls == null || frames - m.SlsAt >= 30)
            {
                m.SlsAt = frames;
                int n = 0;
                for (int i = 0; i < SlsNames.Length; i++)
                    if (gui.Find(SlsNames[i]) != null) n++;
                // Only the count is compared, so the array is rebuilt when rows appear or go.
                if (m.Sls == null || m.Sls.Length != n)
                {
                    var list = new List<CanvasGroup>(n);
                    for (int i = 0; i < SlsNames.Length; i++)
                    {
                        Transform t = gui.Find(SlsNames[i]);
                        if (t != null)
                            list.Add(t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>());
                    }
                    m.Sls = list.ToArray();
                }
            }

            // SLS's own rows show only while SLS owns the stars.
            float want = Sls.Own ? 1f : 0f;
            // Destroyed groups are skipped by the null test.
            for (int i = 0; i < m.Sls.Length; i++)
                if (m.Sls[i] && m.Sls[i].alpha != want) m.Sls[i].alpha = want;
        }

        // The foreign modifier row, centred under the health bar (and below our star row
        // when one shows), measured over the children that actually render.
        private static void PovRow(Transform gui, Mob m)
        {
            if (!Pov.On) return;
            int frames = Time.frameCount;
            // At most once per 6 frames per card. The row is looked up once and kept; until it
            // exists the call returns and retries at the next interval.
            if (frames - m.PovAt < 6) return;
            m.PovAt = frames;

            if (!m.PovRow)
            {
                m.PovRow = gui.Find("PT_RarityModifiers") as RectTransform;
                if (!m.PovRow) return;   // not created yet
            }

            // World-space box over the row's children that are active, enabled and not fully
            // transparent, so hidden entries do not shift the centre.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            bool any = false;
            for (int i = 0; i < m.PovRow.childCount; i++)
            {
                RectTransform c = m.PovRow.GetChild(i) as RectTransform;
                if (!c || !c.gameObject.activeSelf) continue;
                Graphic g = c.GetComponent<Graphic>();
                if (!g || !g.enabled || g.canvasRenderer.GetAlpha() <= 0f) continue;
                c.GetWorldCorners(Corners);
                min = Vector2.Min(min, Vector2.Min(Corners[0], Corners[2]));
                max = Vector2.Max(max, Vector2.Max(Corners[0], Corners[2]));
                any = true;
            }
            // Nothing visible: the row is left where it is.
            if (!any) return;

            // No health bar to measure against: the row is left alone.
            RectTransform hp = m.Health;
            if (!hp) return;
            hp.GetWorldCorners(Corners);

            // The gap is 2S in card space, converted to world units by the bar's lossy y scale.
            float gap = 2f * S * hp.lossyScale.y;
            float halfH = (max.y - min.y) * 0.5f;
            // Target for the row's vertical centre: half the row's height plus the gap below the
            // bar's bottom edge. Example: bar bottom at y 100, gap 2.4, a row 20 tall gives 100 -
            // 2.4 - 10 = 87.6.
            float topGoal = Corners[0].y - gap - halfH;
            float cx = (Corners[0].x + Corners[2].x) * 0.5f;

            // With our star row showing, the target drops to clear it: the row's origin is its
            // left-middle point, so the new target is half an icon plus a 3S gap below that, and
            // the lower of the two targets wins.
            if (m.StarRoot && m.StarRoot.gameObject.activeSelf && m.StarW > 0f)
            {
                Vector3 left = m.StarRoot.TransformPoint(new Vector3(0f, 0f, 0f));
                float half = 13f * S * 0.5f * m.StarRoot.lossyScale.y;
                topGoal = Mathf.Min(topGoal, left.y - half - 3f * S * m.StarRoot.lossyScale.y - halfH);
            }

            Vector3 goal = new Vector3(cx, topGoal, 0f);

            float halfW = (max.x - min.x) * 0.5f;
            float leftX = cx - halfW;
            // Moves the row's left edge to cx - halfW, which centres it on cx, and its middle to
            // the target. A move shorter than half a unit (squared length 0.25) is skipped so the
            // row does not jitter.
            Vector3 delta = new Vector3(leftX - min.x, goal.y - (min.y + max.y) * 0.5f, 0f);
            if (delta.sqrMagnitude > 0.25f)
                m.PovRow.position += delta;
        }

        // Star graphics outside our own row and outside the SLS and vanilla level rows
        // are switched off. The verdict is cached per graphic and sprite.
        private static void HideStrayStars(Transform gui, Mob m)
        {
            int frames = Time.frameCount;
            // Every 45 frames per card, every graphic on the card, inactive ones included, is
            // checked; enabled ones judged stray are disabled. Our own star row is exempt.
            if (frames - m.StrayAt < 45) return;
            m.StrayAt = frames;

            gui.GetComponentsInChildren(true, Foreign);
            for (int i = 0; i < Foreign.Count; i++)
            {
                Graphic g = Foreign[i];
                if (!g.enabled) continue;
                if (m.StarRoot && g.transform.IsChildOf(m.StarRoot)) continue;

                Sprite sp = (g as Image)?.sprite;
                // Packs the graphic's id in the high 32 bits and the sprite's id, or 0, in the low
                // 32; the uint cast stops a negative sprite id from sign-extending over the high
                // half. A sprite swap gives a new key and a fresh verdict.
                long key = ((long)g.GetInstanceID() << 32) | (uint)(sp ? sp.GetInstanceID() : 0);
                bool stray;
                if (!StarVerdict.TryGetValue(key, out stray))
                {
                    if (StarVerdict.Count > 4096) StarVerdict.Clear();
                    StarVerdict[key] = stray = StrayStar(g, sp);
                }
                // Only ever disables; a graphic judged not stray is left as it is.
                if (stray) g.enabled = false;
            }
            Foreign.Clear();
        }

        /// <summary>
        /// A graphic counts as a stray star when its sprite or object name contains "star" in any
        /// case and its parent's name starts with neither "SLS_" nor "level_". An Image with no
        /// sprite, or a graphic that is not an Image, is judged by its object name alone.
        /// </summary>
        private static bool StrayStar(Graphic g, Sprite sp)
        {
            string spriteName = sp ? sp.name : "";
            if (spriteName.IndexOf("star", StringComparison.OrdinalIgnoreCase) < 0
                && g.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            Transform parent = g.transform.parent;
            string parentName = parent ? parent.name : "";
            return !parentName.StartsWith("SLS_", StringComparison.Ordinal)
                && !parentName.StartsWith("level_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a transform's name starts with "ecr_star_", cached by instance id.
        /// </summary>
        private static bool IsEcrStar(Transform c)
        {
            int id = c.GetInstanceID();
            bool hit;
            if (EcrKid.TryGetValue(id, out hit)) return hit;
            // Past 4096 entries the cache is emptied before the new result is stored.
            if (EcrKid.Count > 4096) EcrKid.Clear();
            return EcrKid[id] = c.name.StartsWith("ecr_star_", StringComparison.Ordinal);
        }

        // ECR's stars, inside the health bar and as their own row, give way to ours.
        private static void HideForeignStars(Transform gui)
        {
            // Inside the health bar, every graphic under a child named like an ECR star is
            // disabled, inactive ones included.
            Transform hp = gui.Find("Health");
            if (hp != null)
                for (int i = 0; i < hp.childCount; i++)
                {
                    Transform c = hp.GetChild(i);
                    if (!IsEcrStar(c)) continue;
                    c.GetComponentsInChildren(true, Foreign);
                    for (int k = 0; k < Foreign.Count; k++)
                        if (Foreign[k].enabled) Foreign[k].enabled = false;
                    Foreign.Clear();
                }

            // The separate ECR star row is faded through a CanvasGroup rather than disabled, and
            // put back to zero alpha on each visit.
            Transform stars = gui.Find("EliteCreaturesReborn_Stars");
            if (stars != null)
            {
                CanvasGroup cg = stars.GetComponent<CanvasGroup>() ?? stars.gameObject.AddComponent<CanvasGroup>();
                if (cg.alpha != 0f) cg.alpha = 0f;
            }
        }


        /// <summary>
        /// Restyles the hud's mount panel once per panel object. Styles are built first if Tick has
        /// not yet done so, since Restyle reads them.
        /// </summary>
        public void TickMount(global::Hud hud)
        {
            GameObject root = hud.m_mountPanel;
            if (!root || root == _mountPanel) return;

            _mountPanel = root;
            if (_name == null) InitStyles();
            Transform t = root.transform;
            // When the panel has a "MountPanel" child, that child is the node styled, and the
            // darken and icon lookups use it too.
            Transform body = t.Find("MountPanel");
            if (body != null) t = body;
            Restyle(t);
            Transform dark = t.Find("darken");
            if (dark != null)
            {
                Graphic g = dark.GetComponent<Graphic>();
                if (g != null) g.enabled = false;
            }
            // Mount icon fixed at 28S square.
            RectTransform icon = t.Find("MountIcon") as RectTransform;
            if (icon != null) icon.sizeDelta = new Vector2(28f * S, 28f * S);
        }

        /// <summary>
        /// Built lazily by Tick or TickMount; _name doubles as the built flag, so all five are
        /// assigned together here.
        /// </summary>
        private void InitStyles()
        {
            _name = TextStyle.SemiBold(15f * S, Palette.Parchment)
                .Shadow(new Color(0f, 0f, 0f, 0.8f), 1f * S, 2f * S, 0f);
            _peerName = TextStyle.SemiBold(14f * S, Palette.Parchment, 1f)
                .Shadow(new Color(0f, 0f, 0f, 0.85f), 1f * S, 3f * S, 0f);
            _boss = TextStyle.Display(26f * S, Palette.Gold, 14f)
                .Shadow(new Color(0f, 0f, 0f, 0.85f), 2f * S, 8f * S, 0f);
            _small = TextStyle.SemiBold(12f * S, Palette.Parchment)
                .Shadow(new Color(0f, 0f, 0f, 0.8f), 1f * S, 2f * S, 0f);
            _mobName = TextStyle.Display(16f * S, Palette.Gold, 2f)
                .Shadow(new Color(0f, 0f, 0f, 0.95f), 1f * S, 7f * S, 0.5f);
        }

        /// <summary>
        /// Per-frame driver. Order matters: records are reset on a new HUD, styles built, the mock
        /// card placed, new cards styled, Map run for cards recorded this frame, stale entries
        /// swept, and only then the per-card tickers run over the records.
        /// </summary>
        public void Tick()
        {
            EnemyHud eh = EnemyHud.instance;
            if (!eh) return;

            if (eh != _eh)
            {
                _eh = eh;
                // New instance = new pool. Forget every bar so they are styled again.
                _seen.Clear();
                _mobs.Clear();
                _peers.Clear();
            }

            // Styles must exist before any card is styled below.
            if (_name == null) InitStyles();
            Transform root = eh.m_hudRoot.transform;
            // The mock card is placed before the loop, so a new one is styled the same frame if
            // within the cap.
            Demo(eh, root);

            // An empty root means every card is gone, so all records are dropped at once.
            int n = root.childCount;
            if (n == 0)
            {
                if (_seen.Count > 0) _seen.Clear();
                if (_mobs.Count > 0) _mobs.Clear();
                if (_peers.Count > 0) _peers.Clear();
                return;
            }

            // First sighting of a card. Styling is not free, so a burst of cards
            // arriving together is split across frames; cards beyond the cap are held
            // at zero scale until they get their turn.
            int fresh = 0;
            for (int i = 0; i < n; i++)
            {
                GameObject go = root.GetChild(i).gameObject;
                if (_seen.Contains(go)) continue;

                // The pool's templates are never restyled.
                if (go == eh.m_baseHud || go == eh.m_baseHudBoss || go == eh.m_baseHudPlayer || go == eh.m_baseHudMount)
                {
                    _seen.Add(go);
                    continue;
                }

                Transform t = go.transform;
                // Over the cap the card is not added to _seen, so it is checked again next frame,
                // and it is hidden at zero scale until styled.
                if (fresh >= MakePerFrame)
                {
                    if (t.localScale.x != 0f) t.localScale = Vector3.zero;
                    continue;
                }
                _seen.Add(go);
                fresh++;
                // Restores a card that the cap hid in an earlier frame.
                if (t.localScale.x == 0f) t.localScale = Vector3.one;

                // Player cards take the peer path and, with player bars off, are marked seen but
                // left vanilla. Every other card is restyled, and mob cards also get their Mob
                // record.
                bool mob = IsMob(eh, go);
                if (!mob && IsPeer(eh, go))
                {
                    if (Plugin.PlayerBars.Value) MakePeer(go.transform);
                    continue;
                }
                // Restyle must come before MakeMob, which sizes the bar children from the height
                // Restyle set.
                Restyle(go.transform, mob);
                if (mob) MakeMob(go.transform);
            }

            // Map runs after the loop, so one pass over the pool matches every card recorded this
            // frame.
            if (_needMap) Map(eh);

            // Drop destroyed cards once the set outgrows the roster.
            if (_seen.Count > n + 32)
            {
                // Example: with 5 cards on the root the sweep runs once _seen passes 37 entries.
                // Destroyed objects compare equal to null under Unity's equality, which is what
                // the predicate tests.
                _seen.RemoveWhere(g => !g);
                Prune();
            }
            // These run every frame; each throttles itself.
            TickMobs(root, n);
            TickPeers();
            TickExtras(root);
            TickLook(root);
        }

        /// <summary>
        /// Mob cards have names starting with the mob template's name but not with the player, boss
        /// or mount template's name, so a card whose name fits several prefixes is not counted as a
        /// mob. A clone's name starts with its template's name because Unity appends "(Clone)".
        /// </summary>
        private static bool IsMob(EnemyHud eh, GameObject go)
        {
            return eh.m_baseHud && go.name.StartsWith(eh.m_baseHud.name, StringComparison.Ordinal)
                && !(eh.m_baseHudPlayer && go.name.StartsWith(eh.m_baseHudPlayer.name, StringComparison.Ordinal))
                && !(eh.m_baseHudBoss && go.name.StartsWith(eh.m_baseHudBoss.name, StringComparison.Ordinal))
                && !(eh.m_baseHudMount && go.name.StartsWith(eh.m_baseHudMount.name, StringComparison.Ordinal));
        }

        // Forgets destroyed cards, one collection at a time.
        private void Prune()
        {
            // Keys are gathered first and removed afterwards, since a Dictionary cannot change
            // while it is enumerated.
            _dead.Clear();
            foreach (var kv in _mobs)
                if (!kv.Key) _dead.Add(kv.Key);
            for (int i = 0; i < _dead.Count; i++) _mobs.Remove(_dead[i]);

            _dead.Clear();
            foreach (var kv in _peers)
                if (!kv.Key) _dead.Add(kv.Key);
            for (int i = 0; i < _dead.Count; i++) _peers.Remove(_dead[i]);
        }

        /// <summary>
        /// Player card test, by the player template's name prefix.
        /// </summary>
        private static bool IsPeer(EnemyHud eh, GameObject go)
        {
            return eh.m_baseHudPlayer && go.name.StartsWith(eh.m_baseHudPlayer.name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a player card's look and its Peer record: name style with a marker icon, a 10S
        /// health bar in peace colors, the health text, and no darken overlay. TickPeers recolors
        /// it afterwards by state.
        /// </summary>
        private void MakePeer(Transform gui)
        {
            var p = new Peer();

            Transform nm = gui.Find("Name");
            if (nm != null)
            {
                p.Name = nm.GetComponent<TMP_Text>();
                Text(p.Name, _peerName, TextAlignmentOptions.Center);
                // The icon is a child of the name node; its right-middle pivot lets TickPeers
                // place its right edge just left of the text.
                p.Icon = Ui.Icon(nm, "picon", Icons.Get("marker"), PeaceName, 0.5f, 0.5f, 0f, 0f, 13f * S);
                p.Icon.preserveAspect = true;
                p.Icon.raycastTarget = false;
                p.Icon.rectTransform.pivot = new Vector2(1f, 0.5f);
                RectTransform nrt = (RectTransform)nm;
                CenterX(nrt);
                // The name is centred, then moved 9S right to make room for the icon on its left.
                nrt.anchoredPosition = new Vector2(9f * S, nrt.anchoredPosition.y);
            }

            RectTransform hp = gui.Find("Health") as RectTransform;
            if (hp)
            {
                float height = 10f * S;
                hp.sizeDelta = new Vector2(hp.sizeDelta.x, height);
                Bar(hp, MobTrack, height, PeaceTop, PeaceBottom, PeerGhost, PeaceTop, PeaceBottom);
                // Bar children sit 2S shorter than the bar, leaving an inset.
                float ih = height - 2f * S;
                Thick(hp.Find("health_slow") as RectTransform, ih);
                Thick(hp.Find("health_fast") as RectTransform, ih);
                Thick(hp.Find("health_fast_friendly") as RectTransform, ih);
                // The two bars TickPeers re-tints by state.
                Transform tf = hp.Find("health_fast");
                Transform tg = hp.Find("health_fast_friendly");
                // The rounded fills that Bar just created under these two layers.
                p.Fast = tf ? tf.GetComponentInChildren<RoundedFill>(true) : null;
                p.Friend = tg ? tg.GetComponentInChildren<RoundedFill>(true) : null;
                Transform ht = hp.Find("HealthText");
                if (ht != null) Text(ht.GetComponent<TMP_Text>(), _small, TextAlignmentOptions.Center);
            }

            Transform dk = gui.Find("Darken");
            if (dk) { Graphic g = dk.GetComponent<Graphic>(); if (g) g.enabled = false; }

            // Recorded with Who unset; Map fills it in.
            _peers[gui.gameObject] = p;
            _needMap = true;
        }

        // Repaints a peer bar when its state changes: health colors, name color and
        // icon. Without PvP colors every bar takes the blood state.
        private void TickPeers()
        {
            if (_peers.Count == 0) return;
            bool pvp = Plugin.PlayerPvpColors.Value;
            foreach (var kv in _peers)
            {
                Peer p = kv.Value;
                // Destroyed or inactive cards are skipped; Prune removes the destroyed ones later.
                if (!kv.Key || !kv.Key.activeInHierarchy) continue;

                bool on = p.Who && p.Who.IsPVPEnabled();
                // State 2 for PvP on, 1 for PvP off, 0 when PvP colors are off; a peer with no
                // character yet reads as PvP off. State starts at -1, so the first tick always
                // paints.
                int s = pvp ? (on ? 2 : 1) : 0;
                if (s != p.State)
                {
                    p.State = s;
                    Color top = s == 2 ? PvpTop : (s == 1 ? PeaceTop : BloodTop);
                    Color bot = s == 2 ? PvpBottom : (s == 1 ? PeaceBottom : BloodBottom);
                    if (p.Fast) p.Fast.SetColors(top, bot);
                    // In the blood state the friendly fill stays moss; in the other states it
                    // matches the main fill.
                    if (p.Friend) p.Friend.SetColors(s == 0 ? MossTop : top, s == 0 ? MossBottom : bot);
                    if (p.Name) p.Name.color = s == 2 ? PvpName : (s == 1 ? PeaceName : Palette.Parchment);
                    if (p.Icon)
                    {
                        p.Icon.sprite = Icons.Get(s == 2 ? "swords" : "marker");
                        p.Icon.color = s == 2 ? PvpName : PeaceName;
                    }
                    p.Shown = null;   // a state change moves the icon too
                }
                // The icon sits just left of the centred name, so it moves when the name does.
                if (p.Name && p.Icon && (object)p.Name.text != (object)p.Shown)
                {
                    // The test above compares references, so any new string instance from the name
                    // triggers a re-measure, even with equal contents.
                    p.Shown = p.Name.text;
                    float half = p.Name.GetPreferredValues(p.Shown).x * 0.5f;
                    // Half the text's preferred width plus 5S: with a 100-wide name and S = 1.2
                    // the icon's right edge lands at -56 from the name's centre.
                    p.Icon.rectTransform.anchoredPosition = new Vector2(-half - 5f * S, 0f);
                }
            }
        }

        // Resolves the reflected fields and warms the caches once, before any card shows.
        public static void Prewarm()
        {
            EnemyHud eh = EnemyHud.instance;
            if (!eh) return;
            // Resolves m_gui from the nested HudData type; Map falls back to the pool value's
            // runtime type if this fails.
            if (_guiField == null)
            {
                Type t = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (t != null) _guiField = AccessTools.Field(t, "m_gui");
            }
            // Reads m_gui from each current pool entry once; the values are discarded.
            if (HudsField != null && HudsField.GetValue(eh) is IDictionary pool)
                foreach (DictionaryEntry e in pool)
                    if (e.Value != null && _guiField != null) _guiField.GetValue(e.Value);
            // Lookups on both caches with throwaway keys; nothing is stored.
            bool pin;
            StarVerdict.TryGetValue(0L, out pin);
            EcrKid.TryGetValue(0, out pin);
            // Runs the stray-star test over every graphic of the mob template and the ECR name
            // check over its direct children; only the latter's results are cached.
            Transform mobRoot = eh.m_baseHud ? eh.m_baseHud.transform : null;
            if (mobRoot != null)
            {
                mobRoot.GetComponentsInChildren(true, Foreign);
                for (int si = 0; si < Foreign.Count; si++)
                    StrayStar(Foreign[si], (Foreign[si] as Image)?.sprite);
                Foreign.Clear();
                for (int i = 0; i < mobRoot.childCount; i++) IsEcrStar(mobRoot.GetChild(i));
            }
        }

        /// <summary>
        /// Pairs recorded cards with characters by reading the HUD's private pool, a dictionary
        /// whose keys are characters and whose values hold the card object in m_gui. Each Mob or
        /// Peer whose Who is still null gets the entry's key.
        /// </summary>
        private void Map(EnemyHud eh)
        {
            // Cleared up front, so a failed lookup is not retried until another card is recorded.
            _needMap = false;
            if (HudsField == null) return;

            IDictionary pool = HudsField.GetValue(eh) as IDictionary;
            if (pool == null) return;

            // Cards already matched keep their character.
            foreach (DictionaryEntry e in pool)
            {
                if (e.Value == null) continue;
                if (_guiField == null)
                {
                    Type t = e.Value.GetType();
                    _guiField = AccessTools.Field(t, "m_gui");
                }
                // The field could not be resolved: the pass ends here.
                if (_guiField == null) return;
                GameObject ui = _guiField.GetValue(e.Value) as GameObject;
                // A plain reference test, not Unity's overloaded null check.
                if ((object)ui == null) continue;

                Mob m;
                // Tick sends each card down only one of the two paths, so a mob match skips the
                // peer lookup.
                if (_mobs.TryGetValue(ui, out m) && m.Who == null) { m.Who = e.Key as Character; continue; }

                Peer p;
                if (_peers.TryGetValue(ui, out p) && p.Who == null) p.Who = e.Key as Character;
            }
        }

        /// <summary>
        /// Adds a mob card's extra parts and its Mob record: rules and diamonds beside the name, a
        /// hidden backdrop plate as the card's first child, and the hidden health figure and star
        /// row under the bar. Layout later decides what shows and where.
        /// </summary>
        private void MakeMob(Transform gui)
        {
            // Diamond and rule sprites are built once and shared by all cards.
            if (_dia == null)
            {
                _dia = Skin.Box(10, 10, new BoxStyle(1.5f, Palette.Gold, Palette.Clear, 0f));
                _ruleL = Skin.HGradient(128, Palette.Clear, MobRule);
                _ruleR = Skin.HGradient(128, MobRule, Palette.Clear);
            }

            Mob m = new Mob();

            Transform nm = gui.Find("Name");
            if (nm != null)
            {
                m.Name = nm.GetComponent<TMP_Text>();

                RectTransform rt = (RectTransform)nm;
                // The left rule pivots on its right end and the right rule on its left, so both
                // extend outward from the positions Layout gives them.
                m.RuleL = Rule(rt, "srl", _ruleL, 1f);
                m.RuleR = Rule(rt, "srr", _ruleR, 0f);
                m.DiaL = Dia(rt, "sdl");
                m.DiaR = Dia(rt, "sdr");

                // The name plate's backdrop, drawn behind everything on the card.
                RectTransform wb = Ui.Node(gui, "sback");
                wb.anchorMin = wb.anchorMax = wb.pivot = new Vector2(0.5f, 0.5f);
                // First sibling draws first, so the plate sits behind the rest of the card.
                wb.SetAsFirstSibling();
                Image bg = Ui.Img(wb, _backSprite ?? (_backSprite = Skin.Sliced(32, new BoxStyle(10f,
                    Palette.Rgba(12, 9, 7, 0.56f), Palette.Rgba(214, 178, 110, 0.24f), 1f))), Color.white);
                bg.type = Image.Type.Sliced;
                bg.raycastTarget = false;
                m.Back = wb;
                m.BackImg = bg;
                // Starts hidden; Layout shows it when the backdrop setting allows.
                wb.gameObject.SetActive(false);
            }

            // Vanilla's level stars give way to our star row.
            HideVanillaStars(gui.Find("level_2"));
            HideVanillaStars(gui.Find("level_3"));

            RectTransform hp = gui.Find("Health") as RectTransform;
            m.Health = hp;
            if (hp)
            {
                // Keep the bar's children the bar's height, less a 2-unit inset.
                float ih = hp.sizeDelta.y - 2f * S;
                // Initial inset sizing; Layout later resizes these children to the full bar
                // height.
                Thick(hp.Find("health_slow") as RectTransform, ih);
                Thick(hp.Find("health_fast") as RectTransform, ih);
                Thick(hp.Find("health_fast_friendly") as RectTransform, ih);

                // Health figure under the bar.
                TextStyle hs = TextStyle.SemiBold(11f * S, Palette.Parchment, 1f)
                    .Shadow(new Color(0f, 0f, 0f, 0.85f), 1f * S, 3f * S, 0f);
                // The figure sits 2S below the bar, top-centred, and stays hidden until TickMobs
                // applies a mode other than 0.
                m.Hp = Ui.Label(hp, "shp", hs, 0.5f, 0f, 0f, 200f * S, TextAlignmentOptions.Top);
                m.Hp.rectTransform.anchorMin = m.Hp.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                m.Hp.rectTransform.pivot = new Vector2(0.5f, 1f);
                m.Hp.rectTransform.anchoredPosition = new Vector2(0f, -2f * S);
                m.Hp.raycastTarget = false;
                m.Hp.gameObject.SetActive(false);

                // The star row, anchored to the bottom middle of the bar.
                m.StarRoot = Ui.Node(hp, "sstars");
                // Anchored at the bar's bottom middle with a left-middle pivot, so x values from
                // StarX place the row's left edge relative to the bar's centre.
                m.StarRoot.anchorMin = m.StarRoot.anchorMax = new Vector2(0.5f, 0f);
                m.StarRoot.pivot = new Vector2(0f, 0.5f);
                m.StarRoot.sizeDelta = Vector2.zero;
                m.StarRoot.gameObject.SetActive(false);
            }

            // Who is left null here; Map fills it in.
            _mobs[gui.gameObject] = m;
            _needMap = true;
        }

        /// <summary>
        /// Hides a vanilla level row through a CanvasGroup at zero alpha, leaving its objects in
        /// place.
        /// </summary>
        private static void HideVanillaStars(Transform level)
        {
            if (!level) return;
            CanvasGroup cg = level.GetComponent<CanvasGroup>() ?? level.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
        }

        // Sets a bar child's height and centres it vertically, along with its inner "bar".
        private static void Thick(RectTransform bar, float h)
        {
            if (!bar) return;
            bar.sizeDelta = new Vector2(bar.sizeDelta.x, h);
            MidY(bar);
            // The inner "bar" graphic gets the same height so the fill matches its layer.
            RectTransform din = bar.Find("bar") as RectTransform;
            if (din)
            {
                din.sizeDelta = new Vector2(din.sizeDelta.x, h);
                MidY(din);
            }
        }

        /// <summary>
        /// Pins a rect's vertical anchors and pivot to its parent's middle, keeping the horizontal
        /// ones.
        /// </summary>
        private static void MidY(RectTransform r)
        {
            r.anchorMin = new Vector2(r.anchorMin.x, 0.5f);
            r.anchorMax = new Vector2(r.anchorMax.x, 0.5f);
            r.pivot = new Vector2(r.pivot.x, 0.5f);
            r.anchoredPosition = new Vector2(r.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// A thin 30S by 1.5S rule anchored at the name's centre; the pivot x picks which end sits
        /// at the anchored position.
        /// </summary>
        private static RectTransform Rule(RectTransform parent, string name, Sprite sprite, float pivot)
        {
            RectTransform r = Ui.Node(parent, name);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(pivot, 0.5f);
            r.sizeDelta = new Vector2(30f * S, 1.5f * S);
            Ui.Img(r, sprite, Color.white).raycastTarget = false;
            return r;
        }

        /// <summary>
        /// A 6S square turned 45 degrees, so it draws as a diamond.
        /// </summary>
        private static RectTransform Dia(RectTransform parent, string name)
        {
            RectTransform r = Ui.Node(parent, name);
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(6f * S, 6f * S);
            r.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(r, _dia, Color.white).raycastTarget = false;
            return r;
        }

        /// <summary>
        /// Keeps every mob card's layout and health figure current. Layout reruns only when the
        /// look key, config code, star level, elite mask or name text changes, and the health text
        /// only when its numbers change.
        /// </summary>
        private void TickMobs(Transform root, int n)
        {
            if (_mobs.Count == 0) return;

            // Health mode: 0 hides the figure, 1 shows current and max, 2 shows a percentage.
            int health = (int)Policy.EnemyHealth;
            bool names = Plugin.EnemyNames.Value;
            // The layout is rebuilt only when the look actually changes.
            float key = Plugin.EnemyNameScale.Value * 8f + (Plugin.EnemyNameBack.Value ? 1f : 0f)
                      + (Plugin.EnemyNameDecor.Value ? 2f : 0f) + (names ? 4f : 0f) + S * 1000f;
            // Look key and config code each pack the settings into one number. Example: name scale
            // 1, backdrop on, decor off, names on gives 8 + 1 + 4 + 1200 = 1213; align value 1,
            // five max stars, not compact, inside gives 1000 + 20 + 1 = 1021.
            int cfg = (int)Plugin.EnemyStarAlign.Value * 1000 + Plugin.MaxStars.Value * 4
                    + (Plugin.EnemyCompact.Value ? 2 : 0) + (Plugin.HealthInside.Value ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                GameObject go = root.GetChild(i).gameObject;

                Mob m;
                // Inactive cards and cards without a Mob record are skipped.
                if (!go.activeSelf || !_mobs.TryGetValue(go, out m)) continue;

                // Name: keep it hidden when the feature is off
                if (m.Name && m.Name.gameObject.activeSelf != names) m.Name.gameObject.SetActive(names);

                Character who = m.Who;
                // One more than the elite star count; with no character, or while SLS owns the
                // stars, level 1, which Layout treats as no stars.
                int lvl = (who && !Sls.Own) ? Elite.Stars(who) + 1 : 1;
                int mask = who ? Elite.Mask(who) : 0;
                // The name text counts as a key too, so a renamed card is laid out again.
                if (m.Mask != mask || m.Key != key || m.Cfg != cfg || m.Lvl != lvl ||
                    (m.Name && m.Name.text != m.Shown))
                {
                    m.Key = key; m.Cfg = cfg; m.Lvl = lvl; m.Mask = mask;
                    // The name text is snapshotted into Shown before Layout, which measures the
                    // chrome from that text.
                    m.Shown = m.Name ? m.Name.text : null;
                    Layout(m, lvl);
                }
                // The plate re-fits the chrome under the name every fourth frame.
                if (m.Back && m.Back.gameObject.activeSelf && m.Name && ((Time.frameCount & 3) == 0))
                    FitPlate(root.GetChild(i), m);

                // No character yet: layout only, no health figure.
                if (!who) continue;

                float v = who.GetHealthPercentage();
                m.Value = v;
                if (!m.Hp) continue;
                // A mode change resets A and B so the new mode's text is written this frame.
                if (health != m.Mode)
                {
                    m.Mode = health;
                    m.A = m.B = -1;
                    m.Hp.gameObject.SetActive(health != 0);
                }
                if (health == 2)
                {
                    // The percentage never shows 0 while v is above zero or 100 while below one:
                    // 0.996 rounds to 100 and is clamped to 99; 0.003 rounds to 0 and is clamped
                    // to 1.
                    int a = v <= 0f ? 0 : (v >= 1f ? 100 : Mathf.Clamp(Mathf.RoundToInt(v * 100f), 1, 99));
                    if (a != m.A) { m.A = a; m.Hp.text = BossBarView.Pct(a); }
                }
                else if (health == 1)
                {
                    // Current health is rounded up, so 0.2 left reads 1; max is rounded to
                    // nearest.
                    int a = Mathf.CeilToInt(who.GetHealth()), b = Mathf.RoundToInt(who.GetMaxHealth());
                    if (a != m.A || b != m.B) { m.A = a; m.B = b; m.Hp.text = a + " / " + b; }
                }
            }
        }

        /// <summary>
        /// Local x of the star row's left edge relative to the bar's centre. Example with a
        /// 100-wide bar and a 40-wide row: Right gives 10, Left gives -50, centred gives -20.
        /// </summary>
        private static float StarX(Mob m, float unitW)
        {
            float half = m.Health ? m.Health.rect.width * 0.5f : 0f;
            switch (Plugin.EnemyStarAlign.Value)
            {
                case Plugin.StarAlign.Right: return half - unitW;
                case Plugin.StarAlign.Left:  return -half;
                default:                     return -unitW * 0.5f;
            }
        }

        /// <summary>
        /// Builds the star icons and the count label once per mob, only when the row exists; all
        /// start hidden.
        /// </summary>
        private static void EnsureStars(Mob m)
        {
            if (m.Stars != null || !m.StarRoot) return;

            RectTransform root = m.StarRoot;
            m.Stars = new Image[StarIcons];
            for (int i = 0; i < StarIcons; i++)
            {
                Image im = Ui.Icon(root, "s" + i, Icons.Get("star"), Palette.Gold,
                                   0f, 0.5f, 0f, 0f, 13f * S);
                im.preserveAspect = true;
                im.raycastTarget = false;
                // Left-middle pivot, so the icons stack from the row's left edge.
                im.rectTransform.pivot = new Vector2(0f, 0.5f);
                im.gameObject.SetActive(false);
                m.Stars[i] = im;
            }

            // Past the cap, a count stands in for the row of icons.
            TextStyle digit = TextStyle.SemiBold(13f * S, Palette.Gold)
                .Shadow(new Color(0f, 0f, 0f, 0.9f), 1f * S, 3f * S, 0f);
            // Count label left-anchored in the row, 40S by 20S, shown only when the stars exceed
            // the cap.
            m.StarNum = Ui.Label(root, "n", digit, 0f, 0f, 0f, 40f * S, TextAlignmentOptions.Left);
            m.StarNum.rectTransform.anchorMin = m.StarNum.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            m.StarNum.rectTransform.pivot = new Vector2(0f, 0.5f);
            m.StarNum.rectTransform.sizeDelta = new Vector2(40f * S, 20f * S);
            m.StarNum.rectTransform.anchoredPosition = Vector2.zero;
            m.StarNum.raycastTarget = false;
            m.StarNum.gameObject.SetActive(false);
        }

        /// <summary>
        /// Applies the current settings and star level to one mob card: name size and chrome,
        /// backdrop, star row or count, health bar size and place, and where the health figure
        /// goes. TickMobs calls it when its snapshot changes.
        /// </summary>
        private void Layout(Mob m, int lvl)
        {
            bool compact = Plugin.EnemyCompact.Value;
            bool inside = Plugin.HealthInside.Value;
            int cap = Plugin.MaxStars.Value;
            // Compact mode scales the health bar to 0.78 and the name to 0.66 of normal, and turns
            // off decor and backdrop.
            float s = compact ? 0.78f : 1f;
            // Stars shown: level 1 gives none, level 4 gives three.
            int plain = Mathf.Max(0, lvl - 1);
            if (plain > 0) EnsureStars(m);
            // More stars than the cap switches to count mode: a number followed by one icon.
            bool boss = plain > cap;

            float num = 0f;
            float iconW = 13f * S;
            float bitGap = 1.5f * S;
            float numGap = 3f * S;
            // Tints come from the character; without stars the table is zeroed so every slot falls
            // back to gold.
            if (plain > 0 && m.Who)
                Elite.Colors(m.Who, StarTint);
            else
                Array.Clear(StarTint, 0, StarTint.Length);

            if (m.StarRoot && plain > 0 && !m.StarRoot.gameObject.activeSelf) m.StarRoot.gameObject.SetActive(true);

            // The count's width is needed for the row width below, so its mesh is updated first.
            if (m.StarNum && boss)
            {
                m.StarNum.gameObject.SetActive(true);
                m.StarNum.text = plain.ToString();
                m.StarNum.ForceMeshUpdate();
                num = Mathf.Ceil(m.StarNum.preferredWidth);
            }

            // Row width. Example with S = 1.2: three icons take 3 × 15.6 + 2 × 1.8 = 50.4; count
            // mode with a 16-wide number takes 16 + 3.6 + 15.6 = 35.2.
            float unitW = plain == 0 ? 0f : (boss ? num + numGap + iconW : plain * iconW + (plain - 1) * bitGap);
            m.StarW = unitW;
            // Depth the star row takes under the bar, used to push an outside health figure below
            // it; zero without stars.
            float step = plain == 0 ? 0f : iconW + 2f * S;
            if (m.Name)
            {
                // Fixed size rather than TMP's auto-size.
                m.Name.enableAutoSizing = false;
                // Fixed name size: 16S times the name scale, times 0.66 when compact; a scale of 1
                // gives 19.2.
                float size = 16f * S * Plugin.EnemyNameScale.Value * (compact ? 0.66f : 1f);
                if (m.Name.fontSize != size) m.Name.fontSize = size;
                // Measured from the text the chrome was built for.
                float half = m.Name.GetPreferredValues(m.Shown ?? m.Name.text).x * 0.5f;

                // Decor and backdrop need non-compact mode, and the backdrop also needs the name
                // showing. The rule and diamond nodes exist whenever Name does, as MakeMob creates
                // them together.
                bool extras = Plugin.EnemyNameDecor.Value && !compact;
                bool backing = Plugin.EnemyNameBack.Value && !compact && m.Name.gameObject.activeSelf;

                m.DiaL.gameObject.SetActive(extras);
                m.DiaR.gameObject.SetActive(extras);
                m.RuleL.gameObject.SetActive(extras);
                m.RuleR.gameObject.SetActive(extras);
                m.Half = half;

                if (m.Back && m.Back.gameObject.activeSelf != backing) m.Back.gameObject.SetActive(backing);

                // Diamonds sit 9S and rules 15S out from each end of the name text.
                m.DiaL.anchoredPosition = new Vector2(-half - 9f * S, 0f);
                m.DiaR.anchoredPosition = new Vector2(half + 9f * S, 0f);
                m.RuleL.anchoredPosition = new Vector2(-half - 15f * S, 0f);
                m.RuleR.anchoredPosition = new Vector2(half + 15f * S, 0f);
            }

            if (m.StarRoot)
            {
                bool on = plain > 0;
                if (m.StarRoot.gameObject.activeSelf != on) m.StarRoot.gameObject.SetActive(on);
                // The row's middle sits half an icon plus 2S below the bar's bottom edge.
                m.StarRoot.anchoredPosition = new Vector2(StarX(m, unitW), -(2f * S + iconW * 0.5f));
                if (m.StarNum && m.StarNum.gameObject.activeSelf != boss) m.StarNum.gameObject.SetActive(boss);
                for (int i = 0; m.Stars != null && i < m.Stars.Length; i++)
                {
                    // Count mode shows only the first icon, placed after the number; otherwise the
                    // first plain icons show, 1.5S apart.
                    bool want = boss ? i == 0 : i < plain;
                    if (m.Stars[i].gameObject.activeSelf != want) m.Stars[i].gameObject.SetActive(want);
                    if (!want) continue;
                    Color ec = StarTint[i];
                    // A zero-alpha tint means none was given, so gold is used.
                    m.Stars[i].color = ec.a > 0f ? ec : Palette.Gold;
                    m.Stars[i].rectTransform.sizeDelta = new Vector2(iconW, iconW);
                    m.Stars[i].rectTransform.anchoredPosition = new Vector2(boss ? num + numGap : i * (iconW + bitGap), 0f);
                }
            }

            if (m.Health)
            {
                // Bar height: 16S when the figure is drawn inside, 10S otherwise.
                float h = (inside ? 16f : 10f) * S;
                RectTransform rt = m.Health;
                // The top edge is recorded once, from the bar's size and place on the first
                // layout.
                if (!m.HealthTopSet)
                {
                    m.HealthTopSet = true;
                    m.HealthTop = rt.anchoredPosition.y + (1f - rt.pivot.y) * rt.sizeDelta.y;
                }

                rt.localScale = new Vector3(s, s, 1f);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
                // Keeps the top edge fixed: with pivot 0.5, a top of 6 and a new height of 19.2, y
                // becomes 6 - 9.6 = -3.6. Compact mode lifts the bar by 2S.
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x,
                    m.HealthTop - (1f - rt.pivot.y) * h + (compact ? 2f * S : 0f));
                Thick(rt.Find("health_slow") as RectTransform, h);
                Thick(rt.Find("health_fast") as RectTransform, h);
                Thick(rt.Find("health_fast_friendly") as RectTransform, h);

                if (m.Hp)
                {
                    RectTransform r = m.Hp.rectTransform;
                    // Inside, the figure is centred in the bar at the bar's height; outside, it
                    // hangs below the bar and past the star row.
                    m.Hp.fontSize = (inside ? 10.5f : 11f) * S;
                    m.Hp.alignment = inside ? TextAlignmentOptions.Center : TextAlignmentOptions.Top;
                    if (inside)
                    {
                        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
                        r.sizeDelta = new Vector2(200f * S, h);
                        r.anchoredPosition = Vector2.zero;
                    }
                    else
                    {
                        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.sizeDelta = new Vector2(200f * S, 20f * S);
                        // 2S below the bar, plus step when stars show.
                        r.anchoredPosition = new Vector2(0f, -(2f * S + step));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the base look to a card's name, health, stamina, darken overlay, level rows and
        /// alert icons. Boss and mount cards are told apart by their names; mob selects the mob
        /// name style, mob health colors and centred level rows.
        /// </summary>
        private void Restyle(Transform gui, bool mob = false)
        {
            bool boss = gui.name.Contains("Boss");
            bool mount = gui.name.Contains("Mount");

            Transform nm = gui.Find("Name");
            if (nm != null) Text(nm.GetComponent<TMP_Text>(), boss ? _boss : (mob ? _mobName : _name), TextAlignmentOptions.Center);

            RectTransform hp = gui.Find("Health") as RectTransform;
            if (hp)
            {
                // Health heights: boss 16S, mount 12S, mob 10S, others 8S.
                float height = boss ? 16f * S : (mount ? 12f * S : (mob ? 10f * S : 8f * S));
                hp.sizeDelta = new Vector2(hp.sizeDelta.x, height);

                if (mob)
                {
                    // An accent chosen for enemies tints the mob fill.
                    Color top = MobTop, bottom = MobBottom, accent;
                    if (Prefs.Enemies.TryAccent(out accent))
                    {
                        // Accent example: (0.8, 0.4, 0.2) gives a top of (0.85, 0.55, 0.4), a
                        // quarter of the way to white, and a bottom of (0.576, 0.288, 0.144) at
                        // 72%.
                        top = Color.Lerp(accent, Color.white, 0.25f);
                        bottom = new Color(accent.r * 0.72f, accent.g * 0.72f, accent.b * 0.72f, 1f);
                    }
                    Bar(hp, MobTrack, height, top, bottom, MobGhost, MossTop, MossBottom);
                }
                else Bar(hp, boss ? BossTrack : Track, height, BloodTop, BloodBottom, Ghost, MossTop, MossBottom);
                Transform hpText = hp.Find("HealthText");
                if (hpText != null) Text(hpText.GetComponent<TMP_Text>(), _small, TextAlignmentOptions.Center);
            }

            // Stamina bars take amber for both fill layers.
            RectTransform sp = gui.Find("Stamina") as RectTransform;
            if (sp)
            {
                float height = 12f * S;
                sp.sizeDelta = new Vector2(sp.sizeDelta.x, height);
                Bar(sp, Track, height, AmberTop, AmberBottom, Ghost, AmberTop, AmberBottom);
                Transform sText = sp.Find("StaminaText");
                if (sText != null) Text(sText.GetComponent<TMP_Text>(), _small, TextAlignmentOptions.Center);
            }

            Transform darken = gui.Find("Darken");
            if (darken) { Graphic g = darken.GetComponent<Graphic>(); if (g) g.enabled = false; }

            // For mob cards these rows are restyled and centred here, then hidden by MakeMob.
            Stars(gui.Find("level_2"), mob);
            Stars(gui.Find("level_3"), mob);

            Icon(gui.Find("Alerted"), "alert", Blood);
            Icon(gui.Find("Aware"), "aware", Amber);
        }

        /// <summary>
        /// Copies a style onto a text; a null text is skipped, and the material is replaced only
        /// when the style has one.
        /// </summary>
        private static void Text(TMP_Text t, TextStyle style, TextAlignmentOptions align)
        {
            if (!t) return;
            t.font = style.Font;
            if (style.Material) t.fontSharedMaterial = style.Material;
            t.fontSize = style.Size;
            t.color = style.Color;
            t.characterSpacing = style.Spacing;
            t.fontStyle = style.Upper ? FontStyles.UpperCase : FontStyles.Normal;
            t.alignment = align;
        }

        /// <summary>
        /// Restyles a bar's children by name: hides darken, swaps the background for a sliced box
        /// padded out around the bar, and replaces each fill layer's graphic with a rounded
        /// gradient. Children with other names are untouched.
        /// </summary>
        private static void Bar(RectTransform host, BoxStyle track, float h, Color fastTop, Color fastBottom, Color slow, Color friendTop, Color friendBottom)
        {
            int sprPx = Mathf.RoundToInt(h / S);    // vanilla values live in 960px space, we render at 1152
            float radius = track.Radius;

            // Example for the pixel size above: a 12-unit bar gives a 10-pixel sprite.
            for (int i = 0; i < host.childCount; i++)
            {
                Transform tf = host.GetChild(i);
                Graphic g = tf.GetComponent<Graphic>();

                switch (tf.name)
                {
                    case "darken":
                        if (g) g.enabled = false;
                        break;

                    case "bkg":
                        // Only an Image background can take the sliced sprite.
                        if (!(g is Image bkg)) break;
                        bkg.sprite = Skin.Sliced(sprPx, track);
                        bkg.type = Image.Type.Sliced;
                        bkg.color = Color.white;

                        RectTransform r = (RectTransform)tf;
                        int pad = track.Pad;
                        // The background extends Pad × S past the bar on every side.
                        r.offsetMin = new Vector2(-pad * S, -pad * S);
                        r.offsetMax = new Vector2(pad * S, pad * S);

                        // Keep the sliced borders at their unscaled look.
                        bkg.pixelsPerUnitMultiplier = 1f / S;
                        break;

                    case "health_slow":
                        // The missing layer: a ghost of where HP was, so a hit reads as
                        // a wound instead of a number ticking down.
                        Fill(tf, radius, slow, slow);
                        break;

                    case "health_fast":
                    case "stamina_fast":
                        // Fast health and stamina take the gradient given for the main fill.
                        Fill(tf, radius, fastTop, fastBottom);
                        break;

                    case "health_fast_friendly":
                        Fill(tf, radius, friendTop, friendBottom);
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces a layer's vanilla "bar" graphic with a RoundedFill on a new stretched child,
        /// its radius one unit under the track's, with a faint white glow.
        /// </summary>
        private static void Fill(Transform guiBar, float radius, Color top, Color bottom)
        {
            // No inner bar: the layer is left alone.
            Transform vanilla = guiBar.Find("bar");
            if (!vanilla) return;

            // We replace vanilla's flat rect outright: drawing ours on top left its
            // solid corners poking past a rounded bar.
            Graphic g = vanilla.GetComponent<Graphic>();
            if (g) g.enabled = false;

            RectTransform fill = Ui.Stretch(vanilla, "fill", -1f * S);
            RoundedFill f = Ui.Fill(fill, (radius - 1f) * S, top, bottom);
            f.SetGlow(new Color(1f, 1f, 1f, 0.18f), 3f * S);
        }

        // Pins a rect's horizontal anchors and pivot to the middle of its parent.
        private static void CenterX(RectTransform rt)
        {
            rt.anchorMin = new Vector2(0.5f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(0.5f, rt.anchorMax.y);
            rt.pivot = new Vector2(0.5f, rt.pivot.y);
            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
        }

        // Swaps a level row's sprites for our star and colors them gold; mob rows are
        // also centred on their own midline.
        private static void Stars(Transform level, bool center = false)
        {
            if (!level) return;

            // Centring: the row is anchored to its parent's middle and every child shifted so the
            // children's extent is centred on zero. Example: children spanning -10 to 50 give mid
            // 20, so each moves 20 left to span -30 to 30.
            if (center && level is RectTransform row)
            {
                float left = float.MaxValue, right = float.MinValue;
                for (int i = 0; i < row.childCount; i++)
                {
                    RectTransform c = (RectTransform)row.GetChild(i);
                    float w = c.rect.width;
                    // Each child's edges come from its anchored position, width and pivot.
                    left = Mathf.Min(left, c.anchoredPosition.x - w * c.pivot.x);
                    right = Mathf.Max(right, c.anchoredPosition.x + w * (1f - c.pivot.x));
                }
                CenterX(row);
                // A row with no children leaves right below left and skips the shift.
                if (right > left)
                {
                    float mid = (left + right) * 0.5f;
                    for (int i = 0; i < row.childCount; i++)
                    {
                        RectTransform c = (RectTransform)row.GetChild(i);
                        c.anchoredPosition = new Vector2(c.anchoredPosition.x - mid, c.anchoredPosition.y);
                    }
                }
            }

            // Every image in the row, inactive ones included, takes the star sprite.
            Sprite star = Icons.Get("star");
            foreach (Image im in level.GetComponentsInChildren<Image>(true))
            {
                im.sprite = star;
                // Only the row's direct children are gold; deeper images are cleared.
                im.color = im.transform.parent == level ? Palette.Gold : Palette.Clear;
                im.preserveAspect = true;
            }
        }

        /// <summary>
        /// Sets an alert icon's sprite and color and sizes it 26S square; a transform without an
        /// Image is left alone.
        /// </summary>
        private static void Icon(Transform t, string icon, Color color)
        {
            if (!t) return;
            Image im = t.GetComponent<Image>();
            if (!im) return;
            im.sprite = Icons.Get(icon);
            im.color = color;
            im.preserveAspect = true;
            ((RectTransform)t).sizeDelta = new Vector2(26f * S, 26f * S);
        }
    }
}
