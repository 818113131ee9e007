// Stand-in for the game's BlockList (not the game): the users this player blocked.
public class BlockList : UserManagement.PlayerListManagement
{
    public static BlockList Instance { get; } = new BlockList();
}
