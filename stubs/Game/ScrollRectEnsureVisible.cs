// Stand-in for the game's ScrollRectEnsureVisible (not the game): scrolls a list so the focused
// element shows. Scrolling is drawing only, so nothing moves here.
using UnityEngine;

public class ScrollRectEnsureVisible : MonoBehaviour
{
    public void CenterOnItem(RectTransform target) { }
}
