// Stand-in for the game's ItemDrop (not the game): only what the plug-in uses.
public class ItemDrop : UnityEngine.MonoBehaviour
{
    public class ItemData { } // added by loader-api until the game stand-in lands
}
