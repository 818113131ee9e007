// Stand-in for the game's ZDOPool (not the game): counts of ZDO objects handed out and given back.
public static class ZDOPool
{
    private static int s_active;
    private static int s_released;

    public static ZDO Create()
    {
        s_active++;
        return new ZDO();
    }

    public static void Release(ZDO zdo)
    {
        s_active--;
        s_released++;
    }

    public static int GetPoolSize() => s_released;
    public static int GetPoolActive() => s_active;
    public static int GetPoolTotal() => s_active + s_released;
}
