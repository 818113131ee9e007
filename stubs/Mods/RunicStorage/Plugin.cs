// Stand-in for RunicStorage's plug-in class (not the mod): registers the mod under its GUID, binds
// its key settings (PluginConfig) and holds its inventory actions in _actions.
using BepInEx;
using RunicStorage.Runtime;

namespace RunicStorage
{
    [BepInPlugin("chazman.RunicStorage", "RunicStorage", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private InventoryActions _actions;

        private void Awake()
        {
            PluginConfig.Bind(Config);
            _actions = new InventoryActions();
        }
    }
}
