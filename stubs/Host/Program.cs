// The host example: stands in for the mod loader and the game's start (not the loader, not the game).
namespace Host
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
