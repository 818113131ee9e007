/*
 * Mirrors the game's session player list as a styled page. Each frame, Tick finds the
 * SessionPlayerList on the given object, shrinks that object to zero scale, and reads private
 * fields of the list and its entries through Harmony field refs. Rows come from a pool and are
 * refreshed only when the live entry count changes or a quarter-second timer runs out; Fill caches
 * each row's last strings and a flag word, so unchanged rows skip UI writes. Link clicks call the
 * entry's own handlers through Act, which forces a refresh. Layout runs only when the count
 * changes, and Hide fades the page out once no list script is found.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UserManagement;
using Valheim.UI;

namespace LanlaNia.Hud
{
    // The "Players" page: the vanilla player list behind the panel. Vanilla builds the entries,
    // names, badges, gamerpics and per-row capability flags; this view only reads them and
    // forwards clicks. The vanilla list stays on its host, scaled to zero.
    public sealed class PlayersView
    {
        /// <summary>
        /// W is the page width and RowH the pitch between rows. LinkGap spaces both the action
        /// links within a row and the list from the back button below it.
        /// </summary>
        const float W = 660f, RowH = 64f, Pic = 44f, EntryH = 44f, LinkGap = 22f;
        readonly RectTransform _root;
        readonly RectTransform _list, _content, _rule;
        readonly CanvasGroup _group;
        readonly TextMeshProUGUI _eyebrow, _title, _hint, _back;
        readonly RectTransform _backRoot;

        SessionPlayerList _src;
        string _lang;
        /// <summary>
        /// _next is the unscaled time of the next periodic refresh, and _open is the seconds since
        /// the page was shown. _scroll is the content's upward offset in pixels, clamped to
        /// 0.._maxScroll, and _listH is the visible window height.
        /// </summary>
        float _next, _open, _scroll, _maxScroll, _listH;
        bool _shown;
        /// <summary>
        /// The pool only grows; surplus rows are hidden and their Entry is cleared.
        /// </summary>
        readonly List<Row> _rows = new List<Row>(8);
        /// <summary>
        /// -1 can never equal a real live count, so setting it forces a refresh and a relayout on
        /// the next Tick.
        /// </summary>
        int _count = -1;

        /// <summary>
        /// These refs read private vanilla fields by name. Slots in the list may hold destroyed
        /// Unity objects, which is why Tick tests each entry before use.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<SessionPlayerList, List<SessionPlayerListEntry>> AllRef =
            AccessTools.FieldRefAccess<SessionPlayerList, List<SessionPlayerListEntry>>("_allPlayers");
        static readonly HarmonyLib.AccessTools.FieldRef<SessionPlayerListEntry, TextMeshProUGUI> NameRef =
            AccessTools.FieldRefAccess<SessionPlayerListEntry, TextMeshProUGUI>("_characterNameText");
        static readonly HarmonyLib.AccessTools.FieldRef<SessionPlayerListEntry, TextMeshProUGUI> IdRef =
            AccessTools.FieldRefAccess<SessionPlayerListEntry, TextMeshProUGUI>("_platformUserIdText");
        static readonly HarmonyLib.AccessTools.FieldRef<SessionPlayerListEntry, Image> PicRef =
            AccessTools.FieldRefAccess<SessionPlayerListEntry, Image>("_gamerpic");

        /// <summary>
        /// Kind 0..3 means kick, mute, report, block. It matches both the bit index in Row.Flags
        /// and the switch in Act. Text caches the last label written.
        /// </summary>
        sealed class Link
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public int Kind;
            public string Text;
        }

        /// <summary>
        /// NameS, SubS and BadgeS cache the strings last written, so Fill touches TMP text only on
        /// change. Flags -1 means never laid out; real values run 0..63, so -1 always forces the
        /// links to be redone.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Image Pic;
            public TextMeshProUGUI Name, Sub, Badge;
            public RectTransform Mark;
            public Link[] Links;
            public SessionPlayerListEntry Entry;
            public string NameS, SubS, BadgeS;
            public int Flags = -1;
        }

        /// <summary>
        /// Builds the whole hierarchy once. The zero positions are placeholders that Layout
        /// overwrites; the page stays inactive until the first Tick shows it.
        /// </summary>
        public PlayersView(RectTransform parent, float left)
        {
            _root = Ui.Place(Ui.Node(parent, "players"), 0f, 0.5f, left, 0f, W, 400f);
            _root.pivot = new Vector2(0f, 0.5f);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _eyebrow = Ui.Label(_root, "eyebrow", TextStyle.SemiBold(13f, Palette.Brass, 3f), 0f, 0f, 0f, W, TextAlignmentOptions.TopLeft);
            _title = Ui.Label(_root, "title", TextStyle.Display(40f, Palette.Gold, 9f), 0f, 0f, 0f, W, TextAlignmentOptions.TopLeft);
            _rule = Ui.TL(_root, "rule", 0f, 0f, 220f, 1f);
            Ui.Img(_rule, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
            _list = Ui.TL(_root, "list", 0f, 0f, W, 200f);
            // Clips rows outside the window and fades 24px at the top and bottom edges.
            _list.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 24);
            Ui.Img(_list, null, Palette.Clear).raycastTarget = true;
            _content = Ui.TL(_list, "content", 0f, 0f, W, 200f);
            var bs = TextStyle.Display(24f, Palette.Parchment, 6f);
            _backRoot = Ui.TL(_root, "back", 0f, 0f, 300f, 44f);
            // Centres one line of 1.2 line height inside the 44px box. It takes half the spare
            // height and adds the style's baseline offset.
            _back = Ui.Label(_backRoot, "t", bs, 0f, 0f, (44f - bs.Size * 1.2f) * 0.5f + bs.Baseline(1.2f), 300f, TextAlignmentOptions.TopLeft);
            Ui.Img(_backRoot, null, Palette.Clear).raycastTarget = true;
            var bh = _backRoot.gameObject.AddComponent<UIInputHandler>();
            bh.m_onPointerEnter = h => _back.color = Palette.Gold;
            bh.m_onPointerExit = h => _back.color = Palette.Parchment;
            // Closes the bound vanilla list; it does nothing while no list is bound.
            bh.m_onLeftClick = h => { if (_src) _src.Close(); };
            _hint = Ui.Label(_root, "hint", TextStyles.Legend, 0f, 0f, 0f, W, TextAlignmentOptions.TopLeft);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);
            _root.gameObject.SetActive(false);
        }

        Row MakeRow()
        {
            var r = new Row();
            r.Root = Ui.TL(_content, "row", 0f, 0f, W, RowH);
            // The vanilla entry's separator line — ours inset, brass-faint.
            Ui.Img(Ui.Place(Ui.Node(r.Root, "sep"), 0f, 0f, 0f, 0f, W, 1f),
                Skin.HGradient(128, Palette.Rgba(217, 183, 109, 0.25f), Palette.Clear), Color.white);
            // The local-player diamond.
            r.Mark = Ui.Place(Ui.Node(r.Root, "mark"), 0f, 0.5f, 16f - 32f, 0f, 7f, 7f);
            r.Mark.pivot = new Vector2(0.5f, 0.5f);
            r.Mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(r.Mark, null, Palette.Gold);
            r.Pic = Ui.Img(Ui.Place(Ui.Node(r.Root, "pic"), 0f, 0.5f, 0f, 0f, Pic, Pic), null, Color.white);
            r.Pic.preserveAspect = true;
            var ns = TextStyle.Medium(18f, Palette.Parchment);
            r.Name = Ui.Label(r.Root, "name", ns, 0f, 60f, 28f, W - 300f, TextAlignmentOptions.TopLeft);
            r.Badge = Ui.Label(r.Root, "badge", TextStyle.SemiBold(11f, Palette.Brass, 2f), 0f, 60f, EntryH - 17f, 120f, TextAlignmentOptions.TopLeft);
            r.Badge.fontStyle = FontStyles.UpperCase;
            r.Sub = Ui.Label(r.Root, "sub", TextStyle.Body(12f, Palette.Ash), 0f, 60f, 48f, W - 300f, TextAlignmentOptions.TopLeft);
            // One link per kind, all created hidden; Fill shows those whose flag bit is set.
            r.Links = new Link[4];
            for (var k = 0; k < 4; k++)
            {
                // A copy per iteration, because a for-loop variable is shared by all the lambdas
                // that capture it.
                var idx = k;
                var l = r.Links[k] = new Link { Kind = k };
                var ls = TextStyle.SemiBold(12f, Palette.Linen, 2f);
                l.Root = Ui.Place(Ui.Node(r.Root, "a" + k), 1f, 0.5f, 0f, 0f, 80f, 28f);
                l.Label = Ui.Label(l.Root, "t", ls, 0f, 0f, (28f - ls.Size * 1.2f) * 0.5f + ls.Baseline(1.2f), 200f, TextAlignmentOptions.TopLeft);
                l.Label.fontStyle = FontStyles.UpperCase;
                Ui.Img(l.Root, null, Palette.Clear).raycastTarget = true;
                var lh = l.Root.gameObject.AddComponent<UIInputHandler>();
                lh.m_onPointerEnter = h => l.Label.color = Palette.Gold;
                lh.m_onPointerExit = h => l.Label.color = Palette.Linen;
                // The click resolves r.Entry at click time, so it acts on whichever entry the
                // pooled row currently holds.
                lh.m_onLeftClick = h => Act(r, idx);
                l.Root.gameObject.SetActive(false);
            }
            _rows.Add(r);
            return r;
        }

        void Act(Row r, int kind)
        {
            var e = r.Entry;
            if (!e) return;
            switch (kind)
            {
                case 0: e.OnKick(); break;
                case 1: e.OnMute(); break;
                case 2: e.OnReport(); break;
                default: e.OnBlock(); break;
            }
            r.Flags = -1;      // the mute/block links read the lists; refresh at once
            // Zero makes the next Tick's timer check pass, so Fill runs on the very next frame.
            _next = 0f;
        }

        // A style-sized text, top-anchored at a pixel y within the page.
        static float Top(TextMeshProUGUI t, TextStyle s, float lh, float y)
        {
            // Places the text so its ascender top sits at y, then returns the y below one line.
            // For example, size 40 at line height 1.1 returns y + 44.
            t.rectTransform.anchoredPosition = new Vector2(t.rectTransform.anchoredPosition.x, -(y + s.Baseline(lh) - s.Asc * s.Size));
            return y + s.Size * lh;
        }

        void Relocalize()
        {
            // Storing the stamp means this runs once per language change. Clearing Flags and
            // _count makes the next refresh relabel every link and relayout the page.
            _lang = Loc.Stamp;
            _title.text = Loc.MenuPlayers;
            _back.text = Loc.Back;
            _hint.text = "Esc · " + Loc.Back;
            for (var i = 0; i < _rows.Count; i++) _rows[i].Flags = -1;
            _count = -1;
        }

        void Fill(Row r)
        {
            var e = r.Entry;
            var nt = NameRef(e);
            // Falls back to the entry's CharacterName when the name text component is missing.
            var nm = nt ? nt.text : e.CharacterName;
            var gt = e.Gamertag;
            var idt = IdRef(e);
            var id = idt ? idt.text : "";
            // With gamertag "A" and an empty id this gives "A". With both set it gives "A  ·  id",
            // and with neither it gives "".
            var sub = string.IsNullOrEmpty(gt) ? id : string.IsNullOrEmpty(id) ? gt : gt + "  ·  " + id;
            var self = e.IsOwnPlayer;
            // A host who is also the local player gets both words. Everyone else gets one word or
            // an empty string, which hides the badge.
            var badge = e.IsHost ? (self ? Loc.PlayerHost + " · " + Loc.PlayerYou : Loc.PlayerHost) : (self ? Loc.PlayerYou : "");
            bool badgeMoved = false;
            if (nm != r.NameS) { r.NameS = nm; r.Name.text = nm; badgeMoved = true; }
            if (sub != r.SubS) { r.SubS = sub; r.Sub.text = sub; }
            if (badge != r.BadgeS)
            {
                r.BadgeS = badge; r.Badge.text = badge; r.Badge.gameObject.SetActive(badge.Length > 0); badgeMoved = true;
            }
            // The badge goes after the name; it is re-measured only when either changes.
            if (badgeMoved && badge.Length > 0)
            {
                // For a name measured at 200px, bx = 60 + 200 + 12 = 272. The 360 cap keeps the
                // badge at or before x = 432 however long the name is.
                var bx = 60f + Mathf.Min(360f, Ui.Measure(r.Name, nm).x) + 12f;
                r.Badge.rectTransform.anchoredPosition = new Vector2(bx, r.Badge.rectTransform.anchoredPosition.y);
            }
            if (r.Mark.gameObject.activeSelf != self) r.Mark.gameObject.SetActive(self);
            var gp = PicRef(e);
            var spr = gp ? gp.sprite : null;
            // A null sprite disables the image, so no blank white square is drawn.
            if (r.Pic.sprite != spr) { r.Pic.sprite = spr; r.Pic.enabled = spr; }
            // Flag bits: kick·mute·report·block + mute-on·block-on — the links' state travels with
            // the row so the per-frame path stays allocation-free and costs one int compare.
            var id2 = e.User;
            // The mute and block lists are consulted only when the entry offers that action;
            // otherwise the on-bit stays clear.
            var mOn = e.HasMute && ((PlayerListManagement)MuteList.Instance).Contains(id2);
            var bOn = e.HasBlock && BlockList.Instance.Contains(id2);
            // For example, kick and mute available with the player already muted gives 1|2|16 =
            // 19.
            var flags = (e.HasKick ? 1 : 0) | (e.HasMute ? 2 : 0) | (e.HasReport ? 4 : 0)
                      | (e.HasBlock ? 8 : 0) | (mOn ? 16 : 0) | (bOn ? 32 : 0);
            if (flags == r.Flags) return;
            r.Flags = flags;
            // Lay the visible links right to left at the row's trailing edge; width follows the label.
            float rx = 0f;
            // Walking from k = 3 down puts block rightmost. If only mute and report show and
            // report measures 60px, report gets width 64 at x 0, and mute is placed at x -(64 +
            // 22) = -86.
            for (int k = 3; k >= 0; k--)
            {
                var l = r.Links[k];
                var vis = (flags & (1 << k)) != 0;
                if (l.Root.gameObject.activeSelf != vis) l.Root.gameObject.SetActive(vis);
                if (!vis) continue;
                var t = k == 0 ? Loc.PlayerKick : k == 1 ? (mOn ? Loc.PlayerUnmute : Loc.PlayerMute)
                        : k == 2 ? Loc.PlayerReport : (bOn ? Loc.PlayerUnblock : Loc.PlayerBlock);
                if (t != l.Text) { l.Text = t; l.Label.text = t; }
                // Adds 4px of slack to the measured width so the label is not cut at the edge.
                var w = Ui.Measure(l.Label, t).x + 4f;
                l.Root.sizeDelta = new Vector2(w, 28f);
                l.Root.anchoredPosition = new Vector2(-rx, 0f);
                rx += w + LinkGap;
            }
        }

        /// <summary>
        /// Stacks eyebrow, title, rule, list, back button and hint top to bottom. It returns
        /// nothing but leaves _listH, _maxScroll and the root height set.
        /// </summary>
        void Layout(float h)
        {
            var y = Top(_eyebrow, TextStyle.SemiBold(13f, Palette.Brass, 3f), 1.3f, 0f) + 6f;
            y = Top(_title, TextStyle.Display(40f, Palette.Gold, 9f), 1.1f, y) + 10f;
            _rule.anchoredPosition = new Vector2(0f, -y);
            y += 19f;
            var content = _count * RowH;
            // Worked example: eyebrow and title bring y to 95.9. With h = 1000 the cap is 504.1,
            // so 5 rows (320) fit with no scroll, while 10 rows (640) get a 504.1 window and
            // _maxScroll 135.9. Zero rows give a zero-height list.
            _listH = Mathf.Min(content, Mathf.Max(RowH * 2f, h * 0.6f - y));
            _maxScroll = Mathf.Max(0f, content - _listH);
            _scroll = Mathf.Clamp(_scroll, 0f, _maxScroll);
            // The window is shifted 24px left and widened by 24 so the local-player diamond fits;
            // the content shifts back 24 so rows line up with the page.
            _list.anchoredPosition = new Vector2(-24f, -y);
            _list.sizeDelta = new Vector2(W + 24f, _listH);
            _content.anchoredPosition = new Vector2(24f, _scroll);
            _content.sizeDelta = new Vector2(W, content);
            y += _listH + LinkGap;
            _backRoot.anchoredPosition = new Vector2(0f, -y);
            y += 54f;
            y = Top(_hint, TextStyles.Legend, 1.3f, y);
            // The root's height becomes the stack's total, so its centred pivot centres the whole
            // page vertically.
            _root.sizeDelta = new Vector2(W, y);
        }

        // The list is gone: fade ours out over a few frames.
        public void Hide(float dt)
        {
            // Unbinding means any list seen next, even the same one, is treated as new: its count
            // resets and its scroll returns to the top.
            _src = null;
            if (!_shown) return;
            // Alpha falls by 8 per second, so a fully shown page disappears in about 0.125s.
            var a = _group.alpha - dt * 8f;
            if (a > 0f) { _group.alpha = a; return; }
            _group.alpha = 0f;
            _shown = false;
            _root.gameObject.SetActive(false);
        }

        // One frame. `inst` holds the vanilla list script and `h` is the panel column's height.
        public void Tick(GameObject inst, float h, float dt)
        {
            var pl = inst.GetComponent<SessionPlayerList>();
            if (!pl) { Hide(dt); return; }          // no list script — fade out
            // Scale zero hides the vanilla list visually without deactivating its object.
            if (inst.transform.localScale != Vector3.zero) inst.transform.localScale = Vector3.zero;
            if (pl != _src)                         // a new session's list — rebind content
            {
                _src = pl;
                _count = -1;
                _scroll = 0f;
            }
            // First visible frame: restart the intro animation, reset the hover colour, and read
            // the world name for the eyebrow, which is empty when there is no ZNet instance.
            if (!_shown)
            {
                _shown = true;
                _open = 0f;
                _group.alpha = 0f;
                _back.color = Palette.Parchment;
                _root.gameObject.SetActive(true);
                _next = 0f;
                var w = ZNet.instance ? ZNet.instance.GetWorldName() : null;
                _eyebrow.text = w ?? "";
            }
            if (_lang != Loc.Stamp) Relocalize();
            var all = AllRef(pl);
            int n2 = 0;
            // Counts only live entries. The row loop below skips the same dead slots, so v ends
            // equal to n2.
            if (all != null) for (int i = 0; i < all.Count; i++) if (all[i]) n2++;
            float now = Time.unscaledTime;
            // Refresh on a count change, or every 0.25s so names, badges and capabilities are
            // picked up.
            if (n2 != _count || now >= _next)
            {
                _next = now + 0.25f;
                bool relayout = n2 != _count;
                _count = n2;
                while (_rows.Count < n2) MakeRow();
                int v = 0;
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                    {
                        var e = all[i];
                        if (!e) continue;
                        var r = _rows[v];
                        // When a pooled row is handed a different entry, all its caches are
                        // cleared so Fill rewrites every field.
                        if (r.Entry != e)
                        {
                            r.Entry = e;
                            r.Flags = -1;
                            r.NameS = r.SubS = r.BadgeS = null;
                        }
                        if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
                        // Rows stack by visible index: the third live entry sits at y = -128.
                        r.Root.anchoredPosition = new Vector2(0f, -v * RowH);
                        Fill(r);
                        v++;
                    }
                for (int i = v; i < _rows.Count; i++)
                {
                    _rows[i].Entry = null;      // the entry is gone
                    if (_rows[i].Root.gameObject.activeSelf) _rows[i].Root.gameObject.SetActive(false);
                }
                // Layout runs only when the count changed, so a change in h alone takes effect at
                // the next count change or language change.
                if (relayout) Layout(h);
            }
            // The wheel scrolls one row per notch; an unscrollable list takes none.
            if (_maxScroll > 0f)
            {
                var w = ZInput.GetMouseScrollWheel();
                if (w != 0f)
                {
                    // Only the wheel's sign is used. A positive notch moves the content back
                    // toward 0 by one 64px row; a negative notch moves it toward _maxScroll.
                    _scroll = Mathf.Clamp(_scroll - Mathf.Sign(w) * RowH, 0f, _maxScroll);
                    _content.anchoredPosition = new Vector2(24f, _scroll);
                }
            }
            // The open moment — a short fade and slide-in.
            if (_open < 0.22f)
            {
                _open += dt;
                // Alpha reaches 1 at 0.16s. The content slides in from 14px left with a quadratic
                // ease-out over 0.22s; at 0.11s ko is 0.5, eased to 0.75, leaving a 3.5px offset.
                _group.alpha = Mathf.Clamp01(_open / 0.16f);
                var ko = Mathf.Clamp01(_open / 0.22f);
                ko = 1f - (1f - ko) * (1f - ko);
                _content.anchoredPosition = new Vector2(24f - (1f - ko) * 14f, _scroll);
            }
        }
    }
}
