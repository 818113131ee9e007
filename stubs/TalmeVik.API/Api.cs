// Small working replacement for the shared TalmeVik API (not the published assembly): its version and features.
namespace TalmeVik.API
{
    public static class Api
    {
        // The contract callers check (read by reflection as a constant).
        public const int Contract = 2;

        public static string Version => "2.0";

        // The optional features this assembly carries.
        public static bool Has(string feature) => feature == "tabs" || feature == "containers.dock";
    }
}
