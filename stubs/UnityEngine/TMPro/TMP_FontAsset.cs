// Stand-in for the Unity engine type TMPro.TMP_FontAsset (not the engine): only what the plug-in uses.
// A font's face metrics, its material and fallback list; no glyphs are rendered, so a font made from a Font is a blank
// placeholder with common proportions (ascender 0.8, descender -0.2, line 1.2 of its sampling size).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            TMP_FontAsset asset = new TMP_FontAsset();
            asset.name = font.name;
            const float size = 90f;
            asset.faceInfo = new FaceInfo { pointSize = size, ascentLine = 0.8f * size, descentLine = -0.2f * size, lineHeight = 1.2f * size };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            asset.material.name = font.name + " Atlas Material";
            return asset;
        }
    }
}
