/*
 * Locates the relayed payload inside a Dissonance server-relay packet, after checking the message
 * type and every length against the segment's bounds.
 */
using System;
using MessageTypes = Dissonance.Networking.MessageTypes;

namespace EventVoice;

internal static partial class VoicePacket {
    internal static bool TryRelayPayload(Il2CppSystem.ArraySegment<byte> packet, out Il2CppSystem.ArraySegment<byte> payload) {
        payload = null;
        if (!TryReadType(packet, out var type) || (type != MessageTypes.ServerRelayReliable && type != MessageTypes.ServerRelayUnreliable) || packet.Count < 10) return false;
        // Byte 7 counts 2-byte entries after an 8-byte header. For example, a count of 3 gives 14,
        // so the big-endian size is at 14–15 and the payload starts at 16.
        var data = packet.Array; var position = packet.Offset; var channels = 8 + (data[position + 7] * 2);
        if (channels > packet.Count - 2) return false;
        var size = (data[position + channels] << 8) | data[position + channels + 1]; var start = channels + 2;
        if (size < 3 || size > packet.Count - start) return false;
        payload = new(data, position + start, size);
        return true;
    }
    /// <summary>
    /// Checks that the segment is non-null and lies entirely inside its array.
    /// </summary>
    private static bool Valid(Il2CppSystem.ArraySegment<byte> packet) => packet != null && packet.Array != null && packet.Offset >= 0 && packet.Count >= 0 && packet.Offset <= packet.Array.Length - packet.Count;
}
