/*
 * Holds a fixed, ordered table of player statistics split into keyed groups, where each stat is
 * paired with a one-character kind code at the same array index. KindOf turns that table into a
 * stat-to-code dictionary on its first call by walking every group in order. Later calls answer
 * from that cached static dictionary, and stats found in no group get 'n'.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using Object = UnityEngine.Object;
namespace LanlaNia.Inv;
public static class StatsTable 
{
    /// <summary>
    /// Group order, and stat order inside each group, is set only here. Entries written as numeric
    /// casts act as ordinary dictionary keys in KindOf, just like named members.
    /// </summary>
    public static readonly Group[] Groups = new Group[]
    {
        new()
        {
            // Codes pair with stats by position. In this group, the eighth and ninth stats
            // (TimeInBase, TimeOutOfBase) get 't' and the other eleven get 'n'.
            Key = "StatGroupGeneral",
            Stats = new[] { PlayerStatType.Deaths, PlayerStatType.Jumps, PlayerStatType.Sleep,
                PlayerStatType.PortalsUsed, PlayerStatType.WorldLoads, (PlayerStatType)128, (PlayerStatType)129,
                PlayerStatType.TimeInBase, PlayerStatType.TimeOutOfBase, PlayerStatType.FoodEaten,
                PlayerStatType.ItemsPickedUp, PlayerStatType.DoorsOpened, PlayerStatType.TombstonesOpenedOwn },
            Kinds = new[] { 'n','n','n','n','n','n','n','t','t','n','n','n','n' }
        },
        new()
        {
            Key = "StatGroupTravel",
            Stats   = new[] {
                PlayerStatType.DistanceTraveled, PlayerStatType.DistanceWalk, PlayerStatType.DistanceRun,
                PlayerStatType.DistanceSail, (PlayerStatType)150, PlayerStatType.DistanceAir
            },
            Kinds   = new[] { 'd','d','d','d','d','d' }
        },
        new()
        {
            Key     = "StatGroupCombat",
            Stats   = new[] {
                PlayerStatType.EnemyKills, PlayerStatType.EnemyKillsLastHits, PlayerStatType.EnemyHits,
                PlayerStatType.HitsTakenEnemies, PlayerStatType.BossKills, (PlayerStatType)147,
                (PlayerStatType)146, PlayerStatType.PlayerKills, PlayerStatType.PlayerHits,
                PlayerStatType.HitsTakenPlayers, PlayerStatType.ArrowsShot, PlayerStatType.SkeletonSummons,
                PlayerStatType.CreatureTamed, (PlayerStatType)191
            },
            Kinds   = new[] { 'n','n','n','n','n','n','n','n','n','n','n','n','n','n' }
        },
        new()
        {
            Key     = "StatGroupCrafting",
            Stats   = new[] {
                PlayerStatType.CraftsOrUpgrades, PlayerStatType.Crafts,
                PlayerStatType.Upgrades, (PlayerStatType)114,
                (PlayerStatType)115, (PlayerStatType)119,
                (PlayerStatType)118, (PlayerStatType)109,
                (PlayerStatType)117, (PlayerStatType)116,
                (PlayerStatType)122
            },
            Kinds   = new[] { 'n','n','n','n','n','n','n','n','n','n','n' }
        },
        new()
        {
            Key     = "StatGroupBuilding",
            Stats   = new[] {
                (PlayerStatType)168, (PlayerStatType)170,
                (PlayerStatType)130, (PlayerStatType)131, 
                (PlayerStatType)132
            },
            Kinds   = new[] { 'n','n','h','h','n' }
        },
        new()
        {
            Key     = "StatGroupGathering",
            Stats   = new[] {
                PlayerStatType.TreeChops, PlayerStatType.LogChops,
                PlayerStatType.MineHits, (PlayerStatType)123,
                (PlayerStatType)124, (PlayerStatType)125,
                (PlayerStatType)126, PlayerStatType.BeesHarvested, PlayerStatType.SapHarvested,
                (PlayerStatType)160, (PlayerStatType)158, (PlayerStatType)159
            },
            Kinds   = new[] { 'n','n','n','n','n','n','n','n','n','n','n','n' }
        },
        new()
        {
            Key     = "StatGroupExploration",
            Stats   = new[] {
                (PlayerStatType)133, (PlayerStatType)134,
                (PlayerStatType)135, (PlayerStatType)136
            },
            Kinds   = new[] { 'n','n','n','n' }
        },
        new()
        {
            Key     = "StatGroupDeathCauses",
            Stats   = new[] {
                PlayerStatType.DeathByUndefined, PlayerStatType.DeathByEnemyHit,
                PlayerStatType.DeathByPlayerHit, PlayerStatType.DeathByFall,
                PlayerStatType.DeathByDrowning, PlayerStatType.DeathByBurning,
                PlayerStatType.DeathByFreezing, PlayerStatType.DeathByPoisoned, PlayerStatType.DeathBySmoke,
                PlayerStatType.DeathByWater, PlayerStatType.DeathByEdgeOfWorld, PlayerStatType.DeathByImpact,
                PlayerStatType.DeathByCart, PlayerStatType.DeathByTree, PlayerStatType.DeathBySelf,
                PlayerStatType.DeathByStructural, PlayerStatType.DeathByTurret, PlayerStatType.DeathByBoat,
                PlayerStatType.DeathByStalagtite, (PlayerStatType)105, (PlayerStatType)106,
                (PlayerStatType)107, (PlayerStatType)108, (PlayerStatType)203,
                (PlayerStatType)204
            },
            Kinds   = new[] { 'n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n','n' }
        }
    };
    /// <summary>
    /// One group of the table: a key string plus the parallel Stats and Kinds arrays.
    /// </summary>
    public sealed class Group
    {
        public string Key;
        /// <summary>
        /// KindOf indexes Kinds with every index of this array, so Kinds must be at least as long,
        /// or the first lookup throws IndexOutOfRangeException.
        /// </summary>
        public PlayerStatType[] Stats;
        /// <summary>
        /// Kinds[i] is the code for Stats[i].
        /// </summary>
        public char[] Kinds;
    }
    /// <summary>
    /// Stat-to-code cache. It stays null until the first KindOf call fills it from Groups.
    /// </summary>
    private static Dictionary<PlayerStatType, char> _kinds;
    /// <summary>
    /// Returns the kind code recorded for a stat in Groups, or 'n' when the stat appears in no
    /// group.
    /// </summary>
    public static char KindOf(PlayerStatType t)
    {
        // The dictionary is built once. Changes made to Groups after the first call are not
        // reflected.
        if (_kinds == null)
        {
            // The groups hold 90 stats in total (13+6+14+11+5+12+4+25), which fits within the
            // initial capacity of 128 without a resize.
            _kinds = new Dictionary<PlayerStatType, char>(128);
            for (int g = 0; g < Groups.Length; g++)
            {
                for (int i = 0; i < Groups[g].Stats.Length; i++)
                {
                    // Assigning through the indexer overwrites any existing entry, so a stat
                    // listed in two groups takes the later group's code instead of throwing as Add
                    // would.
                    _kinds[Groups[g].Stats[i]] = Groups[g].Kinds[i];
                }
            }
        }
        // Unlisted stats fall back to 'n', the same code most listed stats carry.
        return _kinds.TryGetValue(t, out var _t) ? _t : 'n';
    }
}
