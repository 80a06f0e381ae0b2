/*
 * Holds the mod version string that peers compare during the network version check.
 */
namespace RavenwoodRestorations;

internal static class MyPluginInfo
{
    public const string MOD_VERSION = "1.0.2";
}
