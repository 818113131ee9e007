// Stand-in for the Unity engine type TMPro.TMP_InputValidator (not the engine): only what the plug-in uses.
namespace TMPro
{
    public abstract class TMP_InputValidator : UnityEngine.ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
