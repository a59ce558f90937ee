/*
 * Exercises RelayQuality and VoiceRoster on the host: a guest's relayed voice frame is re-encoded
 * smaller for listeners when VoiceQuality is below 100, and passed through byte for byte at 100 or
 * when no Opus library can be loaded. HostVoiceQuality is checked to change the host microphone's
 * bitrate while the server runs and put it back afterwards. The system libopus is called directly
 * to make a real frame and to decode what listeners receive, and is linked into a temporary
 * plug-in folder as opus.dll for the plug-in to load. Host sets up three guests and the roster,
 * Pump advances time and ticks each frame, and Dispose undoes every static setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CyveZa;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs;
using Dissonance.Integrations.MirrorIgnorance;
using Dissonance.Networking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using Xunit;
using Segment = Il2CppSystem.ArraySegment<byte>;

namespace BigLobbies.Tests;

public class RelayQualityTests : IDisposable
{
    /// <summary>
    /// Shared library name; the test binds to it directly and links the plug-in's expected file to
    /// it.
    /// </summary>
    const string Opus = "libopus.so.0";
    /// <summary>
    /// Raw libopus entry points, used only by the test to make and check frames.
    /// </summary>
    [DllImport(Opus)] static extern IntPtr opus_encoder_create(int rate, int channels, int application, out int error);
    [DllImport(Opus)] static extern int opus_encoder_ctl(IntPtr encoder, int request, int value);
    [DllImport(Opus)] static extern int opus_encode_float(IntPtr encoder, float[] pcm, int samples, byte[] output, int capacity);
    [DllImport(Opus)] static extern void opus_encoder_destroy(IntPtr encoder);
    [DllImport(Opus)] static extern IntPtr opus_decoder_create(int rate, int channels, out int error);
    [DllImport(Opus)] static extern int opus_decode_float(IntPtr decoder, byte[] input, int length, float[] pcm, int capacity, int fec);
    [DllImport(Opus)] static extern void opus_decoder_destroy(IntPtr decoder);
    /// <summary>Debian's libopus0 in the multiarch folder of the machine the test runs on (x86_64 or Arm).</summary>
    static readonly string SystemOpus = $"/usr/lib/{(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64")}-linux-gnu/{Opus}";

    /// <summary>
    /// Session 7 matches the session written into every packet below.
    /// </summary>
    readonly MirrorIgnoranceServer server = new() { SessionId = 7 };
    /// <summary>
    /// Indexed by the guest's player id; its connection id is one higher.
    /// </summary>
    readonly List<NetworkConnection> guests = new();
    readonly List<UnityEngine.Object> objects = new();
    /// <summary>
    /// Log text at Warning level, collected by the handler Host adds.
    /// </summary>
    readonly List<string> warnings = new();
    /// <summary>
    /// Null until Host runs; Dispose deletes the folder only when set.
    /// </summary>
    string dataPath;

    /// <summary>Hosts three guests standing side by side, with opus.dll in the game's plug-in folder or not.</summary>
    void Host(int quality, bool opus, int hostQuality = 100)
    {
        PluginHost.Load();
        Pump(1); // a frame before hosting, which also ends any microphone state of an earlier test
        Plugin.Log.LogEvent += (_, e) => { if (e.Level == BepInEx.Logging.LogLevel.Warning) warnings.Add(e.Data.ToString()); };
        Plugin.VoiceQuality.Value = quality;
        Plugin.HostVoiceQuality.Value = hostQuality;
        dataPath = PluginHost.NewConfigFolder();
        // A Plugins/x86_64 folder under the fake game data path.
        var plugins = Directory.CreateDirectory(Path.Combine(dataPath, "Plugins", "x86_64")).FullName;
        // A symbolic link lets the Windows file name resolve to the machine's libopus.
        if (opus) File.CreateSymbolicLink(Path.Combine(plugins, "opus.dll"), SystemOpus);
        Application.dataPath = dataPath;
        VoicePatches.Ready = NetworkServer.active = true;
        // A fixed start for the clock; Pump moves it forward from here.
        Time.unscaledTime = 5000;
        for (ushort id = 0; id < 3; id++)
        {
            // Connection ids 1 to 3 for player ids 0 to 2.
            var connection = new NetworkConnectionToClient(id + 1);
            // Each guest advertises Opus with 960-sample frames at 48 kHz.
            server.Clients.Add(new ClientInfo<MirrorConn>("guest" + id, id, new CodecSettings(Codec.Opus, 960, 48000), new MirrorConn(connection)));
            var body = new GameObject("guest" + id);
            var player = body.AddComponent<PlayerCharacter>();
            player.playerNetworking = body.AddComponent<PlayerNetworking>();
            player.playerNetworking.connectionToClient = connection;
            // Guests stand at x = 0, 1 and 2, one unit apart.
            player.transform.position = new Vector3(id, 0, 0);
            guests.Add(connection); objects.AddRange(new UnityEngine.Object[] { body, player, player.playerNetworking });
        }
        // The roster is bound to this server and refreshed at once; four pumped frames then send
        // the initial states, which the tests clear before speaking.
        VoiceRoster.Bind(server);
        VoiceRoster.Refresh(true);
        Pump(4);
    }

    /// <summary>Frames of VoicePump: time goes on, then quality, roster and onset frames are ticked.</summary>
    static void Pump(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // 0.05 s per frame, so ten frames move the clock by 0.5 s.
            Time.unscaledTime += 0.05f;
            // Quality is ticked before the roster, then queued sends are flushed.
            RelayQuality.Tick(); VoiceRoster.Tick(); VoiceRoster.Flush();
        }
    }

    static byte[] Voice(ushort sequence, byte[] frame)
    {
        // Session 7, sender 0, the given sequence and one channel entry; Written covers only the
        // bytes written.
        var voice = new PacketWriter(new Il2CppStructArray<byte>(2048)).WriteVoiceData(7, 0, 1, sequence, new[] { ((ushort)0, (ushort)1) }, frame).Written;
        // Copies just Count bytes out of the 2048-byte buffer, so comparisons see the exact
        // packet.
        return ((byte[])voice.Array)[..voice.Count];
    }

    /// <summary>
    /// Guest 0 relays to players 1 and 2; Incoming must report the packet handled.
    /// </summary>
    void Speak(byte[] voice) => Assert.True(VoiceRoster.Incoming(server, guests[0],
        new PacketWriter(new Il2CppStructArray<byte>(2048)).WriteRelay(7, new ushort[] { 1, 2 }, new Segment(new Il2CppStructArray<byte>(voice)), false).Written));

    /// <summary>The voice packets a guest received, waiting up to 2 s for the background worker.</summary>
    byte[][] Heard(int guest, bool wait = true)
    {
        // Byte 2 of each packet is compared with the VoiceData type, so state packets are ignored.
        byte[][] voice() => guests[guest].Received.Where(p => p[2] == (byte)MessageTypes.VoiceData).ToArray();
        // Polls up to 200 times at 10 ms, pumping a frame each time so results are flushed; with
        // wait false it reads once.
        for (int i = 0; i < 200 && wait && voice().Length == 0; i++) { Thread.Sleep(10); Pump(1); }
        return voice();
    }

    static (ushort Sender, ushort Sequence, byte[] Frame) Read(byte[] packet)
    {
        var reader = new PacketReader(new Segment(new Il2CppStructArray<byte>(packet)));
        var type = default(MessageTypes);
        // Packet header, then a 32-bit value, skipped.
        reader.ReadPacketHeader(ref type); reader.ReadUInt32();
        reader.ReadVoicePacketHeader1(out var sender); reader.ReadVoicePacketHeader2(out _, out var sequence, out var channels);
        // Two 16-bit values per channel entry are skipped to reach the frame.
        for (int i = 0; i < channels * 2; i++) reader.ReadUInt16();
        var frame = reader.ReadByteSegment();
        // Copies the frame bytes out of the segment's window.
        return (sender, sequence, ((byte[])frame.Array)[frame.Offset..(frame.Offset + frame.Count)]);
    }

    [Fact]
    public void AtHalfQuality_ListenersGetASmallerReencodedFrame_AtFullQualityTheOriginal()
    {
        Host(50, true);
        // Mono 48 kHz encoder; one control call configures it before a frame is made.
        var encoder = opus_encoder_create(48000, 1, 2048, out _);
        opus_encoder_ctl(encoder, 4002, 17000);
        // 960 samples, one 20 ms frame at 48 kHz, of a sine at amplitude 0.3.
        var pcm = Enumerable.Range(0, 960).Select(i => 0.3f * MathF.Sin(i * 0.0576f)).ToArray();
        var output = new byte[1276];
        // Trims the buffer to the byte count the encoder returns.
        var frame = output[..opus_encode_float(encoder, pcm, 960, output, output.Length)];
        opus_encoder_destroy(encoder);
        // Drops the states sent while hosting.
        guests.ForEach(g => g.Received.Clear());
        Speak(Voice(5, frame));
        var decoder = opus_decoder_create(48000, 1, out _);
        foreach (var listener in new[] { 1, 2 })
        {
            // Each listener gets one voice packet that keeps sender 0 and sequence 5.
            var (sender, sequence, relayed) = Read(Assert.Single(Heard(listener)));
            Assert.Equal((0, 5), (sender, sequence));
            // The re-encoded frame is at least one byte shorter than the original.
            Assert.InRange(relayed.Length, 1, frame.Length - 1);
            // It still decodes to a full 960-sample frame.
            Assert.Equal(960, opus_decode_float(decoder, relayed, relayed.Length, pcm, 960, 0));
        }
        opus_decoder_destroy(decoder);
        // The speaker gets nothing; no waiting, since nothing is expected.
        Assert.Empty(Heard(0, false));

        Plugin.VoiceQuality.Value = 100;
        // Ten frames, 0.5 s, let the tick take up the new quality before speaking again.
        Pump(10);
        guests.ForEach(g => g.Received.Clear());
        var original = Voice(6, frame);
        Speak(original);
        // At 100 the original packet is forwarded unchanged.
        Assert.Equal(original, Assert.Single(Heard(1)));
    }

    [Fact]
    public void WithoutOpus_TheWarningComesOnce_AndGuestsGetOriginalPackets()
    {
        // A library loaded by an earlier test stays loaded; forget it so this load finds no file.
        typeof(RelayQuality).GetNestedType("Native", BindingFlags.NonPublic).GetField("library", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, IntPtr.Zero);
        Host(50, false);
        Pump(10);
        // One warning across every frame ticked so far, not one per tick.
        Assert.Single(warnings, w => w.Contains("recompression unavailable"));
        guests.ForEach(g => g.Received.Clear());
        // Arbitrary frame bytes, which must pass through as they are.
        var original = Voice(5, new byte[] { 0xF8, 1, 2, 3 });
        Speak(original);
        Assert.Equal(original, Assert.Single(Heard(1)));
    }

    [Fact]
    public void HostVoiceQuality_SetsTheMicrophoneBitrateWhileHosting_AndPutsItBackAfter()
    {
        var comms = new DissonanceComms();
        var opus = new Dissonance.Audio.Codecs.Opus.OpusEncoder();
        // The capture pipeline holds a real OpusEncoder, so the bitrate the plug-in sets can be
        // read back.
        comms._capture._encoder = new EncoderPipeline { _encoder = opus };
        objects.Add(comms);
        // Bitrate before hosting, compared at the end.
        int original = opus._encoder.Bitrate;
        Host(100, false, 40);
        // Host quality 40 gives 6800 while the server runs.
        Assert.Equal(6800, opus._encoder.Bitrate);
        NetworkServer.active = false;
        // One frame after the server stops puts the original bitrate back.
        Pump(1);
        Assert.Equal(original, opus._encoder.Bitrate);
    }

    public void Dispose()
    {
        VoiceRoster.Reset();
        NetworkServer.active = VoicePatches.Ready = false;
        // Back to 100, the defaults the settings test expects on first load.
        Plugin.VoiceQuality.Value = Plugin.HostVoiceQuality.Value = 100;
        Time.unscaledTime = 0;
        Application.dataPath = "";
        objects.ForEach(UnityEngine.Object.Destroy);
        // Removes the temporary folder with its opus.dll link.
        if (dataPath != null) Directory.Delete(dataPath, true);
    }
}
