// Stand-in for the game's MuteList (not the game): the users this player muted.
public class MuteList : UserManagement.PlayerListManagement
{
    public static MuteList Instance { get; } = new MuteList();
}
