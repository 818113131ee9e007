// Stand-in for the game's GlobalKeys (not the game): world keys that change the game's rules.
public enum GlobalKeys
{
    NoWorkbench, NoBuildCost, NoCraftCost, AllPiecesUnlocked, TeleportAll,
}
