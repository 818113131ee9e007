/*
 * Drives the custom crafting pane once per frame and rebuilds its recipe list on demand. Tick is
 * the entry point: it hands control to the game's own UI when the view is not applied or another
 * mod's tabs are in use. Otherwise it tracks changes in station, language, tabs, mode and grid
 * setting, and schedules a delayed game panel refresh. A change sets Dirty, which leads to
 * Rebuild, then Filter, then Virtualize or GridVirtualize. Rebuild turns the game's available list
 * into Row objects. Filter orders row indices into _filtered, with negative entries for section
 * heads, and the virtualizers place pooled row and cell UIs for only the visible slice.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Patches;
using LanlaNia.Theme;

namespace LanlaNia.Inv
{
    // Two-pane crafting view: category sidebar, a virtualized recipe list or
    // tile grid we fill ourselves, and a detail pane with quality pips.
    public sealed partial class CraftView
    {
        /// <summary>
        /// Runs every frame; open is whether the inventory is open and chestShown whether a
        /// container is shown, and either one hides the pane.
        /// </summary>
        public void Tick(bool open, bool chestShown)
        {
            // The game's craft UI is held only while this view owns the panel, so foreign mode and
            // fallback mode leave it to the game.
            Pov.HoldCraftUi(_applied && !_foreign);
            if (!_applied)
            {
                Fallback(open, chestShown);
                return;
            }

            // In foreign mode the game's panel stays visible and is optionally reskinned each
            // frame. Leaving foreign mode does not return, so the normal path below runs in the
            // same frame.
            if (_foreign)
            {
                if (!open || chestShown || !Player.m_localPlayer) LeaveForeign();
                else
                {
                    Show(false);
                    Fallback(open, false);
                    if (Plugin.ModTabSkin.Value) _fskin.Tick(_gui.m_crafting);
                    else _fskin.Restore();
                    return;
                }
            }

            // The rule ornaments are realigned only when the title text changes. _aligned is
            // stored only when AlignRules reports success, so a failed attempt is retried on the
            // next frame.
            if (open && _ornament.gameObject.activeInHierarchy && _aligned != _title.text
                && Ui.AlignRules(_title, 28f, _ruleL.rectTransform, _ruleR.rectTransform, _diaL, _diaR))
            {
                _aligned = _title.text;
            }

            Player player = Player.m_localPlayer;
            if (!open || chestShown || !player)
            {
                // The pane stays while InventoryView fades out.
                if (!open && !chestShown && InventoryView.Fading && player) return;
                Show(false);
                return;
            }

            Show(true);
            string stamp = Loc.Stamp;
            CraftingStation station = player.GetCurrentCraftingStation();
            bool upgradeLocked = !_gui.m_tabUpgrade.gameObject.activeSelf;
            bool rebuildList = false;
            // Loc.Stamp changes when the language changes; relabelling also forces a list
            // relayout.
            if (stamp != _lang)
            {
                _lang = stamp;
                Relocalize();
                rebuildList = true;
            }

            // A new station or a change in upgrade-tab lock resets the header cache (_level = -1)
            // and the tab visibility derived from the station's caps.
            if ((object)station != _station || upgradeLocked != _upgradeLocked)
            {
                // The non-short-circuit `|` only checks that at least one side is non-null. The
                // game panel refresh is scheduled at least 1 s after the last one, and 0.6 s later
                // when leaving a station. Example: last refresh at t=10, station reached at
                // t=10.3, so due = max(10.3, 11) = 11.
                if ((object)station != _station && (_station != null | station != null))
                    _panelDue = Mathf.Max(Time.unscaledTime + (station ? 0f : 0.6f), _panelLast + 1f);
                _station = station;
                _upgradeLocked = upgradeLocked;
                _level = -1;
                rebuildList = true;
                _tabs[0].gameObject.SetActive(_gui.m_tabCraft.gameObject.activeSelf);
                _caps = CraftData.StationCaps(station);
                // Bit 2 of _caps shows the upgrade tab. A station without it forces the game back
                // to its craft tab if the game is not already there.
                _tabs[1].gameObject.SetActive((_caps & 2) != 0);
                if ((_caps & 2) == 0 && !_gui.InCraftTab() && _gui.m_tabCraft.gameObject.activeSelf)
                    _gui.OnTabCraftPressed();
            }

            // The refresh runs only when the station still differs from the one last refreshed
            // for. Leaving and returning before the due time therefore costs no UpdatePanel call.
            if (_panelDue > 0f && Time.unscaledTime >= _panelDue)
            {
                _panelDue = -1f;
                if ((object)station != _panelFor)
                {
                    var stopwatch = Perf.Begin();
                    _panelFor = station;
                    _panelLast = Time.unscaledTime;
                    CraftState.UpdatePanel.Invoke(_gui, false);
                    Perf.End(Phase.SlotUpdate, stopwatch);
                }
            }

            // Tabs 2, 4 and 3 follow recycling, gems and runeforging availability; toggling any of
            // them needs a relayout.
            bool recycling = Recycling.Available;
            if (_tabs[2].gameObject.activeSelf != recycling)
            {
                _tabs[2].gameObject.SetActive(recycling);
                rebuildList = true;
            }

            bool gems = Gems.TabAvailable;
            if (_tabs[4].gameObject.activeSelf != gems)
            {
                _tabs[4].gameObject.SetActive(gems);
                rebuildList = true;
            }

            bool runes = Runeforging.TabAvailable;
            if (_tabs[3].gameObject.activeSelf != runes)
            {
                _tabs[3].gameObject.SetActive(runes);
                rebuildList = true;
            }

            // The foreign-tab scan runs only every 15th frame to limit its cost.
            if (Time.frameCount % 15 == 0 && ScanForeign()) rebuildList = true;

            // A grid toggle both relayouts and refilters, in that order, because Filter sizes the
            // content from _grid.
            bool gridChanged = Plugin.CraftGrid.Value != _grid;
            if (gridChanged) rebuildList = true;
            var stopL = Perf.Begin();
            if (rebuildList) LayoutFrame();
            if (gridChanged) Filter();
            Perf.End(Phase.SlotLayout, stopL);
            var stopS = Perf.Begin();
            if (station) TickStation(station);
            else TickHands();
            Perf.End(Phase.SlotStation, stopS);

            // The mode flags are exclusive in priority order: recycling, then rune improving, then
            // socketing; sock also needs the gems tab.
            bool tab = _gui.InCraftTab();
            bool rec = Recycling.Active;
            bool imp = !rec && Runeforging.Improving;
            bool sock = !rec && !imp && gems && Gems.Open;
            bool showAll = Policy.ShowAll;
            if (tab != _tab || rec != _rec || imp != _imp || sock != _sock || showAll != _showAll)
            {
                // The search text is cleared only on a mode or tab change, not when just the
                // All/Available toggle flips.
                if (tab != _tab || rec != _rec || imp != _imp || sock != _sock) _search.Clear();
                _tab = tab;
                _rec = rec;
                _imp = imp;
                _sock = sock;
                _showAll = showAll;
                // The second segment reads Unlocked on the craft tab and Available elsewhere;
                // segment 0 is the show-all state.
                _seg.SetLabels(new[] { Loc.AllRecipes, tab ? Loc.Unlocked : Loc.Available }, false);
                _seg.SetOn(showAll ? 0 : 1);
                _search.SetPlaceholder(tab ? Loc.SearchRecipe : Loc.SearchItem);
                _search.Root.gameObject.SetActive(true);
                _search.SetWidth(SearchW);   // placeholder differs per mode
                Dirty = true;
            }

            // There are eight tab labels, but only indices 0–4 can be highlighted. Index 0 is
            // craft and 1 is upgrade when no special mode is active, and 2, 3 and 4 follow the
            // recycle, improve and socket modes.
            for (int i = 0; i <= 7; i++)
            {
                bool on = i <= 4 && (i == 4 ? sock : i == 3 ? imp : i == 2 ? rec
                                      : !rec && !imp && !sock && (i == 0 ? tab : !tab));
                _tabTexts[i].color = on ? TextStyles.TabOn.Color : TextStyles.Tab.Color;
                if (_tabUnder[i].gameObject.activeSelf != on) _tabUnder[i].gameObject.SetActive(on);
            }

            // While improving, every 6th frame a hash of item count and rune levels detects level
            // changes the list must show. Example: two items at levels 1 and 3 give 2 → 2·31+1 =
            // 63 → 63·31+3 = 1956. Int overflow simply wraps.
            if (imp && Time.frameCount % 6 == 0)
            {
                var avail = CraftState.Available(_gui);
                int sig = avail.Count;
                for (int i = 0; i < avail.Count; i++)
                    sig = sig * 31 + Runeforging.Level(CraftState.ItemOf(avail[i]));
                if (sig != _impSig)
                {
                    _impSig = sig;
                    Dirty = true;
                }
            }

            // Dirty is cleared before Rebuild runs, so a Rebuild that sets it again schedules
            // another pass on the next frame.
            if (Dirty)
            {
                Dirty = false;
                var stopwatch = Perf.Begin();
                Rebuild(player, station);
                Perf.End(Phase.List, stopwatch);
            }

            // Order matters: selection syncs against the freshly filtered list before the
            // virtualizer places rows and the detail pane reads the selection.
            SyncSelection();
            TickWheel();
            Virtualize();
            TickHover();
            TickSetLink();
            var stopD = Perf.Begin();
            TickDetail(player, station);
            Perf.End(Phase.Detail, stopD);
            TickEdge();

            // Probe is raised only around these input reads and lowered right after. Any click,
            // Escape or Enter counts as input the search box may treat as leaving it.
            Probe = true;
            bool outside = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)
                || ZInput.GetKeyDown(KeyCode.Escape, true)
                || ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            Probe = false;
            _search.Tick(outside);
            Typing = _search.Focused;

            // Suppressed while the settings window is up: it has its own search box.
            if (!Typing && Plugin.Pressed(Plugin.SearchKey.Value) && !(InventoryGuiPatches.Settings?.Shown ?? false)) _search.Focus();

            // Resize runs only when the UI scale or the top offset differs from the values last
            // applied.
            if (Ratio != _lastSc || TopNow != _lastTop) Resize();

            // RightPanelW uses the scale currently applied, while RightFixed uses the configured
            // scale, so the two can differ until Resize catches up.
            InventoryView.RightPanelW = _w * _lastSc + InventoryView.ChestSide;
            InventoryView.RightFixed = _w * Prefs.Craft.Scale + InventoryView.ChestSide;

            // The panel registers in right-side slot 1 each frame and moves only when its computed
            // position differs.
            Vector2 at = InventoryView.RightAt(1, TopNow);
            InventoryView.RightAdd(1, _panel);
            if (_panel.anchoredPosition != at) _panel.anchoredPosition = at;
        }

        /// <summary>
        /// Edge bits: 1 means scrolled to the top (normalized position 1), and 2 means at the
        /// bottom or not scrollable at all. Each set bit pulls that edge of the mask out by 14
        /// units, and the mask changes only when the bits change.
        /// </summary>
        private void TickEdge()
        {
            bool scrolls = _detailContent.rect.height > _detailView.rect.height + 1f;
            float at = scrolls ? _detailScroll.verticalNormalizedPosition : 1f;
            int edge = (at >= 0.999f ? 1 : 0) | (!scrolls || at <= 0.001f ? 2 : 0);
            if (edge == _edge) return;
            _edge = edge;
            _detailMask.padding = new Vector4(0f, (edge & 2) != 0 ? -14f : 0f, 0f, (edge & 1) != 0 ? -14f : 0f);
        }

        private Tip RadiusTip() => Tips.Text(_radiusTip, Loc.PovRadius, Loc.PovRadiusTip);

        /// <summary>
        /// Setting _level to -1 makes the next TickStation redo the header so the radius button's
        /// icon follows the toggle.
        /// </summary>
        private void OnRadius()
        {
            if (!Plugin.Active) return;
            Pov.ToggleRadius();
            _level = -1;
        }

        /// <summary>Mirrors the game's repair button when the player has no station.</summary>
        private void TickHands()
        {
            bool repair = _gui.m_repairButton.gameObject.activeSelf;
            // The repair button is re-placed when it appears or disappears, or when the pane width
            // changes while it is shown. Resetting _level makes a later TickStation re-home it in
            // the station header.
            if (repair != _handsRepair || (repair && _w != _handsW))
            {
                _handsRepair = repair;
                _handsW = _w;
                _level = -1;
                if (repair && _repair.Root.parent != _panel) _repair.Root.SetParent(_panel, false);
                _repair.Root.gameObject.SetActive(repair);
                if (repair) _repair.Root.anchoredPosition = new Vector2(_w - PadX - _repair.Width, -52f);
            }
            if (!repair) return;
            // A non-interactable game button is mirrored as 45 % opacity, and alpha is written
            // only on change.
            float dim = _gui.m_repairButton.interactable ? 1f : 0.45f;
            if (_repairGroup.alpha != dim) _repairGroup.alpha = dim;
        }

        private void TickStation(CraftingStation station)
        {
            // The shared repair button is taken back from the hands layout; clearing _handsRepair
            // makes TickHands re-place it if the station goes away.
            if (_repair.Root.parent != _stationHost)
            {
                _repair.Root.SetParent(_stationHost, false);
                _handsRepair = false;
                _level = -1;
            }
            int level = station.GetLevel(true);
            bool repair = _gui.m_repairButton.gameObject.activeSelf;
            bool radiusOn = Pov.On && Pov.RadiusOffered;
            bool radiusShown = radiusOn && Pov.RadiusShown;
            // Fast path: with the same level, radius state and repair visibility (bit 1 of _caps
            // allows repair), only the dimming is refreshed.
            if (level == _level && radiusOn == _radiusOn && radiusShown == _radiusShown
                && _repair.Root.gameObject.activeSelf == (repair && (_caps & 1) != 0))
            {
                float d0 = _gui.m_repairButton.interactable ? 1f : 0.45f;
                if (_repairGroup.alpha != d0) _repairGroup.alpha = d0;
                return;
            }
            _level = level;
            _maxLevel = CraftData.MaxLevel(station);
            _stationName.text = Localization.instance.Localize(station.m_name);
            _stationIcon.sprite = station.m_icon;
            _stationIcon.enabled = station.m_icon;
            var attached = CraftData.AttachedNames(station);
            string tier = string.Format(Loc.StationLevel, level, _maxLevel);
            _stationSub.text = attached == null ? tier : tier + " · " + attached;
            _stationPips.Set(level, _maxLevel);
            // Header layout runs right to left: pips at the right edge, repair 16 to their left,
            // and radius 8 further left. Example: _w 400, RowH 40 → rw 360; pips 60 → nameW
            // 360−54−60−12 = 234; a 80-wide repair leaves 234−96 = 138.
            float rw = _w - RowH;
            _stationPips.Root.anchoredPosition = new Vector2(rw - _stationPips.Width, -15f);
            _pipsHit.sizeDelta = new Vector2(_stationPips.Width + 16f, 42f);
            // Name and tier sit left of the pips.
            float nameW = rw - 54f - _stationPips.Width - 12f;
            bool wantRepair = repair && (_caps & 1) != 0;
            _repair.Root.gameObject.SetActive(wantRepair);
            if (wantRepair)
            {
                _repair.Root.anchoredPosition = new Vector2(rw - _stationPips.Width - 16f - _repair.Width, -3f);
                nameW -= _repair.Width + 16f;
            }
            _radiusOn = radiusOn;
            _radiusShown = radiusShown;
            _radius.Root.gameObject.SetActive(radiusOn);
            if (radiusOn)
            {
                _radius.SetIcon(radiusShown ? "check" : "chest");
                _radius.SetLabel(Loc.PovRadius);
                _radius.Root.anchoredPosition = new Vector2(rw - _stationPips.Width - 16f
                    - (wantRepair ? _repair.Width + 8f : 0f) - _radius.Width, -3f);
                nameW -= _radius.Width + 8f;
            }
            _stationName.rectTransform.sizeDelta = new Vector2(nameW, _stationName.rectTransform.sizeDelta.y);
            // A wrapping tier line grows the header, and the frame follows.
            float h = Mathf.Ceil(_stationSub.GetPreferredValues(_stationSub.text, nameW, 0f).y);
            _stationSub.rectTransform.sizeDelta = new Vector2(nameW, h);
            float extra = Mathf.Max(0f, h - TextStyles.Legend.Size * 1.3f);
            if (!Mathf.Approximately(extra, _stationExtra)) { _stationExtra = extra; LayoutFrame(); }
            _stationName.overflowMode = TextOverflowModes.Ellipsis;
            _pipsTip.Version = int.MinValue;
        }

        // ---- list -----------------------------------------------------------

        private void Rebuild(Player player, CraftingStation station)
        {
            // Rows are rebuilt from scratch, and Row.Index keeps the position in the game's
            // available list, or -1 for rows added only in show-all mode.
            _rows.Clear();
            _ghost = null;   // new list, different zero-row slot
            var available = CraftState.Available(_gui);
            Inventory inventory = player.GetInventory();
            bool upgrader = station && station.m_upgrader;

            // Show-all extras appear only in the plain craft or upgrade modes.
            bool viewAll = _showAll && !_rec && !_imp && !_sock;
            // Reuse the game's built rows when they match its list.
            bool cached = !_rec && !_imp && !_sock && CraftState.BuiltCount == available.Count;
            for (int i = 0; i < available.Count; i++)
            {
                Recipe recipe;
                ItemDrop.ItemData have;
                bool can;
                if (cached)
                {
                    recipe = CraftState.BuiltRecipe(i);
                    have = CraftState.BuiltItem(i);
                    can = CraftState.BuiltCan(i);
                }
                else
                {
                    object avail = available[i];
                    recipe = CraftState.RecipeOf(avail);
                    have = CraftState.ItemOf(avail);
                    can = CraftState.CanOf(avail);
                }
                var info = InfoOf(recipe);
                // State 0 means craftable now, 1 not craftable, and 2 the show-all extras; Filter
                // groups the list by this value.
                var row = new Row
                {
                    Recipe = recipe, Item = have, Index = i, State = can ? 0 : 1,
                    Cat = info.Cat, Kind = info.Kind, Biome = info.Biome,
                    Name = have == null ? info.Counted : info.Name + Ves.Suffix(have), NameColor = info.NameColor, Search = info.Search,
                };
                if (_rec && have != null && EpicLoot.Rarity(have, out var rarity))
                {
                    row.NameColor = rarity;
                    string epic = Localization.instance.Localize(EpicLoot.DisplayName(have));
                    if (!string.IsNullOrEmpty(epic)) row.Name = epic + Ves.Suffix(have);
                }
                // Target quality tq is 1 for a new craft and the current quality plus one for an
                // upgrade.
                int tq = have == null ? 1 : have.m_quality + 1;

                // Mode branches are tried in order, and the first match sets the subtitle. Rune
                // improving recomputes affordability from the rune cost, and the shown next level
                // is capped at 4.
                if (_imp && have != null)
                {
                    Runeforging.Cost(have, _impScratch);
                    can = Runeforging.CanAfford(player, _impScratch);
                    row.State = can ? 0 : 1;
                    row.Name = Runeforging.CustomName(have) ?? info.Name;
                    if (Runeforging.Frame(have, out var tint)) row.NameColor = tint;
                    row.Sub = Runeforging.Label(Runeforging.Level(have)) + " → " + Runeforging.Label(Mathf.Min(4, Runeforging.Level(have) + 1));
                    row.SubColor = can ? Palette.Moss : Palette.Ash;
                }
                else if (_sock && have != null)
                {
                    row.State = can ? 0 : 1;
                    row.Sub = can ? null : Loc.SocketsFull;
                    row.SubColor = Palette.Ash;
                }
                else if (_rec && have != null && Recycling.Own)
                {
                    row.Sub = Recycling.Reason(have) ?? Loc.RecycleWhole;
                    row.SubColor = can ? Palette.Moss : Palette.Ash;
                }
                else if (_rec && have != null)
                {
                    // Level 1 is the base item and can't be recycled.
                    row.Sub = have.m_quality > 1 ? string.Format(Loc.LevelTo, have.m_quality, have.m_quality - 1)
                        : Loc.RecycleWhole;
                    row.SubColor = can ? Palette.Moss : Palette.Ash;
                }
                else if (!can)
                {
                    row.Why = true;
                    row.Q = tq;
                }
                else if (have != null)
                {
                    row.Sub = string.Format(Loc.LevelTo, have.m_quality, tq);
                    row.SubColor = Palette.Gold;
                }

                _rows.Add(row);
            }

            // On the craft tab, recipes not yet usable are added: known ones as State 1 needing a
            // reason at quality 1, unknown ones as State 2 hinting at a material to find.
            if (viewAll)
            {
                if (_tab)
                {
                    CraftData.Undiscovered(player, CraftState.TempRecipes.Invoke(_gui), _undiscovered, station);
                    for (int i = 0; i < _undiscovered.Count; i++)
                    {
                        Recipe recipe = _undiscovered[i];
                        bool known = CraftData.Known(player, recipe);
                        var info = InfoOf(recipe);
                        var row = new Row
                        {
                            Recipe = recipe, Index = -1, State = known ? 1 : 2,
                            Cat = info.Cat, Kind = info.Kind, Biome = info.Biome,
                            Name = info.Counted, NameColor = info.NameColor, Search = info.Search,
                        };
                        if (known)
                        {
                            row.Why = true;
                            row.Q = 1;
                        }
                        else
                        {
                            string mat = CraftData.MissingMaterials(player, recipe);
                            row.Sub = mat == null ? Loc.NotUnlocked : string.Format(Loc.FindMat, mat);
                            row.SubColor = Palette.Hex(0x8c8070);
                        }
                        _rows.Add(row);
                    }
                }
                else if (!upgrader)
                {
                    List<ItemDrop.ItemData> items = inventory.GetAllItems();
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData item = items[i];
                        if (!item.IsEquipable()) continue;
                        int max = item.m_shared.m_maxQuality;
                        if (max > 1 && item.m_quality < max) continue;
                        Recipe recipe = ObjectDB.instance.GetRecipe(item);
                        if (!recipe || !CraftData.ForStation(recipe, station, Mathf.Max(1, item.m_quality))) continue;
                        var row = new Row
                        {
                            Item = item, Index = -1, State = 2, Cat = Slots.Category(item),
                        };
                        row.Kind = Slots.Kind(item, row.Cat);
                        row.Biome = Biomes.Of(recipe);
                        row.Name = Loc.Item(item.m_shared.m_name, out row.NameColor);
                        row.Search = CraftData.SearchText(row.Name, item.m_shared.m_name,
                            item.m_dropPrefab ? item.m_dropPrefab.name : null);
                        row.Name += Ves.Suffix(item);
                        row.Sub = max > 1 ? Loc.MaxQuality : Loc.NotUpgradable;
                        row.SubColor = Palette.Hex(0x8c8070);
                        _rows.Add(row);
                    }
                }
            }

            // Categories 0–4 seen in the rows form a bitmask, and the sidebar updates only when
            // the mask changes. Example: only food rows give 0b01000, so there is one category and
            // _cat becomes 3 with sidebar entry 4 on.
            int cats = 0;
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].Cat >= 0 && _rows[i].Cat < 5) cats |= 1 << _rows[i].Cat;
            bool catChanged = cats != _catSig;
            if (catChanged)
            {
                _catSig = cats;
                // 5 sidebar categories, shifted by one for the "all" entry.
                for (int i = 0; i < 5; i++) _catShow[i + 1] = (cats & (1 << i)) != 0;
                // A selected category that no longer has rows falls back to All.
                if (_cat >= 0 && !_catShow[_cat + 1])
                {
                    _cat = -1;
                    ResetKind();
                    _cats.SetOn(0);
                }
                int present = 0; int onlyCat = -1;
                for (int i = 0; i < 5; i++)
                    if ((cats & (1 << i)) != 0) { present++; onlyCat = i; }
                // The category bar is shown only when at least two categories have rows.
                _catsOn = present >= 2;

                // A single category is picked automatically.
                if (present == 1 && _setId == null) { _cat = onlyCat; _catAuto = true; ResetKind(); _cats.SetOn(onlyCat + 1); }
                else if (present != 1 && _catAuto) { _catAuto = false; _cat = -1; ResetKind(); _cats.SetOn(0); }

                _cats.SetLabels(new[] { Loc.AllCats, Loc.CatWeapon, Loc.CatArmor, Loc.CatTools, Loc.CatFood, Loc.CatMaterials });
            }
            // LayoutFrame runs when SyncSubs reports a change or the categories changed; SyncSubs
            // is always called first, even when the categories changed.
            if (SyncSubs() || catChanged) LayoutFrame();

            Filter();
        }

        /// <summary>
        /// Writes the first blocking reason for quality q in red. A missing or wrong station comes
        /// first, then a station level below the recipe's requirement, and both checks are skipped
        /// for upgrader stations. Next comes the first resource short in stock, e.g. need 5, have 2
        /// → missing 3. Otherwise the text is Not unlocked.
        /// </summary>
        private static void Reason(Row row, CraftingStation station, Recipe recipe, int q, bool upgrader)
        {
            row.SubColor = Palette.Hex(0xd06a5a);
            CraftingStation need = recipe.GetRequiredStation(q);
            if (need && !upgrader)
            {
                if (!station || station.m_name != need.m_name)
                {
                    row.Sub = string.Format(Loc.NeedStationAny, Localization.instance.Localize(need.m_name));
                    return;
                }
                int lvl = recipe.GetRequiredStationLevel(q);
                if (station.GetLevel(true) < lvl)
                {
                    row.Sub = string.Format(Loc.NeedStation, Localization.instance.Localize(need.m_name), lvl);
                    return;
                }
            }
            foreach (var res in recipe.m_resources)
            {
                if (!res.m_resItem) continue;
                // At a station only resources matching its upgrader flag count; without a station,
                // upgrader resources are ignored.
                if (station && station.m_upgrader != res.m_upgraderResource) continue;
                if (!station && res.m_upgraderResource) continue;
                int need2 = res.GetAmount(q);
                if (need2 <= 0) continue;
                int have = Stock.Count(Player.m_localPlayer, res.m_resItem.m_itemData.m_shared.m_name);
                if (have < need2)
                {
                    row.Sub = string.Format(Loc.Missing, Loc.Item(res.m_resItem.m_itemData.m_shared.m_name), need2 - have);
                    return;
                }
            }
            row.Sub = Loc.NotUnlocked;
        }

        private void Filter()
        {
            _filtered.Clear();
            for (int g = 0; g < 3; g++) _groups[g].Clear();
            _pinned.Clear();
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                // Search is an ordinal substring test on the row's prebuilt Search text. A set
                // view replaces the category and kind filter, and kind < 0 means any kind.
                row.Visible = (_filter.Length == 0 || row.Search.Contains(_filter))
                    && (_setId != null
                        ? SetOf(row) == _setId
                        : _cat < 0 || (row.Cat == _cat && (_kind < 0 || row.Kind == _kind)));
                if (row.Visible)
                {
                    // Pinning applies only on the craft tab outside set views; pinned rows leave
                    // their state group.
                    if (_tab && _setId == null && row.Recipe && Pinned(row.Recipe))
                        _pinned.Add(i);
                    else
                        _groups[Mathf.Clamp(row.State, 0, 2)].Add(i);
                }
            }

            // The player's pinned recipes lead the list under their own head.
            if (_pinned.Count > 0)
            {
                // Negative entries in _filtered are heads, decoded as -1 - value. -13 is the
                // pinned head (12), -1..-3 are the state heads (0–2), -4-b are biome heads (3+b),
                // and -21-k are biome-state subheads (20+k).
                _filtered.Add(-13);
                _filtered.AddRange(_pinned);
            }

            // Food (category 3) can be sorted within each state group when a food order is set.
            if (_cat == 3 && _foodOrder != 0 && _setId == null)
                for (int g = 0; g < 3; g++) SortFood(_groups[g]);

            // By-biome mode nests state groups under each of nine biomes. A row's Biome is used
            // directly as the bucket index, and _bioSt holds biome b and state g at b*3+g.
            if (Plugin.CraftByBiome.Value)
            {
                for (int b = 0; b < 9; b++)
                {
                    _bio[b].Clear();
                    for (int g = 0; g < 3; g++) _bioSt[b * 3 + g].Clear();
                }
                for (int g = 0; g < 3; g++)
                {
                    var list = _groups[g];
                    for (int i = 0; i < list.Count; i++)
                    {
                        int b = _rows[list[i]].Biome;
                        _bio[b].Add(list[i]);
                        _bioSt[b * 3 + g].Add(list[i]);
                    }
                }
                for (int b = 0; b < 9; b++)
                {
                    if (_bio[b].Count == 0) continue;
                    _filtered.Add(-4 - b);
                    for (int g = 0; g < 3; g++)
                    {
                        if (_bioSt[b * 3 + g].Count == 0) continue;
                        _filtered.Add(-21 - (b * 3 + g));
                        _filtered.AddRange(_bioSt[b * 3 + g]);
                    }
                }
            }
            else
                for (int g = 0; g < 3; g++)
                {
                    if (_groups[g].Count == 0) continue;
                    _filtered.Add(-1 - g);
                    _filtered.AddRange(_groups[g]);
                }

            int n = _filtered.Count;
            _listContent.sizeDelta = new Vector2(_listW,
                Mathf.Max(0f, _grid ? GridLayout() : n * RowStep - 4f));
            // If the new content is shorter than the scroll offset allows, the list jumps back to
            // the top.
            if (_listContent.anchoredPosition.y
                > Mathf.Max(0f, _listContent.sizeDelta.y - _listView.sizeDelta.y))
                _listContent.anchoredPosition = Vector2.zero;
            // _first = -1 forces the virtualizer to refill on the next call even at the same
            // scroll offset.
            _first = -1;

            bool empty = n == 0;
            _emptyTitle.gameObject.SetActive(empty);
            _emptyHint.gameObject.SetActive(empty);
            if (empty)
            {
                _emptyTitle.text = _tab ? Loc.NoRecipes : Loc.NoUpgrades;
                _emptyHint.text = _tab ? Loc.NoRecipesHint : Loc.NoUpgradesHint;
            }

            _selIndex = -2;
        }

        private void Virtualize()
        {
            Gray.Tick();
            // A new gray version invalidates the filled rows, since their appearance depends on
            // it.
            if (Gray.Version != _grayVer) { _grayVer = Gray.Version; _first = -1; }
            if (_grid) { GridVirtualize(); return; }
            float view = _listView.sizeDelta.y;
            // Clamp to the list start, since the content can briefly be mid-spring
            // below the origin after a filter.
            int first = Mathf.Max(0, Mathf.FloorToInt(_listContent.anchoredPosition.y / RowStep));
            if (first == _first) return;
            _first = first;

            // One extra row covers a partly visible row at each end. Example: a 300 high view with
            // RowStep 40 gives ceil(7.5)+1 = 9 rows.
            int count = Mathf.CeilToInt(view / RowStep) + 1;
            int used = 0;
            for (int line = 0; line < count; line++)
            {
                int idx = first + line;
                if (idx >= _filtered.Count) break;
                // Row UIs are taken from the pool in order, and any left over past `used` are
                // hidden below.
                var ui = RowAt(used++);
                ui.Index = _filtered[idx];
                if (ui.Index < 0) FillHead(ui, -1 - ui.Index);
                else FillRow(ui, _rows[ui.Index]);
                ui.Root.anchoredPosition = new Vector2(0f, -idx * RowStep);
            }
            for (int i = used; i < _rowUis.Count; i++)
                if (_rowUis[i].Root.gameObject.activeSelf) _rowUis[i].Root.gameObject.SetActive(false);
        }

        // Packs the filtered indices into rows of _gridCols and records per-entry
        // x/y so virtualization can look them up. Returns the content height.
        // Heads span the width; recipes take one column each.
        private float GridLayout()
        {
            _gx.Clear();
            _gy.Clear();
            float y = 0f;
            int col = 0;
            for (int i = 0; i < _filtered.Count; i++)
            {
                // A head first closes a partly filled card row, then takes a full RowStep line at
                // x 0. Example with 3 columns and [-1,5,6,7,8]: head at y 0, cards 5–7 at y
                // RowStep, card 8 at RowStep+CellStep.
                if (_filtered[i] < 0)
                {
                    if (col > 0) { y += CellStep; col = 0; }
                    _gx.Add(0f);
                    _gy.Add(y);
                    y += RowStep;
                }
                else
                {
                    _gx.Add(col * CellStep);
                    _gy.Add(y);
                    if (++col >= _gridCols) { col = 0; y += CellStep; }
                }
            }
            // A trailing partial row still takes a CellStep, and the result is reduced by one
            // CellGap.
            if (col > 0) y += CellStep;
            return y - CellGap;
        }

        private void GridVirtualize()
        {
            float scroll = _listContent.anchoredPosition.y;
            // first is the whole-pixel scroll offset, so cells are re-placed on every pixel of
            // scrolling rather than per row.
            int first = Mathf.FloorToInt(scroll);
            if (first == _first) return;
            _first = first;
            float view = scroll + _listView.sizeDelta.y;

            // Heads and cards have different heights, so stop scanning once past
            // the bottom edge.
            int u = 0, c = 0;
            for (int i = 0; i < _filtered.Count && i < _gy.Count; i++)
            {
                float y = _gy[i];
                int id = _filtered[i];
                if (y > view) break;
                // Entries whose bottom (RowStep for heads, Cell for cards) is above the view are
                // skipped. Heads use the row pool and cards the cell pool, each indexed
                // separately.
                if (y + (id < 0 ? RowStep : Cell) < scroll) continue;
                if (id < 0)
                {
                    var ui = RowAt(u++);
                    ui.Index = id;
                    FillHead(ui, -1 - id);
                    ui.Root.anchoredPosition = new Vector2(0f, -y);
                }
                else
                {
                    var ui = CellAt(c++);
                    ui.Index = id;
                    FillCell(ui, _rows[id]);
                    ui.Root.anchoredPosition = new Vector2(_gx[i], -y);
                }
            }
            for (int i = u; i < _rowUis.Count; i++)
                if (_rowUis[i].Root.gameObject.activeSelf) _rowUis[i].Root.gameObject.SetActive(false);
            for (int i = c; i < _cellUis.Count; i++)
                if (_cellUis[i].Root.gameObject.activeSelf) _cellUis[i].Root.gameObject.SetActive(false);
        }
    }
}
