// Stand-in for AzuCraftyBoxes' AzuCraftyBoxes.IContainers.IContainer (not the mod): a chest it may
// pull from, by its prefab name and its inventory.
namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        string GetPrefabName();
        Inventory GetInventory();
    }
}
