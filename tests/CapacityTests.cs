/*
 * Checks the plug-in's player-limit and update-rate patches through the stubs: a loaded limit of
 * 30 must reach every hosting call, both lobby APIs, the transport server and the private-lobby
 * update; ApplyLive must push a changed limit out; and the update cap must lower the server tick
 * rate only while hosting and give the game's rate back.
 */
using CyveZa;
using Epic.OnlineServices.Lobby;
using EpicTransport;
using Mirror;
using Steamworks;
using Xunit;

namespace BigLobbies.Tests;

public class CapacityTests
{
    const string Config = "CyvoLor.BigLobbies.cfg";

    [Fact]
    public void EveryHostingCallEndsWithTheConfiguredLimit()
    {
        // MaxPlayerCount in the loaded config sets the limit to 30.
        PluginHost.Load((Config, "[General]\nMaxPlayerCount = 30\n"));
        var manager = new HouseNetworkManager();
        // Each entry point starts from 4, so each must raise the limit to 30 by itself.
        foreach (var start in new System.Action[] { manager.StartHost, manager.StartServer, manager.OnStartServer, manager.OnStartHost, manager.CreateHostEosLobbyAsync })
        {
            manager.maxConnections = 4;
            start();
            Assert.Equal(30, manager.maxConnections);
        }
        NetworkServer.maxConnections = 4;
        NetworkServer.Listen(4);
        // The stub's Listen marks the server active; this clears it for the checks that follow.
        NetworkServer.active = false;
        Assert.Equal(30, NetworkServer.maxConnections);
        var lobby = new EOSLobby();
        lobby.CreateLobby(4, LobbyPermissionLevel.Inviteonly, true);
        Assert.Equal(30u, lobby.MaxMembers);
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, 4);
        Assert.Equal(30, SteamMatchmaking.MemberLimit);
        SteamMatchmaking.SetLobbyMemberLimit(new CSteamID(7), 4);
        Assert.Equal(30, SteamMatchmaking.MemberLimit);
        var server = Server.CreateServer(new EosTransport(), 4);
        Assert.Equal(30, server.maxConnections);
        // The patch also keeps the server it resized.
        Assert.Same(server, MaxConnectionsPatch.ActiveTransportServer);
        var modification = new LobbyModification();
        new EOSPrivateLobbyManager().FeedUpdateAttributes(modification);
        Assert.Equal(30u, modification.MaxMembers);
    }

    [Fact]
    public void ApplyLiveReappliesAChangedLimitOnlyWhenSomethingDrifted()
    {
        PluginHost.Load();
        var manager = new HouseNetworkManager();
        // Gives ApplyLive a manager, an active server and a transport server to update; the
        // finally block clears these shared statics again.
        NetworkManager.singleton = manager;
        var server = Server.CreateServer(new EosTransport(), 4);
        NetworkServer.active = true;
        try
        {
            MaxConnectionsPatch.ApplyLive();
            Plugin.MaxConnections.Value = 12;
            MaxConnectionsPatch.ApplyLive();
            Assert.Equal((12, 12, 12), (manager.maxConnections, NetworkServer.maxConnections, server.maxConnections));

            // A hand-set 99 survives ApplyLive, but once NetworkServer drifts to 5 both are set
            // back to 12.
            manager.maxConnections = 99;
            MaxConnectionsPatch.ApplyLive();
            Assert.Equal(99, manager.maxConnections);

            NetworkServer.maxConnections = 5;
            MaxConnectionsPatch.ApplyLive();
            Assert.Equal((12, 12), (manager.maxConnections, NetworkServer.maxConnections));
        }
        finally { NetworkServer.active = false; NetworkManager.singleton = null; }
    }

    [Fact]
    public void UpdateCapLimitsTickRateWhileHostingAndRestoresTheGameRate()
    {
        PluginHost.Load();
        NetworkServer.active = false;
        UpdateRateCap.Tick();
        NetworkServer.tickRate = 60;
        Plugin.UpdateCapHz.Value = "15 Hz";
        NetworkServer.active = true;
        UpdateRateCap.Tick();
        Assert.Equal(15, NetworkServer.tickRate);
        Plugin.UpdateCapHz.Value = "Normal";
        UpdateRateCap.Tick();
        Assert.Equal(60, NetworkServer.tickRate);

        // Stopping while capped at 10 gives back 60, the rate before the cap.
        Plugin.UpdateCapHz.Value = "10 Hz";
        UpdateRateCap.Tick();
        NetworkServer.active = false;
        UpdateRateCap.Tick();
        Assert.Equal(60, NetworkServer.tickRate);

        NetworkServer.active = true;
        UpdateRateCap.Tick();
        // A rate set elsewhere while capped (20) is kept on stop; the last line restores 60.
        NetworkServer.tickRate = 20;
        NetworkServer.active = false;
        UpdateRateCap.Tick();
        Assert.Equal(20, NetworkServer.tickRate);
        NetworkServer.tickRate = 60;
    }
}
