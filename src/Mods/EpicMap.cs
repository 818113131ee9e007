/*
 * Looks up EpicLoot's minimap controller and toggle types by reflection. When the game's ButtonSfx
 * has no Start method, it puts a prefix on the controller's SetupToggles that builds the bounty
 * and treasure rows itself. Probe caches the Type and FieldInfo handles once, and Init, Enabled
 * and Toggle each run it first if it has not run. The prefix clones the minimap's shared panel
 * into a new container and fills an uninitialized toggle object for each clone. It stores those
 * objects in the controller's static fields, which Enabled and Toggle later read.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    // EpicLoot's minimap bounty / treasure checkboxes don't work: its own setup
    // calls ButtonSfx.Start(), which this game version no longer has, so the
    // missing-method error aborts it. We build them ourselves, identically,
    // with none of the broken pieces.
    public static class EpicMap
    {
        static bool _probed;
        static Type _ctl, _tog, _assets;
        static FieldInfo _bounty, _treasure, _box, _toggle;

        static void Probe()
        {
            // Set before the lookups, so a missing type is never searched for again and its
            // handles stay null from then on.
            _probed = true;
            _ctl    = Core.TypeLookup.Find("EpicLoot.Adventure.MinimapController");
            // Without the controller, the field handles and the toggle and asset types all stay
            // null.
            if (_ctl == null) return;
            _bounty   = AccessTools.Field(_ctl, "_adventureBountyToggle");
            _treasure = AccessTools.Field(_ctl, "_adventureTreasureToggle");
            _box      = AccessTools.Field(_ctl, "_adventureToggleContainer");
            _tog      = Core.TypeLookup.Find("EpicLoot.Adventure.AdventureToggle");
            if (_tog != null) _toggle = AccessTools.Field(_tog, "toggle");
            _assets   = Core.TypeLookup.Find("EpicLoot.EpicAssets");
        }

        public static void Init(Harmony h)
        {
            if (!_probed) Probe();
            // If any of these handles is missing, nothing is patched and EpicLoot's own setup runs
            // unchanged.
            if (_ctl == null || _tog == null || _bounty == null || _box == null) return;
            // Where ButtonSfx.Start() still exists, EpicLoot's own toggles work.
            if (AccessTools.Method(typeof(ButtonSfx), "Start") != null) return;

            MethodInfo setup = AccessTools.Method(_ctl, "SetupToggles");
            if (setup == null) return;
            try
            {
                // A prefix that returns false makes Harmony skip the original SetupToggles.
                h.Patch(setup,
                    prefix: new HarmonyMethod(typeof(EpicMap), nameof(SetupPre)));
                Plugin.Log.LogInfo("EpicLoot map: its bounty / treasure toggles call ButtonSfx.Start(), which this game version no longer has, so they failed and no bounty or treasure pins were placed. TalmeVik UI builds the toggles instead.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("EpicLoot map: could not replace its toggle setup (" + e.Message + ")."); }
        }

        // Skip the broken version and build ours. If anything below throws,
        // put theirs back rather than leave the map without its toggles.
        static bool SetupPre(object __instance)
        {
            try
            {
                // The minimap's SharedPanel is the template cloned for each row, and the new
                // container is placed under its parent.
                GameObject minimap = Utils.FindChild(((Component)__instance).GetComponent<Minimap>().transform,
                    "SharedPanel", Utils.IterativeSearchType.DepthFirst).gameObject;

                GameObject box = new GameObject("AdventureToggleContainer");
                Core.HotReload.Track(box);
                RectTransform rt = box.AddComponent<RectTransform>();
                rt.SetParent(minimap.transform.parent);
                // Both anchors and the pivot sit at corners, so the box's top-left corner lands 20
                // units right of and 60 units above the parent's bottom-left corner.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(250f, 42f);
                rt.anchoredPosition = new Vector2(20f, 60f);

                HorizontalLayoutGroup hlg = box.AddComponent<HorizontalLayoutGroup>();
                // The layout only places the two clones side by side, 5 units apart. It never
                // resizes them.
                hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = false;
                hlg.childControlWidth = false;     hlg.childControlHeight = false;
                hlg.spacing = 5f;

                object bounty = Make(minimap, rt, "Bounty",
                    Action("ToggleBounties"), Icon("MapIconBounty"),
                    "JoyLTrigger", "$mod_epicloot_merchant_bounties");
                object treasure = Make(minimap, rt, "Treasure",
                    Action("ToggleTreasureMaps"), Icon("MapIconTreasureMap"),
                    "JoyRTrigger", "$mod_epicloot_merchant_treasuremaps");

                // The target is null because these are static fields. Enabled and Toggle read them
                // back.
                _bounty.SetValue(null, bounty);
                _treasure.SetValue(null, treasure);
                _box.SetValue(null, box);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EpicLoot map: building its toggles failed (" + e.Message + ").");
                // Returning true lets EpicLoot's original setup run as the fallback.
                return true;
            }
        }

        static UnityEngine.Events.UnityAction<bool> Action(string name)
        {
            // CreateDelegate is called without a target, so the method must be static. If the
            // method is missing or does not match, the call throws, and the catch in SetupPre
            // falls back to EpicLoot's setup.
            MethodInfo m = AccessTools.Method(_ctl, name, new Type[] { typeof(bool) });
            return (UnityEngine.Events.UnityAction<bool>)Delegate.CreateDelegate(
                typeof(UnityEngine.Events.UnityAction<bool>), m);
        }

        // The two icons are EpicLoot's own sprites, not the generic check.
        static Sprite Icon(string name)
        {
            // Returns null when the asset type or field is absent. Make then keeps the clone's
            // checkmark sprite.
            var f = _assets != null ? AccessTools.Field(_assets, name) : null;
            return f?.GetValue(null) as Sprite;
        }

        static void Set(object o, string field, object v)
        {
            // A field the toggle type lacks is skipped without error.
            AccessTools.Field(_tog, field)?.SetValue(o, v);
        }

        // Builds one EpicLoot toggle entry with our own icon. All of its fields
        // are set, not just the ones we tweak.
        static object Make(GameObject source, Transform parent, string name,
            UnityEngine.Events.UnityAction<bool> onToggle, Sprite icon,
            string key, string label)
        {
            // Creates the object without running its constructor. Every field starts at its
            // default value, which is why Make sets each one by name.
            object adv = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(_tog);

            GameObject go = UnityEngine.Object.Instantiate(source, parent);
            go.name = name;
            // The shared panel is hidden while no map is shared; its clone shows regardless.
            go.SetActive(true);

            Toggle t = go.GetComponentInChildren<Toggle>();
            // Clears the listeners copied from the shared panel, so only the controller's method
            // reacts to clicks.
            t.onValueChanged.RemoveAllListeners();
            t.onValueChanged.AddListener(onToggle);

            TextMeshProUGUI lbl = Utils.FindChild(go.transform, "Label",
                Utils.IterativeSearchType.DepthFirst).GetComponent<TextMeshProUGUI>();
            lbl.text = Localization.instance.Localize(label);

            Image cb = Utils.FindChild(go.transform, "Background",
                Utils.IterativeSearchType.DepthFirst).GetComponent<Image>();
            Image mark = Utils.FindChild(cb.transform, "Checkmark",
                Utils.IterativeSearchType.DepthFirst).GetComponent<Image>();
            if (icon) mark.sprite = icon;

            UIGamePad gp = go.GetComponentInChildren<UIGamePad>();
            TextMeshProUGUI inputKey = Utils.FindChild(go.transform, "Key",
                Utils.IterativeSearchType.DepthFirst)?.GetComponent<TextMeshProUGUI>();
            if (gp) gp.m_zinputKey = key;
            if (inputKey && ZInput.instance != null)
                inputKey.text = Localization.instance.Localize(
                    ZInput.instance.GetBoundKeyString(key, true));

            Set(adv, "instance", go);
            Set(adv, "toggle", t);
            Set(adv, "label", lbl);
            Set(adv, "rect", go.GetComponent<RectTransform>());
            Set(adv, "checkbox", cb);
            Set(adv, "checkmark", mark);
            Set(adv, "darken", go.GetComponent<Image>());
            Set(adv, "gamepad", gp);
            Set(adv, "inputKey", inputKey);

            // When the clone was unchecked, this change raises onValueChanged, so the controller's
            // method runs once with true.
            t.isOn = true;
            return adv;
        }

        /// <summary>The bounty / treasure box is shown.</summary>
        public static bool Enabled
        {
            get
            {
                if (!_probed) Probe();
                GameObject b = _box?.GetValue(null) as GameObject;
                // False when no container is stored yet. activeSelf ignores whether the parents
                // are active.
                return b && b.activeSelf;
            }
        }

        /// <summary>The game's Toggle for one of the two, for styling. Null where absent.</summary>
        public static Toggle Toggle(int i)
        {
            if (!_probed) Probe();
            if (_toggle == null) return null;
            // 0 selects the bounty toggle and any other index selects the treasure toggle. The
            // result is null until SetupPre has stored that toggle.
            object o = (i == 0 ? _bounty : _treasure)?.GetValue(null);
            return o == null ? null : _toggle.GetValue(o) as Toggle;
        }
    }
}
