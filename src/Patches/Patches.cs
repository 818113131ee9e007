/*
 * Hooks the game's Hud, store, chat, message, damage-text, minimap, camera, inventory, player and
 * humanoid classes with Harmony, so the mod's own HUD, ping markers and slot layout run beside the
 * game's code or in place of it. Prefixes that return false skip the game's method while
 * Plugin.Active or the matching Prefs section is on. Postfixes hand the game instance on to
 * HudRoot, StoreView, ChatSkin, Pov and Slots. Static fields carry state between calls: the frame
 * of an inventory key press, the last row, quick and pouch keys seen, and an equip transaction
 * that UnequipItem fills and EquipItem consumes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.Patches
{
    /// <summary>
    /// Lifecycle postfixes drive HudRoot. Prefixes return false to skip the game's bar updates
    /// while the matching Prefs section is active. Flash postfixes mirror each game flash onto the
    /// mod's HUD.
    /// </summary>
    [HarmonyPatch(typeof(global::Hud))]
    public static class HudPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        static void Awake(global::Hud __instance)
        {
            // Runs after the game's Awake, so the Hud's fields are already assigned when
            // HudRoot.Build reads them.
            HudRoot.Build(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        static void OnDestroy()
        {
            HudRoot.Destroy();
        }

        [HarmonyPostfix]
        [HarmonyPatch("TryShowBuildPieceAuthorInfo")]
        static void BuildAuthor(global::Hud __instance)
        {
            BuilderView.Feed(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void Update()
        {
            HudRoot.Tick();
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateHealth")]
        static bool UpdateHealth()
        {
            // Harmony skips the original when a prefix returns false, so the game's health update
            // runs only while Prefs.Vitals is inactive.
            return !Prefs.Vitals.Active;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateFood")]
        static bool UpdateFood()
        {
            return !Prefs.Vitals.Active;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateStamina")]
        static bool UpdateStamina()
        {
            // Stamina and eitr share the Prefs.Stamina switch, unlike health and food, which
            // follow Prefs.Vitals.
            return !Prefs.Stamina.Active;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateEitr")]
        static bool UpdateEitr()
        {
            return !Prefs.Stamina.Active;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateActionProgress")]
        static bool UpdateActionProgress(global::Hud __instance)
        {
            // Falls back to the game's action bar when the plugin is off or HudRoot.StaminaOn is
            // false.
            if (!Plugin.Active || !HudRoot.StaminaOn) return true;
            // Testing activeSelf first avoids calling SetActive every frame once the root is
            // already hidden.
            if (__instance.m_actionBarRoot.activeSelf) __instance.m_actionBarRoot.SetActive(false);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateGuardianPower")]
        static bool UpdateGuardianPower()
        {
            return !Prefs.Vitals.Active;
        }

        [HarmonyPostfix]
        [HarmonyPatch("UpdateGuardianPower")]
        static void HideGuardianPower(global::Hud __instance)
        {
            // Harmony postfixes run even when the prefix skipped the original, so this still fires
            // with Vitals active and keeps m_gpRoot hidden. The null check covers a Hud without
            // that root.
            if (!Prefs.Vitals.Active) return;
            if (__instance.m_gpRoot && __instance.m_gpRoot.gameObject.activeSelf) __instance.m_gpRoot.gameObject.SetActive(false);
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateStatusEffects")]
        static bool UpdateStatusEffects()
        {
            return !Prefs.Status.Active;
        }

        [HarmonyPrefix]
        [HarmonyPatch("SetupPieceInfo")]
        static bool SetupPieceInfo(global::Hud __instance)
        {
            // With Build active, the description is emptied and the game's piece info setup is
            // skipped. The text is written only when it is non-empty, so repeat calls change
            // nothing.
            if (!Prefs.Build.Active) return true;
            TMP_Text text = __instance.m_pieceDescription;
            if (text && text.text.Length != 0) text.text = "";
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch("StaminaBarEmptyFlash")]
        static void StaminaBarEmptyFlash()
        {
            // The game's own flash still runs; the mod's HUD gets the same flash only while
            // Plugin.Active.
            if (Plugin.Active) HudRoot.FlashStamina();
        }

        [HarmonyPostfix]
        [HarmonyPatch("EitrBarEmptyFlash")]
        static void EitrBarEmptyFlash()
        {
            if (Plugin.Active) HudRoot.FlashEitr();
        }

        [HarmonyPostfix]
        [HarmonyPatch("StaminaBarUppgradeFlash")]
        static void StaminaBarUppgradeFlash()
        {
            if (Plugin.Active) HudRoot.UpgradeStamina();
        }

        [HarmonyPostfix]
        [HarmonyPatch("EitrBarUppgradeFlash")]
        static void EitrBarUppgradeFlash()
        {
            if (Plugin.Active) HudRoot.UpgradeEitr();
        }

        [HarmonyPostfix]
        [HarmonyPatch("AdrenalineBarFlash")]
        static void AdrenalineBarFlash()
        {
            if (Plugin.Active) HudRoot.FlashAdrenaline();
        }

        [HarmonyPostfix]
        [HarmonyPatch("FlashHealthBar")]
        static void FlashHealthBar()
        {
            if (Plugin.Active) HudRoot.FlashHealth();
        }

        [HarmonyPostfix]
        [HarmonyPatch("StaggerBarFlash")]
        static void StaggerBarFlash()
        {
            if (Plugin.Active) HudRoot.FlashStagger();
        }
    }

    [HarmonyPatch(typeof(StoreGui))]
    public static class StorePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void Update(StoreGui __instance)
        {
            // An open StoreView keeps ticking after the plugin is switched off, so it can finish,
            // but nothing ticks until Fonts.Ready.
            if (Fonts.Ready && (Plugin.Active || StoreView.Open))
                StoreView.Tick(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        static void OnDestroy(StoreGui __instance)
        {
            // Called whatever Plugin.Active is, so StoreView can drop its hold on the destroyed
            // instance.
            StoreView.Destroyed(__instance);
        }
    }

    [HarmonyPatch(typeof(Chat))]
    public static class PingPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("AddInworldText")]
        static void AddInworldTextPre(Talker.Type type, string text, out string __state)
        {
            // Harmony passes __state from this prefix to the postfix of the same call. Only ping
            // texts are kept; every other type stores null.
            __state = type == Talker.Type.Ping ? text : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch("AddInworldText")]
        static void AddInworldText(Chat __instance, long senderID, Talker.Type type, string __state)
        {
            // After the game has added the text, the sender's world text is looked up by
            // m_talkerID.
            if (!Plugin.Active || type != Talker.Type.Ping) return;
            var texts = __instance.WorldTexts;
            for (int i = 0; i < texts.Count; i++)
            {
                if (texts[i].m_talkerID != senderID) continue;
                // PingMarker.Attach may return nothing, in which case the text is left as the game
                // made it.
                var marker = PingMarker.Attach(texts[i]);
                if (marker)
                {
                    // A text starting with "SNO|" hands the rest to SetOre; for example "SNO|x"
                    // gives "x".
                    if (__state != null && __state.StartsWith("SNO|", StringComparison.Ordinal))
                        marker.SetOre(__state.Substring("SNO|".Length));
                    else
                    {
                        // Otherwise the text goes to WorldPing.Parse. When Parse returns false,
                        // the marker is cleared to ZDOID.None with a null kind.
                        if (WorldPing.Parse(__state, out ZDOID zdo, out string kind))
                            marker.SetTarget(zdo, kind);
                        else
                            marker.SetTarget(ZDOID.None, null);
                    }
                }
                // Stops at the first text from that sender, so one call marks at most one text
                // even if the sender has several.
                return;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void ChatUpdate(Chat __instance)
        {
            ChatSkin.Tick(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateWorldTexts")]
        static void UpdateWorldTextsPre(Chat __instance, float dt)
        {
            if (!Plugin.Active) return;
            float ttl = Plugin.PingTime.Value;
            float vanillaTtl = __instance.m_worldTextTTL;
            // k is the share of each dt taken back off m_timer. With vanillaTtl 4 and ttl 10, k =
            // 1 - 4/10 = 0.6, leaving 0.4·dt net if the game then adds dt, so 4 timer seconds take
            // 10 real seconds. Unless ttl exceeds vanillaTtl by more than 0.01, k is 0 and the
            // timer is untouched; the same check keeps ttl positive before the division.
            float k = ttl > vanillaTtl + 0.01f ? 1f - vanillaTtl / ttl : 0f;
            var texts = __instance.WorldTexts;
            for (int i = 0; i < texts.Count; i++)
            {
                var wt = texts[i];
                if (wt.m_type != Talker.Type.Ping) continue;
                wt.m_timer -= dt * k;
                // Pings also sink by 0.15 world units per second while they live.
                wt.m_position.y -= dt * 0.15f;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("UpdateWorldTexts")]
        static void UpdateWorldTexts(Chat __instance)
        {
            if (!Plugin.Active) return;
            var texts = __instance.WorldTexts;
            for (int i = 0; i < texts.Count; i++)
            {
                var wt = texts[i];
                if (wt.m_type != Talker.Type.Ping) continue;
                // Pings without a gui object are skipped, since there is nothing to carry a
                // PingMarker.
                if (!wt.m_gui) continue;
                var marker = wt.m_gui.GetComponent<PingMarker>();
                if (marker) marker.Place();
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "UpdateChat")]
    public static class ChatColorPatch
    {
        static void Postfix(Terminal __instance)
        {
            // Runs after every Terminal.UpdateChat, with no Plugin.Active check here.
            ChatSkin.Recolor(__instance);
        }
    }

    [HarmonyPatch(typeof(MessageHud))]
    public static class MessageHudPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("UpdateUnlockMsg")]
        static bool UpdateUnlockMsg()
        {
            // The game's unlock message is skipped only when all three hold: the plugin is active,
            // HudRoot.Messages exists and the Notices bridge is enabled.
            return !Plugin.Active || HudRoot.Messages == null || !TalmeVik.API.Notices.BridgeEnabled;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateBiomeFound")]
        static bool UpdateBiomeFound()
        {
            return !Plugin.Active || HudRoot.Messages == null || !TalmeVik.API.Notices.BridgeEnabled;
        }
    }

    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    public static class DamageTextPatch
    {
        static void Postfix(DamageText __instance)
        {
            // Damage text is styled only once HudRoot is built.
            if (!Plugin.Active || !HudRoot.Built) return;
            var tr = __instance.transform;
            int n = tr.childCount;
            // Returning on zero children keeps GetChild from getting index -1.
            if (n == 0) return;
            // The last child of the DamageText transform is taken as the text this call just
            // added.
            var text = tr.GetChild(n - 1).GetComponent<TMP_Text>();
            if (text) DamageStyle.Apply(text);
        }
    }

    [HarmonyPatch(typeof(Minimap), "Start")]
    public static class MinimapStartPatch
    {
        static void Postfix(Minimap __instance)
        {
            // Runs after the game's Start, so the minimap is set up before HudRoot takes it over.
            HudRoot.AdoptMinimap(__instance);
        }
    }

    /// <summary>
    /// Priority.Last makes this run after other Hud.Update postfixes, so the positions it writes
    /// are the last ones set this frame.
    /// </summary>
    [HarmonyPatch(typeof(global::Hud), "Update")]
    public static class PovStripPatch
    {
        /// <summary>
        /// The strip transform is cached with the Hud it was found under. A new Hud instance or a
        /// destroyed strip triggers a fresh Find.
        /// </summary>
        static Transform _strip;
        static global::Hud _hud;

        [HarmonyPriority(Priority.Last)]
        static void Postfix(global::Hud __instance)
        {
            if (!Pov.On) return;
            Pov.Warm();
            // Its talents can turn this mod's chest crafting on or off, and its own checks follow.
            if (Pov.Progression && Stock.CraftOn != Pov.CraftHeldNow) Pov.Sync();
            PovTrinkets.Ensure();
            PovLootTab.Ensure();
            // When the plugin is off or the HUD isn't built, the fade is 1, meaning full
            // visibility.
            Pov.FadeHud(Plugin.Active && HudRoot.Built ? HudRoot.Fade : 1f);
            // Tasks fade to 0 while HudRoot.MapCovers is set, and otherwise follow the HUD fade.
            Pov.FadeTasks(__instance, Plugin.Active && HudRoot.Built
                ? (HudRoot.MapCovers ? 0f : HudRoot.Fade) : 1f);
            if (Plugin.Active) Pov.Place(HudRoot.MinimapRect);
            // The `is var colP` pattern always matches; it only binds the transformed point inside
            // the condition. The point sits 32 units right of and colH units below the column
            // transform's origin, in that transform's local space.
            if (Plugin.Active && HudRoot.LeftColumnEnd(out RectTransform colT, out float colH) &&
                colT.TransformPoint(new Vector3(32f, -colH, 0f)) is var colP)
                Pov.PlaceTasks(__instance, colP);
            if (!HudRoot.StaminaOn || !__instance.m_rootObject) return;
            if (!ReferenceEquals(_hud, __instance) || !_strip)
            {
                _hud = __instance;
                _strip = __instance.m_rootObject.transform.Find("PT_BuffStrip");
                if (!_strip) return;
            }
            // Pov.StripFree leaves the strip where it is; otherwise it is pinned each frame above
            // the stamina bar.
            if (!_strip.gameObject.activeSelf || Pov.StripFree) return;
            var rt = (RectTransform)_strip;
            rt.position = HudRoot.StaminaTop;
            // Moves the strip 12 units up in anchored space after snapping it to
            // HudRoot.StaminaTop.
            rt.anchoredPosition += new Vector2(0f, 12f);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class ShipPlacePatch
    {
        static void Postfix()
        {
            // Runs after the camera's LateUpdate, so ship placement uses this frame's camera pose.
            HudRoot.PlaceShip();
        }
    }

    [HarmonyPatch(typeof(InventoryGui))]
    public static class StoreTabPatch
    {
        /// <summary>
        /// Holds the frame of the last inventory key press, or -1 when none is pending.
        /// </summary>
        static int _frame = -1;

        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        static void UpdatePre()
        {
            // As a prefix on Update, this records the press before any Show that the same frame's
            // update triggers.
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
                _frame = Time.frameCount;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Show", new[] { typeof(Container), typeof(int) })]
        static bool ShowPre()
        {
            // The inventory only counts as opened by the key if Show is called in the same frame
            // as the press.
            if (!Plugin.Active || _frame != Time.frameCount) return true;
            if (!StoreGui.IsVisible()) return true;
            // Resetting to -1 means only one Show per press is swallowed. The key closes the open
            // store instead of opening the inventory.
            _frame = -1;
            StoreGui.instance.Hide();
            return false;
        }
    }

    [HarmonyPatch(typeof(Player))]
    public static class PlayerSlotPatches
    {
        /// <summary>
        /// -1 marks that no pouch layout has been seen yet, so the first value is only recorded,
        /// not migrated.
        /// </summary>
        static int _pouch = -1;
        static int _quick;

        /// <summary>
        /// Built once so the non-public TakeInput can be called each frame. Calls pass through the
        /// patched method, so TakeInputPost's typing check applies here as well.
        /// </summary>
        static readonly System.Func<Player, bool> TakeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// The last Slots.RowKey that was applied. -1 forces a rearrange on the next ready Update.
        /// </summary>
        static int _rowKey = -1;

        [HarmonyPrefix]
        [HarmonyPatch("SetInventorySize")]
        [HarmonyPriority(Priority.VeryHigh)]
        static bool SetInventorySize(Player __instance, int rows)
        {
            // With Slots.Bypass set, the game's own SetInventorySize runs instead.
            if (Slots.Bypass) return true;
            rows = Mathf.Clamp(rows, 0, 9);
            Quiver.Refresh();
            // Height is the main rows plus 5 plus Slots.Tail. For example, WantedMain 4 with Tail
            // 2 gives 11 rows.
            int total = Slots.WantedMain(rows, Pov.Rows(__instance)) + 5 + Slots.Tail;
            Slots.Resize(__instance, total);
            // The clamped row count the game asked for is kept under "invrows", apart from the
            // larger real height.
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            if (InventoryGui.instance) InventoryGui.instance.SetInventorySize(total);
            __instance.DropInvalidItems();
            Quiver.AfterResize(total);
            // Skips the game's method, since the resize has already been done here.
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("EquipInventoryItems")]
        static void LoadCustomSlots(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer)) CustomStore.Load(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("EquipInventoryItems")]
        static void EquipInventoryItems(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            if (Slots.Bypass)
            {
                // Under Bypass, the "talmevik.vmap" entry and the PovGear flag are cleared, and
                // the game's layout is left as it is.
                __instance.m_customData.Remove("talmevik.vmap");
                PovGear.Unflag(__instance);
                return;
            }
            SaveCompat.Restore(__instance);
            Inventory inv = __instance.GetInventory();
            Quiver.Refresh();
            int want = Slots.WantedMain(Slots.VanillaRows(__instance), Pov.Rows(__instance)) + 5 + Slots.Tail;
            // Resizes only when the height differs from the wanted one, so loading an already
            // matching inventory touches nothing.
            if (inv.GetHeight() != want)
            {
                Slots.Resize(__instance, want);
                Quiver.AfterResize(want);
            }
            Slots.Load(__instance);
            // Recording RowKey now stops the next Update from rearranging a second time.
            _rowKey = Slots.RowKey;
            // Pouch is restored before Rearrange and collected after it.
            Pouch.Restore(__instance);
            Slots.Rearrange(inv, __instance);
            Pouch.Collect(inv);
        }

        [HarmonyPrefix]
        [HarmonyPatch("Save")]
        static void SavePre(Player __instance)
        {
            // CustomStore.BeforeSave runs even under Bypass; Pouch and SaveCompat do not.
            if (ReferenceEquals(__instance, Player.m_localPlayer)) CustomStore.BeforeSave(__instance);
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || Slots.Bypass) return;
            Pouch.BeforeSave(__instance);
            SaveCompat.BeforeSave(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Save")]
        static void SavePost()
        {
            // Runs for every Save, including bypassed and non-local ones.
            Pouch.AfterSave();
            SaveCompat.AfterSave();
        }

        [HarmonyFinalizer]
        [HarmonyPatch("Save")]
        static Exception SaveFinal(Exception __exception)
        {
            // A finalizer runs whether Save throws or not. Returning __exception rethrows it
            // unchanged, so on a normal save SaveCompat.AfterSave runs twice, here and in the
            // postfix.
            SaveCompat.AfterSave();
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch("UseHotbarItem")]
        static bool UseHotbarItem(Player __instance, int index)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer))
                return true;
            if (!Plugin.Active || Foreign.Inventory)
                return true;
            // The index becomes a digit key: index 3 gives '3', which is KeyCode.Alpha3.
            var key = (KeyCode)('0' + index);
            for (int i = 0; i < Slots.ActionCount; i++)
            {
                KeyboardShortcut sc = Plugin.ActionKeys[i].Value;
                // If an action slot bound to that digit was pressed, the game's hotbar use is
                // skipped so only the action slot fires.
                if (sc.MainKey == key && Plugin.Pressed(sc))
                    return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetLocalPlayer")]
        static void SetLocalPlayer(Player __instance)
        {
            // A new character is never loaded from a save: its slot store is made here.
            CustomStore.Forget();
            // Bypass or a chosen PovGear keeps the game's inventory unchanged.
            if (Slots.Bypass || PovGear.Chosen) return;
            Inventory inv = __instance.GetInventory();
            Quiver.Refresh();
            Slots.Forget();
            // The height is only ever raised here, to at least 9 + Slots.Tail, and never lowered.
            int want = 9 + Slots.Tail;
            if (inv.GetHeight() < want) { inv.SetHeight(want); Quiver.AfterResize(want); }
            Slots.Load(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("TakeInput")]
        static void TakeInputPost(ref bool __result)
        {
            // While any typing field is active, Player is told it may not take input.
            if (__result && TypingPatches.Any) __result = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void Update(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            bool invOff = !Prefs.Inventory.Active && !Foreign.Inventory && !HotReload.Retiring;
            // Acts only when the off state changes, not on every frame.
            if (invOff != _invOff)
            {
                _invOff = invOff;
                if (invOff)
                {
                    Slots.GoVanilla(__instance);
                    __instance.m_customData.Remove("talmevik.vmap");
                }
                else { Slots.Apply(__instance); Slots.ComeBack(__instance); _rowKey = -1; }
            }
            Net.Policy.Tick();
            Net.PolicyNotice.Check();
            Slots.TickApply(__instance);
            // PromoteLater is set by UnequipItem and handled here, one frame later, unless
            // Slots.Suspend is set.
            if (Slots.PromoteLater && !Slots.Suspend)
            {
                Slots.PromoteLater = false;
                var more = Pov.On ? Pov.Promote(__instance) : null;
                if (more != null && Slots.Ready(__instance.GetInventory()))
                    Slots.Relocate(__instance.GetInventory(), more);
                Slots.Settle(__instance.GetInventory());
            }
            Epi.Tick(__instance);
            if (PovGear.Owns) AzuModel.Tick(__instance);
            int key = Slots.RowKey;
            if (key != _rowKey && Slots.Ready(__instance.GetInventory()))
            {
                _rowKey = key;
                Slots.Unwear(__instance.GetInventory(), __instance);
                Slots.Rearrange(__instance.GetInventory(), __instance);
            }
            int quick = Slots.QuickCount;
            if (quick != _quick && Slots.Ready(__instance.GetInventory()))
            {
                // Items are migrated only when the quick count shrinks from a positive value;
                // growth just records the new count.
                if (_quick > 0 && quick < _quick) Slots.Migrate(__instance.GetInventory(), __instance);
                _quick = quick;
            }
            // Packs three settings into one int, for example 4 actions, 2 key slots and a wallet
            // give 4 + 32 + 64 = 100. Each combination stays distinct while ActionCount is under
            // 16 and KeyCount under 4.
            int pouch = Slots.ActionCount + Slots.KeyCount * 16 + (Slots.WalletOn ? 64 : 0);
            if (pouch != _pouch && Slots.Ready(__instance.GetInventory()))
            {
                if (_pouch >= 0) { Slots.Migrate(__instance.GetInventory(), __instance); Pouch.Collect(__instance.GetInventory()); }
                _pouch = pouch;
            }
            // Everything above runs even with the plugin inactive, so layout changes still settle.
            if (!Plugin.Active) return;
            // Perf.Begin and Perf.End bracket the per-frame slot work under index 4.
            long z = Perf.Begin();
            Quiver.TickAmmo(__instance);
            Quiver.TickSpill(__instance);
            // Slot keys are read only when the player takes input and the craft view isn't typing.
            if (TakeInput(__instance) && !CraftView.Typing)
            {
                if (Plugin.Pressed(Plugin.ToggleQuickSlots.Value))
                    Plugin.HudQuickSlots.Value = !Plugin.HudQuickSlots.Value;
                // With PovGear.Owns, the quick keys are ignored.
                int qn = PovGear.Owns ? 0 : Slots.QuickCount;
                for (int i = 0; i < qn; i++)
                    if (Plugin.Pressed(Plugin.QuickKeys[i].Value))
                        Slots.UseQuick(__instance, i);
                int an = Slots.ActionCount;
                for (int i = 0; i < an; i++)
                    if (Plugin.Pressed(Plugin.ActionKeys[i].Value))
                        Slots.UseAction(__instance, i);
                Stack.TickKeys(__instance);
            }
            else if (HudRoot.InventoryOpen && !CraftView.Typing && !SettingsView.Capturing && !TypingPatches.Any)
            {
                Stack.TickKeys(__instance);
            }
            Perf.End(4, z);
        }

        /// <summary>
        /// Starts false, so the first Update with the inventory turned off switches to the game's
        /// layout.
        /// </summary>
        static bool _invOff;
    }

    [HarmonyPatch(typeof(Humanoid))]
    public static class HumanoidSlotPatches
    {
        /// <summary>
        /// An equip transaction: the item being equipped, its old cell, and the first other item
        /// unequipped while it is open.
        /// </summary>
        static ItemDrop.ItemData _fromItem;
        static Vector2i _from = new Vector2i(-1, -1);
        static ItemDrop.ItemData _evicted;

        internal static void Begin(Humanoid h, ItemDrop.ItemData item)
        {
            // A transaction opens only for the local player, with ready slots and an item not
            // already in an equip cell.
            if (!Plugin.Active || item == null || Slots.Suspend) return;
            if (!ReferenceEquals(h, Player.m_localPlayer)) return;
            Inventory inv = h.GetInventory();
            if (!Slots.Ready(inv) || Slots.IsEquipCell(inv, item.m_gridPos.x, item.m_gridPos.y)) return;
            _fromItem = item;
            _from = item.m_gridPos;
            _evicted = null;
        }

        [HarmonyPostfix]
        [HarmonyPatch("EquipItem")]
        [HarmonyPriority(Priority.Last)]
        static void EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // The transaction is read before it is cleared, so the fields reset even when this
            // postfix returns early.
            Vector2i from = _from; ItemDrop.ItemData evicted = _evicted; bool txn = item != null && ReferenceEquals(item, _fromItem);
            if (txn) { _fromItem = null; _evicted = null; _from = new Vector2i(-1, -1); }
            if (!__result || Slots.Suspend || item == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            Inventory inv = __instance.GetInventory();
            if (!Slots.Ready(inv) || !item.m_equipped || !inv.ContainsItem(item)) return;
            if (Pov.On)
            {
                // A second equipped utility is relocated before the item itself.
                var other = Pov.SecondUtility;
                if (other != null && !ReferenceEquals(other, item) && other.m_equipped && inv.ContainsItem(other))
                    Slots.Relocate(inv, other);
            }
            Slots.Relocate(inv, item);

            // The evicted item takes the cell the new item left. For example, equipping from (2,1)
            // moves the displaced piece to (2,1), but only if that cell is empty and neither cell
            // is an equip cell.
            if (txn && evicted != null && from.x >= 0 && !ReferenceEquals(evicted, item) &&
                !evicted.m_equipped && inv.ContainsItem(evicted) &&
                !Slots.IsEquipCell(inv, from.x, from.y) && !Slots.IsEquipCell(inv, evicted.m_gridPos.x, evicted.m_gridPos.y) &&
                inv.GetItemAt(from.x, from.y) == null)
            {
                evicted.m_gridPos = from;
                Slots.Changed(inv);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("UnequipItem")]
        static void UnequipItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Unequipping a utility that is a charm, or any utility while Pov has a second one,
            // defers a promotion to Player Update.
            if (item != null && !item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                ReferenceEquals(__instance, Player.m_localPlayer) &&
                (Slots.IsCharm(item) ||
                 (Pov.On && Pov.SecondUtility != null)))
                Slots.PromoteLater = true;
            if (Slots.Suspend || item == null || item.m_equipped || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            Inventory inv = __instance.GetInventory();
            if (!Slots.Ready(inv) || !inv.ContainsItem(item)) return;
            Slots.Evict(inv, item);
            // Records only the first other item unequipped during an open transaction.
            if (_fromItem != null && _evicted == null && !ReferenceEquals(item, _fromItem)) _evicted = item;
        }
    }
}
