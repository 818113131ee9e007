/*
 * Builds the settings view's server, compendium and third-party mods tabs, plus the rows for
 * settings that other mods register through the API. Every tab method takes y by reference and
 * advances it as it adds heads and rows, so the order of calls is the order on screen. The server
 * rows bind getter and setter delegates on ServerOptions, Bindings or the Net.Policy entries, and
 * most of them are enabled only while the policy is enforced. Each Why call attaches a reason to
 * the row added just before it. The shared lists _order and _apiMods are cleared and refilled on
 * every build.
 */
using System;
using BepInEx.Configuration;
using TalmeVik.API;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Theme;

namespace LanlaNia.Inv;

// Settings - the server rules tab, the compendium and mods tabs, and the settings other mods register
// through the API.
public sealed partial class SettingsView
{
    // A section head: the title in capitals over a fading brass rule, and an optional note below it.
    void Section(string name, string title, string note, ref float y)
    {
        Begin(Kind.Head, title, y, 0);
        var f = TextStyle.SemiBold(12f, Palette.Brass, 3);
        var g = Deco(Ui.TL(_list.Content, name, RowPad, y + 6f, RowW, 30));
        // The label's top offset comes from CardPad, the font size times 1.3 and the style's
        // baseline at 1.3, so it moves with the text style's metrics rather than sitting at a
        // fixed position.
        var t = Ui.Label(g, "t", f, 0, 0, CardPad - f.Size * 1.3f + f.Baseline(1.3f), RowW,
            TMPro.TextAlignmentOptions.TopLeft);
        // TMP's UpperCase style draws capitals while the text keeps the title's own case.
        t.fontStyle = TMPro.FontStyles.UpperCase;
        t.text = title;
        // The rule is half the row width and one unit tall, placed 25 below the top of the 30-tall
        // head.
        Ui.Img(Ui.TL(g, "rule", 0, 25, RowW * 0.5f, 1),
            Skin.HGradient(128, Palette.Brass75, Palette.Clear));
        // With no note, the head takes exactly one row height.
        if (string.IsNullOrEmpty(note))
        {
            y += RowH;
            return;
        }
        // The note is its own block under the head, as tall as its text.
        var l = Deco(Ui.TL(_list.Content, name + "Note", RowPad, y + RowH, RowW, 10));
        Para(l, "t", note, TextStyle.Body(13.5f, Palette.Ash), 0, 0, RowW, out var nh);
        l.sizeDelta = new Vector2(RowW, nh);
        // For a 40-unit note, y advances by RowH + 40 + CardGap.
        y += RowH + nh + CardGap;
    }

    // Whether the server enforces its policy.
    static bool Enforced() => Net.Policy.Enforce.Value;

    // -- Server: the rules the server enforces, as live config entries.
    void ServerTab(ref float y)
    {
        // _indent is a field that outlives a single tab, so it is reset before any row is added.
        _indent = 0;
        var s = ServerOptions.Instance;
        var b = Bindings.Instance;
        // This default reason stays set for the rows built here and is reset to null at the end of
        // the method.
        _defWhy = s.EnforceHint;
        Intro(Loc.SrvTabIntro, ref y);

        Head(Loc.SecSrvRules, ref y);
        SwitchRow(Loc.SrvOptEnforce, ref y, s.GetEnforce,
            s.SetEnforce);
        // The slot count slider runs from 32 to 64 and unlocks only under enforcement.
        SliderRow(Loc.SrvOptSlots, ref y, 32, 64, s.FormatSlots, s.GetSlots,
            s.SetSlots, () => Enforced(), deferred: true);
        SwitchRow(Loc.SrvOptCraft, ref y, s.GetFromChests,
            s.SetFromChests, enabled: () => Enforced());
        // This range row's enabled check is s.ChestRangeEnabled rather than Enforced alone, so it
        // can also depend on the switch above it.
        SliderRow(Loc.SrvOptCraftRange, ref y, 1, 100, s.FormatChestRange, s.GetChestRange,
            s.SetChestRange, s.ChestRangeEnabled,
            null, true);
        // Attaches a reason to the row just added, naming what must be on for the range slider
        // to unlock.
        Why(s.ChestRangeHint);
        SwitchRow(Loc.SrvOptBuild, ref y, s.GetBuildFromChests,
            s.SetBuildFromChests, enabled: () => Enforced());
        SliderRow(Loc.SrvOptBuildRange, ref y, 1, 100, s.FormatBuildRange, s.GetBuildRange,
            s.SetBuildRange, s.BuildRangeEnabled,
            null, true);
        Why(s.BuildRangeHint);
        SwitchRow(Loc.SrvOptStack, ref y, s.GetQuickStack,
            s.SetQuickStack, enabled: () => Enforced());
        SliderRow(Loc.SrvOptStackRange, ref y, 1, 100, s.FormatStackRange, s.GetStackRange,
            s.SetStackRange, s.StackRangeEnabled,
            null, true);
        Why(s.StackRangeHint);
        SwitchRow(Loc.SrvOptRecipes, ref y, s.GetShowAll,
            s.SetShowAll, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptArea, ref y, s.GetAreaPickup,
            s.SetAreaPickup, enabled: () => Enforced());
        // The area pickup range is limited to 1–10, while the chest, build and stack ranges go up
        // to 100.
        SliderRow(Loc.SrvOptAreaRange, ref y, 1, 10, s.FormatAreaRange, s.GetAreaRange,
            s.SetAreaRange, s.AreaRangeEnabled,
            null, true);
        Why(s.AreaRangeHint);
        // The quick and action slot sliders accept 0, so both bars can be set to no slots.
        SliderRow(Loc.SrvOptQuick, ref y, 0, 6, s.FormatQuickSlots, s.GetQuickSlots,
            s.SetQuickSlots, () => Enforced(), deferred: true);
        SliderRow(Loc.SrvOptAction, ref y, 0, 6, s.FormatActionSlots, s.GetActionSlots,
            s.SetActionSlots, () => Enforced(), deferred: true);
        SwitchRow(Loc.SrvOptKeys, ref y, s.GetKeySlots,
            s.SetKeySlots, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptWallet, ref y, s.GetWallet,
            s.SetWallet, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptCoinWeight, ref y, s.GetCoinWeight,
            s.SetCoinWeight, enabled: () => Enforced());

        // The info rules read and write through Bindings rather than ServerOptions.
        Head(Loc.SecSrvInfo, ref y);
        SwitchRow(Loc.SrvOptOre, ref y, s.GetOreDetect,
            s.SetOreDetect, enabled: () => Enforced());
        // The ore range runs from 10 to 60.
        SliderRow(Loc.SrvOptOreRange, ref y, 10, 60, b.FormatOreRange, b.GetOreRange,
            b.SetOreRange, b.OreRangeUsable,
            null, true);
        Why(b.OreRangeWhy);
        SwitchRow(Loc.SrvOptSmelterAuto, ref y, b.GetSmelterAuto,
            b.SetSmelterAuto, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptLiveMarks, ref y, b.GetLiveMarks,
            b.SetLiveMarks, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptCoords, ref y, b.GetCoordinates,
            b.SetCoordinates, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptHealthNumbers, ref y, b.GetHealthNumbers,
            b.SetHealthNumbers, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptChestPreview, ref y, b.GetChestPreview,
            b.SetChestPreview, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptHoverTimers, ref y, b.GetHoverTimers,
            b.SetHoverTimers, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptCompass, ref y, b.GetCompass,
            b.SetCompass, enabled: () => Enforced());
        SwitchRow(Loc.SrvOptClock, ref y, b.GetClock,
            b.SetClock, enabled: () => Enforced());

        // The recycling rules, unless a module carries its own.
        if (!Addons.RecycleOwnRules) ServerRecycle(ref y);

        Head(Loc.SecSrvRadar, ref y);
        // The options follow RadarOrder.
        SegRow(Loc.SrvOptRadar, ref y,
            new[] { Loc.SrvRadarOn, Loc.SrvRadarMap, Loc.SrvRadarOff },
            b.GetRadarIndex, b.SetRadarIndex, () => Enforced());
        // The radar range runs from 10 to 200.
        SliderRow(Loc.SrvOptRadarRange, ref y, 10, 200, b.FormatRadarRange, b.GetRadarRange,
            b.SetRadarRange,
            b.RadarRangeUsable, null, true);
        Why(b.RadarRangeWhy);
        // This switch needs enforcement and a radar mode other than off.
        SwitchRow(Loc.SrvOptRadarMonsters, ref y, b.GetRadarMonsters,
            b.SetRadarMonsters, enabled: b.RadarMonstersUsable);
        Why(b.RadarMonstersWhy);
        _defWhy = null;
    }

    // The server's recycling rules: the on/off, its rate and what it covers.
    void ServerRecycle(ref float y)
    {
        Head(Loc.SecSrvRecycle, ref y);
        // The recycling rows write straight to the Net.Policy config entries.
        SwitchRow(Loc.SrvOptRecycle, ref y, () => Net.Policy.CfgRecycle.Value,
            v => Net.Policy.CfgRecycle.Value = v, enabled: () => Enforced());
        // 0.35 is shown as "35%".
        static string pct(float v) => Mathf.RoundToInt(v * 100) + "%";
        // The setter snaps to 5% steps: 0.37 × 20 = 7.4, which rounds to 7, and 7 / 20 = 0.35.
        SliderRow(Loc.SrvOptRecycleRate, ref y, 0, 1, pct, () => Net.Policy.CfgRecycleRate.Value,
            v => Net.Policy.CfgRecycleRate.Value = Mathf.Round(v * 20) / 20f,
            () => Enforced() && Net.Policy.CfgRecycle.Value, deferred: true);
        // The reason names enforcement while it is off, and names the recycling switch once
        // enforcement is on.
        Why(() => !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptRecycle));
        // Like the rate slider, this switch needs both enforcement and recycling turned on.
        SwitchRow(Loc.SrvOptRecycleOwn, ref y, () => Net.Policy.CfgRecycleOwn.Value,
            v => Net.Policy.CfgRecycleOwn.Value = v, enabled: () => Enforced() && Net.Policy.CfgRecycle.Value);
        Why(() => !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptRecycle));
        SwitchRow(Loc.SrvOptRecycleUnknown, ref y, () => Net.Policy.CfgRecycleUnknown.Value,
            v => Net.Policy.CfgRecycleUnknown.Value = v, enabled: () => Enforced() && Net.Policy.CfgRecycle.Value);
        Why(() => !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptRecycle));
    }

    // -- Compendium: the official modules, in list order.
    void AddonsTab(ref float y)
    {
        _indent = 0;
        Intro(Loc.AddonsIntro, ref y);
        // _order is shared with the mods tab, so it is cleared before it is refilled.
        _order.Clear();
        // Only official addons are listed, and the index given to Card is the position in this
        // filtered list, not in Addons.All.
        for (var i = 0; i < Addons.All.Count; i++) if (Addons.All[i].Official) _order.Add(Addons.All[i]);
        for (var i = 0; i < _order.Count; i++) Card(_order[i], i, false, null, ref y);
    }

    // -- Third party: what is installed and supported first, then what is missing.
    void ModsTab(ref float y)
    {
        _indent = 0;
        Intro(Loc.ModsIntro, ref y);
        _order.Clear();
        // Installed ones first, then the rest; inside each group the list's own order.
        for (var pass = 0; pass < 2; pass++)
            for (var i = 0; i < Supported.All.Count; i++)
                if (Supported.All[i].Installed == (pass == 0)) _order.Add(Supported.All[i]);
        // The installed head is considered only for the first card. If nothing is installed, the
        // list starts with the missing head instead.
        var headed = false;
        for (var i = 0; i < _order.Count; i++)
        {
            var a = _order[i];
            if (!headed)
            {
                headed = true;
                if (a.Installed) Section("installed", Loc.ModsInstalled, null, ref y);
            }
            // Because installed entries come first, this condition is true only once: at the first
            // missing entry, whether that is index 0 or the entry right after the last installed
            // one.
            if (!a.Installed && (i == 0 || _order[i - 1].Installed))
                Section("missing", Loc.ModsMissing, Loc.ModsMissingNote, ref y);
            // Only installed mods ask ModRows for extra rows, and ModRows can still return null.
            Card(a, i, true, a.Installed ? ModRows(a) : null, ref y);
        }
        // Then the settings other mods registered through the API.
        ApiMods(ref y);
    }

    // The owners of the shown API settings: those with key entries, or those with other entries.
    void ApiGroups(bool keys)
    {
        // Each owner appears once, in the order of its first shown setting in ModSettings.All. An
        // owner with both key and other settings ends up in both groupings.
        _apiMods.Clear();
        foreach (var s in ModSettings.All)
            if (s.Shown && (s.Entry.SettingType == typeof(KeyboardShortcut)) == keys && !_apiMods.Contains(s.Owner))
                _apiMods.Add(s.Owner);
    }

    /// <summary>
    /// Gives each owner with shown key entries a section head keyed by the owner's name, followed
    /// by one key row per entry.
    /// </summary>
    void ApiKeys(ref float y)
    {
        ApiGroups(true);
        foreach (var owner in _apiMods)
        {
            // The section is drawn just before the owner's first key row, so it appears once per
            // owner.
            var first = false;
            foreach (var s in ModSettings.All)
                if (s.Owner == owner && s.Shown && s.Entry is ConfigEntry<KeyboardShortcut> e)
                {
                    if (!first) { first = true; Section("keys-api-" + owner, s.Mod, Loc.KeysModNote, ref y); }
                    KeyRow(s.Text, ref y, e, null, s.Hold);
                }
        }
    }

    void ApiMods(ref float y)
    {
        ApiGroups(false);
        // Nothing is drawn, not even the API heading, when no owner has a shown setting that is
        // not a key.
        if (_apiMods.Count == 0) return;
        Section("api-mods", Loc.ModsApi, Loc.ModsApiNote, ref y);
        foreach (var owner in _apiMods)
        {
            var first = false;
            foreach (var s in ModSettings.All)
                if (s.Owner == owner && s.Shown)
                {
                    var e = s.Entry;
                    var t = e.SettingType;
                    if (t == typeof(KeyboardShortcut)) continue;     // key entries are listed by ApiKeys
                    // Only bool, enum and range-limited entries get a row. An owner whose entries
                    // are all skipped here gets no head, because first stays false.
                    if (t != typeof(bool) && !t.IsEnum && Range(e) == null) continue;
                    if (!first) { first = true; Head(s.Mod, ref y); }
                    ApiRow(s, ref y);
                }
        }
    }

    // One requested entry, rendered in the right shape for its type.
    void ApiRow(ModSetting s, ref float y)
    {
        var e = s.Entry;
        var t = e.SettingType;
        // The value is read and written as a boxed bool through BoxedValue.
        if (t == typeof(bool))
        {
            SwitchRow(s.Text, ref y, () => (bool)e.BoxedValue, v => e.BoxedValue = v);
            return;
        }
        if (t.IsEnum)
        {
            // Enum.GetValues and Enum.GetNames list members in the same order, so index i refers
            // to the same member in both.
            var vals = Enum.GetValues(t);
            // The owner's own names when it supplied them and they match the entry's values in number;
            // otherwise the raw names
            string[] labels = null;
            // An exception from the owner's Options callback is swallowed, which leaves labels
            // null and falls back to the raw names.
            try { labels = s.Options?.Invoke(); } catch (Exception) { }
            if (labels == null || labels.Length != vals.Length) labels = Enum.GetNames(t);
            // The selected index is the position of the current boxed value among the members. It
            // is -1 when the value is not a defined member.
            SegRow(s.Text, ref y, labels, () => Array.IndexOf(vals, e.BoxedValue), i =>
                e.BoxedValue = vals.GetValue(i), null);
            return;
        }
        // The range is non-null here only because ApiMods passes on non-bool, non-enum entries
        // just when Range returned a value.
        var r = Range(e);
        // Convert.ToSingle accepts int, float or double bounds in their boxed form.
        var lo = Convert.ToSingle(r.MinValue);
        var hi = Convert.ToSingle(r.MaxValue);
        var whole = t == typeof(int);
        // Int entries show a rounded integer. Other types show no decimals when the span exceeds
        // 20 (12.7 on 0–50 shows "13") and up to two otherwise (0.456 on 0–1 shows "0.46").
        SliderRow(s.Text, ref y, lo, hi, v => whole ? Mathf.RoundToInt(v).ToString()
            : (hi - lo > 20 ? v.ToString("0") : v.ToString("0.##")),
            () => Convert.ToSingle(e.BoxedValue), v =>
                e.BoxedValue = whole ? Mathf.RoundToInt(v) : t == typeof(float) ? v : Convert.ChangeType(v, t),
            null, null, true);
    }

    // The entry's declared range, read without naming the generic type (its bounds come as objects);
    // null when the owner declared none.
    sealed class RangeBox { public object MinValue, MaxValue; }

    /// <summary>
    /// Reads the bounds by reflection: only a closed AcceptableValueRange&lt;T&gt; qualifies, and
    /// its MinValue and MaxValue properties are fetched by name. Any other kind of acceptable
    /// values yields null.
    /// </summary>
    static RangeBox Range(ConfigEntryBase e)
    {
        var v = e.Description?.AcceptableValues;
        if (v == null || !v.GetType().IsGenericType || v.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueRange<>))
            return null;
        var t = v.GetType();
        return new RangeBox { MinValue = t.GetProperty("MinValue").GetValue(v, null), MaxValue = t.GetProperty("MaxValue").GetValue(v, null) };
    }

    // The rows an installed, supported mod gets on its card; null when it has none or its support is off.
    Rows ModRows(Addons.Addon a) => a.Guid switch
    {
        "someauthor.mods.adventurebackpacks" when Backpacks.On => new Rows(BackpackRows),
        "com.bepis.bepinex.configurationmanager" when ModsView.CmPresent => new Rows(ConfigManagerRow),
        "Azumatt.AzuExtendedPlayerInventory" when Epi.On => new Rows(EpiRow),
        "chazman.RunicCrafting" when RunicCrafting.On => new Rows(RunicCraftingRows),
        "com.maxsch.valheim.vnei" when Vnei.On => new Rows(VneiRow),
        "potto007.OttoFuel" when OttoFuel.On => new Rows(OttoFuelRow),
        "chazman.RunicStorage" when RunicStorage.On => new Rows(RunicStorageRow),
        "com.frenvius.Valharvest" or "advize.PlantEverything" when PlantTimers.Any => new Rows(PlantTimersRow),
        "advize.PlantEasily" when PlantEasily.On => new Rows(PlantEasilyRow),
        "treextr.pathofvalheiman" when Pov.On => new Rows(PovRows),
        "RustyMods.Seasonality" or "shudnal.Seasons" when Seasons.On || Seasonality.On => new Rows(SeasonRow),
        "ishid4.mods.betterarchery" when Quiver.On => new Rows(BetterArcheryRows),
        "Azumatt.BowsBeforeHoes" when Bbh.On => new Rows(BowsBeforeHoesRows),
        "com.GrindstoneSkills" when Grindstone.On => new Rows(GrindstoneRow),
        "randyknapp.mods.epicloot" when EpicLoot.On => new Rows(EpicLootRows),
        "org.bepinex.plugins.jewelcrafting" when Jewels.On => new Rows(JewelcraftingRows),
        "M2Valheim.SkillsReworked" when Sr.On => new Rows(SkillsReworkedRows),
        "MidnightsFX.StarLevelSystem" when Sls.On => new Rows(StarLevelRow),
        "exampleauthor1.Magic_Supremacy" when MagicSupremacy.On => new Rows(MagicSupremacyRow),
        "Azumatt.Recycle_N_Reclaim" when Rnr.On && Rnr.Rate != null => new Rows(RecycleNReclaimRow),
        "org.lafchi.plugins.valheim_recycle" when Recycle.On && (Recycle.Share != null || Recycle.Equipped != null) => new Rows(ValheimRecycleRows),
        "kg.ValheimEnchantmentSystem" when Ves.On => new Rows(VesRows),
        _ => null,
    };
}
