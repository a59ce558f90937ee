/*
 * Sets up a BepInEx IL2CPP plugin for larger lobbies. It migrates older config files, binds the
 * config entries and installs Harmony patches on Mirror, Steamworks and EpicTransport server and
 * lobby creation methods. It then installs the voice patches and attaches a VoicePump component.
 * Load runs these steps in a fixed order: migrations rewrite the file before any entry is bound,
 * so the bound entries read the migrated values. A settings change only raises a flag.
 * ApplyPendingSettings later clears that flag and refreshes VoiceRoster. Types from the optional
 * settings menu are found by reflection, and when they are absent the entries bind without tags.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Mirror;
using Steamworks;
using EpicTransport;

namespace CyveZa
{
    /// <summary>
    /// The settings menu is a soft dependency, so the plugin still loads without it; SettingTags
    /// then yields no tags.
    /// </summary>
    [BepInPlugin("CyvoLor.BigLobbies", "Big Lobbies", "1.0.0"), BepInDependency("IceBoxStudio.BigWalk.ModSettingsMenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Assigned at the start of Load, so static patch classes and the migration helpers can log
        /// through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        Harmony harmony;

        /// <summary>
        /// These entries are null until Load binds them, so static readers must not run before
        /// Load.
        /// </summary>
        internal static ConfigEntry<int> MaxConnections;
        internal static ConfigEntry<float> QuietThreshold;
        internal static ConfigEntry<int> VoiceQuality;
        internal static ConfigEntry<int> HostVoiceQuality;
        internal static ConfigEntry<string> UpdateCapHz;
        internal static ConfigEntry<float> HearingDistance;
        internal static int VoicePercentage => VoiceQuality.Value;
        /// <summary>
        /// Integer math multiplies before dividing, e.g. 15% gives 17000*15/100 = 2550 and 100%
        /// gives 17000; the largest product, 1,700,000, fits in an int.
        /// </summary>
        internal static int VoiceBitrate => 17000 * VoicePercentage / 100;
        internal static int HostVoiceBitrate => 17000 * HostVoiceQuality.Value / 100;
        /// <summary>
        /// Strips the " Hz" suffix before parsing, so "10 Hz" gives 10. "Normal" fails to parse and
        /// yields 0, which therefore stands for the game's original rate.
        /// </summary>
        internal static int UpdateCapValue => int.TryParse(UpdateCapHz.Value.Replace(" Hz", ""), out int value) ? value : 0;
        /// <summary>
        /// A 0/1 flag kept as an int so Interlocked.Exchange can set and clear it atomically.
        /// </summary>
        static int settingsPending;

        public override void Load()
        {
            // Set before the migrations because both of them write log messages.
            Log = base.Log;
            // Both migrations run before any Bind call, so each entry picks up the value left
            // after Config.Reload.
            MigrateConfigFilename();
            MigrateVoiceConfig();
            // Default 25, limited to the range 1 to 100.
            MaxConnections = Config.Bind("General", "MaxPlayerCount", 25, new ConfigDescription("Maximum players. Applies to the current hosted lobby; lowering this does not kick existing players.", new AcceptableValueRange<int>(1, 100), SettingTags("General", 10, 10, 1)));

            harmony = new Harmony("CyvoLor.BigLobbies");
            HarmonyPatches();
            // Guarded separately, so a failed hook is logged and the rest of Load still runs.
            try { EosCapacityPatch.Install(harmony); } catch (System.Exception exception) { Log.LogError("[CAPACITY] EOS SDK hook installation failed: " + exception); }

            // Noise gate: below this amplitude threshold, ordinary speakers lose priority
            QuietThreshold = Config.Bind("Voice", "QuietThreshold", 0.004f, new ConfigDescription("Decoded amplitude below which an ordinary speaker loses priority ONLY when a listener's voice slots are full.", new AcceptableValueRange<float>(0.0001f, 0.05f), SettingTags("Voice", 20, 10, 0.0001)));
            HostVoiceQuality = Config.Bind("Voice", "Host Voice Quality", 100, new ConfigDescription("Your own transmitted voice bitrate, independent of guest Voice Quality. Percentage of 17 kbps, from 15% to 100%. Applies live. Does not change volume, FEC settings or frame duration.", new AcceptableValueRange<int>(15, 100), SettingTags("Voice", 20, 20, 1)));
            // Wi-Fi Optimization
            VoiceQuality = Config.Bind("Wi-Fi Optimization", "Voice Quality", 100, new ConfigDescription("Guest relay bitrate as a percentage of 17 kbps, from 15% to 100%. 100% preserves original guest packets. Lower values recompress them on the host using extra CPU. Host listening remains original; Host Voice Quality separately controls your own voice. Applies live; frame duration and FEC settings are unchanged.", new AcceptableValueRange<int>(15, 100), SettingTags("Wi-Fi Optimization", 30, 10, 1)));
            UpdateCapHz = Config.Bind(
                "Wi-Fi Optimization",
                "Update Cap Hz",
                "Normal",
                new ConfigDescription("Normal uses the game's original rate. Lower caps reduce upload traffic but make movement less smooth. Never exceeds the game's original rate. Voice packet rate is unchanged. Applies live.",
                    new AcceptableValueList<string>("5 Hz", "10 Hz", "15 Hz", "20 Hz", "25 Hz", "Normal"),
                    SettingTags("Wi-Fi Optimization", 30, 20, 5)));
            // Ordinary guest relay range. Active megaphones/walkie/radio keep special routes.
            HearingDistance = Config.Bind("Wi-Fi Optimization", "Hearing Distance", 30f, new ConfigDescription("Ordinary guest voice relay radius in metres. Does not amplify voices or change native host hearing. Active megaphones, walkie-talkies and radio stations keep their special routes. Applies live.", new AcceptableValueRange<float>(1f, 30f), SettingTags("Wi-Fi Optimization", 30, 30, 1)));
            // Subscribed only after every entry is bound, so the initial binding does not raise
            // the pending flag.
            Config.SettingChanged += OnSettingChanged;
            RegisterSettingsMetadata();
            // Writes the file so that newly bound entries appear in it with their defaults.
            Config.Save();
            VoicePatches.Install();
            AddComponent<VoicePump>();

            Log.LogInfo("Big Lobbies loaded. Live settings and native host hearing.");
        }
        /// <summary>
        /// Copies the legacy file over the new path only when the new file is missing or has no
        /// key=value line; comments, section headers and blank lines do not count as settings.
        /// </summary>
        void MigrateConfigFilename()
        {
            string legacyPath = System.IO.Path.Combine(Paths.ConfigPath, "CyvoLor.CyveZaAndTalk.cfg");
            if (!System.IO.File.Exists(legacyPath)) return;
            if (System.IO.File.Exists(Config.ConfigFilePath))
            {
                foreach (string raw in System.IO.File.ReadLines(Config.ConfigFilePath))
                {
                    string line = raw.Trim();
                    // The first real setting found means the new file is already in use, so the
                    // migration stops without copying. The IndexOf > 0 check requires a key before
                    // '='.
                    if (!line.StartsWith("#") && !line.StartsWith(";") && line.IndexOf('=') > 0) return;
                }
            }
            System.IO.File.Copy(legacyPath, Config.ConfigFilePath, true);
            Config.Reload();
            Log.LogInfo("Migrated saved settings to CyvoLor.BigLobbies.cfg.");
        }
        /// <summary>
        /// Parses the file into a map keyed "[Section]:Key". It returns early when no legacy key is
        /// present. Otherwise it rewrites the file line by line, dropping, renaming or converting
        /// the old keys.
        /// </summary>
        void MigrateVoiceConfig()
        {
            if (!System.IO.File.Exists(Config.ConfigFilePath)) return;
            var lines = System.IO.File.ReadAllLines(Config.ConfigFilePath);
            var values = new System.Collections.Generic.Dictionary<string, string>();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Section names keep their brackets, which is why the lookup keys below include
                // them.
                if (line.StartsWith("[")) { section = line; continue; }
                if (line.StartsWith("#") || line.StartsWith(";")) continue;
                int index = line.IndexOf('=');
                // A key repeated within a section keeps its last value.
                if (index > 0) values[section + ":" + line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            values.TryGetValue("[Wi-Fi Optimization]:Voice Quality", out string oldQuality);
            values.TryGetValue("[Wi-Fi Optimization]:Quality Mode", out string oldMode);
            values.TryGetValue("[Wi-Fi Optimization]:Manual Voice Quality", out string oldManual);
            values.TryGetValue("[Voice]:Host Microphone Quality", out string oldHostVoice);
            values.TryGetValue("[Wi-Fi Optimization]:Update Cap Hz", out string oldCap);
            bool hadQuality = int.TryParse(oldQuality, out int percentage);
            // This is the no-op case: no legacy key is present, the cap is not "30 Hz", and Voice
            // Quality is absent or a plain integer. A file that has already been migrated
            // therefore passes through unchanged.
            if (oldMode == null && oldManual == null && oldHostVoice == null && oldCap != "30 Hz" && !values.ContainsKey("[Wi-Fi Optimization]:Compress Host Listening") && (oldQuality == null || hadQuality)) return;
            // When the old Voice Quality is not a plain integer, the percentage is derived from
            // the older formats instead, defaulting to 100.
            if (!hadQuality)
            {
                percentage = 100;
                // Manual mode with "Manual Voice Quality = 60" gives 60. Otherwise a value like
                // "70%" is split at '%' to give 70.
                if (oldMode == "Manual" && int.TryParse(oldManual, out int manual)) percentage = manual;
                else if (oldQuality != null && int.TryParse(oldQuality.Split('%')[0], out int previous)) percentage = previous;
            }
            var output = new System.Collections.Generic.List<string>();
            section = "";
            foreach (string raw in lines)
            {
                string trimmed = raw.Trim();
                // Header lines are kept verbatim, and the current section is tracked for the key
                // checks below.
                if (trimmed.StartsWith("[")) { section = trimmed; output.Add(raw); continue; }
                int index = trimmed.IndexOf('=');
                if (index > 0 && !trimmed.StartsWith("#") && !trimmed.StartsWith(";"))
                {
                    string key = trimmed.Substring(0, index).Trim();
                    // These keys no longer exist, so their lines are dropped from the output.
                    if (section == "[Wi-Fi Optimization]" && (key == "Quality Mode" || key == "Manual Voice Quality" || key == "Compress Host Listening")) continue;
                    // Clamped to the entry's range 15 to 100, e.g. 10 becomes 15 and 120 becomes
                    // 100.
                    if (section == "[Wi-Fi Optimization]" && key == "Voice Quality") { output.Add("Voice Quality = " + System.Math.Clamp(percentage, 15, 100)); continue; }
                    // "30 Hz" is not in the allowed list of cap values, so it maps to Normal.
                    if (section == "[Wi-Fi Optimization]" && key == "Update Cap Hz" && oldCap == "30 Hz") { output.Add("Update Cap Hz = Normal"); continue; }
                    // Renames the key to Host Voice Quality. If the new key already exists, the
                    // old line is dropped instead, so the file never holds both.
                    if (section == "[Voice]" && key == "Host Microphone Quality")
                    {
                        if (values.ContainsKey("[Voice]:Host Voice Quality")) continue;
                        // An unparseable old value falls back to 100; a parsed one is clamped like
                        // Voice Quality.
                        output.Add("Host Voice Quality = " + (int.TryParse(oldHostVoice, out int v) ? System.Math.Clamp(v, 15, 100) : 100));
                        continue;
                    }
                }
                // Comments, blank lines and unrelated settings are copied unchanged, including
                // their original whitespace.
                output.Add(raw);
            }
            // Writes UTF-8 without a byte order mark.
            System.IO.File.WriteAllLines(Config.ConfigFilePath, output, new System.Text.UTF8Encoding(false));
            // Reloads so the in-memory config matches the rewritten file before Bind runs.
            Config.Reload();
            Log.LogInfo("[VOICE QUALITY] Migrated legacy quality settings to percentage sliders.");
        }

        /// <summary>
        /// Registers name, author and version with the settings menu through reflection. It returns
        /// silently when either type is missing and logs only the innermost exception message on
        /// failure.
        /// </summary>
        static void RegisterSettingsMetadata()
        {
            var registryType = ResolveKnownType("ModSettingsMenu.Api.ModSettingsRegistry");
            var optionsType = ResolveKnownType("ModSettingsMenu.Api.ModSettingsModOptions");
            if (registryType == null || optionsType == null) return;
            try
            {
                var options = System.Activator.CreateInstance(optionsType);
                optionsType.GetProperty("Name").SetValue(options, "Big Lobbies");
                optionsType.GetProperty("Author").SetValue(options, "CyvoLor");
                optionsType.GetProperty("Version").SetValue(options, "1.0.0");
                // Register is invoked as a static method with the signature (string, options
                // type), hence the null target.
                registryType.GetMethod("Register", new[] { typeof(string), optionsType }).Invoke(null, new[] { "CyvoLor.BigLobbies", options });
            }
            catch (System.Exception exception) { Log.LogWarning("Cannot register Mod Settings metadata: " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Only raises the flag; several changes before the next ApplyPendingSettings call collapse
        /// into one refresh.
        /// </summary>
        static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            System.Threading.Interlocked.Exchange(ref settingsPending, 1);
        }
        internal static void ApplyPendingSettings()
        {
            // The exchange reads and clears the flag in one step, so a change raised after it sets
            // the flag again for the next call rather than being lost.
            if (System.Threading.Interlocked.Exchange(ref settingsPending, 0) == 0) return;
            VoiceRoster.Refresh(true);
        }
        /// <summary>
        /// Builds the tag array passed to ConfigDescription. It returns an empty array when the
        /// entry tag type is missing, and only the entry tag when the section tag type is missing.
        /// The step is a double, so fine steps like 0.0001 fit.
        /// </summary>
        static object[] SettingTags(string section, int sectionOrder, int entryOrder, double step)
        {
            var entryType = ResolveKnownType("ModSettingsMenu.Api.ModSettingsEntryTag");
            if (entryType == null) return System.Array.Empty<object>();
            object entry = System.Activator.CreateInstance(entryType);
            entryType.GetProperty("SliderStep").SetValue(entry, step);
            entryType.GetProperty("Order").SetValue(entry, entryOrder);
            var sectionType = ResolveKnownType("ModSettingsMenu.Api.ModSettingsSectionTag");
            if (sectionType == null) return new[] { entry };
            object sectionTag = System.Activator.CreateInstance(sectionType);
            sectionType.GetProperty("Section").SetValue(sectionTag, section);
            sectionType.GetProperty("Order").SetValue(sectionTag, sectionOrder);
            return new[] { entry, sectionTag };
        }

        /// <summary>
        /// Each target is patched independently, so a missing or failing target is logged and the
        /// others still get patched. CreateServer gets both a prefix and a postfix, and
        /// FeedUpdateAttributes gets only a postfix.
        /// </summary>
        void HarmonyPatches()
        {
            TryPatch(
                AccessTools.Method(typeof(NetworkManager), nameof(NetworkManager.StartServer), System.Type.EmptyTypes),
                AccessTools.Method(typeof(NetworkManagerPatch), nameof(NetworkManagerPatch.StartServerPrefix)),
                null,
                "NetworkManager.StartServer");

            TryPatch(
                AccessTools.Method(typeof(NetworkManager), nameof(NetworkManager.StartHost), System.Type.EmptyTypes),
                AccessTools.Method(typeof(NetworkManagerPatch), nameof(NetworkManagerPatch.StartHostPrefix)),
                null,
                "NetworkManager.StartHost");

            TryPatch(
                AccessTools.Method(typeof(NetworkServer), nameof(NetworkServer.Listen), new[] { typeof(int) }),
                AccessTools.Method(typeof(NetworkServerPatch), nameof(NetworkServerPatch.ListenPrefix)),
                null,
                "NetworkServer.Listen");

            TryPatch(
                AccessTools.Method(typeof(HouseNetworkManager), "OnStartServer", System.Type.EmptyTypes),
                AccessTools.Method(typeof(HouseNetworkManagerPatch), nameof(HouseNetworkManagerPatch.OnStartServerPrefix)),
                null,
                "HouseNetworkManager.OnStartServer");

            TryPatch(
                AccessTools.Method(typeof(HouseNetworkManager), "OnStartHost", System.Type.EmptyTypes),
                AccessTools.Method(typeof(HouseNetworkManagerPatch), nameof(HouseNetworkManagerPatch.OnStartHostPrefix)),
                null,
                "HouseNetworkManager.OnStartHost");

            TryPatch(
                AccessTools.Method(typeof(HouseNetworkManager), "CreateHostEosLobbyAsync", System.Type.EmptyTypes),
                AccessTools.Method(typeof(HouseNetworkManagerPatch), nameof(HouseNetworkManagerPatch.CreateHostEosLobbyAsyncPrefix)),
                null,
                "HouseNetworkManager.CreateHostEosLobbyAsync");

            TryPatch(
                AccessTools.Method(typeof(EOSLobby), nameof(EOSLobby.CreateLobby)),
                AccessTools.Method(typeof(EosLobbyPatch), nameof(EosLobbyPatch.CreateLobbyPrefix)),
                null,
                "EOSLobby.CreateLobby");

            TryPatch(
                MethodByTypeName("EOSPrivateLobbyManager", "FeedUpdateAttributes") ?? MethodByTypeName("EOSLobbyManager", "FeedUpdateAttributes"),
                null,
                AccessTools.Method(typeof(EosLobbyManagerPatch), nameof(EosLobbyManagerPatch.FeedUpdateAttributesPostfix)),
                "EOSLobbyManager.FeedUpdateAttributes");

            TryPatch(
                AccessTools.Method(typeof(SteamMatchmaking), nameof(SteamMatchmaking.CreateLobby)),
                AccessTools.Method(typeof(SteamMatchmakingPatch), nameof(SteamMatchmakingPatch.CreateLobbyPrefix)),
                null,
                "SteamMatchmaking.CreateLobby");

            TryPatch(
                AccessTools.Method(typeof(SteamMatchmaking), nameof(SteamMatchmaking.SetLobbyMemberLimit)),
                AccessTools.Method(typeof(SteamMatchmakingPatch), nameof(SteamMatchmakingPatch.SetLobbyMemberLimitPrefix)),
                null,
                "SteamMatchmaking.SetLobbyMemberLimit");

            TryPatch(
                AccessTools.Method(typeof(Server), nameof(Server.CreateServer)),
                AccessTools.Method(typeof(EpicTransportServerPatch), nameof(EpicTransportServerPatch.CreateServerPrefix)),
                AccessTools.Method(typeof(EpicTransportServerPatch), nameof(EpicTransportServerPatch.CreateServerPostfix)),
                "EpicTransport.Server.CreateServer");
        }

        /// <summary>
        /// Returns null when the type cannot be resolved; TryPatch then logs the target as not
        /// found.
        /// </summary>
        static MethodInfo MethodByTypeName(string typeName, string methodName)
        {
            System.Type type = ResolveKnownType(typeName);
            return type == null ? null : AccessTools.Method(type, methodName);
        }

        /// <summary>
        /// Name matching is case-sensitive and never throws; null means no loaded assembly defines
        /// the type.
        /// </summary>
        internal static System.Type ResolveKnownType(string typeName)
        {
            // Resolve game and transport types by exact reflected name.
            System.Type type = typeof(Server).Assembly.GetType(typeName, false, false) ?? typeof(HouseNetworkManager).Assembly.GetType(typeName, false, false) ?? typeof(NetworkManager).Assembly.GetType(typeName, false, false) ?? System.Type.GetType(typeName, false, false);
            if (type != null) return type;
            // The fallback scan is what finds types in assemblies not referenced here, such as the
            // settings menu's.
            foreach (Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false, false);
                if (type != null) return type;
            }
            return null;
        }

        void TryPatch(MethodInfo original, MethodInfo prefix, MethodInfo postfix, string patchName)
        {
            // A null target is logged as an error, and no patch is attempted for it.
            if (original == null)
            {
                Log.LogError($"Failed to find patch target: {patchName}");
                return;
            }

            try
            {
                // Only the hooks that were supplied are wrapped; a null prefix or postfix stays
                // null, so Harmony skips it.
                harmony.Patch(
                    original,
                    prefix: prefix == null ? null : new HarmonyMethod(prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(postfix));
            }
            catch (System.Exception e)
            {
                // The failure is logged, and the caller goes on with the next patch.
                Log.LogError($"Failed to apply the patch for {patchName}: {e}");
            }
        }
    }
}
