/*
 * Constant identity strings for the plugin: its GUID, display name and version.
 */
namespace CyveZa;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "BigLobbies";
    public const string PLUGIN_NAME = "Big Lobbies";
    public const string PLUGIN_VERSION = "1.0.0";
}
