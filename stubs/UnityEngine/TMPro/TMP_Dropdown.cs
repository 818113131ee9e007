// Stand-in for the Unity engine type TMPro.TMP_Dropdown (not the engine): only what the plug-in uses.
namespace TMPro
{
    public class TMP_Dropdown : UnityEngine.UI.Selectable { }
}
