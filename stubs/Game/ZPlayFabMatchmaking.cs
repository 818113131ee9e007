// Stand-in for the game's ZPlayFabMatchmaking (not the game): the join code of a hosted world. The
// stand-in's worlds are joined in-process, so there is none.
public class ZPlayFabMatchmaking
{
    public static string JoinCode { get; set; } = "";
}
