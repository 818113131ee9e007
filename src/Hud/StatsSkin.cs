/*
 * Draws a performance overlay in place of a ConnectPanel: it hides the panel by zeroing its scale
 * and shows its own two-column readout of frame timing, network, object counts, server modifiers
 * and players. Attach builds the UI once per panel, or tears it down when the stats preference is
 * off. Tick is called each frame with whether the panel is open. It fades the overlay in and out,
 * relabels on language change and re-covers the canvas on resize or scale change. It also
 * refreshes values every Period seconds. Refresh helpers set _dirty when a text block changes, and
 * Layout then re-stacks the columns; all state is static, so one overlay exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>Performance overlay skinned into ConnectPanel's body.</summary>
    public static class StatsSkin
    {
        /// <summary>
        /// One label and value line; A, B and C cache the last numbers passed to Put so the value
        /// text is re-formatted only when one of them changes.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Value;
            public string Fmt;
            /// <summary>
            /// A starts as NaN, which compares unequal to every float, so the first Put on a row
            /// always writes its text.
            /// </summary>
            public float A = float.NaN, B, C;
            /// <summary>
            /// Key is re-invoked by Relocalize to relabel the row in the current language.
            /// </summary>
            public Func<string> Key;
        }

        /// <summary>
        /// A section header with a short underline rule beneath it.
        /// </summary>
        private sealed class Sec
        {
            public TextMeshProUGUI Head;
            public RectTransform Rule;
            public Func<string> Key;
        }

        /// <summary>
        /// Every row created by MakeRow lands here so Relocalize can relabel them in one loop;
        /// Attach clears it before rebuilding.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>(16);
        /// <summary>
        /// Shared buffer for Eyebrow, Conns and Players; each resets Length to zero before
        /// appending.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(512);

        /// <summary>
        /// Fixed pixel widths; the full content width is 340 * 2 + 72 = 752.
        /// </summary>
        private const float ColW = 340f, ColGap = 72f;
        private const float RowH = 22f;
        /// <summary>
        /// Seconds between Refresh calls while open, i.e. four per second.
        /// </summary>
        private const float Period = 0.25f;
        /// <summary>
        /// Players beyond this count are collapsed into a trailing "+N" line.
        /// </summary>
        private const int MaxPlayers = 16;

        /// <summary>
        /// _failed latches after a build exception, so Attach refuses every later attempt instead
        /// of retrying each call.
        /// </summary>
        private static bool _built, _failed;
        private static ConnectPanel _panel;
        private static RectTransform _canvas, _body;
        private static RectTransform _content, _wash;
        private static CanvasGroup _group;

        private static TextMeshProUGUI _eyebrow, _title, _hint;
        private static TextMeshProUGUI _conns, _mods, _players;
        private static RectTransform _rule;
        private static Sec _secPerf, _secNet, _secObj, _secMods, _secPlayers;

        private static Row _fps, _frame, _ping, _quality, _sent, _recv;
        private static Row _peers, _connCount, _queue;
        private static Row _zdo, _pool, _zdoSent, _zdoRecv, _inst;

        private static string _lang, _modsSrc, _eyebrowSeen;
        private static Vector2 _size;
        private static float _scale;
        /// <summary>
        /// _open is elapsed fade-in time in seconds; _next and _eyebrowNext are unscaled-time
        /// deadlines for the next refresh.
        /// </summary>
        private static float _open, _next, _eyebrowNext;
        private static float _frameT;
        private static float _x;
        /// <summary>
        /// The signature keys start at int.MinValue so the first Conns or Players call rebuilds its
        /// text unless its signature happens to equal that value.
        /// </summary>
        private static int _frames, _playersKey = int.MinValue, _connsKey = int.MinValue;
        private static bool _shown, _closing;
        private static bool _dirty;

        public static bool Built => _built;

        public static bool Attach(ConnectPanel panel)
        {
            // With the stats preference off, any existing overlay is removed and false tells the
            // caller to keep the vanilla panel.
            if (!Prefs.Stats.Active)
            {
                if (_built) Detach();
                return false;
            }
            // Once a build has failed, or the panel or its root is gone, no build is attempted.
            if (_failed || !panel || !panel.m_root) return false;
            // Same panel with a live body: nothing to rebuild.
            if (_built && _panel == panel && _body) return true;
            if (_built) Detach();

            // Reset visibility and every cached key so the fresh UI gets all its text written on
            // the first open.
            _built = _shown = _closing = false;
            _size = Vector2.zero;
            _eyebrowSeen = _modsSrc = _lang = null;
            _playersKey = _connsKey = int.MinValue;
            Rows.Clear();

            try { Build(panel); _built = true; }
            catch (Exception e)
            {
                _failed = true;
                // Build zeroes the panel's scale before anything can throw, so it is restored here
                // to leave the vanilla panel visible.
                if (panel.m_root) panel.m_root.localScale = Vector3.one;
                Plugin.Log.LogError("Stats skin build failed: " + e);
            }
            return _built;
        }

        public static void Detach()
        {
            _built = _shown = _closing = false;
            // Restores the vanilla panel's scale and destroys our body; _panel is kept, and Rows
            // is only cleared by the next Attach.
            if (_panel && _panel.m_root) _panel.m_root.localScale = Vector3.one;
            if (_body) UnityEngine.Object.Destroy(_body.gameObject);
            _body = null;
        }

        /// <summary>True while the vanilla panel is the one showing — closes ours in step.</summary>
        public static bool Open => _built && _panel && _panel.m_root && _panel.m_root.gameObject.activeSelf;

        // --------------------------------------------------------------- build

        private static TextMeshProUGUI Text(RectTransform parent, string name, TextStyle s, float w, TextAlignmentOptions align)
            => Ui.Label(parent, name, s, 0f, 0f, 0f, w, align);

        /// <summary>
        /// A one-pixel-high line filled with a horizontal gradient from brass to clear.
        /// </summary>
        private static RectTransform Rule(RectTransform parent, float w)
        {
            var r = Ui.TL(parent, "rule", 0f, 0f, w, 1f);
            Ui.Img(r, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
            return r;
        }

        private static Sec MakeSec(Func<string> key)
        {
            var s = new Sec
            {
                Key = key,
                Head = Text(_content, "head", TextStyle.SemiBold(12f, Palette.Brass, 3f), ColW, TextAlignmentOptions.TopLeft),
            };
            s.Head.fontStyle = FontStyles.UpperCase;
            s.Rule = Rule(_content, ColW * 0.6f);
            return s;
        }

        /// <summary>
        /// Label and value share one full-width rect, left- and right-aligned, so they sit on the
        /// same baseline at either edge of the column.
        /// </summary>
        private static Row MakeRow(Func<string> key, string fmt)
        {
            var r = new Row { Key = key, Fmt = fmt };
            r.Root = Ui.TL(_content, "row", 0f, 0f, ColW, RowH);
            var body = TextStyle.Body(14f, Palette.Ash);
            // Centers a 1.2 line-height line in the 22px row: for 14pt text the line box is
            // 16.8px, leaving 2.6px above it, to which the style's baseline offset is added.
            float bl = (RowH - body.Size * 1.2f) * 0.5f + body.Baseline(1.2f);

            r.Label = Ui.Label(r.Root, "l", body, 0f, 0f, bl, ColW, TextAlignmentOptions.TopLeft);
            r.Value = Ui.Label(r.Root, "v", TextStyle.SemiBold(14f, Palette.Parchment), 0f, 0f, bl, ColW, TextAlignmentOptions.TopRight);
            Rows.Add(r);
            return r;
        }

        /// <summary>
        /// Wrapping rich-text label used for the multi-line peer, modifier and player lists.
        /// </summary>
        private static TextMeshProUGUI Block(TextStyle s)
        {
            var t = Text(_content, "block", s, ColW, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.richText = true;
            t.lineSpacing = 6f;
            return t;
        }

        private static void Build(ConnectPanel panel)
        {
            _panel = panel;
            var tr = panel.m_root;
            tr.localScale = Vector3.zero;                   // ours owns visibility

            // The root canvas transform is what Tick measures and what Ui.Cover sizes the body
            // against.
            var cv = tr.GetComponentInParent<Canvas>(true);
            _canvas = cv ? (RectTransform)cv.rootCanvas.transform : null;
            Transform parent = tr.parent ? tr.parent : tr;
            _body = Ui.Node(parent, "TalmeVik" + "UI_stats");
            // Centered anchors and pivot for the body rect.
            _body.anchorMin = _body.anchorMax = _body.pivot = new Vector2(0.5f, 0.5f);
            _group = Ui.Group(_body);

            // Full-screen veil at 30% behind everything else.
            Ui.Img(Ui.Stretch(_body, "dim"), null, Palette.Veil(0.30f));

            // Rail wash. No panel yet, so everything sits at the edge floor —
            // the column below stays put, it doesn't chase the rail's taper.
            const float rail = 912f;
            const float fade = 900f;
            _wash = Ui.Node(_body, "wash");
            _wash.anchorMin = Vector2.zero;
            _wash.anchorMax = new Vector2(0f, 1f);
            _wash.pivot = new Vector2(0f, 0.5f);
            _wash.offsetMin = Vector2.zero;
            // The wash is anchored to the left edge, stretches vertically and is 912 + 900 =
            // 1812px wide; Fade receives 912 / 1812 ≈ 0.503 as the rail's share of that width.
            _wash.offsetMax = new Vector2(rail + fade, 0f);
            Ui.Img(_wash, Skin.Fade(256, 0.75f, rail / (rail + fade)), Color.white);

            // Starts at x = 120 with a placeholder height of 600; Layout sets the real position
            // and height.
            _content = Ui.TL(_body, "content", 120f, 0f, ColW * 2f + ColGap, 600f);

            _eyebrow = Text(_content, "eyebrow", TextStyle.SemiBold(13f, Palette.Brass, 3f), ColW * 2f + ColGap, TextAlignmentOptions.TopLeft);
            _title = Text(_content, "title", TextStyle.Display(40f, Palette.Gold, 9f), ColW * 2f + ColGap, TextAlignmentOptions.TopLeft);
            _rule = Rule(_content, 220f);

            _secPerf = MakeSec(() => Loc.StatsPerf);
            // Fmt strings use TextMeshPro SetText syntax, where {0:1} prints the value with one
            // decimal place.
            _fps = MakeRow(() => Loc.StatsFps, "{0:1}");
            _frame = MakeRow(() => Loc.StatsFrame, "{0:1} ms");

            _secNet = MakeSec(() => Loc.StatsNet);
            _ping = MakeRow(() => Loc.StatsPing, "{0} ms");
            _quality = MakeRow(() => Loc.StatsQuality, "{0}% / {1}%");
            _sent = MakeRow(() => Loc.StatsSent, "{0:1} kb/s");
            _recv = MakeRow(() => Loc.StatsRecv, "{0:1} kb/s");
            _peers = MakeRow(() => Loc.StatsPeers, "{0}");
            _queue = MakeRow(() => Loc.StatsQueue, "{0}");
            _connCount = MakeRow(() => Loc.StatsConnections, "{0}");
            // Peer endpoint list shown under the network rows; Conns hides it when there are no
            // peers.
            _conns = Block(TextStyle.Body(13f, Palette.Linen));

            _secObj = MakeSec(() => Loc.StatsObjects);
            _zdo = MakeRow(() => Loc.StatsZdo, "{0}");
            _pool = MakeRow(() => Loc.StatsPool, "{0} / {1} / {2}");
            _zdoSent = MakeRow(() => Loc.StatsZdoSent, "{0:1}");
            _zdoRecv = MakeRow(() => Loc.StatsZdoRecv, "{0:1}");
            _inst = MakeRow(() => Loc.StatsInstances, "{0}");

            _secMods = MakeSec(() => Loc.StatsModifiers);
            _mods = Block(TextStyle.Body(14f, Palette.Linen));
            _secPlayers = MakeSec(() => Loc.StatsPlayers);
            _players = Block(TextStyle.Body(14f, Palette.Parchment));

            _hint = Text(_content, "hint", TextStyles.Legend, ColW * 2f + ColGap, TextAlignmentOptions.TopLeft);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

            // Built hidden; Tick activates the body when the panel opens.
            _body.gameObject.SetActive(false);
        }

        // -------------------------------------------------------------- layout

        private static void Relocalize()
        {
            // Tick compares _lang against Loc.Stamp each frame to decide when to call this.
            _lang = Loc.Stamp;
            _title.text = Loc.StatsTitle;
            _hint.text = Loc.StatsHint;
            _secPerf.Head.text = _secPerf.Key();
            _secNet.Head.text = _secNet.Key();
            _secObj.Head.text = _secObj.Key();
            _secMods.Head.text = _secMods.Key();
            _secPlayers.Head.text = _secPlayers.Key();
            for (int i = 0; i < Rows.Count; ++i) Rows[i].Label.text = Rows[i].Key();
            // Clearing the cached sources forces the next Refresh to rewrite the modifier summary
            // and the eyebrow, which contains the localized port label.
            _modsSrc = null;
            _eyebrowSeen = null;
            _dirty = true;
        }

        /// <summary>Places a label with its baseline at <paramref name="y"/>; returns y + advance.</summary>
        private static float Top(TextMeshProUGUI t, TextStyle s, float lh, float x, float y)
        {
            // Converts a baseline position into the rect's top edge by subtracting the font
            // ascent, then advances by size times line height.
            t.rectTransform.anchoredPosition = new Vector2(x, -(y + s.Baseline(lh) - s.Asc * s.Size));
            return y + s.Size * lh;
        }

        private static float PlaceSec(Sec s, float x, float y)
        {
            // Header line, a 5px gap, then the rule; the return adds the rule's 1px plus 6px
            // spacing before the first row.
            y = Top(s.Head, TextStyle.SemiBold(12f, Palette.Brass, 3f), 1.3f, x, y) + 5f;
            s.Rule.anchoredPosition = new Vector2(x, -y);
            return y + 1f + 6f;
        }

        private static float PlaceRow(Row r, float x, float y)
        {
            r.Root.anchoredPosition = new Vector2(x, -y);
            return y + RowH;
        }

        private static float PlaceBlock(TextMeshProUGUI t, float x, float y)
        {
            // Inactive blocks take no vertical space, so a hidden peer list collapses out of the
            // first column.
            if (!t.gameObject.activeSelf) return y;
            // Height is measured at the column width, so wrapped lines count; the rect gets 4px
            // extra and a 2px top inset.
            float h = Ui.Measure(t, t.text, ColW, 0f).y;
            RectTransform r = t.rectTransform;
            r.anchoredPosition = new Vector2(x, -(y + 2f));
            r.sizeDelta = new Vector2(ColW, h + 4f);
            return y + h + 6f;
        }

        private static void Layout()
        {
            // Cleared first so the refresh helpers can set it again during the next frame.
            _dirty = false;
            float w = _body.sizeDelta.x, h = _body.sizeDelta.y;
            // Screens narrower than 952px get a 48px left margin instead of 120px.
            _x = w < 952f ? 48f : 120f;

            // Column width can't track the screen — the wash's taper is fixed
            // in pixels (900px past the panel edge, matching the defeat
            // screen), so 15% of a 5120px res would walk the columns off it.
            float y = Top(_eyebrow, TextStyle.SemiBold(13f, Palette.Brass, 3f), 1.3f, 0f, 0f) + 6f;
            y = Top(_title, TextStyle.Display(40f, Palette.Gold, 9f), 1.1f, 0f, y) + 10f;
            _rule.anchoredPosition = new Vector2(0f, -y);

            // Both columns start below the header rule's 1px plus a 26px gap.
            float top = y + 1f + 26f;
            float c1 = PlaceSec(_secPerf, 0f, top);
            c1 = PlaceRow(_fps, 0f, c1);
            c1 = PlaceRow(_frame, 0f, c1) + 18f;

            c1 = PlaceSec(_secNet, 0f, c1);
            c1 = PlaceRow(_ping, 0f, c1);
            c1 = PlaceRow(_quality, 0f, c1);
            c1 = PlaceRow(_sent, 0f, c1);
            c1 = PlaceRow(_recv, 0f, c1);
            c1 = PlaceRow(_peers, 0f, c1);
            c1 = PlaceRow(_queue, 0f, c1);
            c1 = PlaceRow(_connCount, 0f, c1);
            c1 = PlaceBlock(_conns, 0f, c1);

            // The second column starts at 340 + 72 = 412px.
            float col2 = ColW + ColGap;
            float c2 = PlaceSec(_secObj, col2, top);
            c2 = PlaceRow(_zdo, col2, c2);
            c2 = PlaceRow(_pool, col2, c2);
            c2 = PlaceRow(_zdoSent, col2, c2);
            c2 = PlaceRow(_zdoRecv, col2, c2);
            c2 = PlaceRow(_inst, col2, c2) + 18f;

            c2 = PlaceSec(_secMods, col2, c2);
            c2 = PlaceBlock(_mods, col2, c2) + 12f;
            c2 = PlaceSec(_secPlayers, col2, c2);
            c2 = PlaceBlock(_players, col2, c2);

            // One row height separates the taller column from the hint.
            float bottom = Mathf.Max(c1, c2) + RowH;
            bottom = Top(_hint, TextStyles.Legend, 1.3f, 0f, bottom);

            float ch = ColW * 2f + ColGap;
            // Centers vertically, clamped between 48px and 16% of the height: with h = 1080 and
            // bottom = 700, (380) * 0.5 = 190 is clamped to 172.8.
            float pad = Mathf.Clamp((h - bottom) * 0.5f, 48f, Mathf.Max(48f, h * 0.16f));
            _content.anchoredPosition = new Vector2(_x, -pad);
            _content.sizeDelta = new Vector2(ch, bottom);
        }

        // ------------------------------------------------------------- refresh

        private static void Put(Row r, float a, float b = 0f, float c = 0f)
        {
            // Unchanged values skip SetText entirely.
            if (a == r.A && b == r.B && c == r.C) return;
            r.A = a; r.B = b; r.C = c;
            // All three values are always passed; format strings that reference fewer simply
            // ignore the rest.
            r.Value.SetText(r.Fmt, a, b, c);
        }

        private static void Eyebrow(ZNet net)
        {
            Sb.Length = 0;
            Sb.Append(net.GetWorldName());
            // World name, then the server string when connected as a client, the port when
            // hosting, and the UID.
            if (!net.IsServer() && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
                Sb.Append("  ·  ").Append(ZNet.GetServerString());
            if (net.IsServer()) Sb.Append("  ·  ").Append(Loc.StatsPort).Append(' ').Append(net.GetHostPort());
            Sb.Append("  ·  UID ").Append(ZNet.GetUID());

            // Rebuilding .text retains strings until the next GC pass; a 2s
            // refresh across a multi-hour session piles megabytes of them up.
            string s = Sb.ToString();
            if (s == _eyebrowSeen) return;
            _eyebrowSeen = s;
            _eyebrow.text = s;
        }

        private static void Conns(ZNet net)
        {
            var peers = net.GetConnectedPeers();
            int sig = peers.Count;
            // Signature built from the peer count, each ready peer's uid and 7 for each unready
            // peer; endpoint text is not part of it, and int arithmetic wraps on overflow.
            for (int i = 0; i < peers.Count; ++i) sig = sig * 31 + (peers[i].IsReady() ? (int)peers[i].m_uid : 7);
            if (sig == _connsKey) return;
            _connsKey = sig;

            Sb.Length = 0;
            for (int i = 0; i < peers.Count; ++i)
            {
                ZNetPeer p = peers[i];
                if (i > 0) Sb.Append('\n');
                Sb.Append(p.m_socket.GetEndPointString());
                if (p.IsReady()) Sb.Append("  <color=#8C8070>").Append(p.m_uid).Append("</color>");
                else Sb.Append("  <color=#8C8070>…</color>");
            }

            bool any = peers.Count > 0;
            // Hidden when empty so PlaceBlock skips it; the text is still replaced and Layout
            // flagged.
            if (_conns.gameObject.activeSelf != any) _conns.gameObject.SetActive(any);
            _conns.text = Sb.ToString();
            _dirty = true;
        }

        private static void Players(ZNet net)
        {
            var list = net.GetPlayerList();
            int sig = list.Count;
            // Signature from the list count and each name's string hash, with 0 for a null name.
            for (int i = 0; i < list.Count; ++i) sig = sig * 31 + (list[i].m_name != null ? list[i].m_name.GetHashCode() : 0);
            if (sig == _playersKey) return;
            _playersKey = sig;

            Sb.Length = 0;
            // With 20 players, 16 lines are written followed by "+4".
            int n = Mathf.Min(list.Count, MaxPlayers);
            for (int i = 0; i < n; ++i)
            {
                ZNet.PlayerInfo p = list[i];
                if (i > 0) Sb.Append('\n');
                Sb.Append(CensorShittyWords.FilterUGC(p.m_name, UGCType.CharacterName, p.m_userInfo.m_id));
                Sb.Append("  <size=12><color=#8C8070>")
                  .Append(Splatform.PlatformUserID.FilterPlatformUserID(p.m_userInfo.m_id).ToString())
                  .Append("</color></size>");
            }
            if (list.Count > n) Sb.Append("\n<color=#8C8070>+").Append(list.Count - n).Append("</color>");
            // An empty list shows a single muted dash.
            if (list.Count == 0) Sb.Append("<color=#8C8070>—</color>");

            _players.text = Sb.ToString();
            _dirty = true;
        }

        private static void Mods()
        {
            string summary = Game.m_serverOptionsSummary;
            // The summary string's identity is compared rather than its contents, so only a new
            // string instance triggers a rewrite.
            if (ReferenceEquals(summary, _modsSrc) && _modsSrc != null) return;
            _modsSrc = summary ?? "";

            // A remote host's summary is untrusted network data (RPC_ClientHandshake).
            string loc = string.IsNullOrEmpty(summary) ? null : (Localization.instance != null ? Localization.instance.Localize(summary) : summary);
            // A null or empty summary shows the localized default label in muted color; otherwise
            // the localized summary is trimmed.
            _mods.text = string.IsNullOrEmpty(loc) ? "<color=#8C8070>" + Loc.StatsDefault + "</color>" : loc.Trim();
            _dirty = true;
        }

        /// <summary>
        /// Runs every Period from Tick; returns early when there is no network instance.
        /// </summary>
        private static void Refresh()
        {
            ZNet net = ZNet.instance;
            if (!net) return;
            float t = Time.unscaledTime;
            // The eyebrow is rebuilt at most every 2 seconds, independently of Period.
            if (t >= _eyebrowNext) { _eyebrowNext = t + 2f; Eyebrow(net); }

            ZDOMan zd = ZDOMan.instance;
            // Without a ZDOMan these four rows keep their previous values.
            if (zd != null)
            {
                Put(_zdo, zd.NrOfObjects());
                zd.GetAverageStats(out float s, out float r);
                Put(_zdoSent, s); Put(_zdoRecv, r);
                Put(_peers, net.GetNrOfPlayers());
                Put(_queue, zd.GetClientChangeQueue());
            }
            Put(_pool, ZDOPool.GetPoolActive(), ZDOPool.GetPoolSize(), ZDOPool.GetPoolTotal());
            if (ZNetScene.instance) Put(_inst, ZNetScene.instance.NrOfInstances());

            net.GetNetStats(out float q, out float l, out int ping, out float uk, out float dk);
            // Rounds uk / 1024 to one decimal: uk = 5000 gives 48.83, rounded to 49, times 0.1 is
            // 4.9.
            Put(_sent, Mathf.Round(uk / 102.4f) * 0.1f);
            Put(_recv, Mathf.Round(dk / 102.4f) * 0.1f);
            Put(_ping, Mathf.Round(ping));
            // Both fractions are shown as whole percentages, truncated toward zero.
            Put(_quality, (int)(q * 100f), (int)(l * 100f));
            Put(_connCount, net.GetPeerConnections());

            Conns(net);
            Players(net);
            Mods();
        }

        /// <summary>
        /// Averages over windows of at least half a second: 30 frames in 0.5s gives avg 0.01667, so
        /// 60.0 fps and 16.7 ms.
        /// </summary>
        private static void Fps(float dt)
        {
            _frameT += dt; _frames++;
            if (_frameT < 0.5f) return;
            float avg = _frameT / _frames;
            _frameT = 0f; _frames = 0;

            float fps = 1f / avg;
            Put(_fps, Mathf.Round(fps * 10f) * 0.1f);
            // avg * 10000, rounded, times 0.1 is the frame time in milliseconds with one decimal.
            Put(_frame, Mathf.Round(avg * 10000f) * 0.1f);
            // 55 fps and up shows moss, 30 and up gold, anything lower blood.
            _fps.Value.color = fps >= 55f ? Palette.Moss : fps >= 30f ? Palette.Gold : Palette.Blood;
        }

        // --------------------------------------------------------------- tick

        public static void Tick(bool open)
        {
            // Unscaled time keeps the fades and the FPS counter running while the game is paused
            // or time-scaled.
            float dt = Time.unscaledDeltaTime;

            if (!open)
            {
                if (!_shown) return;
                // The panel snaps off itself; ours eases out over the still-live frame.
                _closing = true;
                // Fades out over 0.14 seconds while sliding up to 10px left of the resting x; at
                // zero the body is deactivated.
                float a = _group.alpha - dt / 0.14f;
                if (a > 0f) { _group.alpha = a; _content.anchoredPosition = new Vector2(_x - (1f - a) * 10f, _content.anchoredPosition.y); }
                else { _group.alpha = 0f; _shown = _closing = false; _body.gameObject.SetActive(false); }
                return;
            }

            // Covers both a fresh open and reopening during a fade-out.
            if (!_shown || _closing)
            {
                bool was = _shown;
                _shown = true; _closing = false;
                _body.gameObject.SetActive(true);
                // Only a fresh open resets alpha and the FPS window; a reversed close keeps its
                // current alpha.
                if (!was) { _group.alpha = 0f; _frameT = 0f; _frames = 0; }
                // Back-computes elapsed fade time from the current alpha so the fade-in resumes
                // where it is: alpha 0.5 gives _open 0.08.
                _open = _group.alpha * 0.16f;
                // Zeroed deadlines make the first open frame refresh all values and the eyebrow at
                // once.
                _next = 0f; _eyebrowNext = 0f;
            }

            if (_lang != Loc.Stamp) Relocalize();

            float scale = HudRoot.Scale * Prefs.Stats.Scale;
            var sz = _canvas ? _canvas.rect.size : Vector2.zero;
            // Re-covers the canvas and forces a layout when the canvas size or the combined HUD
            // and stats scale changes.
            if (sz != _size || scale != _scale)
            {
                _size = sz; _scale = scale;
                Ui.Cover(_body, _canvas, scale);
                _dirty = true;
            }

            Fps(dt);

            float t = Time.unscaledTime;
            // Refresh runs before Layout so text changed this frame is laid out in the same frame.
            if (t >= _next) { _next = t + Period; Refresh(); }
            if (_dirty) Layout();

            // Alpha reaches 1 at 0.16s while the slide eases out quadratically over 0.26s from
            // 14px left: at _open = 0.13, p = 0.5 becomes 0.75, leaving a 3.5px offset.
            if (_open < 0.26f)
            {
                _open += dt;
                _group.alpha = Mathf.Clamp01(_open / 0.16f);
                float p = Mathf.Clamp01(_open / 0.26f);
                p = 1f - (1f - p) * (1f - p);
                _content.anchoredPosition = new Vector2(_x - (1f - p) * 14f, _content.anchoredPosition.y);
            }
        }
    }
}
