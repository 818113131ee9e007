// Stand-in for the Unity engine type UnityEngine.UI.Selectable (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Selectable : UnityEngine.EventSystems.UIBehaviour { }
}
