// Stand-in for the game's PlayerStatType (not the game): the statistics a player profile counts.
public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills,
    HitsTakenEnemies, HitsTakenPlayers, BossKills, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled,
    DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, PlaceStacks, DoorsOpened,
    TombstonesOpenedOwn, FoodEaten, ArrowsShot, SkeletonSummons, CreatureTamed, TreeChops, LogChops, MineHits,
    BeesHarvested, SapHarvested, WorldLoads, DeathByUndefined, DeathByEnemyHit, DeathByPlayerHit, DeathByFall,
    DeathByDrowning, DeathByBurning, DeathByFreezing, DeathByPoisoned, DeathBySmoke, DeathByWater, DeathByEdgeOfWorld,
    DeathByImpact, DeathByCart, DeathByTree, DeathBySelf, DeathByStructural, DeathByTurret, DeathByBoat,
    DeathByStalagtite,
}
