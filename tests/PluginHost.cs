using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigLobbies.Tests;

/// <summary>Loads the plug-in as the mod loader does, on a temporary config folder.</summary>
internal static class PluginHost
{
    internal static string NewConfigFolder(params (string File, string Text)[] files)
    {
        var folder = Path.Combine(Path.GetTempPath(), "biglobbies-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(folder, file), text);
        return folder;
    }

    /// <summary>Load stops at the Windows-x64 voice hook on this machine, after the settings and lobby hooks.</summary>
    internal static CyveZa.Plugin Load(string folder)
    {
        Paths.ConfigPath = folder;
        var plugin = new CyveZa.Plugin();
        Assert.Throws<PlatformNotSupportedException>(plugin.Load);
        return plugin;
    }

    internal static CyveZa.Plugin Load(params (string File, string Text)[] files) => Load(NewConfigFolder(files));

    internal static string ConfigText(CyveZa.Plugin plugin) => File.ReadAllText(plugin.Config.ConfigFilePath);
}
