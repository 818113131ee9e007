// Stand-in for the Unity engine type UnityEngine.AudioSource (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class AudioSource : Behaviour { }
}
