// Stand-in for Star Level System's StarLevelSystem.modules.Raids.RaidRunner (not the mod): one raid
// under way where it stands. It takes the network time it started at, and ends itself once its
// duration has run out.
using UnityEngine;

namespace StarLevelSystem.modules.Raids
{
    public class RaidRunner : MonoBehaviour
    {
        public RaidDefinition raidCache;
        // The network time in seconds the raid started at.
        public double raidStartTimeCache;

        void Start()
        {
            if (raidStartTimeCache <= 0 && ZNet.instance) raidStartTimeCache = ZNet.instance.GetTimeSeconds();
            RaidControl.Runners.Add(this);
        }

        void Update()
        {
            if (raidCache != null && ZNet.instance && ZNet.instance.GetTimeSeconds() - raidStartTimeCache >= raidCache.Duration)
                Destroy(gameObject);
        }

        void OnDestroy() { RaidControl.Runners.Remove(this); }
    }
}
