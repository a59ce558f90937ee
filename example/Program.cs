// The start: does the mod loader's part (load the plug-in) and the game host's part (host a lobby
// with a limit of 4, then run a few frames), printing the player limit each hosting call ended with.
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Epic.OnlineServices.Lobby;
using EpicTransport;
using Mirror;
using Steamworks;

// Set before the plug-in is constructed, because the BasePlugin constructor opens its .cfg file
// under Paths.ConfigPath; with no argument the default config folder stays.
Paths.ConfigPath = args.Length > 0 ? args[0] : Paths.ConfigPath;
var plugin = new CyveZa.Plugin();
// A failing Load is only logged, so the hosting calls below still run and print the game's
// unchanged limit of 4.
try { plugin.Load(); }
catch (Exception exception) { new ManualLogSource("BepInEx").LogError($"Error loading [Big Lobbies 1.0.0]: {exception.Message}"); }

// The game's own limit. Each printed value shows whether the plug-in's patches kept 4 or replaced
// it with the configured player count.
const int gameLimit = 4;
var manager = new HouseNetworkManager { maxConnections = gameLimit };
manager.StartHost();
Console.WriteLine($"NetworkManager.StartHost: maxConnections={manager.maxConnections}");
NetworkServer.Listen(gameLimit);
Console.WriteLine($"NetworkServer.Listen({gameLimit}): maxConnections={NetworkServer.maxConnections}");
var lobby = new EOSLobby();
lobby.CreateLobby(gameLimit, LobbyPermissionLevel.Inviteonly, true);
Console.WriteLine($"EOSLobby.CreateLobby({gameLimit}): max members={lobby.MaxMembers}");
SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, gameLimit);
Console.WriteLine($"SteamMatchmaking.CreateLobby({gameLimit}): member limit={SteamMatchmaking.MemberLimit}");
SteamMatchmaking.SetLobbyMemberLimit(new CSteamID(1), gameLimit);
Console.WriteLine($"SteamMatchmaking.SetLobbyMemberLimit({gameLimit}): member limit={SteamMatchmaking.MemberLimit}");
var server = Server.CreateServer(new EosTransport(), gameLimit);
Console.WriteLine($"EpicTransport.Server.CreateServer({gameLimit}): maxConnections={server.maxConnections}");
var modification = new LobbyModification();
var options = new LobbyModificationSetMaxMembersOptions { MaxMembers = gameLimit };
modification.SetMaxMembers(ref options);
new EOSPrivateLobbyManager().FeedUpdateAttributes(modification);
Console.WriteLine($"EOSPrivateLobbyManager.FeedUpdateAttributes: max members={modification.MaxMembers}");

// Each frame advances the clock by 1/60 s, so after three frames unscaledTime is 0.05 higher and
// timers based on it can come due.
for (int frame = 1; frame <= 3; frame++)
{
    UnityEngine.Time.frameCount = frame;
    UnityEngine.Time.unscaledDeltaTime = 1 / 60f;
    UnityEngine.Time.unscaledTime += 1 / 60f;
    // Update is found by reflection on each component, and a component without a public Update is
    // skipped through the null-conditional call.
    foreach (var component in BasePlugin.Components) component.GetType().GetMethod("Update")?.Invoke(component, null);
}
// The count comes from the static Components list, which AddComponent fills during Load.
Console.WriteLine($"Ran 3 frames of {BasePlugin.Components.Count} plug-in component(s).");
