/*
 * Builds and animates the settings sidebar: grouped tab rows, a nested list of section links under
 * the active tab, and the search filtering that drives both. BuildTabs recreates the rows only
 * when Loc.Stamp, Addons.Stamp or the hosting flag changes. LayoutSide sets target positions, and
 * TickSide eases positions, highlight, hover and dimming toward them while _sideBusy is set.
 * BuildSubs derives section links from _items, and TickSpy follows the main list's scroll offset
 * to choose the lit link; JumpTo holds that choice while a click-driven scroll runs. OnQuery
 * delays search text, ApplyQuery switches between tab view and global search or calls Relayout,
 * and Relayout filters, stacks and highlights the items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Maps a tab id to its icon key; any id not listed falls back to "setmods".
        /// </summary>
        private static string TabIcon(int id)
        {
            switch (id)
            {
                case TabOverview:   return "setoverview";
                case TabChests:     return "chest";
                case TabAuto:       return "setauto";
                case TabGeneral:    return "setgen";
                case TabLanguage:   return "setlang";
                case TabHud:        return "sethud";
                case TabWindows:    return "setwin";
                case TabMap:        return "setmap";
                case TabInventory:  return "setinv";
                case TabCraft:      return "setcraft";
                case TabKeys:       return "setkeys";
                case TabServer:     return "setsrv";
                case TabAddons:     return "setaddons";
                case TabDebug:      return "bug";
                default:          return "setmods";
            }
        }

        private void BuildTabs()
        {
            bool hosting = Policy.Hosting;
            // Folds the three inputs into one key: Loc.Stamp's hash times 3, plus Addons.Stamp
            // times 7919, plus 1 while hosting. Toggling hosting alone therefore changes the key
            // by 1 and forces a rebuild, while an unchanged key leaves the existing rows
            // untouched.
            int st = Loc.Stamp.GetHashCode() * 3 + Addons.Stamp * 7919 + (hosting ? 1 : 0);
            if (st == _tabsKey) return;
            _tabsKey = st;
            // The old rows and headers are destroyed before the lists are cleared; otherwise their
            // objects would stay under the sidebar content.
            for (int i = 0; i < _tabs.Count; i++) Gone(_tabs[i].Root.gameObject);
            for (int i = 0; i < _sideExtra.Count; i++) Gone(_sideExtra[i].gameObject);
            _tabs.Clear();
            _sideExtra.Clear();
            _sideSeq.Clear();
            _tabIds.Clear();

            var navTs = TextStyle.Medium(16f, Palette.Linen);
            var hdrTs = TextStyle.SemiBold(11f, Palette.Brass, 2.5f);
            var countTs = TextStyle.SemiBold(13f, Palette.Gold);
            // Vertically centres one line of 1.2 line height in a TabH-tall row, then adds the
            // baseline offset. With the 16 px font the line box is 19.2 px, so the text top sits
            // (TabH − 19.2) / 2 down.
            float tc = (TabH - navTs.Size * 1.2f) * 0.5f + navTs.Baseline(1.2f);
            float ct = (TabH - countTs.Size * 1.3f) * 0.5f + countTs.Baseline(1.3f);
            for (int g = 0; g < Groups.Length; g++)
            {
                bool first = false;
                for (int i = 0; i < Groups[g].Length; i++)
                {
                    int id = Groups[g][i];
                    // The server tab gets a row only while hosting, so _tabs and _tabIds list only
                    // the tabs actually shown.
                    if (id == TabServer && !hosting) continue;

                    // The group header is created on the group's first shown tab, so a group whose
                    // tabs are all skipped gets no header. Every group after the first gets an 8
                    // px lead.
                    if (!first)
                    {
                        first = true;
                        var hdr = Ui.TL(_sideList.Content, "g" + g, 0f, 0f, SideW, GroupH);
                        var t = Ui.Label(hdr, "t", hdrTs, 0f, 6f, (GroupH - hdrTs.Size * 1.3f) * 0.5f + hdrTs.Baseline(1.3f), 214f, TextAlignmentOptions.TopLeft);
                        t.fontStyle = FontStyles.UpperCase;
                        t.text = GroupName(g);
                        _sideExtra.Add(hdr);
                        _sideSeq.Add(new SideEntry { Root = hdr, H = GroupH, Lead = g > 0 ? 8f : 0f });
                    }

                    var tab = new TabRow();
                    // _tabIds and _tabs are filled in step, and PaintTabs reads both with the same
                    // index.
                    _tabIds.Add(id);
                    tab.Root = Ui.TL(_sideList.Content, "tab" + id, 0f, 0f, SideW, TabH);

                    tab.Band = Ui.Img(tab.Root, null, Palette.Clear);
                    tab.Band.raycastTarget = true;

                    tab.Icon = Ui.Icon(tab.Root, "ic", Icons.Get(TabIcon(id)), Palette.Linen, 0f, 0.5f, 14f, 0f, 18f);
                    tab.Icon.preserveAspect = true;

                    tab.Label = Ui.Label(tab.Root, "t", navTs, 0f, 44f, tc, 168f, TextAlignmentOptions.TopLeft);
                    tab.Label.text = TabName(id);
                    tab.Label.overflowMode = TextOverflowModes.Ellipsis;

                    tab.Count = Ui.Label(tab.Root, "c", countTs, 1f, -12f, ct, 30f, TextAlignmentOptions.TopRight);

                    tab.Mark = Ui.Place(Ui.Node(tab.Root, "mark"), 0f, 0.5f, 0f, 0f, 3f, 20f);
                    tab.NewDot = Ui.Img(Ui.Place(Ui.Node(tab.Root, "new"), 0f, 0.5f, 30f, 7f, 7f, 7f), Skin.Circle(14, new BoxStyle(7f, Palette.Hex(0xE0B53F), Palette.Clear, 0f)), Color.white);
                    tab.NewDot.raycastTarget = false;
                    tab.NewDot.gameObject.SetActive(false);

                    Ui.Img(tab.Mark, null, Palette.Gold);

                    var h = tab.Root.gameObject.AddComponent<UIInputHandler>();
                    // Copies the row into a local so each row's closures update their own hover
                    // state.
                    var tt = tab;
                    h.m_onPointerEnter = _ => { tt.Hover = true; PaintTabs(); };
                    h.m_onPointerExit  = _ => { tt.Hover = false; PaintTabs(); };
                    // During a global search, clicking a tab with hits scrolls to that tab's
                    // header, and clicking a tab with none makes it current and calls
                    // _search.Clear(). Outside search, clicking the current tab does nothing.
                    // Clicking another tab remembers the old tab, flags a fade, ends capture,
                    // repaints and calls SwitchTab with the old id.
                    h.m_onLeftClick = _ =>
                    {
                        if (!Usable) return;
                        bool gl = _all && _words.Length > 0;
                        if (gl && _tabCount[id] > 0) { Click.Play(); ScrollToTab(id); return; }
                        if (_tab == id && !gl) return;
                        int was = _tab;
                        _tab = id;
                        _fadeNext = true;
                        Click.Play();
                        EndCapture();
                        if (gl) { _search.Clear(); return; }
                        PaintTabs();
                        SwitchTab(was);
                    };
                    _tabs.Add(tab);
                    _sideSeq.Add(new SideEntry { Root = tab.Root, Tab = id, H = TabH });
                }
            }

            // If the current tab no longer has a row, for example the server tab after hosting
            // stops, the view falls back to the overview.
            if (!_tabIds.Contains(_tab)) _tab = TabOverview;
            PaintTabs();
            PaintNew();
            // Snaps every animated value to its target, so rebuilt rows appear in their final
            // state instead of easing in from zero.
            for (int i = 0; i < _tabs.Count; i++) { _tabs[i].On = _tabs[i].TOn; _tabs[i].Hov = _tabs[i].THov; _tabs[i].Dim = _tabs[i].TDim; ApplyTab(_tabs[i]); }
        }

        private float ListX { get { return 276f; } }

        /// <summary>
        /// Walks _sideSeq and accumulates y. Each entry's Lead is added before it, and its target
        /// is −y because the rows stack downward. Entries that are new snap straight to their
        /// target. Outside search, the section links are placed right after the active tab,
        /// followed by a 4 px gap. New links start at the bottom edge of their parent tab so they
        /// slide out from under it.
        /// </summary>
        private void LayoutSide()
        {
            bool gl = _all && _words.Length > 0;
            float y = 0f, active = -1f, activeH = 0f;
            for (int k = 0; k < _sideSeq.Count; k++)
            {
                var e = _sideSeq[k];
                y += e.Lead;
                e.Tgt = -y;
                if (!e.Init) { e.Init = true; e.Cur = e.Tgt; e.Root.anchoredPosition = new Vector2(0f, e.Cur); }
                if (e.Tab == _tab && !gl) active = y;
                y += e.H;

                if (e.Tab != _tab || gl) continue;
                for (int i = 0; i < _subs.Count; i++)
                {
                    var r = _subs[i];
                    r.Parent = e;
                    r.Tgt = -y;
                    if (!r.Init) { r.Init = true; r.Cur = e.Cur - e.H; r.Root.anchoredPosition = new Vector2(0f, r.Cur); }
                    y += SubH;
                }
                y += 4f;
                activeH = y;
            }
            _sideList.SetContentHeight(y + 4f);
            // Subtracts GroupH from the active tab's top when revealing it, so the scroll also
            // brings the group header above it into view.
            if (active >= 0f) _sideList.Reveal(active - GroupH, activeH, 8f); else _sideList.ScrollTop();
            _sideBusy = true;
        }

        /// <summary>
        /// Moves v a fraction k of the way to t and snaps it once within eps. It returns false only
        /// when v already equals t, so the call that snaps still returns true and the caller
        /// applies the final value. Example: v = 0, t = 1, k = 0.25 gives 0.25, then 0.4375, and so
        /// on.
        /// </summary>
        private static bool Ease(ref float v, float t, float k, float eps)
        {
            if (v == t) return false;
            v += (t - v) * k;
            if (Mathf.Abs(t - v) < eps) v = t;
            return true;
        }

        private void ApplyTab(TabRow t)
        {
            // Hover blends linen toward parchment, and On blends that toward gold. Dimming toward
            // ash is scaled by (1 − On), so the active tab never looks dimmed.
            var c = Color.Lerp(Color.Lerp(Palette.Linen, Palette.Parchment, t.Hov), Palette.Gold, t.On);
            c = Color.Lerp(c, Palette.Ash, t.Dim * (1f - t.On));
            t.Label.color = c;
            t.Icon.color = c;
            // The band alpha is 0.05 × Hov while the tab is off and rises to 0.1 when it is fully
            // on.
            t.Band.color = Palette.Rgba(0xD6, 0xB2, 0x6E, Mathf.Lerp(0.05f * t.Hov, 0.1f, t.On));
            bool on = t.On > 0.01f;
            if (t.Mark.gameObject.activeSelf != on) t.Mark.gameObject.SetActive(on);
            // The marker is hidden near zero and otherwise scaled vertically by On, so it grows
            // and shrinks with the highlight.
            t.Mark.localScale = new Vector3(1f, t.On, 1f);
        }

        private void ApplySub(SubRow r)
        {
            r.Label.color = Color.Lerp(Color.Lerp(Palette.Ash, Palette.Parchment, r.Hov), Palette.Gold, r.On);
            r.Band.color = Palette.Rgba(0xD6, 0xB2, 0x6E, 0.05f * r.Hov);
            r.Group.alpha = r.Alpha;
            bool on = r.On > 0.01f;
            if (r.Mark.gameObject.activeSelf != on) r.Mark.gameObject.SetActive(on);
            r.Mark.localScale = new Vector3(1f, r.On, 1f);
        }

        private bool EaseSub(SubRow r, float k, float ka)
        {
            // When the highlight is fading out (TOn below On), a faster rate of 70 per second is
            // used. At dt 0.016 that gives 1 − e^−1.12 ≈ 0.67, so the old link goes dark quickly
            // while the new one eases in at k.
            float kf = r.TOn < r.On ? 1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.033f) * 70f) : k;
            // The single | does not short-circuit, so all four values advance on every call; with
            // || the later values would stall while an earlier one was still moving.
            if (!(Ease(ref r.Cur, r.Tgt, k, 0.3f) | Ease(ref r.On, r.TOn, kf, 0.01f)
                | Ease(ref r.Hov, r.THov, k, 0.01f) | Ease(ref r.Alpha, r.TAlpha, ka, 0.01f))) return false;
            r.Root.anchoredPosition = new Vector2(0f, r.Cur);
            ApplySub(r);
            return true;
        }

        private void TickSide()
        {
            if (!_sideBusy) return;
            // Clamping dt to 0.033 keeps a long frame from jumping the animation. The rate 1 −
            // e^(−16·dt) gives about 0.23 at dt 0.016 and 0.41 at the clamp, so the easing speed
            // does not depend on frame rate.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.033f);
            float k = 1f - Mathf.Exp(-dt * 16f);
            float kx = 1f - Mathf.Exp(-dt * 22f);
            bool busy = false;
            for (int i = 0; i < _sideSeq.Count; i++)
            {
                var e = _sideSeq[i];
                if (!Ease(ref e.Cur, e.Tgt, k, 0.3f)) continue;
                e.Root.anchoredPosition = new Vector2(0f, e.Cur);
                busy = true;
            }
            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                if (!(Ease(ref t.On, t.TOn, k, 0.01f) | Ease(ref t.Hov, t.THov, k, 0.01f) | Ease(ref t.Dim, t.TDim, k, 0.01f))) continue;
                ApplyTab(t);
                busy = true;
            }
            for (int i = 0; i < _subs.Count; i++) busy |= EaseSub(_subs[i], k, kx);
            // Iterates backward because finished rows are removed from the list during the loop.
            for (int i = _dying.Count - 1; i >= 0; i--)
            {
                var r = _dying[i];
                // A dying link follows its parent tab's bottom edge, so it folds back under the
                // tab it belonged to. It is destroyed once its alpha reaches 0.02 or less.
                if (r.Parent != null) r.Tgt = r.Parent.Tgt - r.Parent.H;
                EaseSub(r, k, kx);
                if (r.Alpha <= 0.02f) { Gone(r.Root.gameObject); _dying.RemoveAt(i); }
                else busy = true;
            }
            // Clears the flag once nothing moved, which stops further work until a change sets
            // _sideBusy again.
            _sideBusy = busy;
        }

        /// <summary>
        /// Section candidates are cards on the Mods and Addons tabs and headers that own rows on
        /// other tabs. Their titles are joined into a signature. If there are at least two, the
        /// signature matches and the link count is unchanged, only _sections is refreshed and the
        /// existing links keep animating. Otherwise the old links fade out through _dying and new
        /// ones are built.
        /// </summary>
        private void BuildSubs()
        {
            _secNext.Clear();
            _secKey.Clear();
            if (!_all && _tab != TabOverview)
            {
                bool numbered = _tab == TabMods || _tab == TabAddons;
                for (int i = 0; i < _items.Count; i++)
                {
                    if (numbered ? _items[i].Kind != Kind.Card : (_items[i].Kind != Kind.Head || _items[i].Rows == 0)) continue;
                    _secNext.Add(_items[i]);
                    _secKey.Append(_items[i].Title ?? _items[i].Text).Append('|');
                }
            }
            string sig = _tab + ":" + _secKey;
            if (_secNext.Count >= 2 && sig == _secSig && _subs.Count == _secNext.Count)
            {
                _sections.Clear();
                _sections.AddRange(_secNext);
                _spyOff = -1f;
                return;
            }
            // A signature is kept only when links will actually be built, so a list of fewer than
            // two sections never matches later.
            _secSig = _secNext.Count >= 2 ? sig : "";
            for (int i = 0; i < _subs.Count; i++) { _subs[i].TAlpha = 0f; _subs[i].TOn = 0f; _dying.Add(_subs[i]); }
            _subs.Clear();
            _sections.Clear();
            _spy = -1;
            _spyOff = -1f;
            _lock = -1;
            _sideBusy = true;

            if (!_all && _tab != TabOverview)
                for (int i = 0; i < _items.Count; i++)
                    if (_tab == TabMods || _tab == TabAddons ? _items[i].Kind == Kind.Card : (_items[i].Kind == Kind.Head && _items[i].Rows > 0)) _sections.Add(_items[i]);
            // Fewer than two sections shows no link list at all.
            if (_sections.Count < 2) { _sections.Clear(); return; }

            var ts = TextStyle.Medium(14f, Palette.Ash);
            float tc = (SubH - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f);
            for (int i = 0; i < _sections.Count; i++)
            {
                var r = new SubRow();
                // Copies i so each click handler jumps to its own section rather than the loop's
                // last value.
                int idx = i;
                r.Root = Ui.TL(_sideList.Content, "sub" + i, 0f, 0f, SideW, SubH);
                r.Group = r.Root.gameObject.AddComponent<CanvasGroup>();
                r.Group.alpha = 0f;
                r.Band = Ui.Img(r.Root, null, Palette.Clear);
                r.Band.raycastTarget = true;
                // The guide line on the last row is shorter (22 instead of 28), so the line
                // does not run past the final entry.
                Ui.Img(Ui.TL(r.Root, "ln", 25f, 0f, 1f, i == _sections.Count - 1 ? 22f : SubH), null, Palette.BrassLine14);

                r.Mark = Ui.TL(r.Root, "on", 24f, 6f, 3f, 16f);
                r.Mark.pivot = new Vector2(0.5f, 0.5f);
                r.Mark.anchoredPosition = new Vector2(25.5f, -14f);
                Ui.Img(r.Mark, null, Palette.Gold);
                r.Mark.gameObject.SetActive(false);

                r.Label = Ui.Label(r.Root, "t", ts, 0f, 44f, tc, 168f, TextAlignmentOptions.TopLeft);
                r.Label.text = _sections[i].Title ?? _sections[i].Text;
                r.Label.overflowMode = TextOverflowModes.Ellipsis;
                r.Label.color = Palette.Ash;

                var h = r.Root.gameObject.AddComponent<UIInputHandler>();
                // Hover only sets the target and wakes the animation; TickSide applies the colour.
                h.m_onPointerEnter = _ => { r.THov = 1f; _sideBusy = true; };
                h.m_onPointerExit  = _ => { r.THov = 0f; _sideBusy = true; };
                h.m_onLeftClick = _ => { if (!Usable) return; Click.Play(); JumpTo(idx); };
                _subs.Add(r);
            }
        }

        private void PaintSubs()
        {
            for (int i = 0; i < _subs.Count; i++) _subs[i].TOn = i == _spy ? 1f : 0f;
            _sideBusy = true;
        }

        /// <summary>
        /// Stores the clamped destination offset in _lockOff and locks the choice to link i.
        /// TickSpy then leaves the highlight alone until the list's scroll target moves more than 2
        /// px away from that offset.
        /// </summary>
        private void JumpTo(int i)
        {
            if (i < 0 || i >= _sections.Count) return;
            float max = Mathf.Max(0f, _list.Content.sizeDelta.y - _list.Root.sizeDelta.y);
            _lockOff = Mathf.Clamp(_sections[i].CurTop + _sections[i].Lead, 0f, max);
            _lock = i;
            _list.ScrollTo(_sections[i].CurTop + _sections[i].Lead);
            Spy(i);
            // Resetting _spyOff makes TickSpy recheck the choice once the lock ends, even if the
            // offset has not changed.
            _spyOff = -1f;
        }

        private void Spy(int i)
        {
            _spy = i;
            PaintSubs();
            if (i >= 0 && i < _subs.Count)
            {
                // Tgt is negative going down, so negating it gives the link's distance from the
                // sidebar top.
                float top = -_subs[i].Tgt;
                _sideList.Reveal(top, top + SubH, RowPad);
            }
        }

        private void TickSpy()
        {
            if (_subs.Count == 0) return;
            float off = _list.Offset;
            if (_lock >= 0)
            {
                // While the lock holds, the list's scroll target is compared with the locked
                // offset; a negative target means there is none, so the current offset is used
                // instead.
                float goal = _list.Target < 0f ? off : _list.Target;
                if (Mathf.Abs(goal - _lockOff) <= 2f) return;
                _lock = -1;
            }
            if (off == _spyOff) return;
            _spyOff = off;
            float view = _list.Root.sizeDelta.y;
            float end = Mathf.Max(0f, _list.Content.sizeDelta.y - view);
            // The probe point slides from the view's top at offset 0 to its bottom at full scroll,
            // so the last sections can be chosen even though they never reach the top. Example:
            // view 500, end 1000, offset 500 gives 500 + 500 × 0.5 = 750.
            float mark = end > 0f ? off + view * Mathf.Clamp01(off / end) : 0f;
            int pick = 0;
            // Picks the last section whose top is within 8 px above the probe point; if none
            // qualifies, the first section is chosen.
            for (int i = 0; i < _sections.Count; i++) if (_sections[i].CurTop + _sections[i].Lead <= mark + 8f) pick = i;
            if (pick != _spy) Spy(pick);
        }
        /// <summary>
        /// Scrolls to the first visible header of that tab and does nothing if there is none.
        /// </summary>
        private void ScrollToTab(int id)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Kind == Kind.TabHead && _items[i].Tab == id && _items[i].Visible) { _list.ScrollTo(_items[i].CurTop); return; }
        }

        private void PaintTabs()
        {
            bool gl = _all && _words.Length > 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                int id = _tabIds[i];
                // The hit count is −1 outside search, so no count text is shown and no tab dims.
                int n = gl ? _tabCount[id] : -1;
                string ns = n > 0 ? n.ToString() : "";
                t.TOn = !gl && id == _tab ? 1f : 0f;
                t.THov = t.Hover ? 1f : 0f;
                t.TDim = gl && n == 0 ? 1f : 0f;
                // The label width shrinks by 34 px when a count is shown and by 8 px otherwise,
                // giving 142 or 168. It is resized only when the width differs.
                float tw = 176f - (n > 0 ? 34f : 8f);
                if (t.Label.rectTransform.sizeDelta.x != tw) t.Label.rectTransform.sizeDelta = new Vector2(tw, t.Label.rectTransform.sizeDelta.y);
                if (t.Count.text != ns) t.Count.text = ns;
            }
            _sideBusy = true;
        }

        /// <summary>
        /// Repeating the current query cancels any pending one. During global search, non-empty
        /// text is stored with a due time 0.14 s ahead instead of being applied. Empty text, or
        /// text typed outside search, is applied at once.
        /// </summary>
        private void OnQuery(string v)
        {
            if (!_built) return;
            string q = Norm(v).Trim();
            if (q == _query) { _pendingQuery = null; return; }
            if (_all && q.Length > 0)
            {
                _pendingQuery = q;
                _queryAt = Time.unscaledTime + 0.14f;
                return;
            }
            _pendingQuery = null;
            ApplyQuery(q);
        }

        /// <summary>
        /// A switch between search and tab view happens only when the query goes from empty to
        /// non-empty or back. The current view is stashed under its key (SearchKey or the tab id).
        /// The view being entered is restored from cache when its signature matches; on a mismatch
        /// the whole cache is dropped and the view is rebuilt. Without a switch, only Relayout
        /// runs.
        /// </summary>
        private void ApplyQuery(string q)
        {
            bool glOld = _all;
            _query = q;
            _words = q.Length == 0 ? NoWords : q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool glNew = q.Length > 0;
            if (glOld != glNew)
            {
                EndCapture();
                _fadeNext = true;
                if (!_built) { Build(false); return; }
                Stash(glOld ? SearchKey : _tab);
                int to = glOld ? _tab : SearchKey;
                if (_cache.TryGetValue(to, out var c) && c.Sig != CacheSig()) { ClearCache(false); c = null; }
                if (c != null)
                {
                    var sw = Stopwatch.StartNew();
                    BuildTabs();
                    Prepare();
                    Restore(c, to);
                    _tabY = c.Y;
                    Finish(sw, new StringBuilder(glOld ? "cached" : "search cached"));
                }
                else
                {
                    Build(true);
                }
            }
            else
            {
                Relayout();
            }
        }

        private bool Match(Item it)
        {
            // Every word must occur in Hay, compared by ordinal; an empty word list matches
            // everything.
            for (int i = 0; i < _words.Length; i++) if (it.Hay.IndexOf(_words[i], StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>
        /// A Unity null check skips destroyed parts, and the active state is set only when it
        /// differs.
        /// </summary>
        private static void Park(Item it, bool on)
        {
            for (int i = 0; i < it.Parts.Count; i++)
            {
                var r = it.Parts[i];
                if (r && r.gameObject.activeSelf != on) r.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// The shift is subtracted from each part's y, so a negative shift moves the parts up.
        /// </summary>
        private static void Move(Item it, float shift)
        {
            for (int i = 0; i < it.Parts.Count; i++)
            {
                var r = it.Parts[i];
                if (r) { var p = r.anchoredPosition; r.anchoredPosition = new Vector2(p.x, p.y - shift); }
            }
        }

        private string Highlight(Row r)
        {
            string raw = r.Raw;
            string norm = r.RawNorm ?? (r.RawNorm = Norm(raw));
            // Hit positions are found in the normalised text but applied to the raw text, which
            // only lines up when both have the same length; otherwise the raw text is returned
            // without highlighting.
            if (norm.Length != raw.Length) return raw;
            var hit = new bool[raw.Length];
            for (int w = 0; w < _words.Length; w++)
            {
                int from = 0;
                // Each word's matches do not overlap: "aa" in "aaa" marks positions 0–1, and the
                // search resumes at 2. Matches of different words merge in the shared hit array.
                while ((from = norm.IndexOf(_words[w], from, StringComparison.Ordinal)) >= 0)
                {
                    for (int i = from; i < from + _words[w].Length; i++) hit[i] = true;
                    from += _words[w].Length;
                }
            }
            var sb = new StringBuilder(raw.Length + 32);
            bool on = false;
            // Tags open and close at each run boundary. For example, "Auto sort" searched with
            // "sort" becomes "Auto " followed by the tag pair wrapping "sort".
            for (int i = 0; i < raw.Length; i++)
            {
                if (hit[i] != on)
                {
                    on = hit[i];
                    sb.Append(on ? "<color=#FFE6A8><mark=#D9B76D44>" : "</mark></color>");
                }
                sb.Append(raw[i]);
            }
            if (on) sb.Append("</mark></color>");
            return sb.ToString();
        }

        private void Relayout()
        {
            bool gl = _all && _words.Length > 0;
            int n = _items.Count;
            System.Array.Clear(_tabCount, 0, _tabCount.Length);

            for (int k = 0; k < n; k++)
            {
                var it = _items[k];
                // Outside search, everything except tab headers is shown. In search, only rows and
                // cards that match every word are shown.
                if (!gl) it.Visible = it.Kind != Kind.TabHead;
                else it.Visible = (it.Kind == Kind.Row || it.Kind == Kind.Card) && Match(it);
            }
            if (gl)
            {
                // Each hit adds to its tab's count and reveals its section header through Sec.
                for (int k = 0; k < n; k++) { var it = _items[k]; if (it.Visible) { _tabCount[it.Tab]++; if (it.Sec >= 0) _items[it.Sec].Visible = true; } }
                for (int k = 0; k < n; k++)
                {
                    var it = _items[k];
                    // Headers without rows are entries on their own, so they can match and count
                    // as hits.
                    if (it.Kind == Kind.Head && !it.Visible && it.Rows == 0 && Match(it)) { it.Visible = true; _tabCount[it.Tab]++; }
                }
                // A tab header is shown in search results only when its tab has at least one hit.
                for (int k = 0; k < n; k++) if (_items[k].Kind == Kind.TabHead) _items[k].Visible = _tabCount[_items[k].Tab] > 0;
            }

            float y = 0f;
            int rows = 0;
            for (int k = 0; k < n; k++)
            {
                var it = _items[k];
                if (!it.Visible) { Park(it, false); if (it.Row != null) it.Row.Off = true; continue; }
                // In search, a section header whose text equals its tab's name is hidden, since
                // the tab header above it already shows that name.
                if (gl && it.Kind == Kind.Head && it.Rows > 0 && Norm(it.Text) == Norm(TabName(it.Tab))) { Park(it, false); continue; }
                // Only the first placed item (y still at or below zero) is offset by its Lead;
                // each later item stacks directly below the previous one by its Height. The
                // difference between the new top and CurTop is passed to Move.
                float gap = y <= 0f ? it.Lead : 0f;
                float top = y - gap;
                float move = top - it.CurTop;
                Park(it, true);
                if (move != 0f) Move(it, move);
                it.CurTop = top;
                y = top + it.Height;
                if (it.Row != null)
                {
                    var r = it.Row;
                    r.Off = false;
                    if (gl)
                    {
                        string hl = Highlight(r);
                        // The label is set again only when the highlighted markup changed or
                        // highlighting had been off.
                        if (!r.Lit || hl != r.LastHl) { r.Lit = true; r.LastHl = hl; r.Label.text = hl; }
                    }
                    else if (r.Lit) { r.Lit = false; r.Label.text = r.Raw; }
                }
                // Counts shown result entries for the empty-state check; headers that own rows are
                // not counted.
                if (it.Kind == Kind.Row || it.Kind == Kind.Card || it.Kind == Kind.Head && it.Rows == 0) rows++;
            }

            bool empty = gl && rows == 0;
            if (_empty.gameObject.activeSelf != empty) _empty.gameObject.SetActive(empty);
            // Strips "<" from the query so it cannot open rich-text tags inside the message.
            if (empty) _empty.text = "<color=#EFE6D3>" + string.Format(Loc.SetNoResults, _query.Replace("<", "")) + "</color>\n<size=85%>" + Loc.SetNoResultsHint + "</size>";

            _list.SetContentHeight(y + 8f);
            _list.ScrollTop();
            PaintTabs();
        }
        private static string Tidy(string s)
        {
            // Null becomes "". Non-breaking spaces keep an em dash or middle dot from starting a
            // line and join the OwnerTalmevik text. ShortWord then appends a non-breaking space
            // after each match's two captured groups.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            s = s.Replace(" — ", "\u00A0— ").Replace(" · ", "\u00A0· ").Replace(OwnerTalmevik, "TalmeVik\u00A0UI");
            return ShortWord.Replace(s, "$1$2\u00A0");
        }

        /// <summary>
        /// Records the rect in _heads and returns it so the call can wrap a creation inline.
        /// </summary>
        private RectTransform Deco(RectTransform rt)
        {
            _heads.Add(rt);
            return rt;
        }

        /// <summary>
        /// The text is measured wrapped at width w and rounded up. That height goes out through h,
        /// and the rect is sized to h + 4.
        /// </summary>
        private TextMeshProUGUI Para(Transform parent, string name, string text, TextStyle style, float x, float top, float w, out float h)
        {
            var t = Ui.Label(parent, name, style, 0f, x, top + style.Baseline(1.4f), w, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.lineSpacing = 4f;
            t.richText = true;
            t.text = Tidy(text);
            h = Mathf.Ceil(Ui.Measure(t, t.text, w, 0f).y);
            t.rectTransform.sizeDelta = new Vector2(w, h + 4f);
            return t;
        }

        /// <summary>
        /// Tracks the created chip and returns its width plus 6 px spacing for placing the next
        /// chip.
        /// </summary>
        private float ChipAt(RectTransform parent, string name, string text, Color color, float top)
        {
            float w = Chip(parent, name, text, color, 0f, top);
            _chips.Add(parent.Find(name) as RectTransform);
            return w + 6f;
        }

        /// <summary>
        /// The chip starts 40 px wide, then fits the text plus 10 px padding on each side. Text
        /// 53.2 px wide gives ceil(53.2) + 20 = 74.
        /// </summary>
        private static float Chip(RectTransform parent, string name, string text, Color color, float x, float top)
        {
            var ts = TextStyle.SemiBold(12f, color, 0.5f);
            var link = Ui.TL(parent, name, x, top, 40f, ChipH);
            Ui.Skinned(link, Skin.Sliced(22, Styles.ChipOff), Styles.ChipOff.Pad);
            var t = Ui.Label(link, "t", ts, 0f, 10f, (ChipH - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);
            t.text = text;
            float w = Mathf.Ceil(Ui.Measure(t, text).x) + 20f;
            link.sizeDelta = new Vector2(w, ChipH);
            t.rectTransform.sizeDelta = new Vector2(w - 20f, t.rectTransform.sizeDelta.y);
            return w;
        }
        /// <summary>
        /// Registers a static item at y, sets an alert icon left of a paragraph indented 26 px,
        /// fits the wrapper to the paragraph's height and advances y by that height plus CardGap.
        /// </summary>
        private void Intro(string text, ref float y)
        {
            Begin(Kind.Static, "", y, 0f);
            var wrap = Deco(Ui.TL(_list.Content, "intro", RowPad, y, RowW, 10f));
            Ui.Icon(wrap, "i", Icons.Get("alert"), Palette.Brass, 0f, 1f, 0f, -3f, 16f).preserveAspect = true;
            Para(wrap, "t", text, TextStyle.Body(14f, Palette.Ash), 26f, 0f, RowW - 26f, out float ph);
            wrap.sizeDelta = new Vector2(RowW, ph);
            y += ph + CardGap;
        }
    }
}
