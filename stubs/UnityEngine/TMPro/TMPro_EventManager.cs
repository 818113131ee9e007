// Stand-in for the Unity engine type TMPro.TMPro_EventManager (not the engine): only what the plug-in uses.
// TEXT_CHANGED_EVENT is called with a text each time its layout is regenerated.
namespace TMPro
{
    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();

        public static void ON_TEXT_CHANGED(UnityEngine.Object obj) { TEXT_CHANGED_EVENT.Call(obj); }
    }
}
