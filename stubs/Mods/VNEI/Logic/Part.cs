// Stand-in for VNEI's VNEI.Logic.Part (not the mod): one item of a recipe, how many, at what quality.
namespace VNEI.Logic
{
    public class Part
    {
        public Item item;
        public int amount;
        public int quality;

        public Part(Item item, int amount, int quality) { this.item = item; this.amount = amount; this.quality = quality; }
    }
}
