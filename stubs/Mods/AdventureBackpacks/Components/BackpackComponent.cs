// Stand-in for Adventure Backpacks' AdventureBackpacks.Components.BackpackComponent (not the mod):
// a backpack's own inventory, made on first use at the configured size.
namespace AdventureBackpacks.Components
{
    public class BackpackComponent : CustomItemData
    {
        Inventory _inventory;

        public Inventory GetInventory() =>
            _inventory ??= new Inventory(Item.m_shared.m_name, null, AdventureBackpacks.Columns.Value, AdventureBackpacks.Rows.Value);
    }
}
