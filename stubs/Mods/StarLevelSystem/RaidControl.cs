// Stand-in for Star Level System's StarLevelSystem.modules.Raids.RaidControl (not the mod): the
// raids under way, and the one that reaches a place.
using System.Collections.Generic;
using UnityEngine;

namespace StarLevelSystem.modules.Raids
{
    public static class RaidControl
    {
        internal static readonly List<RaidRunner> Runners = new List<RaidRunner>();

        public static RaidRunner GetActiveRaidAt(Vector3 position)
        {
            foreach (RaidRunner r in Runners)
                if (r && r.raidCache != null && Vector3.Distance(r.transform.position, position) <= r.raidCache.Radius) return r;
            return null;
        }
    }
}
