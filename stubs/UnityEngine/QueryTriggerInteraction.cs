// Stand-in for the Unity engine type UnityEngine.QueryTriggerInteraction (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
}
