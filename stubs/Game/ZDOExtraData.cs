// Stand-in for the game's ZDOExtraData (not the game): only the kinds of links between ZDOs.
public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}
