// Stand-in for the game's MessageHud (not the game): only what the plug-in uses.
public class MessageHud : UnityEngine.MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center } // added by game-world until the screens stand-in lands
    public static MessageHud instance; // added by game-world until the screens stand-in lands
    public void ShowMessage(MessageType type, string text, int amount = 0, UnityEngine.Sprite icon = null, bool notify = false, bool log = true) { } // added by game-world until the screens stand-in lands
}
