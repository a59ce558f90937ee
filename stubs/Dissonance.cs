// Stand-in for the Dissonance voice library and its Mirror integration: the comms component and its
// rooms, the codec and voice settings, the server with its clients, and PacketReader/PacketWriter that
// really read and write the voice wire format (big-endian, magic 0x8BC7).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs;
using Dissonance.Integrations.MirrorIgnorance;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.ObjectModel;
using UnityEngine;
using Segment = Il2CppSystem.ArraySegment<byte>;

namespace Dissonance
{
    public struct RoomMembership
    {
        public RoomMembership(string roomName) => RoomName = roomName;
        public string RoomName { get; }
    }

    public class Rooms
    {
        /// <summary>The rooms the local player is in, one entry per membership.</summary>
        public readonly List<string> Joined = new();
        public RoomMembership Join(string roomName) { Joined.Add(roomName); return new RoomMembership(roomName); }
        public bool Leave(RoomMembership membership) => Joined.Remove(membership.RoomName);
    }

    public class DissonanceComms : MonoBehaviour
    {
        public Rooms Rooms { get; } = new();
        public CapturePipelineManager _capture = new();
    }

    public class VoicePlayback : MonoBehaviour
    {
        public string PlayerName;
    }

    public class SamplePlaybackComponent : MonoBehaviour
    {
        public bool HasActiveSession;
        public float ARV;
        public void DiscardSession() { HasActiveSession = false; ARV = 0; }
    }
}

namespace Dissonance.Config
{
    public class VoiceSettings
    {
        public static VoiceSettings Instance { get; } = new();
        public bool ForwardErrorCorrection = true;
    }
}

namespace Dissonance.Audio.Codecs
{
    public enum Codec : byte { Identity = 0, Opus = 1 }

    public struct CodecSettings
    {
        public CodecSettings(Codec codec, uint frameSize, int sampleRate) { Codec = codec; FrameSize = frameSize; SampleRate = sampleRate; }
        public Codec Codec { get; }
        public uint FrameSize { get; }
        public int SampleRate { get; }
    }

    public class IVoiceEncoder : Il2CppObjectBase { }
}

namespace Dissonance.Audio.Codecs.Opus.OpusNative
{
    public class OpusEncoder : Il2CppObjectBase
    {
        public int Bitrate { get; set; } = 24000;
    }
}

namespace Dissonance.Audio.Codecs.Opus
{
    public class OpusEncoder : IVoiceEncoder
    {
        public OpusNative.OpusEncoder _encoder = new();
    }
}

namespace Dissonance.Audio.Capture
{
    public class EncoderPipeline : Il2CppObjectBase
    {
        public IVoiceEncoder _encoder;
    }

    public class CapturePipelineManager : Il2CppObjectBase
    {
        public EncoderPipeline _encoder;
    }
}

namespace Dissonance.Networking
{
    public enum MessageTypes : byte
    {
        ClientState = 1, VoiceData = 2, TextData = 3, HandshakeRequest = 4, HandshakeResponse = 5, ErrorWrongSession = 6,
        ServerRelayReliable = 7, ServerRelayUnreliable = 8, DeltaChannelState = 9, RemoveClient = 10, HandshakeP2P = 11,
    }

    public class ClientInfo<TPeer> : Il2CppObjectBase
    {
        readonly Il2CppSystem.Collections.Generic.List<string> rooms = new();
        public ClientInfo(string playerName, ushort playerId, CodecSettings codecSettings, TPeer connection)
        { PlayerName = playerName; PlayerId = playerId; CodecSettings = codecSettings; Connection = connection; Rooms = new ReadOnlyCollection<string>(rooms); }
        public string PlayerName { get; }
        public ushort PlayerId { get; }
        public CodecSettings CodecSettings { get; }
        public TPeer Connection { get; }
        public ReadOnlyCollection<string> Rooms { get; }
        public void AddRoom(string roomName) => rooms.Add(roomName);
    }

    public class PacketWriter
    {
        const ushort Magic = 0x8BC7;
        readonly Il2CppStructArray<byte> array;
        int count;
        public PacketWriter(Il2CppStructArray<byte> array) => this.array = array;
        public Segment Written => new(array, 0, count);

        PacketWriter Write(byte value) { array[count++] = value; return this; }
        PacketWriter Write(ushort value) => Write((byte)(value >> 8)).Write((byte)value);
        PacketWriter Write(uint value) => Write((ushort)(value >> 16)).Write((ushort)value);
        PacketWriter Write(string value)
        {
            if (value == null) return Write((ushort)0);
            var bytes = Encoding.UTF8.GetBytes(value);
            Write((ushort)(bytes.Length + 1));
            foreach (var b in bytes) Write(b);
            return this;
        }
        PacketWriter Write(Segment data)
        {
            Write((ushort)data.Count);
            for (int i = 0; i < data.Count; i++) Write(data.Array[data.Offset + i]);
            return this;
        }
        PacketWriter Write(CodecSettings codec) => Write((byte)codec.Codec).Write(codec.FrameSize).Write((uint)codec.SampleRate);
        PacketWriter Header(MessageTypes type) => Write(Magic).Write((byte)type);

        public PacketWriter WriteClientState(uint session, string name, ushort playerId, CodecSettings codec, ReadOnlyCollection<string> rooms)
        {
            Header(MessageTypes.ClientState).Write(session).Write(name).Write(playerId).Write(codec).Write((ushort)rooms.Count);
            for (int i = 0; i < rooms.Count; i++) Write(rooms[i]);
            return this;
        }
        public PacketWriter WriteRemoveClient(uint session, ushort playerId) => Header(MessageTypes.RemoveClient).Write(session).Write(playerId);
        public PacketWriter WriteVoiceData(uint session, ushort senderId, byte options, ushort sequenceNumber, IReadOnlyList<(ushort Bitfield, ushort Recipient)> channels, byte[] encodedAudio)
        {
            Header(MessageTypes.VoiceData).Write(session).Write(senderId).Write(options).Write(sequenceNumber).Write((ushort)channels.Count);
            foreach (var channel in channels) Write(channel.Bitfield).Write(channel.Recipient);
            return Write(new Segment(new Il2CppStructArray<byte>(encodedAudio)));
        }
        public PacketWriter WriteRelay(uint session, IReadOnlyList<ushort> destinations, Segment data, bool reliable)
        {
            Header(reliable ? MessageTypes.ServerRelayReliable : MessageTypes.ServerRelayUnreliable).Write(session).Write((byte)destinations.Count);
            foreach (var destination in destinations) Write(destination);
            return Write(data);
        }
    }

    public class PacketReader
    {
        readonly Segment segment;
        int position;
        public PacketReader(Segment segment) { this.segment = segment; position = segment.Offset; }

        public byte ReadByte()
        {
            if (position >= segment.Offset + segment.Count) throw new System.IO.EndOfStreamException();
            return segment.Array[position++];
        }
        public ushort ReadUInt16() => (ushort)((ReadByte() << 8) | ReadByte());
        public uint ReadUInt32() => ((uint)ReadUInt16() << 16) | ReadUInt16();
        public string ReadString()
        {
            int length = ReadUInt16();
            if (length == 0) return null;
            var bytes = new byte[length - 1];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = ReadByte();
            return Encoding.UTF8.GetString(bytes);
        }
        public Segment ReadByteSegment()
        {
            int length = ReadUInt16(), start = position;
            if (length > segment.Offset + segment.Count - start) throw new System.IO.EndOfStreamException();
            position += length;
            return new Segment(segment.Array, start, length);
        }
        public CodecSettings ReadCodecSettings() => new((Codec)ReadByte(), ReadUInt32(), (int)ReadUInt32());

        public bool ReadPacketHeader(ref MessageTypes type)
        {
            if (segment.Count < 3 || ReadUInt16() != 0x8BC7) return false;
            type = (MessageTypes)ReadByte();
            return true;
        }
        public void ReadHandshakeResponseHeader(out uint session, out ushort clientId) { session = ReadUInt32(); clientId = ReadUInt16(); }
        public (string PlayerName, ushort PlayerId, CodecSettings CodecSettings) ReadClientStateHeader() => (ReadString(), ReadUInt16(), ReadCodecSettings());
        public void ReadDeltaChannelState(out bool joined, out ushort playerId, out string roomName) { joined = ReadByte() != 0; playerId = ReadUInt16(); roomName = ReadString(); }
        public void ReadRemoveClient(out ushort playerId) => playerId = ReadUInt16();
        public void ReadVoicePacketHeader1(out ushort senderId) => senderId = ReadUInt16();
        public void ReadVoicePacketHeader2(out byte options, out ushort sequenceNumber, out ushort numChannels) { options = ReadByte(); sequenceNumber = ReadUInt16(); numChannels = ReadUInt16(); }
    }

}

namespace Dissonance.Integrations.MirrorIgnorance
{
    public struct MirrorConn
    {
        public MirrorConn(Mirror.NetworkConnection connection) => Connection = connection;
        public Mirror.NetworkConnection Connection { get; }
    }

    public class DissonanceNetworkMessage
    {
        public DissonanceNetworkMessage(Segment data) => Data = data;
        public Segment Data { get; }
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    public class MirrorIgnoranceServer : Il2CppObjectBase
    {
        public MirrorIgnoranceServer() { }
        public MirrorIgnoranceServer(IntPtr pointer) : base(pointer) { }
        public uint SessionId;
        /// <summary>The clients that completed a handshake with this server.</summary>
        public readonly Il2CppSystem.Collections.Generic.List<Dissonance.Networking.ClientInfo<MirrorConn>> Clients = new();
        public void GetClients(Il2CppSystem.Collections.Generic.List<Dissonance.Networking.ClientInfo<MirrorConn>> output)
        {
            output.Clear();
            foreach (var client in Clients) output.Add(client);
        }
        /// <summary>Sends a packet to one connection, which records a copy of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(Segment packet, MirrorConn connection, int channel)
        {
            // Instead of sending over Mirror, this stub stores a copy of the bytes on the target
            // connection's Received list. Nothing travels over a network.
            var copy = new byte[packet.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = packet.Array[packet.Offset + i];
            connection.Connection?.Received.Add(copy);
        }
        /// <summary>
        /// This and Connect, Update and Disconnect below have empty bodies in the stub, so a
        /// received message is not processed and no client state changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMessageReceived(Mirror.NetworkConnection source, DissonanceNetworkMessage msg) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect() { }
    }

    public class MirrorIgnoranceCommsNetwork : MonoBehaviour
    {
        public const int ReliableSequencedChannel = 0;
        public const int UnreliableChannel = 1;
        /// <summary>
        /// Always returns false in the stub, regardless of the packet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PreprocessPacketToServer(Segment packet) => false;
    }
}
