// Stand-in for the Unity engine type TMPro.TMP_InputField (not the engine): only what the plug-in uses.
namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable { }
}
