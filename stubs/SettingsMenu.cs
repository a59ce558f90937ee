// Stand-in for the optional in-game settings-menu mod's API: it keeps what is registered with it.
using System.Collections.Generic;

namespace ModSettingsMenu.Api
{
    public class ModSettingsModOptions
    {
        public string Name { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
    }

    public class ModSettingsEntryTag
    {
        public double SliderStep { get; set; }
        public int Order { get; set; }
    }

    public class ModSettingsSectionTag
    {
        public string Section { get; set; }
        public int Order { get; set; }
    }

    public static class ModSettingsRegistry
    {
        public static readonly Dictionary<string, ModSettingsModOptions> Registered = new();
        public static void Register(string guid, ModSettingsModOptions options) => Registered[guid] = options;
    }
}
