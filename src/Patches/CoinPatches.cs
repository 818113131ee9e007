/*
 * Harmony patches that report one kind of item addition and change how much coin stacks weigh.
 * CoinAddItemPatch finds, by reflection, the Inventory.AddItem overload that takes an int
 * prefabHash, an int stack and a Vector2i pos, and passes those arguments to CoinLoadPatches.Note
 * before each call runs. CoinPatches keeps a per-coin weight in Weight, where -1 means leave coins
 * alone. Apply sets Weight from the config and the network policy, then makes the local inventory
 * recount its total. The GetWeight and GetNonStackedWeight postfixes rewrite the result for items
 * named "$item_coins" whenever Weight is not negative.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using TalmeVik.API;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch]
    public static class CoinAddItemPatch
    {
        static System.Reflection.MethodBase _target;

        /// <summary>
        /// Only methods declared on Inventory itself are searched, and parameters are matched by
        /// name and type, not by position. Returns null when no AddItem overload has all three.
        /// </summary>
        static System.Reflection.MethodBase Find()
        {
            System.Reflection.MethodInfo[] all = typeof(Inventory).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != nameof(Inventory.AddItem)) continue;
                System.Reflection.ParameterInfo[] ps = all[i].GetParameters();
                bool h = false, s = false, p = false;
                for (int j = 0; j < ps.Length; j++)
                {
                    h |= ps[j].Name == "prefabHash" && ps[j].ParameterType == typeof(int);
                    s |= ps[j].Name == "stack" && ps[j].ParameterType == typeof(int);
                    p |= ps[j].Name == "pos" && ps[j].ParameterType == typeof(Vector2i);
                }
                if (h && s && p) return all[i];
            }
            return null;
        }

        /// <summary>
        /// When Prepare returns false Harmony skips this patch, so a missing overload disables it
        /// without an error; TargetMethod reuses the cached result.
        /// </summary>
        static bool Prepare() { _target = Find(); return _target != null; }
        static System.Reflection.MethodBase TargetMethod() { return _target ?? Find(); }

        static void Prefix(int prefabHash, int stack, Vector2i pos)
        { CoinLoadPatches.Note(prefabHash, stack, pos); }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData))]
    public static class CoinPatches
    {
        const string Coins = "$item_coins";

        /// <summary>
        /// Light gives 0.05 per coin and Feather gives 0.01; any other mode gives -1, which leaves
        /// coin weight unchanged.
        /// </summary>
        public static float Of(Plugin.CoinMode m)
        {
            switch (m) { case Plugin.CoinMode.Light: return 0.05f; case Plugin.CoinMode.Feather: return 0.01f; default: return -1f; }
        }
        /// <summary>
        /// Per-coin weight read from the "Coins" prefab, or -1 when the ObjectDB, the prefab or its
        /// ItemDrop is missing.
        /// </summary>
        public static float Vanilla
        {
            get
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                return drop ? drop.m_itemData.m_shared.m_weight : -1f;
            }
        }
        public static void Apply()
        {
            // Weight falls back to -1 when there is no config entry or the policy forbids it; the
            // recount makes the new value show in the carried total straight away.
            Weight = Plugin.CoinWeight != null && LanlaNia.Net.Policy.CanCoinWeight ? Of(Plugin.CoinWeight.Value) : -1f;
            Player player = Player.m_localPlayer;
            if (player && Recount != null)
                Recount(((Humanoid)player).GetInventory());
        }
        /// <summary>
        /// Bound to Inventory's non-public UpdateTotalWeight; Apply checks it for null before
        /// calling it.
        /// </summary>
        static readonly System.Action<Inventory> Recount = AccessTools.MethodDelegate<System.Action<Inventory>>(
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));
        public static float Weight = -1f;

        [HarmonyPostfix]
        [HarmonyPatch(nameof(ItemDrop.ItemData.GetWeight))]
        static void GetWeight(ItemDrop.ItemData __instance, int stackOverride, ref float __result)
        {
            if (Weight < 0f || __instance.m_shared.m_name != Coins) return;
            float vanilla = __instance.m_shared.m_weight;
            // A positive shared weight lets the result be scaled: with a shared weight of 0.1,
            // Weight 0.01 and a result of 5, the new result is 5 × 0.1 = 0.5. A zero shared weight
            // gives no ratio, so Weight is multiplied by stackOverride when it is not negative,
            // else by the stack size.
            __result = vanilla > 0f
                ? __result * (Weight / vanilla)
                : Weight * (stackOverride >= 0 ? stackOverride : __instance.m_stack);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(ItemDrop.ItemData.GetNonStackedWeight))]
        static void GetNonStackedWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Weight < 0f || __instance.m_shared.m_name != Coins) return;
            float vanilla = __instance.m_shared.m_weight;
            // Same scaling for a single unit; with a zero shared weight the result is Weight
            // itself.
            __result = vanilla > 0f ? __result * (Weight / vanilla) : Weight;
        }
    }
}
