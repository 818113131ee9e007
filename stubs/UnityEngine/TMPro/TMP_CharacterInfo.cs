// Stand-in for the Unity engine type TMPro.TMP_CharacterInfo (not the engine): only what the plug-in uses.
// One laid-out character in the text's local space (its box is its advance, from descender to ascender).
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public int lineNumber;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public float ascender;
        public float descender;
    }
}
