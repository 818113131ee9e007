// Stand-in for the game's Interactable (not the game): something the player can use, or use an item on.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
