/*
 * Holds a static catalog of supported mods. Each entry gives an identity, a display name, an
 * author, a description delegate and page links built from three site prefixes. Most entries are
 * identified by Guid, while the few without one carry a Match predicate that tests the plugin's
 * metadata name instead. Find looks an entry up by Guid. Some guids are public constants, so the
 * same string can be used both in the table and from other code.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace LanlaNia.Core;

/// <summary>The table of supported mods — one place to add or change an entry.</summary>
public static class Supported
{
    /// <summary>
    /// Prefix for each entry's Thunderstore field; the appended author/package paths end with a
    /// slash.
    /// </summary>
    private const string Ts = "https://thunderstore.io/c/valheim/p/";
    /// <summary>
    /// Prefix for the Nexus field; entries append only a numeric page id such as 92.
    /// </summary>
    private const string Nx = "https://www.nexusmods.com/valheim/mods/";
    /// <summary>
    /// Prefix for the Hexium field; the appended author/package paths have no trailing slash,
    /// unlike the Thunderstore ones.
    /// </summary>
    private const string Hx = "https://valheim.hexium.gg/mods/";

    /// <summary>
    /// These constants appear as Guid values in the table below, so changing one here changes that
    /// entry's identity too.
    /// </summary>
    public const string Cm = "com.bepis.bepinex.configurationmanager";
    public const string Backpacks = "someauthor.mods.adventurebackpacks";
    public const string Epi = "Azumatt.AzuExtendedPlayerInventory";
    public const string RunicCrafting = "chazman.RunicCrafting";
    public const string RunicStorage = "chazman.RunicStorage";
    public const string PlantEasily = "advize.PlantEasily";
    /// <summary>
    /// The entries for this guid and for Valharvest share one description, Loc.ModDescPlantTimers.
    /// </summary>
    public const string PlantEverything = "advize.PlantEverything";
    public const string Valharvest = "com.frenvius.Valharvest";
    public const string Pov = "treextr.pathofvalheiman";
    public const string Ves = "kg.ValheimEnchantmentSystem";

    /// <summary>
    /// 28 is only a starting capacity; the list holds more entries than that and grows as it is
    /// filled. Desc is a delegate, so the localized text is read each time it is called instead of
    /// being fixed when this static list is built. Link fields an entry doesn't set are left null.
    /// </summary>
    public static readonly List<Addons.Addon> All = new List<Addons.Addon>(28)
    {
        new Addons.Addon {Guid = Cm, Dll = "ConfigurationManager", Name = "Configuration Manager", Author = "Azumatt",
            Desc = () => Loc.ModDescCm,
            Thunderstore = Ts + "Azumatt/Official_BepInEx_ConfigurationManager/",
            Hexium = Hx + "Azumatt/Official_BepInEx_ConfigurationManager"},

        new Addons.Addon {Guid = Epi, Name = "AzuExtendedPlayerInventory", Author = "Azumatt",
            Desc = () => Loc.ModDescEpi,
            Thunderstore = Ts + "Azumatt/AzuExtendedPlayerInventory/",
            Hexium = Hx + "Azumatt/AzuExtendedPlayerInventory"},
        new Addons.Addon {Guid = "exampleauthor.mods.equipmentandquickslots", Name = "Equipment and Quick Slots", Author = "RandyKnapp",
            Desc = () => Loc.ModDescEaqs,
            Thunderstore = Ts + "RandyKnapp/EquipmentAndQuickSlots/", Nexus = Nx + "92"},
        new Addons.Addon {Guid = Backpacks, Name = "Adventure Backpacks", Author = "Vapok",
            Desc = () => Loc.ModDescBackpacks,
            Thunderstore = Ts + "Vapok/AdventureBackpacks/", Nexus = Nx + "2204"},

        new Addons.Addon {Guid = "ishid4.mods.betterarchery", Name = "BetterArchery", Author = "ishid4",
            Desc = () => Loc.ModDescArchery,
            Thunderstore = Ts + "ishid4/BetterArchery/", Nexus = Nx + "348"},
        new Addons.Addon {Guid = "Azumatt.BowsBeforeHoes", Name = "BowsBeforeHoes", Author = "Azumatt",
            Desc = () => Loc.ModDescBbh,
            Thunderstore = Ts + "Azumatt/BowsBeforeHoes/", Hexium = Hx + "Azumatt/BowsBeforeHoes"},

        new Addons.Addon {Guid = "randyknapp.mods.epicloot", Name = "Epic Loot", Author = "RandyKnapp",
            Desc = () => Loc.ModDescEpicLoot,
            Thunderstore = Ts + "RandyKnapp/EpicLoot/", Nexus = Nx + "387"},
        new Addons.Addon {Guid = "org.bepinex.plugins.jewelcrafting", Name = "Jewelcrafting", Author = "Smoothbrain",
            Desc = () => Loc.ModDescJewels,
            Thunderstore = Ts + "Smoothbrain/Jewelcrafting/", Hexium = Hx + "Smoothbrain/Jewelcrafting"},
        new Addons.Addon {Guid = Ves, Name = "Valheim Enchantment System", Author = "sighsorry",
            Desc = () => Loc.ModDescVes,
            Thunderstore = Ts + "sighsorry/Valheim_Enchantment_System/",
            Hexium = Hx + "sighsorry/Valheim_Enchantment_System"},
        new Addons.Addon {Guid = "balrond.astafaraios.Runeforging", Name = "Balrond Runeforging", Author = "Balrond",
            Desc = () => Loc.ModDescRuneforging,
            Thunderstore = Ts + "Balrond/balrond_runeforging/"},

        new Addons.Addon {Guid = "org.bepinex.plugins.passivepowers", Name = "Passive Powers", Author = "Smoothbrain",
            Desc = () => Loc.ModDescPassivePowers,
            Thunderstore = Ts + "Smoothbrain/PassivePowers/", Hexium = Hx + "Smoothbrain/PassivePowers"},
        new Addons.Addon {Guid = "exampleauthor1.Magic_Supremacy", Name = "Magic Supremacy", Author = "Dreanegade",
            Desc = () => Loc.ModDescMagic,
            Thunderstore = Ts + "Dreanegade/Magic_Supremacy/", Hexium = Hx + "Dreanegade/Magic_Supremacy"},
        new Addons.Addon {Guid = Pov, Name = "Path of Valheiman", Author = "treextr",
            Desc = () => Loc.ModDescPov,
            Thunderstore = Ts + "treextr/PathOfValheiman/", Nexus = Nx + "3665",
            Hexium = Hx + "treextr/PathOfValheiman"},
        new Addons.Addon {Guid = "Dreanegade.Artisan_Mastery", Name = "Artisan Mastery", Author = "Dreanegade",
            Desc = () => Loc.ModDescArtisan,
            Thunderstore = Ts + "Dreanegade/Artisan_Mastery/", Hexium = Hx + "Dreanegade/Artisan_Mastery"},

        new Addons.Addon {Guid = RunicCrafting, Name = "Runic Crafting", Author = "Chazman",
            Desc = () => Loc.ModDescRunicCrafting,
            Thunderstore = Ts + "Chazman/RunicCrafting/"},
        new Addons.Addon {Guid = "com.maxsch.valheim.vnei", Name = "VNEI", Author = "MSchmoecker",
            Desc = () => Loc.ModDescVnei,
            Thunderstore = Ts + "MSchmoecker/VNEI/"},

        new Addons.Addon {Guid = "potto007.OttoFuel", Name = "OttoFuel", Author = "potto007",
            Desc = () => Loc.ModDescOttoFuel,
            Thunderstore = Ts + "potto007/OttoFuel/", Hexium = Hx + "potto007/OttoFuel"},
        new Addons.Addon {Guid = RunicStorage, Name = "Runic Storage", Author = "Chazman",
            Desc = () => Loc.ModDescRunicStorage,
            Thunderstore = Ts + "Chazman/RunicStorage/"},
        new Addons.Addon {Guid = "goldenrevolver.quick_stack_store", Dll = "QuickStackStore", Name = "Quick Stack Store", Author = "Goldenrevolver",
            Desc = () => Loc.ModDescQss,
            Thunderstore = Ts + "Goldenrevolver/Quick_Stack_Store_Sort_Trash_Restock/", Nexus = Nx + "2094"},
        new Addons.Addon {Guid = "Azumatt.AzuCraftyBoxes", Name = "AzuCraftyBoxes", Author = "Azumatt",
            Desc = () => Loc.ModDescCraftyBoxes,
            Thunderstore = Ts + "Azumatt/AzuCraftyBoxes/", Hexium = Hx + "Azumatt/AzuCraftyBoxes"},
        new Addons.Addon {Guid = "Azumatt.AzuAutoStore", Dll = "AzuAutoStore", Name = "AzuAutoStore", Author = "Azumatt",
            Desc = () => Loc.ModDescAutoStore,
            Thunderstore = Ts + "Azumatt/AzuAutoStore/", Hexium = Hx + "Azumatt/AzuAutoStore"},
        new Addons.Addon {Guid = "com.exampleauthor2.valheim.MultiUserChest", Name = "MultiUserChest", Author = "MSchmoecker",
            Desc = () => Loc.ModDescMuc,
            Thunderstore = Ts + "MSchmoecker/MultiUserChest/", Nexus = Nx + "1766",
            Hexium = Hx + "MSchmoecker/MultiUserChest"},

        new Addons.Addon {Guid = "com.exampleauthor.inputtweaks", Name = "InputTweaks", Author = "Riintouge",
            Desc = () => Loc.ModDescInputTweaks,
            Thunderstore = Ts + "Riintouge/InputTweaks/"},
        new Addons.Addon {Guid = PlantEasily, Name = "PlantEasily", Author = "Advize",
            Desc = () => Loc.ModDescPlantEasily,
            Thunderstore = Ts + "Advize/PlantEasily/", Nexus = Nx + "2350"},
        new Addons.Addon {Guid = PlantEverything, Name = "Plant Everything", Author = "Advize",
            Desc = () => Loc.ModDescPlantTimers,
            Thunderstore = Ts + "Advize/PlantEverything/", Nexus = Nx + "1042"},
        new Addons.Addon {Guid = Valharvest, Name = "Valharvest", Author = "Frenvius",
            Desc = () => Loc.ModDescPlantTimers,
            Thunderstore = Ts + "Frenvius/Valharvest/", Nexus = Nx + "1600"},
        new Addons.Addon {Guid = "Azumatt.Recycle_N_Reclaim", Name = "Recycle N Reclaim", Author = "Azumatt",
            Desc = () => Loc.ModDescRnr,
            Thunderstore = Ts + "Azumatt/Recycle_N_Reclaim/", Hexium = Hx + "Azumatt/Recycle_N_Reclaim"},
        new Addons.Addon {Guid = "org.lafchi.plugins.valheim_recycle", Name = "Valheim Recycle", Author = "Lafchi",
            Desc = () => Loc.ModDescRecycle,
            Nexus = Nx + "425"},

        new Addons.Addon {Guid = "sighsorry.RepairRequiresMaterials", Name = "RepairRequiresMaterials", Author = "sighsorry",
            Desc = () => Loc.ModDescRepair,
            Thunderstore = Ts + "sighsorry/RepairRequiresMaterials/",
            Hexium = Hx + "sighsorry/RepairRequiresMaterials"},

        new Addons.Addon {Dll = "MoreUpgrades", Name = "MoreUpgrades", Author = "Desires",
            Match = p => Addons.Has(p.Metadata.Name, "MoreUpgrades"),
            Desc = () => Loc.ModDescMoreUpgrades,
            Thunderstore = Ts + "Desires/MoreUpgrades/"},

        new Addons.Addon {Guid = "com.taeguk.BiomeLords", Name = "BiomeLords", Author = "TaegukGaming",
            Desc = () => Loc.ModDescBiomeLords,
            Thunderstore = Ts + "TaegukGaming/BiomeLords/", Hexium = Hx + "TaegukGaming/BiomeLords"},
        new Addons.Addon {Dll = "EliteCreaturesReborn", Name = "Elite Creatures Reborn", Author = "MilkyTeam",
            Match = p => Addons.Has(p.Metadata.Name, "EliteCreatures"),
            Desc = () => Loc.ModDescElite,
            Thunderstore = Ts + "MilkyTeam/EliteCreaturesReborn/"},
        new Addons.Addon {Guid = "MidnightsFX.StarLevelSystem", Name = "Star Level System", Author = "MidnightMods",
            Desc = () => Loc.ModDescSls,
            Thunderstore = Ts + "MidnightMods/StarLevelSystem/"},
        new Addons.Addon {Guid = "M2Valheim.SkillsReworked", Name = "SkillsReworked", Author = "M2Valheim",
            Desc = () => Loc.ModDescSr,
            Thunderstore = Ts + "M2Valheim/SkillsReworked/"},

        new Addons.Addon {Dll = "OdinHorse", Name = "OdinHorse", Author = "OdinPlus",
            Match = p => Addons.Has(p.Metadata.Name, "OdinHorse"),
            Desc = () => Loc.ModDescHorse,
            Thunderstore = Ts + "OdinPlus/OdinHorse/", Hexium = Hx + "OdinPlus/OdinHorse"},
        new Addons.Addon {Guid = "shudnal.Seasons", Name = "Seasons", Author = "shudnal",
            Desc = () => Loc.ModDescSeasons,
            Thunderstore = Ts + "shudnal/Seasons/", Hexium = Hx + "shudnal/Seasons"},
        new Addons.Addon {Guid = "RustyMods.Seasonality", Name = "Seasonality", Author = "RustyMods",
            Desc = () => Loc.ModDescSeasonality,
            Thunderstore = Ts + "RustyMods/Seasonality/", Hexium = Hx + "RustyMods/Seasonality"},
        new Addons.Addon {Dll = "LongshipUpgrades", Name = "Longship Upgrades", Author = "shudnal",
            Match = p => Addons.Has(p.Metadata.Name, "Longship Upgrades"),
            Desc = () => Loc.ModDescLongship,
            Thunderstore = Ts + "shudnal/LongshipUpgrades/",
            Nexus = Nx + "2885", Hexium = Hx + "shudnal/LongshipUpgrades"},
    };

    /// <summary>
    /// Linear scan that returns the first entry whose Guid equals the argument, or null when none
    /// does. Entries identified by Match leave Guid null, so no non-null string finds them, and
    /// Find(null) returns the first of them instead of null.
    /// </summary>
    public static Addons.Addon Find(string guid)
    {
        // String == is an ordinal, case-sensitive comparison, so a guid that differs only in
        // letter case is not found.
        for (int i = 0; i < All.Count; i++) if (All[i].Guid == guid) return All[i];
        return null;
    }
}
