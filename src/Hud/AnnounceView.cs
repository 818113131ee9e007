/*
 * Plays a queued upgrade announcement as one timed animation of about 5.5 seconds, drawn above the
 * rest of the interface. Callers add items with Push into a shared static queue. Tick is called
 * every frame: when the view is idle it takes the next item, and Begin resets the visuals and
 * randomizes the sparks. Tick then derives every transform, colour and alpha from the elapsed time
 * since the start. A failure or break takes a different path at the stamp moment: a crack is
 * drawn, the seal splits into two masked halves, and sparks fall from the crack. When the
 * announcement ends, the view hides itself and waits for the next item.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanlaNia.Core.Palette;

namespace LanlaNia.Hud
{
    /// <summary>
    /// Annonce d'amelioration: un sceau tournant, le numero qui roule de
    /// l'ancien au nouveau palier, des etincelles et les legendes.
    /// L'echec fend le sceau en deux moities sous une fissure ardente.
    /// A partir d'un certain palier, le bord de l'ecran s'illumine.
    /// Les annonces suivantes attendent dans une file.
    /// </summary>
    public sealed class AnnounceView
    {
        public const float W = 380f, H = 228f;
        /// <summary>Palier a partir duquel le bord de l'ecran s'illumine.</summary>
        public const int EdgeLevel = 8;

        /// <summary>
        /// Times are in seconds and sizes in canvas units. Stamp is the moment the new level lands,
        /// and Draw is how long the crack takes to draw after it. Hold plus 0.5 s is the whole
        /// lifetime of one announcement.
        /// </summary>
        const float Hold = 5f, Seal = 92f, SealY = 58f, RollH = 46f;
        const float Stamp = 1.15f, Draw = 0.30f;
        public const int Top = 29000;
        const float IconSize = 52f, IconY = 0f, NumY = 84f;

        static readonly Color Ember = new Color(1f, 0.62f, 0.36f, 1f);
        static readonly Color Hot = new Color(1f, 0.88f, 0.70f, 1f);

        /// <summary>
        /// The crack polyline, in normalized seal coordinates with y running downward. Point (.55,
        /// -.02) maps to about (4.6, 47.8) from the seal centre. The same points shape the crack
        /// sprites and both shard masks, and Begin uses them to place the failure sparks.
        /// </summary>
        static readonly Vector2[] Path =
        {
            new Vector2(.55f, -.02f), new Vector2(.47f, .18f), new Vector2(.56f, .34f),
            new Vector2(.41f, .53f), new Vector2(.54f, .70f), new Vector2(.46f, .86f),
            new Vector2(.50f, 1.02f),
        };

        public static AnnounceView Instance;
        const int Sparks = 20;

        readonly RectTransform _root, _seal, _runeRt, _whole, _halfL, _halfR;
        readonly RectTransform _crackRt, _numRt, _numA, _numB, _cap;
        readonly CanvasGroup _group, _capGroup;
        readonly Canvas _canvas;
        readonly Image _halo, _rune, _rune2, _disc, _icon, _discL, _discR;
        readonly Image _iconL, _iconR, _crack, _crackGlow, _numBack, _edge;
        readonly TextMeshProUGUI _label, _title, _sub, _numAText, _numBText;
        readonly RectTransform[] _spark = new RectTransform[Sparks];
        readonly Image[] _sparkImg = new Image[Sparks];
        readonly Vector2[] _sparkV = new Vector2[Sparks], _sparkP = new Vector2[Sparks];
        readonly float[] _sparkAt = new float[Sparks], _sparkLife = new float[Sparks];
        /// <summary>
        /// _t is the elapsed time of the current announcement, and -1 means idle. _vis is a 0–1
        /// visibility factor that the hide flag eases, and it multiplies the group and edge alpha.
        /// </summary>
        float _t = -1f, _spin, _vis = 1f;
        int _sparks;
        bool _failed, _edgeOn, _over;
        Color _tint = Palette.Gold;
        /// <summary>
        /// Horizontal offsets from Mid, applied to the rolling numbers so that their visible glyphs
        /// sit centred.
        /// </summary>
        float _offA, _offB;

        static readonly BoxStyle DiscStyle = new BoxStyle(46f, Rgba(20, 16, 12, 0.94f), Color.white, 2f);

        public bool Shown => _t >= 0f;

        /// <summary>Alpha courante du bord de l'ecran (0 si masque).</summary>
        public float EdgeAlpha => _edge.enabled ? _edge.color.a : 0f;

        /// <summary>
        /// One announcement request. Failed or Broke selects the failure animation. Broke also
        /// shows a dash instead of the new level. Own is one of the conditions for the screen-edge
        /// glow.
        /// </summary>
        public struct Item
        {
            public Sprite Icon;
            public string Label, Title, Sub;
            public Color Tint;
            public int Prev, Level;
            public bool Failed, Broke, Own;
        }

        /// <summary>
        /// Returns false only when no view exists or its parent is inactive in the hierarchy. Once
        /// six items are waiting, further items are not enqueued, but the method still returns
        /// true.
        /// </summary>
        public static bool Push(Item item)
        {
            if (Instance == null || !Instance._root.parent.gameObject.activeInHierarchy) return false;
            if (Pending.Count < 6) Pending.Enqueue(item);
            return true;
        }

        /// <summary>
        /// Builds the whole hierarchy once and leaves the root inactive. Because Pending is static,
        /// clearing it here discards items queued for an earlier view.
        /// </summary>
        public AnnounceView(Transform layer, Transform screen)
        {
            Instance = this;
            Pending.Clear();
            // The edge overlay lives under the screen, not under the announce root, so it stays
            // independent of the root's group alpha and active state.
            _edge = Ui.Img(Ui.Stretch(screen, "announceEdge"), Vignette.Get(), new Color(1f, 1f, 1f, 0f));
            _edge.transform.SetAsFirstSibling();
            _edge.enabled = false;
            // Le bord couvre tout l'ecran et passe devant le menu et le capot.
            var ec = _edge.gameObject.AddComponent<Canvas>();
            ec.overrideSorting = true;
            ec.sortingOrder = Top;

            _root = Ui.Place(Ui.Node(layer, "announce"), .5f, 1f, 0f, 0f, W, H);
            _canvas = _root.gameObject.AddComponent<Canvas>();
            _group = Ui.Group(_root);
            _group.alpha = 0f;

            // The seal's pivot is centred and it sits SealY below the top anchor, so scaling and
            // rotation happen around its centre.
            _seal = Ui.Place(Ui.Node(_root, "seal"), .5f, 1f, 0f, 0f, Seal, Seal);
            _seal.pivot = new Vector2(.5f, .5f);
            _seal.anchoredPosition = new Vector2(0f, -SealY);

            _halo = Ui.Img(Ui.Place(Ui.Node(_seal, "halo"), .5f, .5f, 0f, 0f, 220f, 220f),
                Skin.Radial(128, Color.white));
            _runeRt = Ui.Place(Ui.Node(_seal, "runes"), .5f, .5f, 0f, 0f, 128f, 128f);
            // Couronne principale segmentee + anneau interieur plein.
            _rune = Ui.Img(_runeRt, Skin.DashedCircle(128, 3f, Color.white, 3f, 11f));
            _rune2 = Ui.Img(Ui.Place(Ui.Node(_seal, "ring"), .5f, .5f, 0f, 0f, 112f, 112f),
                Skin.DashedCircle(112, 1.5f, Color.white, 1000f));

            // Disque et icone entiers, montres tant que le sceau n'est pas fendu.
            _whole = Ui.Place(Ui.Node(_seal, "whole"), .5f, .5f, 0f, 0f, Seal, Seal);
            _disc = Ui.Skinned(_whole, Skin.Circle(92, DiscStyle), DiscStyle.Pad);
            _icon = Ui.Icon(_whole, "i", null, Color.white, .5f, .5f, 0f, 0f, IconSize);
            _icon.preserveAspect = true;

            // Les deux moities du sceau, montrees quand il se fend.
            _halfL = Half("l", -1f, out _discL, out _iconL);
            _halfR = Half("r", +1f, out _discR, out _iconR);

            // Both crack images use the vertical fill from Filled, so fillAmount 0 hides them
            // until a failed announcement starts drawing.
            _crackRt = Ui.Place(Ui.Node(_seal, "crack"), .5f, .5f, 0f, 0f, Seal, Seal);
            _crackGlow = Filled(Ui.Img(Ui.Stretch(_crackRt, "g"), Skin.Crack("seal", 92, Path, 0f, 5f)));
            _crack = Filled(Ui.Img(Ui.Stretch(_crackRt, "c"), Skin.Crack("seal", 92, Path, 1.6f)));
            _crackRt.gameObject.SetActive(false);

            _numRt = Ui.Place(Ui.Node(_root, "num"), .5f, 1f, 0f, 0f, NumY, RollH);
            _numRt.pivot = new Vector2(.5f, .5f);
            _numRt.anchoredPosition = new Vector2(0f, -SealY - NumY);
            _numBack = Ui.Img(Ui.Place(Ui.Node(_numRt, "back"), .5f, .5f, 0f, 0f, 130f, 70f),
                Skin.Radial(64, Color.black), new Color(0, 0, 0, .8f));
            // The RectMask2D window clips the two stacked numbers, so each one is visible only
            // while it rolls through the RollH-high slot.
            var win = Ui.Stretch(_numRt, "win");
            win.gameObject.AddComponent<RectMask2D>();
            var big = TextStyle.Display(36f, Color.white).Shadow(new Color(0, 0, 0, .85f), 1.5f, 6f);
            _numA = Ui.Stretch(win, "a");
            _numAText = Ui.Text(_numA, big, TextAlignmentOptions.Center);
            _numB = Ui.Stretch(win, "b");
            _numBText = Ui.Text(_numB, big, TextAlignmentOptions.Center);

            _cap = Ui.Stretch(_root, "cap");
            _capGroup = Ui.Group(_cap);
            var ls = TextStyle.SemiBold(11.5f, Gold, 3.5f).Shadow(new Color(0, 0, 0, .9f), 1f, 4f);
            _label = Ui.Label(_cap, "l", ls, .5f, 0f, 172f, W, TextAlignmentOptions.Top);
            _label.fontStyle = FontStyles.UpperCase;
            var ts = TextStyle.Display(20f, Gold, 1.5f).Shadow(new Color(0, 0, 0, .8f), 1f, 4f);
            _title = Ui.Label(_cap, "t", ts, .5f, 0f, 195f, W, TextAlignmentOptions.Top);
            _title.richText = true;
            var ss = TextStyle.Body(12.5f, Linen).Shadow(new Color(0, 0, 0, .8f), 1f, 3f);
            _sub = Ui.Label(_cap, "s", ss, .5f, 0f, 216f, W, TextAlignmentOptions.Top);

            // All Sparks spark nodes are created up front. Begin only reconfigures them, and Tick
            // toggles each one on and off by its own lifetime.
            for (int i = 0; i < Sparks; i++)
            {
                var p = Ui.Place(Ui.Node(_root, "sp" + i), .5f, 1f, 0f, 0f, 5f, 5f);
                p.pivot = new Vector2(.5f, .5f);
                p.localRotation = Quaternion.Euler(0f, 0f, 45f);
                _sparkImg[i] = Ui.Img(p, null);
                _spark[i] = p;
                p.gameObject.SetActive(false);
            }

            _root.gameObject.SetActive(false);
        }

        /// <summary>Avance l'animation de dt secondes et place la vue en (x, -top).</summary>
        public void Tick(float x, float top, float dt, bool hide)
        {
            // The next queued item starts only when the previous announcement has finished, so
            // announcements never overlap.
            if (_t < 0f)
            {
                if (Pending.Count == 0) return;
                Begin(Pending.Dequeue());
            }

            // Runs on the first frame an announcement plays. It makes the root draw at sorting
            // order Top and ignore the alpha of parent canvas groups.
            if (!_over)
            {
                _over = true;
                _canvas.overrideSorting = true;
                _canvas.sortingOrder = Top;
                _group.ignoreParentGroups = true;
            }

            // At rate 6 per second, a hide request fades the view out in about 0.17 s.
            _vis = Mathf.MoveTowards(_vis, hide ? 0f : 1f, dt * 6f);
            _t += dt;

            float total = Hold + .5f;
            // After Hold + 0.5 = 5.5 s the view resets to idle, turns off the edge and deactivates
            // the root. The next Tick can then dequeue the next item.
            if (_t >= total)
            {
                _t = -1f;
                _group.alpha = 0f;
                _edge.enabled = false;
                _root.gameObject.SetActive(false);
                return;
            }
            var anc = new Vector2(x, -top);
            if (_root.anchoredPosition != anc) _root.anchoredPosition = anc;
            // The view fades in over the first 0.2 s and out over the last 0.5 s. At _t = 5.25,
            // fadeOut is 0.5.
            float appear = Mathf.Clamp01(_t / .20f), fadeOut = Mathf.Clamp01((total - _t) / .5f);
            _group.alpha = appear * fadeOut * _vis;

            // Entree a la Back(Out): le sceau arrive sur l'ecran.
            float entry = Mathf.Clamp01(_t / .5f);
            // Back with k = 1.9 takes the seal from 1.7x at entry 0 down to 1x at entry 1,
            // overshooting slightly below 1 on the way. At 0.5 s the entry ends at exactly 1.
            float press = Mathf.LerpUnclamped(1.7f, 1f, Back(entry, 1.9f));
            _seal.localScale = new Vector3(press, press, 1f);

            // The rune ring turns at _spin degrees per second, clockwise because of the negative
            // angle.
            _runeRt.localRotation = Quaternion.Euler(0f, 0f, -_t * _spin);

            // since counts from the stamp. flash falls linearly from 1 to 0 during the second
            // after it. For failures, fall is a cubic ease-out from Stamp + Draw (1.45 s) to 1.90
            // s. Halfway through, fall is 1 − 0.5³ = 0.875.
            float since = _t - Stamp;
            float flash = since > 0f ? Mathf.Clamp01(1f - since) : 0f;
            float fall = _failed && since > Draw
                ? 1f - Mathf.Pow(1f - Mathf.Clamp01((since - Draw) / .45f), 3f)
                : 0f;
            // breath swings between 0.14 and 0.26. wind adds up to 0.6 at the start and fades to 0
            // as the entry completes.
            float breath = .20f + .06f * Mathf.Sin(_t * 2.4f);
            float wind = Mathf.Clamp01(1f - entry) * .6f;
            float haloA = _failed
                ? Mathf.Lerp(breath + wind, .08f, fall) + flash * .35f
                : breath + wind + flash * .75f;
            _halo.color = new Color(_tint.r, _tint.g, _tint.b, haloA);
            float hScale = 1f + flash * .25f;
            _halo.rectTransform.localScale = new Vector3(hScale, hScale, 1f);
            float strands = _failed
                ? Mathf.Lerp(.80f, .15f, fall)
                : .75f + .20f * Mathf.Sin(_t * 3.1f);
            _rune.color = new Color(_tint.r, _tint.g, _tint.b, strands);
            _rune2.color = new Color(_tint.r, _tint.g, _tint.b, strands * .55f);
            float rune = 1f + fall * .12f;
            _runeRt.localScale = new Vector3(rune, rune, 1f);
            // Le disque s'assombrit pendant la chute.
            float gone = Mathf.Lerp(1f, .55f, fall);
            var tint = new Color(_tint.r * gone, _tint.g * gone, _tint.b * gone, 1f);
            _disc.color = tint; _discL.color = tint; _discR.color = tint;
            var iconCol = _failed ? new Color(gone, gone, gone, 1f) : Color.white;
            _icon.color = iconCol; _iconL.color = iconCol; _iconR.color = iconCol;

            // The whole disc is swapped for the halves only when the active state disagrees with
            // split. This avoids calling SetActive every frame.
            if (_failed)
            {
                bool split = since > Draw;
                if (_whole.gameObject.activeSelf == split)
                {
                    _whole.gameObject.SetActive(!split);
                    _halfL.gameObject.SetActive(split);
                    _halfR.gameObject.SetActive(split);
                }
                _halfL.anchoredPosition = new Vector2(-8f * fall, -3f * fall);
                _halfR.anchoredPosition = new Vector2(8f * fall, -6f * fall);
                _halfL.localRotation = Quaternion.Euler(0f, 0f, 6f * fall);
                _halfR.localRotation = Quaternion.Euler(0f, 0f, -5f * fall);

                // The crack fill grows with a quadratic ease-out over Draw seconds. Its core
                // (open) then fades out over 0.7 s while the glow flickers.
                float t0 = since > 0f ? Mathf.Clamp01(since / Draw) : 0f;
                float grow = 1f - (1f - t0) * (1f - t0);
                _crack.fillAmount = grow;
                _crackGlow.fillAmount = grow;
                float open = since > Draw ? Mathf.Clamp01(1f - (since - Draw) / .7f) : 1f;
                _crack.color = new Color(Hot.r, Hot.g, Hot.b, open);
                _crackGlow.color = new Color(Mathf.Lerp(Ember.r, _tint.r, fall),
                    Mathf.Lerp(Ember.g, _tint.g, fall), Mathf.Lerp(Ember.b, _tint.b, fall),
                    open * (.75f + .25f * Mathf.Sin(_t * 30f)));
            }

            // The numbers roll between 0.55 s and 1.15 s, so the roll ends exactly at Stamp. On
            // success, A rises out of the window and B arrives from below. A failure reverses the
            // direction, so the old level drops away.
            float flip = Back(Mathf.Clamp01((_t - .55f) / .6f), 1.2f);
            float dir = _failed ? -1f : 1f;
            _numA.anchoredPosition = new Vector2(_offA, dir * flip * RollH);
            _numB.anchoredPosition = new Vector2(_offB, -dir * (1f - flip) * RollH);
            var num = Mathf.Clamp01((_t - .35f) / .25f);
            _numBack.color = new Color(0, 0, 0, .8f * num);
            // On success only, the number pops to 1.35× at the stamp and settles quadratically
            // back to 1× over 0.35 s.
            _numRt.localScale = !_failed && since > 0f
                ? Vector3.one * (1f + .35f * Mathf.Pow(Mathf.Clamp01(1f - since / .35f), 2f))
                : Vector3.one;

            // Les legendes apparaissent et remontent a leur place.
            float caption = Mathf.Clamp01((_t - .7f) / .45f);
            _capGroup.alpha = caption * Mathf.Clamp01((_t - .35f) / .25f);
            _cap.anchoredPosition = new Vector2(0f, -(1f - caption) * 8f);

            // This is the same point the seal centre is placed at, so spark offsets from Begin are
            // measured from the seal centre.
            var sealTop = new Vector2(0f, -SealY);
            for (int i = 0; i < Sparks; i++)
            {
                float a = _t - _sparkAt[i];
                // A spark is drawn only if its index is below _sparks and its age is within its
                // randomized life. Unused slots stay inactive.
                bool alive = i < _sparks && a > 0f && a < _sparkLife[i];
                if (_spark[i].gameObject.activeSelf != alive) _spark[i].gameObject.SetActive(alive);
                if (!alive) continue;
                float age = a / _sparkLife[i];
                Vector2 at;
                Color c;
                if (_failed)
                {
                    // Failure sparks drift at their velocity and fall under a gravity term of 70
                    // a². They fade in over 0.1 s and flicker, with the index adding a phase
                    // offset to each one.
                    at = sealTop + _sparkP[i] + _sparkV[i] * a + new Vector2(0f, -70f * a * a);
                    c = Color.Lerp(Ember, _tint, age);
                    c.a = (1f - age) * Mathf.Clamp01(a / .10f) * (0.6f + .4f * Mathf.Sin(a * 40f + i));
                }
                else
                {
                    // drag integrates a velocity that decays exponentially, so the travel levels
                    // off at v / 3.2. At speed 150 that is about 47 units.
                    float drag = (1f - Mathf.Exp(-3.2f * a)) / 3.2f;
                    at = sealTop + _sparkP[i] + _sparkV[i] * drag + new Vector2(0f, -22f * a * a);
                    c = Color.Lerp(Color.white, _tint, age);
                    c.a = 1f - age * age;
                }
                _spark[i].anchoredPosition = at;
                _sparkImg[i].color = c;
            }

            // Le bord monte vite au franchissement, puis decroit.
            if (_edgeOn)
            {
                // For failures, the glow starts when the seal splits rather than at the stamp. It
                // rises linearly to 0.55 in 0.15 s, then decays at rate 2.2. It drops below 0.005
                // and turns off about 2.3 s after it starts.
                float past = _failed ? since - Draw : since;
                float edge = past <= 0f ? 0f
                    : (past < .15f ? past / .15f : Mathf.Exp(-(past - .15f) * 2.2f)) * .55f;
                bool on = edge > .005f;
                if (_edge.enabled != on) _edge.enabled = on;
                if (on) _edge.color = new Color(_tint.r, _tint.g, _tint.b, edge * _vis);
            }
        }

        /// <summary>Decalage qui centre l'encre visible du texte; le maillage
        /// est d'abord regenere pour que les positions soient a jour.</summary>
        static float Mid(TextMeshProUGUI t)
        {
            // The text info is regenerated first, so the glyph positions reflect the text assigned
            // just before.
            t.ForceMeshUpdate();
            TMP_TextInfo info = t.textInfo;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                if (ch.bottomLeft.x < lo) lo = ch.bottomLeft.x;
                if (ch.topRight.x > hi) hi = ch.topRight.x;
            }

            // If no character is visible, lo stays above hi, and the result is 0 so no offset is
            // applied.
            if (lo > hi) return 0f;
            // The offset moves the midpoint of the glyph extents onto the rect centre. For
            // example, ink from −10 to 30 around centre 0 gives −10.
            return -((lo + hi) * .5f - t.rectTransform.rect.center.x);
        }

        /// <summary>Centre horizontalement l'encre visible du texte.</summary>
        static void Center(TextMeshProUGUI t)
        {
            RectTransform r = t.rectTransform;
            r.anchoredPosition = new Vector2(0f, r.anchoredPosition.y);
            // x is assigned from the measured offset rather than added to the old value, so
            // re-centring after a text change does not accumulate shifts.
            r.anchoredPosition = new Vector2(Mid(t), r.anchoredPosition.y);
        }

        static Image Filled(Image img)
        {
            img.type = Image.Type.Filled;
            // Filling from the top makes the crack grow downward as fillAmount goes from 0 to 1.
            img.fillMethod = Image.FillMethod.Vertical;
            img.fillOrigin = (int)Image.OriginVertical.Top;
            img.fillAmount = 0f;
            return img;
        }

        /// <summary>
        /// Each half is a mask shaped by the shard sprite for its side, with the mask graphic
        /// hidden. It clips its own copy of the disc and icon, so the two halves together look like
        /// the whole seal.
        /// </summary>
        RectTransform Half(string name, float side, out Image disc, out Image icon)
        {
            var rt = Ui.Place(Ui.Node(_seal, name), .5f, .5f, 0f, 0f, Seal, Seal);
            Ui.Img(rt, Skin.Shard("seal", 92, Path, side < 0f));
            rt.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var box = Ui.Place(Ui.Node(rt, "d"), .5f, .5f, 0f, 0f, Seal, Seal);
            disc = Ui.Skinned(box, Skin.Circle(92, DiscStyle), DiscStyle.Pad);
            icon = Ui.Icon(box, "i", null, Color.white, .5f, .5f, 0f, 0f, IconSize);
            icon.preserveAspect = true;
            return rt;
        }

        /// <summary>Easing Back-Out: depasse la cible puis y revient.</summary>
        static float Back(float x, float k)
        {
            // Back(0) = 0 and Back(1) = 1 for any k. A larger k overshoots further past 1 before
            // settling.
            float a = x - 1f;
            return 1f + (k + 1f) * a * a * a + k * a * a;
        }

        static readonly Queue<Item> Pending = new Queue<Item>(4);

        void Begin(Item it)
        {
            _tint = it.Tint;
            // A break uses the failure animation. _edgeOn needs an own item at level EdgeLevel or
            // higher (taking the higher of Prev and Level) and a true Plugin.VesFlash.Value.
            _failed = it.Failed || it.Broke;
            _edgeOn = it.Own && Mathf.Max(it.Level, it.Prev) >= EdgeLevel && Plugin.VesFlash.Value;
            _icon.sprite = it.Icon;
            _icon.enabled = it.Icon != null;
            _iconL.sprite = it.Icon; _iconR.sprite = it.Icon;
            _iconL.enabled = it.Icon != null; _iconR.enabled = it.Icon != null;
            _label.text = it.Label;
            _label.color = _tint;
            _title.text = it.Title;
            _sub.text = it.Sub;
            _numAText.text = "+" + it.Prev;
            _numBText.text = it.Broke ? "—" : "+" + it.Level;
            // L'ancien palier reste lisible, meme en echec.
            _numAText.color = _failed ? Color.Lerp(Linen, Color.white, .3f) : Color.Lerp(_tint, Color.white, .35f);
            _numBText.color = _tint;

            int rank = Mathf.Max(it.Level, it.Prev);
            // rank is capped at Sparks, which caps the spin at 18 + 20 × 4 = 98°/s. For example,
            // rank 5 gives 38°/s and 13 sparks on success. Failures always use 12 sparks.
            _spin = 18f + Mathf.Min(rank, Sparks) * 4f;
            _sparks = _failed ? 12 : Mathf.Min(Sparks, 8 + rank);

            // Everything the previous announcement may have moved, split or lit is reset here,
            // before the new timeline starts at 0.
            _crackRt.gameObject.SetActive(_failed);
            _whole.gameObject.SetActive(true);
            _halfL.gameObject.SetActive(false);
            _halfR.gameObject.SetActive(false);
            _crack.fillAmount = 0f;
            _crackGlow.fillAmount = 0f;
            _halfL.anchoredPosition = Vector2.zero;
            _halfR.anchoredPosition = Vector2.zero;
            _halfL.localRotation = Quaternion.identity;
            _halfR.localRotation = Quaternion.identity;
            _numRt.localScale = Vector3.one;
            _edge.color = new Color(_tint.r, _tint.g, _tint.b, 0f);
            _edge.enabled = false;

            for (int i = 0; i < Sparks; i++)
            {
                if (_failed)
                {
                    // A failure spark starts at a random point on a random crack segment. Range
                    // with int bounds excludes the upper bound, so seg runs from 1 to 6 and seg −
                    // 1 stays valid. The offset then maps to seal units, with y flipped.
                    int seg = UnityEngine.Random.Range(1, Path.Length);
                    Vector2 on = Vector2.Lerp(Path[seg - 1], Path[seg], UnityEngine.Random.value);
                    _sparkP[i] = new Vector2((on.x - .5f) * Seal, (.5f - on.y) * Seal);
                    _sparkV[i] = new Vector2(UnityEngine.Random.Range(-30f, 30f),
                        UnityEngine.Random.Range(-10f, 25f));
                    // Failure sparks are released across 0.7 s after the stamp. Success sparks
                    // burst within 0.12 s of it, from a ring of radius 30 moving outward.
                    _sparkAt[i] = Stamp + UnityEngine.Random.Range(0f, .7f);
                    _sparkLife[i] = UnityEngine.Random.Range(.9f, 1.5f);
                }
                else
                {
                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float speed = UnityEngine.Random.Range(110f, 190f);
                    _sparkP[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 30f;
                    _sparkV[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * speed;
                    _sparkAt[i] = Stamp + UnityEngine.Random.Range(0f, .12f);
                    _sparkLife[i] = UnityEngine.Random.Range(.6f, 1.1f);
                }
                float sz = UnityEngine.Random.Range(3.5f, 6.5f);
                _spark[i].sizeDelta = new Vector2(sz, sz);
                _spark[i].gameObject.SetActive(false);
            }

            _t = 0f;
            _root.gameObject.SetActive(true);
            // Measured after the texts are assigned and the root is active, so each offset matches
            // the new text.
            _offA = Mid(_numAText);
            _offB = Mid(_numBText);
            Center(_label);
            Center(_title);
            Center(_sub);
        }
    }
}
