// Stand-in for the game's Valheim.UI.EmptyElement (not the game): an empty radial segment.
namespace Valheim.UI
{
    public class EmptyElement : RadialMenuElement
    {
        public void Init() => name = "Empty";
    }
}
