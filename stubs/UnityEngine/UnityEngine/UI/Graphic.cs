// Stand-in for the Unity engine type UnityEngine.UI.Graphic (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour { }
}
