// Stand-in for the game's Player (not the game): only what the plug-in uses.
public class Player : Humanoid
{
    public static Player m_localPlayer; // added by loader-api until the game stand-in lands
}
