/*
 * Compile-time constants giving this plugin's identifier, display name and version string.
 */
namespace SelfSortingStoragePLUS;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "renritor.SelfSortingStoragePLUS";
    public const string PLUGIN_NAME = "SelfSortingStoragePLUS";
    public const string PLUGIN_VERSION = "1.0.2";
}
