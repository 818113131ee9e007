// Stand-in for the game's HoverText (not the game): a plain hover text on an object.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}
