// Stand-in for the Unity engine type TMPro.TMP_FontAsset (not the engine): only what the plug-in uses.
// A font's face metrics, material, fallback list and the characters it has. No glyphs are rendered: a font made from a
// Font is a blank placeholder with common proportions (ascender 0.8, descender -0.2, line 1.2 of its sampling size)
// that takes any character it is asked to add, as a dynamic font takes those of its font file.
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

        readonly HashSet<char> m_Characters = new HashSet<char>();
        bool m_Dynamic;

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            TMP_FontAsset asset = new TMP_FontAsset();
            asset.name = font.name;
            const float size = 90f;
            asset.faceInfo = new FaceInfo { pointSize = size, ascentLine = 0.8f * size, descentLine = -0.2f * size, lineHeight = 1.2f * size };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            asset.material.name = font.name + " Atlas Material";
            asset.m_Dynamic = true;
            return asset;
        }

        // A font with no font file behind it adds nothing.
        public bool TryAddCharacters(string characters)
        {
            if (!m_Dynamic) return false;
            foreach (char c in characters ?? "") m_Characters.Add(c);
            return true;
        }

        public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new List<char>();
            foreach (char c in text ?? "")
                if (!HasCharacter(c, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>())) missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }

        bool HasCharacter(char c, bool searchFallbacks, bool tryAdd, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (m_Characters.Contains(c)) return true;
            if (tryAdd && m_Dynamic) { m_Characters.Add(c); return true; }
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (TMP_FontAsset f in fallbackFontAssetTable)
                    if (f != null && f.HasCharacter(c, true, tryAdd, seen)) return true;
            return false;
        }
    }
}
