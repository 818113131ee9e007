/*
 * Compile-time build constants: channel, version, codename, number, build time and identifier,
 * usable wherever a constant expression is required.
 */
namespace LanlaNia.Core
{
    public static class BuildInfo
    {
        public const string Channel = "release";
        public const string Version = "1.2.8";
        public const string Codename = "";
        public const int    Number  = 0;
        public const string Time    = "2026-10-25 17:31 UTC";
        public const string Id      = "2926b1a5";
    }
}
