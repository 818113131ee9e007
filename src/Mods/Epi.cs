using BepInEx.Bootstrap;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Hud;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// With [Mods] AzuEPI = true, AzuEPI's inventory patches are switched off and TalmeVik UI
    /// manages the inventory; its API, console commands and version check stay. With
    /// AzuEPI = false, AzuEPI manages the inventory and only its interface patches are
    /// switched off, this mod draws the inventory.
    ///
    /// The decision is made in FejdStartup.Start; a change while a world is loaded waits.
    /// </summary>
    public static class Epi
    {
        /// <summary>
        /// This is also the key looked up in Chainloader.PluginInfos and the owner id passed to
        /// ModHub when stripping patches.
        /// </summary>
        public const string Guid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>Restore group of AzuEPI's patches switched off while this mod manages the inventory.</summary>
        private const string Group = "AzuEPI";

        /// <summary>Restore group of AzuEPI's interface patches switched off while it manages the inventory.</summary>
        private const string GroupUi = "AzuEPI-ui";
        private static bool _stripped, _uiStripped, _pending, _told, _init;

        /// <summary>
        /// -1 means not yet resolved. Whether AzuEPI is loaded is checked once and then cached.
        /// </summary>
        private static int _state = -1;

        /// <summary>Items left where the grid cannot show them: migration is retried every two seconds, a notice shown once.</summary>
        public static int Stranded;
        private static float _retryAt;

        public static bool On
        {
            get
            {
                if (_state < 0)
                {
                    _state = Chainloader.PluginInfos.ContainsKey(Guid) ? 1 : 0;
                }
                return _state == 1;
            }
        }

        /// <summary>True only while EPI is managing the inventory.</summary>
        public static bool Owns => On && !_stripped;

        private static void Publish()
        {
            // Every state change ends here, so shared slot state and storage are resynced with the
            // current owner.
            CustomSlots.AzuManaged = Owns;
            CustomStore.Resync();
        }

        /// <summary>True while the AzuEPI setting is changed but the mod could not be switched (a world was loaded).</summary>
        public static bool Pending => _pending;

        public static void Init()
        {
            // Later FejdStartup.Start calls only apply a change that was deferred while a world
            // was loaded.
            if (_init)
            {
                Settle();
                return;
            }
            _init = true;
            // Without AzuEPI nothing is patched, and the setting handler is never attached.
            if (!On)
            {
                return;
            }
            Apply();
            Plugin.OverrideEpi.SettingChanged += delegate { Request(); };
        }

        private static void Request()
        {
            if (Player.m_localPlayer)
            {
                // With a world loaded the change is only recorded. Setting the value back to the
                // current state clears it again.
                _pending = Plugin.OverrideEpi.Value != _stripped;
                return;
            }
            Apply();
        }

        /// <summary>Applies the setting when it could not while a world was loaded.</summary>
        public static void Settle()
        {
            if (_pending && !Player.m_localPlayer)
            {
                Apply();
            }
        }

        private static void Apply()
        {
            _pending = false;
            bool own = Plugin.OverrideEpi.Value;
            // Nothing to do when the wanted side is already in place: stripped for own,
            // UI-stripped otherwise. Publish still runs so dependents see the state.
            if (own == _stripped && (own || _uiStripped))
            {
                Publish();
                return;
            }

            if (own)
            {
                // The UI group is restored first so the full strip below sees and records those
                // patches under Group instead.
                if (_uiStripped)
                {
                    ModHub.Restore(GroupUi);
                    _uiStripped = false;
                }

                int n = 0;
                // Patched methods are copied into a list first, because stripping changes the
                // patch state being enumerated.
                List<MethodBase> methods = new List<MethodBase>(Harmony.GetAllPatchedMethods());
                for (int i = 0; i < methods.Count; i++)
                {
                    n += ModHub.StripOwner(methods[i], Guid, Kept, Group);
                }
                n += StripShoulder(methods);

                _stripped = true;
                Publish();
                Plugin.Log.LogInfo("AzuEPI found: " + n + " of its inventory and interface patches are switched off, this mod manages the inventory ([Mods] AzuEPI = true). Its version check, console commands and the API other mods call keep working.");
                return;
            }
            if (_stripped)
            {
                ModHub.Restore(Group);
                // Resetting the backpack state allows StripShoulder and Tick's retries to work
                // again the next time this mod takes over.
                _shoulderOff = false;
                _shoulderTries = 0;
                _stripped = false;
            }

            int u = 0;
            List<MethodBase> all = new List<MethodBase>(Harmony.GetAllPatchedMethods());
            for (int i = 0; i < all.Count; i++)
            {
                u += ModHub.StripOwner(all[i], Guid, KeptDrive, GroupUi);
            }
            _uiStripped = true;
            Publish();
            Plugin.Log.LogInfo("AzuEPI manages the player inventory ([Mods] AzuEPI = false): its inventory logic, slots and API run, " + u + " of its interface patches are switched off, this mod draws the inventory.");
        }

        /// <summary>
        /// While this mod manages the inventory and a backpack slot exists, switches off
        /// AzuEPI's Adventure Backpacks patches that move the backpack out of its cell.
        /// </summary>
        public static void ShoulderCheck()
        {
            if (!_stripped || _shoulderOff || !Backpacks.Slot)
            {
                return;
            }
            int n = StripShoulder(new List<MethodBase>(Harmony.GetAllPatchedMethods()));
            if (n > 0)
            {
                Plugin.Log.LogInfo("AzuEPI: " + n + " of its Adventure Backpacks patches that move a backpack out of the shoulder are switched off, the backpack stays in this mod's backpack cell.");
            }
        }

        private static int StripShoulder(List<MethodBase> methods)
        {
            if (_shoulderOff || !Backpacks.Slot)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < methods.Count; i++)
            {
                n += ModHub.StripMethods(methods[i], Guid, ShoulderHeal, Group);
            }
            // The backpack strip is marked done only when something was removed. Otherwise
            // ShoulderCheck and Tick keep retrying, for example until AzuEPI's backpack patches
            // exist.
            _shoulderOff = n > 0;
            return n;
        }

        private static bool ShoulderHeal(MethodInfo m) =>
            m.DeclaringType != null
            && m.DeclaringType.FullName == "AzuEPI.Game.Compatibility.AdvBackpacks.AdvBackpacksCompat"
            && (m.Name == "EquipItem_Prefix" || m.Name == "SetupEquipment_Postfix");

        /// <summary>
        /// While EPI manages: true for patches that stay. Its quick-bar slot patches and the
        /// interface patches listed in DriveOff are switched off.
        /// </summary>
        private static bool KeptDrive(Type t)
        {
            string ns = t?.FullName;
            // Unlike Kept, this compares full type names, because DriveOff lists nested types as
            // "Outer+Inner". Types outside the AzuEPI prefix always stay.
            if (ns == null || !ns.StartsWith(Group, StringComparison.Ordinal))
            {
                return true;
            }
            // All quick-bar slot patches go off regardless of DriveOff.
            if (ns.StartsWith("AzuEPI.Game.Slots.QAB", StringComparison.Ordinal))
            {
                return false;
            }
            return Array.IndexOf(DriveOff, ns) < 0;
        }

        /// <summary>While this mod manages: every AzuEPI patch is switched off except those in the kept namespaces and types.</summary>
        private static bool Kept(Type t)
        {
            string ns = t?.Namespace;
            if (ns == null || !ns.StartsWith(Group, StringComparison.Ordinal))
            {
                return true;
            }
            Type owner = t;
            // A nested patch class is judged by its outermost type's name, so KeepTypes covers all
            // its inner classes.
            while (owner.DeclaringType != null)
            {
                owner = owner.DeclaringType;
            }
            if (Array.IndexOf(KeepTypes, owner.Name) >= 0)
            {
                return true;
            }
            for (int i = 0; i < Keep.Length; i++)
            {
                // This matches the namespace exactly or a child namespace. The "." stops a sibling
                // that merely shares the prefix from matching.
                if (ns == Keep[i] || ns.StartsWith(Keep[i] + ".", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads as (On &amp;&amp; _stripped) || PovGear.Ours.
        /// </summary>
        public static bool KeepItems => On && _stripped || PovGear.Ours;

        // AzuEPI's utilities, console commands, stats panel and Adventure Backpacks compatibility.
        private static readonly string[] Keep =
        {
            "AzuEPI.Core.Utilities",
            "AzuEPI.Game.CLI",
            "AzuEPI.Game.Panels.Stats",
            "AzuEPI.Game.Compatibility.AdvBackpacks",
        };

        private static readonly string[] KeepTypes =
        {
            "MaterialManUpdatePatch",
        };

        /// <summary>Switched off while AzuEPI manages: inventory presentation and input, by full type name (nested types with '+').</summary>
        private static readonly string[] DriveOff =
        {
            "AzuEPI.Core.Input.GamepadCompatibility+InventoryGrid_SetGamepadSelection_GamepadSupport",
            "AzuEPI.Core.Input.GamepadCompatibility+InventoryGrid_UpdateGamepad_GamepadSupport",
            "AzuEPI.Game.Favoriting.BorderRenderer",
            "AzuEPI.Game.Favoriting.InventoryGridButtonHandlingPatches",
            "AzuEPI.Game.Favoriting.TooltipRenderer",
            "AzuEPI.Game.Panels.Vanity.Vanity_OnShow",
            "AzuEPI.Game.Panels.Vanity_GamepadUpdate",
            "AzuEPI.Game.Panels.Vanity.IconPatches",
            "AzuEPI.Game.Patches.HudAwakePatch",
            "AzuEPI.Game.Patches.HudOnDestroyFillCachePatch",
            "AzuEPI.Game.Patches.HudUpdateActionProgressPatch",
            "AzuEPI.Game.Patches.InventoryGridQueuedFillPatch",
            "AzuEPI.Game.Patches.InventoryGuiOnDestroyQueuedFillPatch",
            "AzuEPI.Game.Patches.VanillaHotkeyBarFillPatch",
            "AzuEPI.Game.Patches.InventoryGuiPatches+InventoryGuiOnSelectedItemPatch",
            "AzuEPI.Game.Patches.InventoryGuiPatches+InventoryGuiShowPatch",
            "AzuEPI.Game.Patches.InventoryGuiPatches+ItemTooltipControllerFollowSelectionPatch",
            "AzuEPI.Game.Patches.InventoryGuiPatches+PlayerInventoryElementLifecycle",
            "AzuEPI.Game.Patches.InventoryGuiPatches+PlayerInventoryResetView",
            "AzuEPI.Game.Patches.InventoryGuiPatches+ReparentPlayerGridInventoryGuiAwakePatch",
            "AzuEPI.Game.Patches.InventoryGuiPatches+UpdateInventory_Patch",
            "AzuEPI.Game.PlayerPreview.HidePlayerPreviewAndPanels",
            "AzuEPI.Game.PlayerPreview.InitializePlayerPreviewInventoryGuiAwakePatch",
            "AzuEPI.Game.PlayerPreview.InventoryGuiHidePatch",
            "AzuEPI.Game.PlayerPreview.InventoryGuiOnDestroyPatch",
            "AzuEPI.Game.PlayerPreview.ShowPlayerPreviewInventoryGuiShowPatch",
            "AzuEPI.Game.PlayerPreview.PreviewInstantRefresh_EquipItem",
            "AzuEPI.Game.PlayerPreview.PreviewInstantRefresh_UnequipItem",
            "AzuEPI.Game.PlayerPreview.PreviewInstantRefresh_VisEquipmentPatch",
            "AzuEPI.Game.PlayerPreview.UpdatePlayerPreviewVisuals",
        };

        /// <summary>Retries the backpack patches for a while, then migrates stranded items and shows a notice once.</summary>
        public static void Tick(Player player)
        {
            // Up to 12 tries, five seconds apart, give the backpack patches about a minute to
            // appear after this mod takes over.
            if (!_shoulderOff && _stripped && _shoulderTries < 12 && Time.unscaledTime >= _shoulderAt)
            {
                _shoulderAt = Time.unscaledTime + 5f;
                _shoulderTries++;
                ShoulderCheck();
            }
            if (Stranded <= 0 || Time.unscaledTime < _retryAt)
            {
                return;
            }
            // The retry time is set before the readiness check, so an unready inventory is also
            // retried only every two seconds.
            _retryAt = Time.unscaledTime + 2f;
            Inventory inv = player.GetInventory();
            if (!Slots.Ready(inv))
            {
                return;
            }
            Slots.Migrate(inv, player);
            // The notice appears once per session, because _told is never reset here. Migration
            // keeps retrying while items remain stranded.
            if (Stranded > 0 && !_told)
            {
                _told = true;
                // Stranded fills the {0} placeholder of the chosen localized body.
                NoticeModal.Show(Loc.EpiStrandedTitle, string.Format(PovGear.Ours && !On ? Loc.PovStrandedBody : Loc.EpiStrandedBody, Stranded));
            }
        }
        private static float _shoulderAt;
        private static int _shoulderTries;
        private static bool _shoulderOff;
    }

    /// <summary>Compatibility probe for another inventory mod.</summary>
    public static class Foreign
    {
        public static bool Inventory => Eaqs.On;

        public static string Why => Loc.WhyEaqs;
    }

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class EpiStartPatch
    {
        /// <summary>
        /// Priority 800 runs this postfix ahead of postfixes with the default priority of 400, so
        /// the inventory owner is decided early in Start.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Postfix()
        {
            Epi.Init();
            PovGear.Init();
        }
    }
}
