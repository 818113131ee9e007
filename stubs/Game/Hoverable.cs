// Stand-in for the game's Hoverable (not the game): something that shows a text when hovered.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
