// Stand-in for the game's DropTable (not the game): only what the plug-in uses.
public class DropTable { }
