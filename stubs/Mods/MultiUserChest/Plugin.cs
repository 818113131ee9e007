// Stand-in for MultiUserChest's plug-in class (not the mod): registers the mod under its GUID; its
// relay for chests another player owns is ContainerHandler.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.exampleauthor2.valheim.MultiUserChest", "MultiUserChest", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
