// Stands in for the host's licence server, which can't be had here: it always refuses.
namespace ExampleHost
{
    internal static class LicenseServer
    {
        internal static bool IsLicensed(int moduleId) => false;
    }
}
