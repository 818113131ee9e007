// Stand-in for the game's Valheim.UI.GroupElement (not the game): a radial segment that opens
// another page of the radial.
namespace Valheim.UI
{
    public class GroupElement : RadialMenuElement
    {
        IRadialConfig m_config;

        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            m_config = config;
            name = config.LocalizedName;
            transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite = config.Sprite;
        }

        public override void Interact(RadialBase radial) => radial.Open(m_config);
    }
}
