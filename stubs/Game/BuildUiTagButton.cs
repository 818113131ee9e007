// Stand-in for the game's BuildUiTagButton (not the game): one tag chip of the build menu.
using UnityEngine;

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId = -1;
    public string m_displayName = "";
    public bool m_canDeleteTag;
}
