/*
 * Builds, caches and refreshes the pages of the tabbed settings dialog. Build destroys the live
 * rows and creates them again, either for the current tab or, while a search query is set, for
 * every tab except the overview, each under a banner. SwitchTab parks the page it leaves in
 * `_cache` under that tab's id, and on coming back moves the cached objects into the live lists
 * instead of building them again. Both paths end in Finish, which lays out the page and runs Sync.
 * Tick runs each frame while the dialog is active: it handles hotkeys and closing, rebuilds when
 * the language or policy stamp changes, applies a search query once it has settled, runs the
 * fade-in, and calls Sync to copy current setting values into the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Map;
using LanlaNia.Net;

namespace LanlaNia.Inv
{
    /// <summary>Tabbed settings page. Built tabs are parked and cached so coming back is cheap;
    /// rows follow their settings every frame.</summary>
    public sealed partial class SettingsView
    {
        /// <summary>
        /// The bool cast is Unity's liveness check, so a null or already destroyed object is
        /// skipped rather than throwing.
        /// </summary>
        static void Park(GameObject go) { if ((bool)go) go.SetActive(false); }
        /// <summary>
        /// Destroys the component's GameObject through Gone, but only while the component is still
        /// alive.
        /// </summary>
        static void Drop(Component c) { if ((bool)c) Gone(c.gameObject); }

        /// <summary>Invalidates cached pages when their rows would build differently.</summary>
        static int CacheSig() =>
            ((Loc.Stamp?.GetHashCode() ?? 0) * 31 + (int)Policy.State) * 31 +
            (Policy.Hosting ? 1 : 0) + (ZNet.instance ? 2 : 0);

        /// <summary>
        /// Destroys every object held by cached pages. With keepSearch, the SearchKey entry is
        /// taken out first so the loop below leaves its objects alone, then put back after Clear.
        /// If there is no such entry, search stays null and nothing is put back.
        /// </summary>
        void ClearCache(bool keepSearch = false)
        {
            Cached search = null;
            if (keepSearch) _cache.TryGetValue(SearchKey, out search);
            if (search != null) _cache.Remove(SearchKey);
            foreach (var c in _cache.Values)
            {
                for (int i = 0; i < c.Items.Count; i++)
                    for (int p = 0; p < c.Items[i].Parts.Count; p++) Drop(c.Items[i].Parts[p]);
                for (int i = 0; i < c.Rows.Count; i++) Drop(c.Rows[i].Root);
                for (int i = 0; i < c.Heads.Count; i++) Drop(c.Heads[i]);
                // LangBar is a plain object, so it needs its own null check; the Unity references
                // are checked inside Drop.
                if (c.LangBar != null) Drop(c.LangBar.Root);
                Drop(c.LangInfo);
                Drop(c.PolicyInfo);
            }
            _cache.Clear();
            if (search != null) _cache[SearchKey] = search;
        }

        /// <summary>
        /// Snapshots the live page into a Cached entry, parks all of its objects, then empties the
        /// live state so the next page starts blank.
        /// </summary>
        void Stash(int tab)
        {
            // The lists are copied because the live lists are cleared at the end of this method;
            // storing them directly would leave the cache entry empty.
            var c = new Cached
            {
                Y = _tabY, Rows = new List<Row>(_rows), Heads = new List<RectTransform>(_heads),
                Items = new List<Item>(_items), LangBar = _langBar, LangInfo = _langInfo,
                PolicyInfo = _policyInfo, Sig = CacheSig(),
            };
            // Park instead of destroy: the whole point is that coming back is free.
            for (int i = 0; i < c.Items.Count; i++)
                for (int p = 0; p < c.Items[i].Parts.Count; p++) Park(c.Items[i].Parts[p] ? c.Items[i].Parts[p].gameObject : null);
            for (int i = 0; i < c.Rows.Count; i++) Park(c.Rows[i].Root ? c.Rows[i].Root.gameObject : null);
            for (int i = 0; i < c.Heads.Count; i++) Park(c.Heads[i] ? c.Heads[i].gameObject : null);
            if (c.LangBar != null) Park(c.LangBar.Root.gameObject);
            Park(c.LangInfo ? c.LangInfo.gameObject : null);
            Park(c.PolicyInfo ? c.PolicyInfo.gameObject : null);
            _cache[tab] = c;
            // Setting _langOn to -1 means the next Sync pushes the language selection to whatever
            // bar is live, because Sync's index is never below 0.
            _rows.Clear(); _heads.Clear(); _items.Clear(); _langBar = null; _langInfo = null; _policyInfo = null; _langOn = -1;
        }

        /// <summary>
        /// Expects empty live lists, which Stash leaves behind; AddRange would otherwise mix two
        /// pages.
        /// </summary>
        void Restore(Cached c, int key)
        {
            _rows.AddRange(c.Rows); _heads.AddRange(c.Heads); _items.AddRange(c.Items);
            _langBar = c.LangBar; _langInfo = c.LangInfo; _policyInfo = c.PolicyInfo;
            // These are sentinels. -1 never equals Sync's bar index (0 or more), and -2 differs
            // from every info index, including -1 for no current language, so both are painted
            // again.
            _langOn = -1; _langInfoOn = -2;
            // Visibility belongs to the live tab: a search mutes rows, and a setting changed
            // meanwhile may have uncollapsed what we are about to show.
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i]; it.Visible = true;
                for (int p = 0; p < it.Parts.Count; p++) if (it.Parts[p]) it.Parts[p].gameObject.SetActive(true);
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                if (r.Root) r.Root.gameObject.SetActive(true);
                // NEW stays until the page closes, same as the build path.
                if (r.NewChip) { bool on = WhatsNew.Unseen(r.NewKey); r.NewChip.gameObject.SetActive(on); if (on) _seenNow.Add(r.NewKey); }
            }
            for (int i = 0; i < _heads.Count; i++) if (_heads[i]) _heads[i].gameObject.SetActive(true);
            if (_langBar != null) _langBar.Root.gameObject.SetActive(true);
            if (_langInfo) _langInfo.gameObject.SetActive(true);
            if (_policyInfo) _policyInfo.gameObject.SetActive(true);
            // After removal the objects belong only to the live page, so a later ClearCache cannot
            // destroy what is on screen; the next Stash caches them again.
            _cache.Remove(key);
        }

        /// <summary>
        /// `from` is the tab being left, and _tab already holds the new one. With nothing built,
        /// the all-tabs view, or a query, a full Build is done instead. A cached target is
        /// restored; any other target is built with keep so the other cached tabs survive.
        /// </summary>
        void SwitchTab(int from)
        {
            _seenNow.Clear();
            if (!_built || _all || _query.Length > 0) { Build(); return; }
            Stash(from);
            if (_cache.TryGetValue(_tab, out var c))
            {
                var sw = Stopwatch.StartNew();
                // Prepare resets the section state before Restore refills the lists, and _tabY is
                // set before Finish hands it to End, so the cached page keeps its stored content
                // height.
                BuildTabs(); Prepare(); Restore(c, _tab); _tabY = c.Y;
                Finish(sw, new StringBuilder("cached"));
                return;
            }
            Build(keep: true);
        }

        /// <summary>
        /// Same resets as the middle of Build. SwitchTab only gets here with an empty query, so
        /// _all comes out false on that path.
        /// </summary>
        void Prepare()
        {
            _cur = null; _curSec = -1; _suppress = 0;
            _all = _query.Length > 0;
            _search.SetPlaceholder(Loc.SetSearch);
        }

        /// <summary>
        /// Shared tail of the build and restore paths. `marks` collects elapsed-millisecond
        /// checkpoints for the perf log.
        /// </summary>
        void Finish(Stopwatch sw, StringBuilder marks)
        {
            End(_tabY);
            BuildSubs();
            LayoutSide();
            _reset.SetLabel(Loc.ResetBtn);
            // The width is the measured label plus 36 of padding on each side; a label 100 wide
            // gives a 172-wide button.
            _reset.SetWidth(Ui.Measure(_reset.Text, Loc.ResetBtn).x + 2 * 36f);
            _dlg.LayoutFooter(_reset, 16f);
            // Set before Sync and before the next Tick, whose `!_built` check would otherwise
            // trigger another Build.
            _built = true;
            BindWhy();
            Relayout();
            ApplyGo();
            marks.Append(" relayout ").Append(sw.ElapsedMilliseconds);
            Sync();
            marks.Append(" sync ").Append(sw.ElapsedMilliseconds);
            if (Perf.On)
                Plugin.Log.LogInfo("[perf] F7 tab " + _tab + ": " + marks + " ms, rows " + _rows.Count);
            // Resetting _fade to 0 makes Tick run the fade-in again for the new content.
            if (_fadeNext) { _fadeNext = false; _fade = 0f; }   // content swap restarts the fade
        }

        /// <summary>
        /// keep is true only from SwitchTab. Without it, every cached page except the search page
        /// is destroyed.
        /// </summary>
        void Build(bool keep = false)
        {
            _seenNow.Clear();   // per-pass: cached rows re-evaluate against the session's set
            var sw = Stopwatch.StartNew();
            var marks = new StringBuilder(96);
            BuildTabs();
            if (!keep) ClearCache(keepSearch: true);

            marks.Append("tabs ").Append(sw.ElapsedMilliseconds);
            // Only the live page is destroyed here; parked pages are not in these lists.
            for (int i = 0; i < _rows.Count; i++) Gone(_rows[i].Root.gameObject);
            for (int i = 0; i < _heads.Count; i++) Gone(_heads[i].gameObject);
            if (_langBar != null) Gone(_langBar.Root.gameObject);
            _langBar = null;
            if (_langInfo) Gone(_langInfo.gameObject);
            _langInfo = null; _policyInfo = null; _langOn = -1;
            _rows.Clear(); _heads.Clear(); _items.Clear();
            marks.Append(" gone ").Append(sw.ElapsedMilliseconds);
            _cur = null; _curSec = -1; _suppress = 0;
            _all = _query.Length > 0;
            _search.SetPlaceholder(Loc.SetSearch);
            float y = 0f;
            if (_all)
            {
                // _curTab records which tab each row built in search mode belongs to.
                for (int t = 0; t < _tabIds.Count; t++)
                    if (_tabIds[t] != TabOverview)
                    {
                        _curTab = _tabIds[t];
                        Banner(_tabIds[t], ref y);
                        BuildTab(_tabIds[t], ref y);
                    }
            }
            else
            {
                BuildTab(_tab, ref y);
            }
            marks.Append(" tab ").Append(sw.ElapsedMilliseconds);
            _tabY = y;
            Finish(sw, marks);
        }

        public void Tick(InventoryGui gui)
        {
            if (Usable && !Capturing && Plugin.Pressed(Prefs.SettingsKey.Value) && HotkeyAllowed()) Toggle();
            // Real inventory opened: defer to it.
            if (_standalone && HudRoot.InventoryOpen) _standalone = false;
            // Recover if the hosting inventory closed without going through Close().
            if (_want && (!Usable || (!_standalone && !HudRoot.InventoryOpen && !InventoryGui.IsVisible()
                && Time.unscaledTime - _wantAt > 0.5f))) Close();
            _dlg.Show(_want);
            _dlg.Tick();
            // While hidden, nothing below runs. Any key capture ends, the search is blurred and
            // cleared, cached pages except the search page are freed, and seen marks are
            // committed.
            if (!_dlg.Shown) { if (_capture != null) EndCapture(); Capturing = false; if (_search.Focused) _search.Blur(); if (_query.Length > 0) _search.Clear(); if (_cache.Count > 0) ClearCache(keepSearch: true); CommitSeen(); return; }
            if (_newVer != WhatsNew.Version) PaintNew();

            string stamp = Loc.Stamp;
            // Rebuild when the language stamp or policy stamp changed, or when nothing is built
            // yet.
            if (stamp != _lang || Policy.Stamp != _policyStamp || !_built)
            {
                _lang = stamp; _policyStamp = Policy.Stamp;
                _dlg.SetTitle(Loc.Settings, Loc.CloseBtn);
                LinkTexts();
                _tabsKey = -1;
                // A language switch restyles every row but should not send the reader to the top.
                float saved = _built && _query.Length == 0 ? _list.Offset : 0f;
                Build();
                if (saved > 0f) _list.Restore(saved);
            }

            CraftView.Probe = true;
            // propagate is true on any mouse click, Escape or Enter this frame; it is passed to
            // the search field's Tick.
            bool propagate = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)
                || ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetKeyDown(KeyCode.Return, true)
                || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            bool esc = ZInput.GetKeyDown(KeyCode.Escape, true);
            CraftView.Probe = false;
            // Escape in a focused search with text clears the text first.
            if (esc && _search.Focused && _search.Text.Length > 0) _search.Clear();

            _search.Tick(propagate);
            // Filter on a settled query.
            if (_pendingQuery != null && Time.unscaledTime >= _queryAt)
            {
                var q = _pendingQuery; _pendingQuery = null;
                if (q != _query) ApplyQuery(q);
            }
            bool focused = _search.Focused;
            if (!focused && _capture == null && !HudRoot.InventoryOpen && Plugin.Pressed(Plugin.SearchKey.Value) && HotkeyAllowed()) _search.Focus();
            TickCapture();
            // Uses focus as read before TickCapture, but the capture state as it is after
            // TickCapture.
            Capturing = _capture != null || focused;
            Sync();
            TickNew();
            _list.Tick(gui);
            _sideList.Tick(gui);
            TickSide();
            TickSpy();
            if (_fade < 1f)
            {
                // Advances at 5 per second with the frame step capped at 0.033 s, so one slow
                // frame moves it at most 0.165. The curve 1-(1-f)² eases out: at f = 0.5, e =
                // 0.75, and the list sits 2.5 units below its rest position.
                _fade = Mathf.MoveTowards(_fade, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.033f) * 5f);
                float e = 1f - (1f - _fade) * (1f - _fade);
                _listGroup.alpha = e;
                _list.Root.anchoredPosition = new Vector2(ListX, -(_dlg.ContentTop + (1f - e) * 10f));
            }
        }

        void Sync()
        {
            if (_langBar != null)
            {
                // Index 0 means no language is set; a match on the list entry at position 1 gives
                // 2.
                string cur = Loc.Setting.Value; int ix = 0;
                if (!string.IsNullOrEmpty(cur))
                    for (int i = 0; i < Loc.Langs.Count; i++) if (Loc.Langs[i].Code == cur) { ix = i + 1; break; }
                if (ix != _langOn) { _langOn = ix; _langBar.SetOn(ix); }
                var ln = Loc.Current; int nix = ln != null ? Loc.Langs.IndexOf(ln) : -1;
                if (nix != _langInfoOn && _langInfo)
                {
                    _langInfoOn = nix;
                    string info = "";
                    // English, or no current language, shows an empty info line.
                    if (ln != null && ln.Code != "en")
                    {
                        // Percent is bolded, and the Replace calls move a % sign on either side of
                        // the bold tags inside them.
                        string pct = string.Format(Loc.LangDone, "<b><color=#E6C77C>" + ln.Percent + "</color></b>")
                            .Replace("</b>%", "%</b>").Replace("%<b>", "<b>%");
                        info = "<color=#EFE6D3>" + ln.Name + "</color> \u00B7 " + pct;
                        if (!string.IsNullOrEmpty(ln.Author)) info += " \u00B7 " + string.Format(Loc.LangBy, ln.Author);
                    }
                    _langInfo.text = info;
                }
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                if (r.Off) continue;
                if (r.GetOn != null && r.Switch != null)
                {
                    // The row is re-dimmed only when EnOf disagrees with LastEnabled. While
                    // disabled, the description shows Reason in gold instead of DescText.
                    if ((r.Enabled != null || r.Gate != null) && EnOf(r) != r.LastEnabled)
                    { r.LastEnabled = !r.LastEnabled; r.Switch.SetEnabled(r.LastEnabled); Dim(r, r.LastEnabled); if (r.Desc) { r.Desc.text = r.LastEnabled ? r.DescText : Reason(r); r.Desc.color = r.LastEnabled ? Palette.Linen : Palette.Gold; } }
                    bool on = r.GetOn();
                    r.Switch.Set(on); r.Switch.Tick();
                }
                if (r.Owner != null)
                {
                    if (r.GetIdx != null)
                    {
                        if ((r.Enabled != null || r.Gate != null) && EnOf(r) != r.LastEnabled)
                        { r.LastEnabled = !r.LastEnabled; Dim(r, r.LastEnabled); r.Owner.SetEnabled(r.LastEnabled); }
                        r.Owner.SetIdx(r.GetIdx());
                    }
                    else r.Owner.Set(r.GetOn());
                    r.Owner.Tick();
                }
                if (r.Entry != null)
                {
                    // A row that also has a switch has already flipped LastEnabled in the branch
                    // above; the GetOn == null guard stops it flipping twice.
                    if ((r.Enabled != null || r.Gate != null) && r.GetOn == null && EnOf(r) != r.LastEnabled)
                    { r.LastEnabled = !r.LastEnabled; r.Key.SetEnabled(r.LastEnabled); r.Clear.SetEnabled(r.LastEnabled); Dim(r, r.LastEnabled); }
                    // Key text only on change.
                    if (r != _capture)
                    {
                        string kt = Plugin.KeyName(r.Entry.Value);
                        if (kt != r.LastKey)
                        {
                            r.LastKey = kt;
                            r.Key.SetLabel(kt);
                            // The width is at least 60; a 50-wide label gives 82.
                            float kw = Mathf.Max(60f, Ui.Measure(r.Key.Text, kt).x + 32f);
                            r.Key.SetWidth(kw);
                            bool bound = r.Entry.Value.MainKey != KeyCode.None;
                            r.Clear.Root.gameObject.SetActive(bound);
                            // The clear button sits 6 left of the key. With kw = 82 it is at -88,
                            // and the clash marker, a further 38 left, is at -126.
                            if (bound) r.Clear.Root.anchoredPosition = new Vector2(-kw - 6f, 0f);
                            if (r.Clash)
                            {
                                r.ClashText = bound ? KeyClash.Of(r.Entry.Value) : null;
                                bool show = r.ClashText != null;
                                if (r.Clash.gameObject.activeSelf != show) r.Clash.gameObject.SetActive(show);
                                if (show) r.Clash.anchoredPosition = new Vector2(-kw - 6f - 30f - 8f, 0f);
                            }
                        }
                    }
                }
                // Dragged changes stay in-session until mouse-up so a slider never rewrites a config live.
                if (!float.IsNaN(r.Pending) && !ZInput.GetMouseButton(0))
                {
                    // LastVal is set to NaN so the applied value is painted next time.
                    float pv = r.Pending; r.Pending = float.NaN; r.Apply(pv); r.LastVal = float.NaN;
                }
                // Skipped while a value is pending, so the stored value does not overwrite a
                // slider mid-drag.
                if (r.GetVal != null && float.IsNaN(r.Pending))
                {
                    if ((r.Enabled != null || r.Gate != null) && EnOf(r) != r.LastEnabled)
                    { r.LastEnabled = !r.LastEnabled; r.Slider.SetEnabled(r.LastEnabled); r.Value.alpha = r.LastEnabled ? 1f : 0.4f; Dim(r, r.LastEnabled); }
                    if (r.MaxFn != null)
                    {
                        // Pin a minimum band above the lower bound.
                        float nm = Mathf.Max(r.Min + 1f, r.MaxFn());
                        if (nm != r.Max) { r.Max = nm; r.Slider.SetRange(r.Min, nm); r.LastVal = float.NaN; }
                    }
                    float v = r.GetVal();
                    if (v != r.LastVal)
                    {
                        r.LastVal = v; r.Slider.Set(v);
                        // Without Fmt the value shows as a percentage: 0.25 becomes "25%".
                        r.Value.text = r.Fmt != null ? r.Fmt(v) : Mathf.RoundToInt(v * 100f) + "%";
                    }
                    else if (r.Fmt != null && (Time.frameCount & 15) == 0)
                    {
                        var t = r.Fmt(v);
                        if (t != r.Value.text) r.Value.text = t;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the dialog's hotkeys while any known text field, the chat, the console, a text
        /// input or the menu has input.
        /// </summary>
        static bool HotkeyAllowed()
        {
            if (CraftView.Typing || MapView.Typing || BuildMenuView.Typing) return false;
            if ((bool)Chat.instance && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            return true;
        }
    }
}
