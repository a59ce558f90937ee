/*
 * Tests VoiceRoster, which decides which voice sources each guest holds and forwards relayed voice
 * only to the holders. Players stand on the x axis; Add creates a connection, server client and
 * character for each id, with id 0 as host, and TickAt sets the clock and recomputes the rosters.
 * Got decodes sent packets into short tokens, so each assertion compares what every connection
 * received since its last read. The tests cover hearing range with delayed removal, muting,
 * crowding priority by radio and loudness, replay of recent frames to a new holder, radio rooms,
 * the hearing distance setting and a stopped server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyveZa;
using Dissonance;
using Dissonance.Audio.Codecs;
using Dissonance.Integrations.MirrorIgnorance;
using Dissonance.Networking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using Xunit;
using Segment = Il2CppSystem.ArraySegment<byte>;

namespace BigLobbies.Tests;

/// <summary>A host (player and connection 0) and guests (player id = connection id) on one voice server.</summary>
public class VoiceRosterTests : IDisposable
{
    /// <summary>
    /// Session written into every packet; matches the server's.
    /// </summary>
    const uint Session = 7;
    static readonly CodecSettings Opus = new(Codec.Opus, 960, 48000);
    readonly MirrorIgnoranceServer server = new() { SessionId = Session };
    readonly List<UnityEngine.Object> made = new();
    /// <summary>
    /// Indexed by player id; 14 is the most the crowded test adds.
    /// </summary>
    readonly NetworkConnectionToClient[] c = new NetworkConnectionToClient[14];
    readonly PlayerCharacter[] p = new PlayerCharacter[14];
    /// <summary>
    /// The comms object the roster reports after Bind; the radio rooms it joins are checked.
    /// </summary>
    readonly DissonanceComms comms;

    public VoiceRosterTests()
    {
        PluginHost.Load();
        // The clock starts at 100, the time most tests tick at first.
        VoicePatches.Ready = true; NetworkServer.active = true; Time.unscaledTime = 100;
        Make(new DissonanceComms());
        VoiceRoster.Bind(server);
        comms = VoiceRoster.CaptureComms;
    }

    public void Dispose()
    {
        foreach (var o in made) UnityEngine.Object.Destroy(o);
        // Radios are also taken out of the static list they were added to, so the next test starts
        // without them.
        foreach (var radio in made.OfType<RadioVoiceAssigner>()) RadioVoiceAssigner.allRadios.Remove(radio);
        VoiceRoster.Reset();
        VoicePatches.Ready = NetworkServer.active = false; NetworkServer.localConnection = null;
        // Both clock values go back to zero, since the crowded test sets the delta.
        Time.unscaledTime = Time.unscaledDeltaTime = 0;
    }

    T Make<T>(T o) where T : UnityEngine.Object { made.Add(o); return o; }

    void Add(params (int Id, float X)[] players)
    {
        foreach (var (id, x) in players)
        {
            // Id 0 gets an empty address and becomes the server's local connection; guests are
            // named by id.
            c[id] = new NetworkConnectionToClient(id, id == 0 ? "" : "guest" + id);
            if (id == 0) NetworkServer.localConnection = c[id];
            // Player id equals connection id.
            server.Clients.Add(new ClientInfo<MirrorConn>("p" + id, (ushort)id, Opus, new MirrorConn(c[id])));
            // Its identity is tracked too, so Dispose destroys it.
            var networking = Make(new PlayerNetworking { connectionToClient = c[id] }); Make(networking.netIdentity);
            p[id] = Make(new PlayerCharacter { playerNetworking = networking });
            At(id, x);
        }
    }

    void At(int id, float x) => p[id].transform.position = new Vector3(x, 0, 0);

    RadioVoiceAssigner Radio(float x, PlayerCharacter broadcaster = null)
    {
        var voice = Make(new VoicePlayer()); voice.transform.position = new Vector3(x, 0, 0);
        // Broadcasting only when a broadcaster is given; every radio shares room "r".
        var radio = Make(new RadioVoiceAssigner { roomName = "r", voicePlayer = voice, isBroadcasting = broadcaster != null, latestBroadcastPlayer = broadcaster });
        RadioVoiceAssigner.allRadios.Add(radio);
        return radio;
    }

    /// <summary>
    /// Sets the clock before Tick, which reads it.
    /// </summary>
    static void TickAt(float time) { Time.unscaledTime = time; VoiceRoster.Tick(); }

    static PacketWriter Writer() => new(new Il2CppStructArray<byte>(256));

    /// <summary>A guest's voice frame as its client sends it: a VoiceData inside a ServerRelayUnreliable.</summary>
    static Segment Voice(int sender, int sequence) =>
        Writer().WriteRelay(Session, new ushort[] { 0 }, Writer().WriteVoiceData(Session, (ushort)sender, 1, (ushort)sequence, Array.Empty<(ushort, ushort)>(), new byte[] { 9, 9 }).Written, false).Written;

    /// <summary>
    /// A client state for the player id with its room list.
    /// </summary>
    static Segment State(int id, params string[] rooms)
    {
        var list = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var room in rooms) list.Add(room);
        return Writer().WriteClientState(Session, "p" + id, (ushort)id, Opus, new Il2CppSystem.Collections.ObjectModel.ReadOnlyCollection<string>(list)).Written;
    }

    /// <summary>What a connection received since the last call: S (state), R (remove) or V (voice) with the player id, and #sequence for voice.</summary>
    string Got(int id)
    {
        // After the header and a 32-bit value: S for ClientState, R for RemoveClient, otherwise
        // voice as V sender # sequence.
        var text = string.Join(" ", c[id].Received.Select(packet =>
        {
            var reader = new PacketReader(new Segment(new Il2CppStructArray<byte>(packet)));
            var type = default(MessageTypes); reader.ReadPacketHeader(ref type); reader.ReadUInt32();
            ushort player;
            if (type == MessageTypes.ClientState) return "S" + reader.ReadClientStateHeader().PlayerId;
            if (type == MessageTypes.RemoveClient) { reader.ReadRemoveClient(out player); return "R" + player; }
            reader.ReadVoicePacketHeader1(out player); reader.ReadVoicePacketHeader2(out _, out var sequence, out _);
            return "V" + player + "#" + sequence;
        }));
        // Clearing makes the next call report only new packets.
        c[id].Received.Clear();
        return text;
    }

    [Fact]
    public void EachGuestHoldsTheHostAndTheGuestsInRange_AndAGuestThatWalksAwayIsRemoved()
    {
        Add((0, 0), (1, 10), (2, 25), (3, 100));
        TickAt(100);
        // At the default hearing distance 30, guest 1 holds the host and guest 2 (15 apart); guest
        // 3, 75 from the nearest guest, holds only the host, and the host gets no states.
        Assert.Equal(("S0 S2", "S0 S1", "S0", ""), (Got(1), Got(2), Got(3), Got(0)));
        // Five slots: two each for guests 1 and 2, one for guest 3.
        Assert.Equal(5, VoiceRoster.AllocatedSlots);

        At(2, 200);
        TickAt(100.2f);
        // 0.2 s after walking away nothing is removed yet; by 101 the pair is removed from each
        // other.
        Assert.Equal(("", ""), (Got(1), Got(2)));
        TickAt(101);
        Assert.Equal(("R2", "R1", ""), (Got(1), Got(2), Got(3)));
    }

    [Fact]
    public void VoiceReachesTheHostAndTheGuestsHoldingIt_NeverItsSender_AndNobodyWhenMuted()
    {
        Add((0, 0), (1, 10), (2, 20), (3, 100));
        TickAt(100);
        foreach (var id in new[] { 0, 1, 2, 3 }) Got(id);
        Time.unscaledTime = 100.2f;

        // A client's own state returns false, while its voice is handled.
        Assert.False(VoiceRoster.Incoming(server, c[1], State(1)));
        // Sent to player 0 only, yet forwarded to the host and to guest 2, 10 away; guest 3, 90
        // away, and the sender get nothing.
        Assert.True(VoiceRoster.Incoming(server, c[1], Voice(1, 5)));
        Assert.Equal(("V1#5", "", "V1#5", ""), (Got(0), Got(1), Got(2), Got(3)));

        // Muting guest 2 removes it from guest 1 at once, and its voice then reaches nobody, the
        // host included.
        Assert.True(VoiceRoster.SetMuted(p[2].playerNetworking, true));
        Assert.Equal("R2", Got(1));
        Assert.True(VoiceRoster.Incoming(server, c[2], Voice(2, 6)));
        Assert.Equal(("", "", "", ""), (Got(0), Got(1), Got(2), Got(3)));
    }

    [Fact]
    public void WhenCrowded_OnlyRadioAndRecentlyLoudGuestsGetASlot_TheLoudestFirst()
    {
        // Fourteen players one unit apart, all within range of one another.
        Add(Enumerable.Range(0, 14).Select(id => (id, (float)id)).ToArray());
        // p13 broadcasts on a radio at 13; a second radio at 1, beside guest 1, stays idle.
        Radio(13, p[13]); Radio(1);
        TickAt(100);
        // Crowded: guest 1 holds only the host and the broadcaster.
        Assert.Equal("S0 S13", Got(1));

        // With a one-second delta each guest from 2 to 12 is observed at id/100, so 12 is loudest
        // at 0.12.
        Time.unscaledDeltaTime = 1;
        for (int id = 2; id <= 12; id++) VoiceRoster.ObserveVoice("p" + id, id / 100f);
        TickAt(100.1f);
        // Ten slots go loudest first, 12 down to 3; guest 2, quietest at 0.02, gets none, leaving
        // guest 1 with twelve sources.
        Assert.Equal("S12 S11 S10 S9 S8 S7 S6 S5 S4 S3", Got(1));
    }

    [Fact]
    public void ANewlyAddedSourceHasItsLastFifthOfASecondReplayed_AfterItsState()
    {
        // Guest 2 starts at 100, out of range of guest 1.
        Add((0, 0), (1, 10), (2, 100));
        TickAt(100);
        // Three frames arrive while guest 1 does not hold guest 2.
        foreach (var (time, sequence) in new[] { (100.5f, 1), (100.85f, 2), (100.95f, 3) })
        { Time.unscaledTime = time; VoiceRoster.Incoming(server, c[2], Voice(2, sequence)); }
        Got(1);

        // Guest 2 moves to 5 units from guest 1.
        At(2, 15);
        TickAt(101);
        // The state comes first, on its own.
        Assert.Equal("S2", Got(1));
        Time.unscaledTime = 101.1f; VoiceRoster.Flush();
        // Nothing is replayed 0.1 s after the state.
        Assert.Equal("", Got(1));
        Time.unscaledTime = 101.2f; VoiceRoster.Flush();
        // At 101.2 the frames from the last 0.2 s before the state at 101 come through: sequences
        // 2 and 3 at 100.85 and 100.95, not 1 at 100.5.
        Assert.Equal("V2#2 V2#3", Got(1));
        VoiceRoster.Flush();
        // The replay is sent once.
        Assert.Equal("", Got(1));
    }

    [Fact]
    public void ASingleBroadcasterReachesAFarGuestByRadio_TwoBroadcastersInARoomDoNot()
    {
        Add((0, 0), (1, 0), (2, 500), (3, 1000));
        // The radio at 0 is broadcast by p1; radios beside guests 2 and 3 are idle.
        Radio(0, p[1]); Radio(500); var third = Radio(1000);
        TickAt(100);
        // Far guest 2 holds p1 through its radio, plus the host.
        Assert.Equal("S0 S1", Got(2));
        // The capture comms joins the radio room.
        Assert.Equal(new[] { "r" }, comms.Rooms.Joined);
        Time.unscaledTime = 100.2f;
        VoiceRoster.Incoming(server, c[1], Voice(1, 1));
        Assert.Equal("V1#1", Got(2));

        // A second broadcaster in room "r" makes the radio path drop.
        third.isBroadcasting = true; third.latestBroadcastPlayer = p[3];
        TickAt(101);
        Assert.Equal("R1", Got(2));
    }

    [Fact]
    public void AStateOfASourceOffTheRosterIsDropped_AndTheHostStateCarriesItsRadioRooms()
    {
        Add((0, 0), (1, 10), (3, 200));
        var radio = Radio(200);
        TickAt(100);
        // 200 and 190 apart, each holds only the host.
        Assert.Equal(("S0", "S0"), (Got(1), Got(3)));
        radio.isBroadcasting = true; radio.latestBroadcastPlayer = p[3];
        TickAt(101);
        // When guest 3 broadcasts both get the host state again, yet neither gains guest 3.
        Assert.Equal(("S0", "S0"), (Got(1), Got(3)));

        var data = State(3);
        // A state of p3 towards guest 1, which does not hold it, is dropped.
        Assert.False(VoiceRoster.FilterOutgoing(server, ref data, new MirrorConn(c[1])));
        data = State(0, "own");
        // The host's state passes, but its room list "own" is replaced with the one radio room
        // "r".
        Assert.True(VoiceRoster.FilterOutgoing(server, ref data, new MirrorConn(c[1])));
        var reader = new PacketReader(data);
        var type = default(MessageTypes); reader.ReadPacketHeader(ref type); reader.ReadUInt32();
        Assert.Equal(0, reader.ReadClientStateHeader().PlayerId);
        Assert.Equal(((ushort)1, "r"), (reader.ReadUInt16(), reader.ReadString()));
    }

    [Fact]
    public void ChangingHearingDistanceRebuildsTheRostersOnTheNextApply()
    {
        Add((0, 0), (1, 10), (2, 20));
        TickAt(100);
        Assert.Equal(("S0 S2", "S0 S1"), (Got(1), Got(2)));

        Plugin.HearingDistance.Value = 5;
        // Shrinking range to 5 removes guests 1 and 2, 10 apart, from each other on apply.
        Plugin.ApplyPendingSettings();
        Assert.Equal(("R2", "R1"), (Got(1), Got(2)));

        At(2, 12);
        // Moving within 2 units and applying again sends nothing, since no setting changed.
        Plugin.ApplyPendingSettings();
        Assert.Equal("", Got(1));
    }

    [Fact]
    public void WhenTheServerStops_TickResetsTheRosterState()
    {
        Add((0, 0), (1, 10));
        Radio(10, p[1]);
        TickAt(100);
        // Two peers and one joined room before the stop.
        Assert.Equal((2, 1), (VoiceRoster.PeerCount, comms.Rooms.Joined.Count));

        NetworkServer.active = false;
        // One Tick after the server stops clears the server, the peers and the rooms.
        VoiceRoster.Tick();
        Assert.Null(VoiceRoster.Server);
        Assert.Equal((0, 0), (VoiceRoster.PeerCount, comms.Rooms.Joined.Count));
    }
}
