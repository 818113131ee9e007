/*
 * Connects to another mod's enchantment assembly by reflection, caching its types, fields and
 * methods once in Init and then copying its previews, attempt results, info-panel entries and
 * notifications into this plugin's own types. Init must run before anything else, and Ready gates
 * most public calls. Harmony prefixes on the mod's window and info panel send Show, Hide and
 * visibility checks to EnchantView and GuideView while Plugin.Active and the matching override
 * setting are on; otherwise the mod's methods run unchanged. A postfix on the mod's notification
 * re-announces it through the HUD and hides the original, skipping one that repeats what
 * AnnounceOwn already showed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Holds only static state, so every reflected handle is shared by the whole process and set
    /// once by Init.
    /// </summary>
    public static class VesBridge
    {
        /// <summary>
        /// Set only at the end of a successful Init; an early return or an exception leaves it
        /// false, and Preview, Attempt and Play then return at once.
        /// </summary>
        public static bool Ready;

        /// <summary>
        /// _preview and _apply are static calls, _enchant is called on the instance that _orCreate
        /// returns, and _info is the mod's info panel Show.
        /// </summary>
        static MethodInfo _preview, _enchant, _apply, _info;
        /// <summary>
        /// Compiled in Init so that each Attempt can fetch or create the item's enchant component
        /// with a plain delegate call.
        /// </summary>
        static Func<ItemDrop.ItemData, object> _orCreate;

        /// <summary>
        /// Fields of the mod's preview object, read one after another by Preview each time it is
        /// called.
        /// </summary>
        static FieldInfo _pCanSelect, _pCanAttempt, _pMaxed, _pHasReq, _pHasItems, _pBless, _pBlocked,
            _pReqText, _pReqIcon, _pSummary, _pNext;
        static FieldInfo _sChance, _sBreak, _sFail;
        static FieldInfo _rSuccess, _rMessage, _rDestroyed;
        /// <summary>
        /// Static fields of the mod's UI holding its audio source and clips; they are read on each
        /// Play, so a source or clip assigned later is still picked up.
        /// </summary>
        static FieldInfo _src, _clipRun, _clipOk, _clipFail, _clipClick;
        static PropertyInfo _preventBreak;
        /// <summary>
        /// The config entry object is kept rather than its value, so Duration sees later changes to
        /// the setting.
        /// </summary>
        static ConfigEntry<float> _duration;
        /// <summary>
        /// Boxed enum value 0 of the mod's info-panel category, passed by Info as the panel's first
        /// argument.
        /// </summary>
        static object _reqs;
        static Type _cat;

        /// <summary>
        /// asm is the mod's assembly, ench its enchant component type, and data a static method on
        /// ItemDrop.ItemData whose return type has a generic GetOrCreate. An exception anywhere
        /// leaves Ready false and logs a warning, so the mod keeps its own window.
        /// </summary>
        internal static void Init(Assembly asm, Type ench, MethodInfo data)
        {
            try
            {
                Type pT = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentPreview");
                Type sT = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentAttemptSummary");
                Type rT = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentResult");
                _preview = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentPreviewService")
                    ?.GetMethod("GetPreview", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(ItemDrop.ItemData), typeof(bool) }, null);
                // Without the preview service and its three result types nothing below can work,
                // so this returns quietly with Ready still false.
                if (_preview == null || pT == null || sT == null || rT == null) return;

                _pCanSelect = pT.GetField("CanSelect"); _pCanAttempt = pT.GetField("CanAttempt");
                _pMaxed = pT.GetField("IsMaxedOut"); _pHasReq = pT.GetField("HasRequirementDefinition");
                _pHasItems = pT.GetField("HasRequiredItems"); _pBless = pT.GetField("UseBlessedScroll");
                _pBlocked = pT.GetField("BlockedMessage"); _pReqText = pT.GetField("RequirementStatusText");
                _pReqIcon = pT.GetField("RequirementIcon"); _pSummary = pT.GetField("AttemptSummary");
                _pNext = pT.GetField("NextStatsTooltipText");
                _sChance = sT.GetField("FinalChancePercent");
                _sBreak = sT.GetField("ChanceBreakdownText"); _sFail = sT.GetField("FailureBreakdownText");
                _rSuccess = rT.GetField("Success"); _rMessage = rT.GetField("Message"); _rDestroyed = rT.GetField("Destroyed");

                // The two bools are filled in by Attempt: the blessed-scroll flag first, then the
                // prevent-break setting.
                _enchant = ench.GetMethod("Enchant", new[] { typeof(Player), typeof(bool), typeof(bool) });
                _apply = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentSideEffects")
                    ?.GetMethod("ApplyAttemptResult", BindingFlags.Public | BindingFlags.Static);
                _preventBreak = asm.GetType("kg.ValheimEnchantmentSystem.Configs.SyncedData")
                    ?.GetProperty("BlessedScrollsPreventBreak", BindingFlags.Public | BindingFlags.Static);

                // GetOrCreate is closed over the enchant component type so the expression below
                // can call it.
                var get = data.ReturnType.GetMethod("GetOrCreate", BindingFlags.Public | BindingFlags.Instance)
                    ?.MakeGenericMethod(ench);
                if (get == null || _enchant == null) return;
                // The lambda is item => (object)data(item).GetOrCreate<ench>(constant string),
                // built and compiled once here.
                var pIn = Expression.Parameter(typeof(ItemDrop.ItemData), "item");
                _orCreate = Expression.Lambda<Func<ItemDrop.ItemData, object>>(
                    Expression.Convert(Expression.Call(Expression.Call(data, pIn), get, Expression.Constant("")),
                        typeof(object)), pIn).Compile();

                Type uiT = asm.GetType("kg.ValheimEnchantmentSystem.UI.VES_UI");
                if (uiT != null)
                {
                    _src = AccessTools.Field(uiT, "AUsrc");
                    _clipRun = AccessTools.Field(uiT, "_oneSecondClip");
                    _clipOk = AccessTools.Field(uiT, "_successSound");
                    _clipFail = AccessTools.Field(uiT, "_failSound");
                    _clipClick = AccessTools.Field(uiT, "_click");
                    _duration = AccessTools.Field(uiT, "_enchantmentAnimationDuration")?.GetValue(null) as ConfigEntry<float>;
                    MethodInfo show = AccessTools.Method(uiT, "Show");
                    MethodInfo hide = AccessTools.Method(uiT, "Hide");
                    MethodInfo vis = AccessTools.Method(uiT, "IsVisible");
                    // Each prefix returns false while the override is active, which makes Harmony
                    // skip the mod's own method.
                    if (show != null) Plugin.Harmony.Patch(show, prefix: new HarmonyMethod(typeof(VesBridge), nameof(ShowPre)));
                    if (hide != null) Plugin.Harmony.Patch(hide, prefix: new HarmonyMethod(typeof(VesBridge), nameof(HidePre)));
                    if (vis != null) Plugin.Harmony.Patch(vis, prefix: new HarmonyMethod(typeof(VesBridge), nameof(VisiblePre)));
                    // Kept so AnyVisiblePre can still ask the real window; it only calls it when
                    // the window is not overridden, so VisiblePre lets the original run.
                    _vesVisible = vis;

                    Type hostT = asm.GetType("kg.ValheimEnchantmentSystem.UI.OverlayUiHost");
                    MethodInfo any = hostT != null ? AccessTools.Method(hostT, "AnyVisible") : null;
                    MethodInfo blocksHide = hostT != null ? AccessTools.Method(hostT, "BlocksInventoryHide") : null;
                    if (any != null) Plugin.Harmony.Patch(any, prefix: new HarmonyMethod(typeof(VesBridge), nameof(AnyVisiblePre)));
                    if (blocksHide != null) Plugin.Harmony.Patch(blocksHide, prefix: new HarmonyMethod(typeof(VesBridge), nameof(BlocksHidePre)));
                }

                Type iT = asm.GetType("kg.ValheimEnchantmentSystem.UI.Info_UI");
                Type catT = asm.GetType("kg.ValheimEnchantmentSystem.UI.InfoPanelCategory");
                _info = iT != null ? AccessTools.Method(iT, "Show") : null;
                // Value 0 is the same category that CategoryName labels as requirements.
                if (catT != null) _reqs = Enum.ToObject(catT, 0);
                _cat = catT;
                // InitGuide checks _cat, so _cat has to be assigned before this call.
                InitGuide(asm, iT);
                InitNotes(asm);

                Ready = true;
            }
            catch (Exception e)
            {
                Ready = false;
                Plugin.Log.LogWarning("Valheim Enchantment System: its enchantment logic could not be read, "
                    + "its own window stays in use (" + e.Message + ").");
            }
        }

        /// <summary>
        /// The mod's enchant window is replaced only when the bridge is ready and the user enabled
        /// the override.
        /// </summary>
        public static bool Ours => Ready && Plugin.OverrideVesWindow.Value;

        /// <summary>
        /// When the override is off or the plugin is inactive the prefixes return true and the
        /// mod's window behaves as usual.
        /// </summary>
        static bool ShowPre() { if (!Ours || !Plugin.Active) return true; EnchantView.Request(true); return false; }
        static bool HidePre() { if (!Ours || !Plugin.Active) return true; EnchantView.Request(false); return false; }

        static MethodInfo _vesVisible, _infoVisible;

        /// <summary>
        /// A null method, a thrown exception or a false result all count as not visible.
        /// </summary>
        static bool Real(MethodInfo m)
        {
            try { return m != null && (bool)m.Invoke(null, null); } catch { return false; }
        }
        /// <summary>
        /// With neither override on, the original runs. Otherwise each overridden panel counts as
        /// hidden, so only the panel still owned by the mod can report visible; with the window
        /// overridden and the guide not, the result is the real info panel's IsVisible.
        /// </summary>
        static bool AnyVisiblePre(ref bool __result)
        {
            if (!Plugin.Active) return true;
            bool a = Ours, b = GuideOurs;
            if (!a && !b) return true;
            __result = (!a && Real(_vesVisible)) || (!b && Real(_infoVisible));
            return false;
        }
        /// <summary>
        /// Only when both the window and the guide are overridden does the host report that nothing
        /// blocks hiding the inventory; in any other case its own check runs.
        /// </summary>
        static bool BlocksHidePre(ref bool __result)
        {
            if (!Plugin.Active || !Ours || !GuideOurs) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// The mod's IsVisible reports whether EnchantView is wanted, not whether its own window is
        /// open.
        /// </summary>
        static bool VisiblePre(ref bool __result) { if (!Ours || !Plugin.Active) return true; __result = EnchantView.Wanted; return false; }

        /// <summary>
        /// Returns a default VesPreview, with every flag false, when not ready, when the item is
        /// null, or when the preview call throws or returns null. All text fields are passed
        /// through Loc.
        /// </summary>
        public static VesPreview Preview(ItemDrop.ItemData item, bool bless)
        {
            var ok = new VesPreview();
            if (!Ready || item == null) return ok;
            object p;
            try { p = _preview.Invoke(null, new object[] { item, bless }); } catch { return ok; }
            if (p == null) return ok;
            ok.CanSelect = (bool)_pCanSelect.GetValue(p);
            ok.CanAttempt = (bool)_pCanAttempt.GetValue(p);
            ok.Maxed = (bool)_pMaxed.GetValue(p);
            ok.HasReq = (bool)_pHasReq.GetValue(p);
            ok.HasItems = (bool)_pHasItems.GetValue(p);
            ok.Bless = (bool)_pBless.GetValue(p);
            ok.Blocked = Loc((string)_pBlocked.GetValue(p));
            ok.ReqText = Loc((string)_pReqText.GetValue(p));
            ok.ReqIcon = _pReqIcon.GetValue(p) as Sprite;
            ok.Next = Loc((string)_pNext.GetValue(p));
            object s = _pSummary.GetValue(p);
            // Without an attempt summary, Chance and the breakdown texts keep their default
            // values.
            if (s != null)
            {
                ok.Chance = (double)_sChance.GetValue(s);
                ok.ChanceText = Loc((string)_sBreak.GetValue(s));
                ok.FailText = Loc((string)_sFail.GetValue(s));
            }
            return ok;
        }

        /// <summary>
        /// Null becomes an empty string; an empty string, or any text while Localization.instance
        /// is missing, is returned as it is.
        /// </summary>
        static string Loc(string s)
        {
            return string.IsNullOrEmpty(s) || Localization.instance == null ? (s ?? "") : Localization.instance.Localize(s);
        }

        /// <summary>
        /// The outputs start as an empty message and not destroyed and stay that way on early exit
        /// or a null result. The order is enchant, then apply the mod's side effects, then read the
        /// result fields. The return value is the result's Success flag.
        /// </summary>
        public static bool Attempt(ItemDrop.ItemData item, bool bless, out string message, out bool destroyed)
        {
            message = "";
            destroyed = false;
            if (!Ready || item == null || !Player.m_localPlayer) return false;
            object inst = _orCreate(item);
            // Breaking is prevented only when the mod's property holds a ConfigEntry<bool> whose
            // value is true; a missing property counts as false.
            bool prevent = _preventBreak?.GetValue(null) is ConfigEntry<bool> c && c.Value;
            object res = _enchant.Invoke(inst, new object[] { Player.m_localPlayer, bless, prevent });
            if (res == null) return false;
            // Skipped when the side-effects method was not found.
            _apply?.Invoke(null, new object[] { res });
            message = Loc((string)_rMessage.GetValue(res));
            destroyed = (bool)_rDestroyed.GetValue(res);
            return (bool)_rSuccess.GetValue(res);
        }

        /// <summary>
        /// Clamped to [0,1]: a setting of 2.5 gives 1 and -0.3 gives 0; without the setting it is
        /// 1.
        /// </summary>
        public static float Duration => _duration == null ? 1f : Mathf.Clamp01(_duration.Value);

        public enum Sound { Run, Success, Fail, Click }

        /// <summary>
        /// Does nothing when the source or the chosen clip is missing, and swallows any exception.
        /// </summary>
        public static void Play(Sound s)
        {
            if (!Ready) return;
            try
            {
                var src = _src?.GetValue(null) as AudioSource;
                if (!src) return;
                FieldInfo f;
                switch (s)
                {
                    case Sound.Fail: f = _clipFail; break;
                    case Sound.Success: f = _clipOk; break;
                    case Sound.Run: f = _clipRun; break;
                    // Click, and any other value, uses the click clip.
                    default: f = _clipClick; break;
                }
                var clip = f?.GetValue(null) as AudioClip;
                if (!clip) return;
                // The run clip replaces the source's clip and restarts it, so a new run cuts off
                // the previous one; the other sounds are layered on top as one-shots.
                if (s == Sound.Run) { src.Stop(); src.clip = clip; src.Play(); }
                else src.PlayOneShot(clip);
            }
            catch { }
        }

        public static void Stop()
        {
            try { (_src?.GetValue(null) as AudioSource)?.Stop(); } catch { }
        }

        /// <summary>
        /// Info needs both the Show method and the requirements category value.
        /// </summary>
        public static bool HasInfo => _info != null && _reqs != null;

        /// <summary>
        /// The second argument is the item's localized name, or null when there is no item or no
        /// localization. With the guide overridden, InfoShowPre catches this call and opens
        /// GuideView on category 0 with that name.
        /// </summary>
        public static void Info(ItemDrop.ItemData item)
        {
            if (!HasInfo) return;
            string name = item != null && Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : null;
            try { _info.Invoke(null, new object[] { _reqs, name }); } catch { }
        }

        static MethodInfo _entries, _infoShow, _noteHide;
        static FieldInfo _eIcons, _eBody, _eMore, _eOpen, _iIcon, _iTopic, _iText, _iHl;

        /// <summary>
        /// Returns early without patching when a type is missing; then _entries stays null and
        /// GuideOurs is false, so the mod's info panel is left alone.
        /// </summary>
        static void InitGuide(Assembly asm, Type infoT)
        {
            Type qT = asm.GetType("kg.ValheimEnchantmentSystem.UI.InfoPanelQueryService");
            Type eT = asm.GetType("kg.ValheimEnchantmentSystem.UI.InfoPanelEntryModel");
            Type icT = asm.GetType("kg.ValheimEnchantmentSystem.UI.InfoPanelIconModel");
            if (qT == null || eT == null || icT == null || _cat == null || infoT == null) return;

            _entries = AccessTools.Method(qT, "GetEntries");
            _eIcons = eT.GetField("Icons");
            _eBody = eT.GetField("BodyText");
            _eMore = eT.GetField("AdditionalText");
            _eOpen = eT.GetField("StartExpanded");
            _iIcon = icT.GetField("Icon");
            _iTopic = icT.GetField("TooltipTopic");
            _iText = icT.GetField("TooltipText");
            _iHl = icT.GetField("Highlight");
            // The icon model fields are not checked here; only the query method, the icon list and
            // the body text are required.
            if (_entries == null || _eIcons == null || _eBody == null) { _entries = null; return; }

            _infoShow = AccessTools.Method(infoT, "Show");
            MethodInfo vis = AccessTools.Method(infoT, "IsVisible");
            _infoVisible = vis;
            if (_infoShow != null) Plugin.Harmony.Patch(_infoShow, prefix: new HarmonyMethod(typeof(VesBridge), nameof(InfoShowPre)));
            if (vis != null) Plugin.Harmony.Patch(vis, prefix: new HarmonyMethod(typeof(VesBridge), nameof(InfoVisiblePre)));
        }

        /// <summary>
        /// Also depends on InitGuide having found the entries query.
        /// </summary>
        public static bool GuideOurs => Ready && _entries != null && Plugin.OverrideVesGuide.Value;

        /// <summary>
        /// __0 is the mod's category enum, turned into an int for GuideView, and __1 is the second
        /// argument passed to Show.
        /// </summary>
        static bool InfoShowPre(object __0, string __1)
        {
            if (!GuideOurs || !Plugin.Active) return true;
            GuideView.Open(Convert.ToInt32(__0), __1);
            return false;
        }

        static bool InfoVisiblePre(ref bool __result) { if (!GuideOurs || !Plugin.Active) return true; __result = GuideView.Visible; return false; }

        /// <summary>
        /// 0 gives requirements, 1 gives stats, and any other value gives chances.
        /// </summary>
        public static string CategoryName(int i)
        {
            return Loc(i == 1 ? "$enchantment_info_stats" : i == 0 ? "$enchantment_info_reqs" : "$enchantment_info_chances");
        }

        /// <summary>
        /// First returns every entry in into, together with its icons, to the pools, so objects are
        /// reused across calls; each reused entry then has all of its fields overwritten. into is
        /// left empty when the query is missing, there is no local player, or the call fails.
        /// </summary>
        public static void Entries(int category, string search, List<VesEntry> into, Stack<VesEntry> pool, Stack<VesIcon> icons)
        {
            for (int i = 0; i < into.Count; i++)
            {
                VesEntry e = into[i];
                for (int j = 0; j < e.Icons.Count; j++) icons.Push(e.Icons[j]);
                e.Icons.Clear();
                pool.Push(e);
            }
            into.Clear();
            if (_entries == null || !Player.m_localPlayer) return;

            IList list;
            // The int category is turned back into the mod's enum before the call.
            try { list = _entries.Invoke(null, new object[] { Enum.ToObject(_cat, category), search }) as IList; }
            catch { return; }
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                object m = list[i];
                VesEntry e = pool.Count > 0 ? pool.Pop() : new VesEntry();
                e.Body = Loc((string)_eBody.GetValue(m));
                // More is null when the mod's model has no additional-text field, and Open is
                // false when it has no expand field.
                e.More = _eMore != null ? Loc((string)_eMore.GetValue(m)) : null;
                e.Open = _eOpen != null && (bool)_eOpen.GetValue(m);
                // An entry with no icon list is still added, just without icons.
                if (!(_eIcons.GetValue(m) is IList icos)) { into.Add(e); continue; }
                for (int j = 0; j < icos.Count; j++)
                {
                    object ic = icos[j];
                    VesIcon ico = icons.Count > 0 ? icons.Pop() : new VesIcon();
                    ico.Icon = _iIcon.GetValue(ic) as Sprite;
                    ico.Topic = Loc((string)_iTopic.GetValue(ic));
                    // Unlike the topic, the tooltip text is taken as it is, without localization.
                    ico.Text = (string)_iText.GetValue(ic);
                    ico.Highlight = (bool)_iHl.GetValue(ic);
                    e.Icons.Add(ico);
                }
                into.Add(e);
            }
        }

        // notices
        static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex(
            "</?[A-Za-z#][^<>\\n]*>", System.Text.RegularExpressions.RegexOptions.Compiled);

        static FieldInfo _nUi, _nResult, _nText, _nIcon;

        /// <summary>
        /// The postfix is patched only when the UI object, both text fields and Hide were found;
        /// the icon field is optional.
        /// </summary>
        static void InitNotes(Assembly asm)
        {
            Type t = asm.GetType("kg.ValheimEnchantmentSystem.UI.Notifications_UI");
            if (t == null) return;
            _nUi = AccessTools.Field(t, "UI");
            _nResult = AccessTools.Field(t, "ResultText");
            _nText = AccessTools.Field(t, "ItemNameText");
            _nIcon = AccessTools.Field(t, "ItemIcon");
            _noteHide = AccessTools.Method(t, "Hide");

            MethodInfo show = AccessTools.Method(t, "ShowNotification");
            if (show != null && _nUi != null && _nResult != null && _nText != null && _noteHide != null)
                Plugin.Harmony.Patch(show, postfix: new HarmonyMethod(typeof(VesBridge), nameof(NotePost)));
        }

        // turns the mods own description into one line + icon. the typed event gives
        // us the item, the previous and new level, and who, so the wording is ours;
        // otherwise it says what it was told.
        static bool Announce(Sprite icon, ItemDrop.ItemData data, string who, int type, int prev, int lvl, bool own, out string line)
        {
            // type 0 is a level gain, 1 a failed attempt and 2 a broken item. A broken item's line
            // uses who, name and previous level, while the others also add the new level. line is
            // always set, so a caller can fall back to it when the push is refused.
            var loc = Core.Loc.Item(data.m_shared.m_name);
            line = type == 2
                ? string.Format(Core.Loc.VesNoteBroke, who, loc, prev)
                : string.Format(Core.Loc.VesNoteLevel, who, loc, prev, lvl);
            // Only a level gain takes the item's tint; failures and breaks share one fixed colour.
            Color tint = type == 0 ? Ves.Tint(data, lvl) : Palette.Hex(0xE2675C);
            string lab = type == 2 ? Core.Loc.VesAnnBroke : type == 0 ? Core.Loc.VesAnnUp : Core.Loc.VesAnnDown;
            // With prev 3 and lvl 4 this gives who + "  ·  +3  →  +4"; a break stops after "+3".
            string detail = type == 2
                ? who + "  ·  +" + prev
                : who + "  ·  +" + prev + "  →  +" + lvl;
            // The return value is whether AnnounceView accepted the item.
            return Hud.AnnounceView.Push(new Hud.AnnounceView.Item {
                Icon = icon, Label = lab, Title = loc, Sub = detail, Tint = tint,
                Prev = prev, Level = lvl, Failed = type == 1, Broke = type == 2, Own = own });
        }

        // the panel slides out the moment the attempt begins. this is what it was
        // about, announced at once; the server then agrees or corrects it a moment
        // later, and a correction replaces the line.
        public static void AnnounceOwn(ItemDrop.ItemData item, int prev, int lvl, bool success, bool broke)
        {
            // Any exception inside is swallowed, so an announcement problem never affects the
            // attempt itself.
            if (!Plugin.Active || !Plugin.OverrideVesNotices.Value || item == null || !Player.m_localPlayer) return;
            try
            {
                // Success takes priority over broke, so a successful attempt is never reported as
                // broken.
                int t = success ? 0 : broke ? 2 : 1;
                string who = Player.m_localPlayer.GetPlayerName();
                Sprite icon = item.GetIcon();
                string pfx = item.m_dropPrefab ? item.m_dropPrefab.name : null;
                // Remembers this attempt for 10 seconds of unscaled time so that NotePost can
                // recognise the matching notification from the mod; for a broken item the stored
                // level is the previous level.
                _ownPrefab = pfx;
                _ownPrev = prev;
                _ownLevel = broke ? prev : lvl;
                _ownUntil = Time.unscaledTime + 10f;

                // When AnnounceView refuses the item, the same line goes to the plain notice feed.
                if (!Announce(icon, item, who, t, prev, lvl, true, out string line))
                    Hud.Notices.TryAnnounce(icon, t == 2 ? Core.Loc.VesAnnBroke : t == 0 ? Core.Loc.VesAnnUp : Core.Loc.VesAnnDown, line);
            }
            catch { }
        }

        static string _ownPrefab;
        static int _ownPrev, _ownLevel;
        static float _ownUntil;

        /// <summary>
        /// Runs after the mod's ShowNotification; __0 is its first argument and is read only
        /// through field names. Each path that announces the notice hides the mod's own one, and
        /// any exception leaves it shown.
        /// </summary>
        static void NotePost(object __0)
        {
            if (!Plugin.Active || !Plugin.OverrideVesNotices.Value) return;
            try
            {
                var ui = _nUi.GetValue(null) as GameObject;
                // Does nothing unless the mod's notification object is active.
                if (!ui || !ui.activeSelf) return;
                string key = (_nResult.GetValue(null) as UnityEngine.UI.Text)?.text;
                string raw = (_nText.GetValue(null) as UnityEngine.UI.Text)?.text;
                Sprite icon = (_nIcon?.GetValue(null) as UnityEngine.UI.Image)?.sprite;
                // Without an item name there is nothing to re-announce, so the mod's notification
                // stays.
                if (string.IsNullOrEmpty(raw)) return;

                // Rich-text tags are stripped so the HUD gets plain text.
                string line = Tags.Replace(raw, "");
                string key0 = Tags.Replace(key ?? "", "");

                if (__0 != null)
                {
                    Type nt = __0.GetType();
                    string who = nt.GetField("PlayerName")?.GetValue(__0) as string;
                    string prefab = nt.GetField("ItemPrefab")?.GetValue(__0) as string;
                    object err;
                    // A missing field, or one that is not an int, counts as 0.
                    int type = (err = nt.GetField("Type")?.GetValue(__0)) is int ti ? ti : 0;
                    int prev = (err = nt.GetField("PrevLevel")?.GetValue(__0)) is int pv ? pv : 0;
                    int lvl = (err = nt.GetField("Level")?.GetValue(__0)) is int lv ? lv : 0;

                    // The item is found by looking up its prefab name in ZNetScene; without it the
                    // typed path is skipped.
                    GameObject o = prefab != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
                    ItemDrop data = o ? o.GetComponent<ItemDrop>() : null;
                    if (data != null)
                    {
                        string me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : null;
                        bool own = me != null && me == who;

                        // A notice that matches the local player's own attempt in prefab, previous
                        // level and level within the window is only hidden, because AnnounceOwn
                        // already showed it. Clearing _ownUntil lets this happen just once.
                        if (own && prefab == _ownPrefab && prev == _ownPrev && lvl == _ownLevel && Time.unscaledTime < _ownUntil)
                        {
                            _ownUntil = 0f;
                            _noteHide.Invoke(null, null);
                            return;
                        }
                        // On a successful typed announcement the mod's notice is hidden; if it is
                        // refused, line now holds the formatted text and the fallback below uses
                        // it.
                        if (Announce(icon, data.m_itemData, who, type, prev, lvl, own, out line))
                        {
                            _noteHide.Invoke(null, null);
                            return;
                        }
                    }
                }

                // Falls back to the stripped result text and line; if the notice feed declines,
                // the mod's own notification stays visible.
                if (!Hud.Notices.TryAnnounce(icon, key0, line)) return;
                _noteHide.Invoke(null, null);
            }
            catch { }
        }
    }
}
