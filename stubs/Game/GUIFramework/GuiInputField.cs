// Stand-in for the game's GUIFramework.GuiInputField (not the game): only what the plug-in uses.
namespace GUIFramework
{
    public class GuiInputField : TMPro.TMP_InputField { }
}
