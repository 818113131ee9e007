// Stand-in for the Unity engine type TMPro.TMP_TextUtilities (not the engine): only what the plug-in uses.
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        // The index of the link with a character under the screen position, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            Vector2 p;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out p)) return -1;
            TMP_TextInfo info = text.textInfo;
            for (int k = 0; k < info.linkCount; k++)
            {
                TMP_LinkInfo link = info.linkInfo[k];
                for (int i = link.linkTextfirstCharacterIndex; i >= 0 && i < link.linkTextfirstCharacterIndex + link.linkTextLength; i++)
                {
                    TMP_CharacterInfo c = info.characterInfo[i];
                    if (p.x >= c.bottomLeft.x && p.x <= c.topRight.x && p.y >= c.descender && p.y <= c.ascender) return k;
                }
            }
            return -1;
        }
    }
}
