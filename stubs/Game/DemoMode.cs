// Stand-in for the game's DemoMode (not the game): the stand-in is never a demo build.
public static class DemoMode
{
    public static bool Disabled => true;
}
