// Stand-in for the game's Valheim.UI.IRadialConfig (not the game): one page of the radial menu,
// which fills the radial with its elements.
using UnityEngine;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }
}
