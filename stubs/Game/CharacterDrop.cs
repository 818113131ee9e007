// Stand-in for the game's CharacterDrop (not the game): only what the plug-in uses.
public class CharacterDrop : UnityEngine.MonoBehaviour { }
