// Stand-in for VNEI's VNEI.Logic.RecipeInfo (not the mod): a recipe or a build piece, as what goes in
// and comes out (by quality, "1x") and the stations it needs.
using System.Collections.Generic;

namespace VNEI.Logic
{
    public class RecipeInfo
    {
        public Dictionary<string, List<Part>> Ingredients { get; } = new Dictionary<string, List<Part>>();
        public Dictionary<string, List<Part>> Results { get; } = new Dictionary<string, List<Part>>();
        public List<Part> Stations { get; } = new List<Part>();
    }
}
