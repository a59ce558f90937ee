using MessageTypes = Dissonance.Networking.MessageTypes;

namespace EventVoice;

internal static partial class VoicePacket {
    /// <summary>
    /// Reads the message type of a voice packet: the 16-bit magic 0x8BC7, then one type byte.
    /// </summary>
    internal static bool TryReadType(Il2CppSystem.ArraySegment<byte> packet, out MessageTypes type) {
        type = default;
        if (!Valid(packet) || packet.Count < 3) return false;
        var data = packet.Array; var position = packet.Offset;
        if (data[position] != 0x8B || data[position + 1] != 0xC7) return false;
        type = (MessageTypes)data[position + 2];
        return true;
    }
}
