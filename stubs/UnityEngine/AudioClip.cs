// Stand-in for the Unity engine type UnityEngine.AudioClip (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class AudioClip : Object { }
}
