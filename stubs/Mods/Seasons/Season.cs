// Stand-in for Seasons' Season (not the mod): the four seasons in their order.
namespace Seasons
{
    public enum Season { Spring, Summer, Fall, Winter }
}
