// Stand-in for the Unity engine type TMPro.ShaderUtilities (not the engine): only what the plug-in uses.
// The text shader's property ids and keywords.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }
}
