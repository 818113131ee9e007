// Stand-in for AzuCraftyBoxes' wrapper of the game's chests (not the mod).
namespace AzuCraftyBoxes.IContainers
{
    public class VanillaContainer : IContainer
    {
        readonly Container _container;

        public VanillaContainer(Container container) { _container = container; }

        public string GetPrefabName() => Utils.GetPrefabName(_container.gameObject);
        public Inventory GetInventory() => _container.GetInventory();
    }
}
