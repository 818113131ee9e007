// Stand-in for the Unity engine type TMPro.TextMeshProUGUI (not the engine): only what the plug-in uses.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text { }
}
