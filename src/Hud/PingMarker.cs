using System;

namespace LanlaNia.Hud
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using LanlaNia.Components;
    using LanlaNia.Core;
    using LanlaNia.Theme;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    // Restyles the game's world-text pings: a ring and pip at the point, a pill with the name and distance,
    // and an arrow on the screen edge when the point is off screen.
    public sealed class PingMarker : MonoBehaviour
    {
        // World Text has no screen anchor, so the marker sits just above the point like a map pin and,
        // off screen, rides the screen edge with an arrow while the label stays with it
        const float PillH = 26f, PillY = 38f, EdgeMargin = 64f;
        /// <summary>
        /// Tag text the ore search uses to mark its pings.
        /// </summary>
        public const string OreTag = "SNO|";

        static Sprite _ring, _ring2, _dot;

        Chat.WorldTextInstance _wt;
        RectTransform _root, _pill, _ringRt, _ring2Rt, _dotRt, _arrow;
        Rect _pillRect;
        Image _ringImg, _ring2Img, _dotImg;
        CanvasGroup _group;
        TextMeshProUGUI _name, _dist;
        int _lastDist = -1, _look;
        float _age;
        string _lastName, _ore, _tname;
        string _distShape = "", _shapeNow = "";
        ZDOID _tid = ZDOID.None;
        Character _tch;
        bool _edge;

        public int Kind { get { return _look; } }
        public bool Edge { get { return _edge; } }
        public RectTransform Arrow { get { return _arrow; } }
        public bool HasTarget { get { return _tid != ZDOID.None; } }

        // Per-kind look: the colour changes when the thing becomes a threat
        static readonly Sprite[] KindRing = new Sprite[4], KindRing2 = new Sprite[4], KindDot = new Sprite[4];
        /// <summary>
        /// Index matches Classify: 0 gold, 1 threat, 2 friendly, 3 passing.
        /// </summary>
        static readonly Color[] KindColor = { Palette.Gold, Palette.Hex(0xE2675C), Palette.Hex(0x8FBF6A), Palette.Hex(0x7FB8E8) };

        void Look(int kind)
        {
            // Early return keeps sprite and colour writes off the per-frame path when the kind is
            // stable.
            if (_look == kind) return;
            _look = kind;
            _ringImg.sprite = KindRing[kind];
            _ring2Img.sprite = KindRing2[kind];
            _dotImg.sprite = KindDot[kind];
            _arrow.GetComponent<Image>().color = KindColor[kind];
            _name.color = KindColor[kind];
        }

        // 0 the world's own, 1 a threat, 2 with you, 3 something passing
        public static int Classify(Character c)
        {
            if (c is Player || c.IsTamed() || c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned) return 2;
            // Anything the local player is not hostile to counts as passing.
            if (!BaseAI.IsEnemy(Player.m_localPlayer, c)) return 3;
            Humanoid h = c as Humanoid;
            // A hostile counts as a threat only if it is a boss or a humanoid that carries weapons
            // or default items; other enemies stay at 3.
            if ((h && ((h.m_defaultItems != null && h.m_defaultItems.Length > 0) || (h.m_randomWeapon != null && h.m_randomWeapon.Length > 0))) || c.IsBoss()) return 1;
            return 3;
        }

        // A configured deposit, from the Search control
        public void SetOre(string name)
        {
            Look(0);
            _tid = ZDOID.None;
            _tch = null;
            _tname = null;
            _ore = name;
            _lastName = null;
            if (_wt != null) Sync();
        }

        // A thing the ping picked up, kept while it lives
        public void SetTarget(ZDOID id, string nameToken)
        {
            _ore = null;
            Look(id != ZDOID.None ? 3 : 0);
            _tid = id;
            _tch = null;
            // Localized once here so Sync can compare names without redoing it every frame.
            _tname = id == ZDOID.None || string.IsNullOrEmpty(nameToken) ? null : Localization.instance.Localize(nameToken);
            _lastName = null;
            if (_wt != null) Sync();
        }

        static readonly List<PingMarker> Live = new List<PingMarker>(8);
        static readonly Regex Digits = new Regex("[0-9]", RegexOptions.Compiled);

        /// <summary>
        /// Contains guards against a double add when enabling repeats.
        /// </summary>
        void OnEnable() { if (!Live.Contains(this)) Live.Add(this); }
        void OnDisable() { Live.Remove(this); }

        // Whether an older edge ping's pill overlaps a rect. A pip would cover the word, so on a pile only the
        // oldest stays put and the rest step aside. Highest InstanceID is the one the game put down last.
        bool Overlaps(Rect r)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                PingMarker m = Live[i];
                // Only older markers block this one, so the oldest never moves and each newer one
                // steps around those before it.
                if (m == this || !m._edge || m.GetInstanceID() > GetInstanceID()) continue;
                if (!m._root.gameObject.activeInHierarchy) continue;
                if (m._pillRect.Overlaps(r)) return true;
            }
            return false;
        }

        // World text pools its GameObjects and reuses the prefab's TextMeshProUGUI, so the marker finds
        // itself each time instead of asking the pool to rebuild it.
        public static PingMarker Attach(Chat.WorldTextInstance wt)
        {
            // Unity's bool conversion also catches a destroyed GUI object that is not null in C#.
            if (wt == null || !wt.m_gui) return null;
            PingMarker m = wt.m_gui.GetComponent<PingMarker>();
            if (!m) m = Build(wt.m_gui);
            m._wt = wt;
            m._age = 0f;
            m._lastDist = -1;
            m._lastName = null;
            // Sync right away so a reused pooled object never shows the previous ping's text for a
            // frame.
            m.Sync();
            return m;
        }

        static PingMarker Build(GameObject gui)
        {
            // Sprites are built once for all markers; kind 0 reuses the default gold sprites.
            if (!_ring)
            {
                _ring = Skin.Circle(60, Styles.PingRing);
                _ring2 = Skin.Circle(32, Styles.PingRing2);
                _dot = Skin.Circle(10, new BoxStyle(5f, Palette.Gold, Palette.Clear, 0f));
                for (int k = 1; k < 4; k++)
                {
                    Color c = KindColor[k];
                    KindRing[k] = Skin.Circle(60, new BoxStyle(30f, Palette.Clear, new Color(c.r, c.g, c.b, 0.9f), 2f).With(LanlaNia.Theme.Shadow.Glow(12f, new Color(c.r, c.g, c.b, 0.6f))));
                    KindRing2[k] = Skin.Circle(32, new BoxStyle(16f, Palette.Clear, new Color(c.r, c.g, c.b, 0.6f), 1.5f));
                    KindDot[k] = Skin.Circle(10, new BoxStyle(5f, c, Palette.Clear, 0f));
                }
                KindRing[0] = _ring; KindRing2[0] = _ring2; KindDot[0] = _dot;
            }

            PingMarker m = gui.AddComponent<PingMarker>();
            // Zero-size centre root, so all children are offsets from the ping point.
            m._root = Ui.Center((RectTransform)gui.transform, "senealping", 0f, 0f, 0f, 0f);
            m._group = Ui.Group(m._root);

            m._ringImg = Ui.Img(Ui.Center(m._root, "ring", 0f, 0f, 44f, 44f), _ring, Color.white);
            m._ringRt = m._ringImg.rectTransform;
            m._ring2Img = Ui.Img(Ui.Center(m._root, "ring2", 0f, 0f, 24f, 24f), _ring2, Color.white);
            m._ring2Rt = m._ring2Img.rectTransform;
            m._dotImg = Ui.Img(Ui.Center(m._root, "dot", 0f, 0f, 8f, 8f), _dot, Color.white);
            m._dotRt = m._dotImg.rectTransform;
            m._arrow = Ui.Icon(m._root, "arrow", Icons.Get("arrow"), Palette.Gold, 0.5f, 0.5f, 0f, 0f, PillH).rectTransform;
            m._arrow.GetComponent<Image>().preserveAspect = true;
            m._arrow.gameObject.SetActive(false);

            m._pill = Ui.Center(m._root, "pill", 0f, PillY, 120f, PillH);
            Ui.Panel(m._pill, Skin.Sliced((int)PillH, Styles.Pill), Styles.Pill);
            TextStyle ns = TextStyle.SemiBold(14f, Palette.Gold);
            m._name = Ui.Label(m._pill, "n", ns, 0f, 12f, (PillH - ns.Size * 1.3f) * 0.5f + ns.Baseline(1.3f), 300f, TextAlignmentOptions.TopLeft);
            m._name.richText = true;
            TextStyle ds = TextStyle.Body(13f, Palette.Linen);
            m._dist = Ui.Label(m._pill, "d", ds, 0f, 12f, (PillH - ds.Size * 1.3f) * 0.5f + ds.Baseline(1.3f), 100f, TextAlignmentOptions.TopLeft);
            return m;
        }

        // The pill tracks the distance line's width, not a fixed column, because the shape shifts between ids.
        void Layout()
        {
            float nameW = Ui.Measure(_name, _name.text).x;
            // Measured against the digit-normalised shape, not the live text, so the pill does not
            // twitch as numbers change.
            float distW = Ui.Measure(_dist, _distShape).x;
            _dist.rectTransform.anchoredPosition = new Vector2(12f + nameW + 8f, _dist.rectTransform.anchoredPosition.y);
            _dist.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(distW), _dist.rectTransform.sizeDelta.y);
            _pill.sizeDelta = new Vector2(Mathf.Ceil(12f + nameW + 8f + distW + 12f), PillH);
        }

        // The owner's button can turn everything off between frames, and the world text instance pools with
        // the marker on it. Both sides are written here, so the switch holds however it goes back on.
        void Sync()
        {
            bool on = Plugin.Active;
            // The game's own text is hidden only while the overlay is active, and shown again when
            // it is off.
            if (_wt.m_textMeshField) _wt.m_textMeshField.enabled = !on;
            if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
            if (!on) return;

            // The game's own label, only when the ping has a sender
            string mine = _wt.m_userInfo != null ? _wt.m_name : "";
            bool layout = false;

            string name = _ore != null
                ? "<b>" + _ore + "</b> <color=#A99C86>" + Loc.OreFound + "</color>"
                : _tname != null ? "<b>" + _tname + "</b> <color=#A99C86>" + mine + "</color>" : mine;
            // Text and layout are only touched when the string actually changes.
            if (name != _lastName) { _lastName = name; _name.text = name; layout = true; }

            Player p = Player.m_localPlayer;
            // -1 means no local player, which leaves the distance empty.
            int meters = p ? Mathf.RoundToInt(Utils.DistanceXZ(p.transform.position, _wt.m_position)) : -1;
            if (meters != _lastDist)
            {
                _lastDist = meters;
                _dist.text = meters < 0 ? "" : Loc.Dist(meters);
                // Under 1000 the shape is always that of 888 with digits set to 0, so 5 m and 950
                // m share one width and the pill stays put.
                _shapeNow = Digits.Replace(meters >= 0 && meters < 1000 ? Loc.Dist(888f) : _dist.text, "0");
            }
            string shape = _shapeNow;
            if (shape != _distShape) { _distShape = shape; layout = true; }
            if (layout) Layout();
        }

        // A live target is followed: the vanilla pool positions the marker once, so it has to
        // be walked from the monster's head in world space.
        // Once it dies the marker drops the target and goes back to the plain look.
        void Follow()
        {
            if (!_tch)
            {
                // The character is looked up by id each frame until it loads, because it may not
                // be instanced near the player yet.
                GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(_tid) : null;
                _tch = go ? go.GetComponent<Character>() : null;
            }
            if (!_tch) return;
            Look(Classify(_tch));
            if (_tch.IsDead())
            {
                _tch = null;
                _tid = ZDOID.None;
                _tname = null;
                _lastName = null;
                Look(0);
                Sync();
                return;
            }
            Collider c = _tch.GetComponent<Collider>();
            // The marker sits 0.25 above the collider top, falling back to the head point when
            // there is no enabled collider.
            _wt.m_position = c && c.enabled ? new Vector3(c.bounds.center.x, c.bounds.max.y + 0.25f, c.bounds.center.z) : _tch.GetHeadPoint();
        }

        // Off screen or behind, the ping sits on the edge pointing at the point.
        public void Place()
        {
            if (_wt == null || !Plugin.Active) return;
            if (_tid != ZDOID.None) Follow();
            Camera cam = Utils.GetMainCamera();
            if (!cam) return;
            Vector3 s = Utils.WorldToScreenPointScaled(cam, _wt.m_position + Vector3.up * 0.3f);
            float w = Screen.width, h = Screen.height;
            bool behind = s.z < 0f;
            // Behind the camera counts as off screen even when the projected x and y land inside.
            bool edge = behind || s.x < 0f || s.x > w || s.y < 0f || s.y > h;

            // Child visibility is only toggled on a change of state.
            if (edge != _edge)
            {
                _edge = edge;
                _ringRt.gameObject.SetActive(!edge);
                _ring2Rt.gameObject.SetActive(!edge);
                _dotRt.gameObject.SetActive(!edge);
                _arrow.gameObject.SetActive(edge);
                if (!edge) _pill.anchoredPosition = new Vector2(0f, PillY);
            }
            if (!edge) return;

            Vector2 c = new Vector2(w * 0.5f, h * 0.5f);
            Vector3 local = cam.transform.InverseTransformPoint(_wt.m_position);
            Vector2 dir;
            // Behind the camera the projection is mirrored, so the direction comes from
            // camera-space x and z instead.
            if (behind || local.z <= 0f)
            {
                float a = Mathf.Atan2(local.x, local.z);
                dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
            }
            else dir = new Vector2(s.x, s.y) - c;
            // A zero direction would give NaN from the division below, so it points down instead.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;

            float scale = transform.lossyScale.x > 0f ? transform.lossyScale.x : 1f;
            float margin = EdgeMargin * scale;
            // Distance along dir to the nearer margin, so the marker lands on the inset border of
            // the screen.
            float t = Mathf.Min((c.x - margin) / Mathf.Max(Mathf.Abs(dir.x), 0.001f),
                                 (c.y - margin) / Mathf.Max(Mathf.Abs(dir.y), 0.001f));
            Vector2 at = c + dir * t;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
            Vector2 unit = dir.normalized;
            _arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg);
            float half = _pill.sizeDelta.x * 0.5f;
            // The pill sits on the inner side of the arrow, rounded to the pixel grid so there are no half-pixel edges.
            float nx = unit.x;
            // Pushed toward the centre: sideways by half the pill plus 24, vertically by 35
            // against the arrow.
            Vector2 off = new Vector2(Mathf.Round(-nx * (half + 24f)), Mathf.Round(-unit.y * 35f));
            float pw = _pill.sizeDelta.x * scale, ph = PillH * scale;
            bool horiz = Mathf.Abs(nx) >= Mathf.Abs(unit.y);
            // On the left or right edges pills stack vertically 32 apart, and on the top or bottom
            // they sit side by side.
            float step = horiz ? 32f : _pill.sizeDelta.x + 8f;
            // Step the pill away from any older edge pill it would overlap, up to six times.
            Rect r = new Rect(at.x + off.x * scale - pw * 0.5f, at.y + off.y * scale - ph * 0.5f, pw, ph);
            for (int i = 0; i < 6 && Overlaps(r); i++)
            {
                // Steps go toward the screen centre so the pill is not pushed off the screen.
                float back = horiz ? (at.y < c.y ? 1f : -1f) : (at.x < c.x ? 1f : -1f);
                if (horiz) off.y += back * step; else off.x += back * step;
                r = new Rect(at.x + off.x * scale - pw * 0.5f, at.y + off.y * scale - ph * 0.5f, pw, ph);
            }
            // Stored so newer markers test their own placement against this pill.
            _pillRect = r;
            if (_pill.anchoredPosition != off) _pill.anchoredPosition = off;
        }

        void Update()
        {
            if (_wt == null) return;
            Sync();
            if (!Plugin.Active) return;
            _age += Time.deltaTime;
            // Falls back to 5 seconds while the chat instance is missing.
            float ttl = Chat.instance ? Chat.instance.m_worldTextTTL : 5f;
            float left = ttl - _wt.m_timer;
            float fade = Mathf.Clamp01(_age / 0.2f);
            // Fades in over 0.2 s and fades out in the last 0.6 s of the game's time to live.
            _group.alpha = fade * Mathf.Clamp01(left / 0.6f);

            // The gold ring reaches outwards and fades: one ripple, not a stage sweep
            float p = (_age * 1.1f) % 1f;
            float scale = 0.6f + p * 0.9f;
            _ringRt.localScale = new Vector3(scale, scale, 1f);
            _ringImg.color = new Color(1f, 1f, 1f, 1f - p);

            // The pip holds a breath so it reads as live, not as a leftover pixel
            float beat = 0.9f + Mathf.Sin(_age * 6f) * 0.1f;
            _ring2Rt.localScale = new Vector3(beat, beat, 1f);

            // Dropped in all at once: the pill takes a small bounce that comes to rest in a quarter of a second
            float pop = _age < 0.25f ? 1f + 0.25f * Mathf.Sin(_age / 0.25f * Mathf.PI) : 1f;
            _pill.localScale = new Vector3(pop, pop, 1f);
        }
    }
}
