// Stand-in for VNEI's VNEI.Logic.FavouritesSave (not the mod): the favourite items' prefab names, one a
// line, in a file beside the loader's settings.
using System.IO;
using System.Linq;

namespace VNEI.Logic
{
    public static class FavouritesSave
    {
        static string File => Path.Combine(BepInEx.Paths.ConfigPath, "VNEI.favourites.txt");

        public static void Save()
        {
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            System.IO.File.WriteAllLines(File, Indexing.GetActiveItems().Values.Where(i => i.isFavorite).Select(i => i.internalName));
        }

        internal static void Load()
        {
            if (!System.IO.File.Exists(File)) return;
            foreach (string name in System.IO.File.ReadAllLines(File))
                if (Indexing.GetActiveItems().TryGetValue(name, out Item it)) it.isFavorite = true;
        }
    }
}
