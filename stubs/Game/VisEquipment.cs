// Stand-in for the game's VisEquipment (not the game): only what the plug-in uses.
public class VisEquipment : UnityEngine.MonoBehaviour { }
