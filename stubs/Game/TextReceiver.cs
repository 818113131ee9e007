// Stand-in for the game's TextReceiver (not the game): what a text prompt edits (a sign, a portal's tag).
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
