// Stand-in for the game's Valheim.UI.ElementInfo (not the game): the centre of the radial with the
// title and subtitle of the selected element.
using TMPro;
using UnityEngine;

namespace Valheim.UI
{
    public class ElementInfo : MonoBehaviour
    {
        public Material CutoutMaterial;
        TMP_Text m_title;
        TMP_Text m_subTitle;

        void Awake()
        {
            CutoutMaterial = new Material(Shader.Find("UI/RadialCutout"));
            m_title = GuiParts.Text(transform, "Title");
            m_subTitle = GuiParts.Text(transform, "SubTitle");
        }

        internal void Set(string title, string subTitle)
        {
            m_title.text = Localization.instance.Localize(title);
            m_subTitle.text = Localization.instance.Localize(subTitle);
        }
    }
}
