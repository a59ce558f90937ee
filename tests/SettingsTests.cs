/*
 * Checks the plug-in's config file: defaults written on first load, saved values read and clamped,
 * a legacy-named file carried over, old voice keys rewritten into the current ones, and the tags
 * given to the settings menu. Each load goes through PluginHost on a new folder, except the last
 * migration check, which builds the plug-in itself so a log handler can be attached before Load.
 */
using System.IO;
using System.Linq;
using CyveZa;
using ModSettingsMenu.Api;
using Xunit;

namespace BigLobbies.Tests;

public class SettingsTests
{
    /// <summary>
    /// Current config file name.
    /// </summary>
    const string File = "CyvoLor.BigLobbies.cfg";

    [Fact]
    public void FirstLoadWritesTheSixSettings_ASavedValueIsRead_AndOutOfRangeIsClamped()
    {
        var plugin = PluginHost.Load();
        var text = PluginHost.ConfigText(plugin);
        // The config lives in the load folder under this name.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(plugin.Config.ConfigFilePath), File), plugin.Config.ConfigFilePath);
        foreach (var line in new[] { "MaxPlayerCount = 25", "QuietThreshold = 0.004", "Host Voice Quality = 100", "Voice Quality = 100", "Update Cap Hz = Normal", "Hearing Distance = 30" })
            Assert.Contains(line, text);

        // The text "15 Hz" reads as 15 in UpdateCapValue.
        PluginHost.Load((File, "[General]\nMaxPlayerCount = 40\n[Wi-Fi Optimization]\nUpdate Cap Hz = 15 Hz\n"));
        Assert.Equal(40, Plugin.MaxConnections.Value);
        Assert.Equal(15, Plugin.UpdateCapValue);

        // 500 is clamped to the maximum of 100.
        PluginHost.Load((File, "[General]\nMaxPlayerCount = 500\n"));
        Assert.Equal(100, Plugin.MaxConnections.Value);
    }

    [Fact]
    public void LegacyFileIsCarriedOver_UnlessTheNewFileHoldsASetting()
    {
        // Only the legacy file: its value is read and written into the new file.
        var plugin = PluginHost.Load(("CyvoLor.CyveZaAndTalk.cfg", "[General]\nMaxPlayerCount = 60\n"));
        Assert.Equal(60, Plugin.MaxConnections.Value);
        Assert.Contains("MaxPlayerCount = 60", PluginHost.ConfigText(plugin));

        // With both files present, the new one's 8 wins over the legacy 60.
        PluginHost.Load(("CyvoLor.CyveZaAndTalk.cfg", "[General]\nMaxPlayerCount = 60\n"), (File, "[General]\nMaxPlayerCount = 8\n"));
        Assert.Equal(8, Plugin.MaxConnections.Value);
    }

    [Fact]
    public void LegacyVoiceKeysAreMigrated_AndAFileWithNothingLegacyIsNotRewritten()
    {
        // In Auto mode Voice Quality comes from "75%"; host microphone quality 5 comes out as 15,
        // and "30 Hz" as Normal.
        var plugin = PluginHost.Load((File, "[Voice]\nHost Microphone Quality = 5\n[Wi-Fi Optimization]\nVoice Quality = 75%\nQuality Mode = Auto\nManual Voice Quality = 40\nCompress Host Listening = true\nUpdate Cap Hz = 30 Hz\n"));
        Assert.Equal(75, Plugin.VoiceQuality.Value);
        Assert.Equal(15, Plugin.HostVoiceQuality.Value);
        Assert.Equal("Normal", Plugin.UpdateCapHz.Value);
        var text = PluginHost.ConfigText(plugin);
        // Obsolete keys are gone from the rewritten file.
        Assert.DoesNotContain("Quality Mode", text);
        Assert.DoesNotContain("Manual Voice Quality", text);
        Assert.DoesNotContain("Compress Host Listening", text);
        Assert.DoesNotContain("Host Microphone Quality", text);

        // Manual mode takes Manual Voice Quality instead, giving 40.
        PluginHost.Load((File, "[Wi-Fi Optimization]\nVoice Quality = 75%\nQuality Mode = Manual\nManual Voice Quality = 40\n"));
        Assert.Equal(40, Plugin.VoiceQuality.Value);

        // A file holding only a current key.
        var folder = PluginHost.NewConfigFolder();
        var path = Path.Combine(folder, File);
        const string plain = "[Wi-Fi Optimization]\nVoice Quality = 80\n";
        System.IO.File.WriteAllText(path, plain);
        BepInEx.Paths.ConfigPath = folder;
        var fresh = new Plugin();
        // Counts this instance's log messages that mention Migrated.
        var migrations = 0;
        ((BepInEx.Unity.IL2CPP.BasePlugin)fresh).Log.LogEvent += (_, e) => migrations += e.Data.ToString().Contains("Migrated") ? 1 : 0;
        Assert.Throws<System.PlatformNotSupportedException>(fresh.Load);
        // No migration is logged and 80 is read as written.
        Assert.Equal(0, migrations);
        Assert.Equal(80, Plugin.VoiceQuality.Value);
    }

    [Fact]
    public void WithTheSettingsMenuThePluginAndEachSettingCarryItsTags()
    {
        PluginHost.Load();
        // Registered under the plug-in id.
        var options = ModSettingsRegistry.Registered["CyvoLor.BigLobbies"];
        Assert.Equal(("Big Lobbies", "CyvoLor", "1.0.0"), (options.Name, options.Author, options.Version));
        var tags = Plugin.HostVoiceQuality.Description.Tags;
        var entry = tags.OfType<ModSettingsEntryTag>().Single();
        var section = tags.OfType<ModSettingsSectionTag>().Single();
        // Host Voice Quality: whole-number slider at order 20, in section Voice at order 20.
        Assert.Equal((1.0, 20), (entry.SliderStep, entry.Order));
        Assert.Equal(("Voice", 20), (section.Section, section.Order));
        // QuietThreshold steps by 0.0001 and Update Cap Hz by 5.
        Assert.Equal(0.0001, Plugin.QuietThreshold.Description.Tags.OfType<ModSettingsEntryTag>().Single().SliderStep);
        Assert.Equal(5.0, Plugin.UpdateCapHz.Description.Tags.OfType<ModSettingsEntryTag>().Single().SliderStep);
    }
}
