/*
 * Harmony prefix on the console command runner that takes over `spawn <name> <amount>` for
 * stackable items when cheats are on, creating ceil(amount / maxStack) drops instead of one per
 * unit. Pre narrows the calls to the spawn command with at least a name and an amount, and catches
 * MissingMemberException. Spawn returns true to hand the line back to the game and false once it
 * has spawned the items itself. Level, radius and the p, e and i flags are read through the
 * console argument helpers and applied to each stack.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Patches
{
    // `spawn <name> <amount>`: spawns the amount as full stacks instead of one item each. Any other spawn line
    // (a `name*` pattern, `::` arguments, unknown or unstackable items) is left to the game's own console.
    // If the handler's internals ever change shape, the patch shuts itself off for the session and logs once;
    // the game's own spawn is then what runs.
    [HarmonyPatch(typeof(Terminal.ConsoleCommand), "RunAction")]
    public static class SpawnStackPatches
    {
        /// <summary>
        /// Set on the first MissingMemberException; from then on every call returns true so the
        /// game's spawn runs.
        /// </summary>
        private static bool _off;

        [HarmonyPrefix]
        private static bool Pre(Terminal.ConsoleCommand __instance, Terminal.ConsoleEventArgs args)
        {
            // args[0] is the command, so a Length of 3 means a name and an amount are present.
            if (_off || __instance == null || __instance.Command != "spawn" || args == null || args.Length < 3)
                return true;
            try
            {
                // Spawn's return is the prefix result: true runs the game's handler, false skips
                // it.
                return Spawn(args);
            }
            catch (MissingMemberException e)
            {
                _off = true;
                Plugin.Log.LogWarning("TalmeVik UI: stacked spawn is off on this Valheim version (" + e.Message +
                                      "); the game's own spawn runs.");
                return true;
            }
        }

        private static bool Spawn(Terminal.ConsoleEventArgs args)
        {
            // Without a scene, a local player, or a passing IsCheatedAtAll check, the game's
            // handler runs.
            if (!ZNetScene.instance || !Player.m_localPlayer || !Achievements.IsCheatedAtAll()) return true;
            string name = args[1];
            if (name.EndsWith("*", StringComparison.Ordinal)) return true;
            int amount;
            // Amounts that fail to parse or are below 2 gain nothing from stacking and go to the
            // game.
            if (!int.TryParse(args[2], out amount) || amount < 2) return true;
            for (int i = 3; i < args.Length; i++)
            {
                if (args[i].Contains("::")) return true;
            }

            // Exact prefab name, else a case-insensitive match.
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (!prefab)
            {
                // The first case-insensitive match also replaces name, so the message shows the
                // prefab's real name.
                foreach (string pName in ZNetScene.instance.GetPrefabNames())
                {
                    if (!string.Equals(pName, name, StringComparison.OrdinalIgnoreCase)) continue;
                    name = pName;
                    prefab = ZNetScene.instance.GetPrefab(pName);
                    break;
                }
            }

            ItemDrop proto = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (proto == null || proto.m_itemData.m_shared.m_maxStackSize <= 1) return true; // unknown / unstackable: untouched

            int maxStack = proto.m_itemData.m_shared.m_maxStackSize;
            // Level is the fourth argument (default 1); radius is the fifth (default 0.5) and
            // scatters the stacks around the spawn point.
            int level = args.TryParameterInt(3, 1);
            float radius = args.TryParameterFloat(4, 0.5f);
            bool pickup = args.HasArgumentAnywhere("p", 2, true);
            bool equip = args.HasArgumentAnywhere("e", 2, true);
            bool inventory = args.HasArgumentAnywhere("i", 2, true);
            Player player = Player.m_localPlayer;
            // Ceiling division: 120 with a maxStack of 50 gives 3 stacks, the last holding 120 -
            // 2*50 = 20.
            int stacks = (amount + maxStack - 1) / maxStack;
            // With the i flag and the item already in the bag, nothing is spawned and the game's
            // spawn is skipped too.
            if (inventory && player.GetInventory().HaveItem(proto.m_itemData.m_shared.m_name)) return false;
            player.Message(MessageHud.MessageType.TopLeft,
                "Spawning object " + name + " x" + amount, 0, null);
            for (int i = 0; i < stacks; i++)
            {
                Vector3 pos = player.transform.position + player.transform.forward * 2f + Vector3.up +
                              (stacks == 1 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * radius);
                GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
                ZNetView nview = go.GetComponent<ZNetView>();
                // The cheated flag is written to the ZDO and passed to OnCreateNew as the inverse
                // of Core.Compat.BypassCheatChecks.
                if (nview && nview.IsValid())
                    nview.GetZDO().Set(ZDOVars.s_cheated, !Core.Compat.BypassCheatChecks);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.OnCreateNew(go, !Core.Compat.BypassCheatChecks);
                // Each stack starts at full durability.
                drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
                // Quality above 1 is applied, capped at 4.
                if (level > 1) drop.SetQuality(Mathf.Min(level, 4));
                drop.SetStack(i == stacks - 1 ? amount - i * maxStack : maxStack);
                // Any of the p, e or i flags picks each stack up; with e, the picked-up stack is
                // then used from the bag.
                if ((pickup || equip || inventory) && player.Pickup(go, false, false))
                {
                    if (equip) player.UseItem(player.GetInventory(), drop.m_itemData, false);
                }
            }

            return false;
        }
    }
}
