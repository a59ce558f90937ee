/*
 * Routes the Dissonance voice traffic that the host's server receives. Incoming inspects each
 * message: state and handshake messages only force a roster rebuild, and voice data relayed
 * unreliably in the current session is taken over, with one copy sent unchanged to the host and
 * one sent to guests either through RelayQuality re-encoding or directly. Refresh rebuilds the
 * peer table from the server's client list at most every half second, drops peers that left, joins
 * rooms and republishes the host's state. Flush sends delayed frames once they are due, and
 * FinishQuality relays a re-encoded job. Both check that the peers involved are still the same
 * ones. The peers, connections, hostId and session fields are shared by all four.
 */
using Dissonance.Audio.Codecs;
using Dissonance.Integrations.MirrorIgnorance;
using Dissonance.Networking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;

namespace CyveZa
{
	internal static partial class VoiceRoster
	{
		internal static bool Incoming(MirrorIgnoranceServer server, NetworkConnection source, Il2CppSystem.ArraySegment<byte> data, bool fromHost = false)
		{
			if (!Enabled) return false;
			Bind(server);
			if (!Header(data, out var type)) return false;
			// A new state or handshake changes who can be routed, so the next Tick rebuilds rosters.
			if (type is MessageTypes.ClientState or MessageTypes.HandshakeRequest or MessageTypes.HandshakeP2P) { nextRefresh = 0; return false; }
			if (type != MessageTypes.ServerRelayUnreliable || !EventVoice.VoicePacket.TryRelayPayload(data, out var payload)
				|| !Header(payload, out var inner) || inner != MessageTypes.VoiceData) return false;
			var reader = new PacketReader(data); reader.ReadPacketHeader(ref type);
			// Packets stamped with any other voice session are ignored.
			if (reader.ReadUInt32() != session) return false;
			Peer peer = null;
			// A host packet is credited to the host's peer, and any other packet to the peer that
			// Refresh mapped from its Mirror connection id. An unknown sender leaves the message
			// to others (false).
			if (fromHost ? !hostId.HasValue || !peers.TryGetValue(hostId.Value, out peer)
				: source == null || !connections.TryGetValue(source.connectionId, out var id) || !peers.TryGetValue(id, out peer)) return false;
			// Counted before the mute check, so the diagnostic total includes muted packets.
			receivedVoicePackets++;
			// A muted peer's packet still returns true, so it is consumed and nobody receives it.
			if (IsMuted(peer)) return true;
			float now = Time.unscaledTime;
			// The host hears every guest natively, so Hearing Distance and Voice Quality leave its copy alone.
			if (!peer.Host && hostId.HasValue && peers.TryGetValue(hostId.Value, out var host)) Send(host, payload, false);
			var copy = new byte[payload.Count];
			for (int i = 0; i < copy.Length; i++) copy[i] = payload.Array[payload.Offset + i];
			// Taken at arrival and filtered only on Host, so the sender itself is among the
			// recipients.
			var recipients = peers.Values.Where(p => !p.Host).Select(p => p.Id).ToArray();
			if (RelayQuality.Recompress && !peer.Host)
			{
				var codec = peer.Info.CodecSettings;
				// Only 48 kHz Opus is re-encoded. HashSet.Add returns true once per name, so each
				// peer is warned once.
				if (codec.Codec != Codec.Opus || codec.SampleRate != 48000)
				{ if (qualityFormatWarnings.Add(peer.Name)) Plugin.Log.LogWarning("[VOICE QUALITY] " + peer.Name + " does not send 48 kHz Opus; relaying original packets."); }
				else
				{
					// The payload is parsed again past its header, session, sender, options,
					// sequence and the two 16-bit fields per channel, which leaves the reader at
					// the length-prefixed audio.
					var voice = new PacketReader(payload); voice.ReadPacketHeader(ref inner); voice.ReadUInt32();
					voice.ReadVoicePacketHeader1(out var sender); voice.ReadVoicePacketHeader2(out var options, out var sequence, out var channels);
					for (int i = 0; i < channels; i++) { voice.ReadUInt16(); voice.ReadUInt16(); }
					var audio = voice.ReadByteSegment();
					// AudioOffset is made relative to the payload start so that it indexes copy.
					// For example, a payload at offset 10 with audio at 30 gives 20.
					// ChannelSession is the low 7 bits of options.
					var job = new RelayQuality.Job { Source = sender, Sequence = sequence, ChannelSession = (byte)(options & 0x7F), Name = peer.Name,
						Connection = peer.Connection?.Pointer ?? IntPtr.Zero, Session = session, Data = copy, AudioOffset = audio.Offset - payload.Offset,
						AudioLength = audio.Count, Rate = codec.SampleRate, Samples = (int)codec.FrameSize, Recipients = recipients, At = now,
						Fec = Dissonance.Config.VoiceSettings.Instance.ForwardErrorCorrection };
					// When Submit declines the job, control falls through to the direct relay of
					// the original bytes.
					if (RelayQuality.Submit(job)) return true;
				}
			}
			RelayToGuests(peer, recipients, copy, now, payload);
			return true;
		}

		internal static void Refresh(bool force)
		{
			float now = Time.unscaledTime;
			// The refreshing flag stops a nested call. force skips the half-second timer, and
			// Incoming sets nextRefresh to 0 so that the next unforced call also runs.
			if (!Enabled || Server == null || refreshing || (!force && now < nextRefresh)) return;
			refreshing = true;
			try
			{
				// Set before the work, so a pass that throws still waits half a second before the
				// next try.
				nextRefresh = now + 0.5f;
				Server.GetClients(clientBuffer);
				// These lookups are rebuilt from scratch, while peers is kept so that each peer's
				// Roster survives across passes.
				connections.Clear(); voiceNames.Clear(); mutedNames.Clear(); hostId = null;
				var players = UnityEngine.Object.FindObjectsOfType<PlayerCharacter>();
				var listed = new HashSet<ushort>();
				for (int i = 0; i < clientBuffer.Count; i++)
				{
					var info = clientBuffer[i]; if (info == null) continue;
					if (!peers.TryGetValue(info.PlayerId, out var peer)) peers[info.PlayerId] = peer = new Peer { Id = info.PlayerId };
					var connection = info.Connection.Connection;
					peer.Info = info; peer.Name = info.PlayerName; peer.Transport = info.Connection; peer.Connection = connection;
					// Connection id 0 or the server's local connection marks the host.
					peer.Host = connection != null && (connection.connectionId == 0 || connection.Pointer == NetworkServer.localConnection?.Pointer);
					if (peer.Host) hostId = peer.Id;
					if (connection != null) connections[connection.connectionId] = peer.Id;
					if (peer.Name != null) voiceNames[peer.Name] = peer;
					// A peer with no connection or no matching character gets Located false and
					// the default position.
					peer.Player = connection == null ? null : players.FirstOrDefault(p => p.playerNetworking?.connectionToClient?.Pointer == connection.Pointer);
					peer.Located = peer.Player != null; peer.Position = peer.Located ? peer.Player.transform.position : default;
					var key = MuteKey(connection); peer.Muted = key != null && muted.Contains(key);
					if (peer.Muted && peer.Name != null) mutedNames.Add(peer.Name);
					listed.Add(peer.Id);
				}
				// ToArray snapshots the keys, because removing from peers while enumerating them
				// would throw.
				foreach (var gone in peers.Keys.Where(id => !listed.Contains(id)).ToArray())
				{ peers.Remove(gone); foreach (var peer in peers.Values) peer.Roster.Remove(gone); }
				BuildSpecialRoutes(now);
				if (comms != null)
					foreach (var room in roomNames) if (!joinedRooms.ContainsKey(room)) joinedRooms[room] = comms.Rooms.Join(room);
				// Guests that already hold the host learn its new room list from a fresh state.
				if (roomNames.Count != publishedRoomCount)
				{
					publishedRoomCount = roomNames.Count;
					if (hostId.HasValue && peers.TryGetValue(hostId.Value, out var host))
						foreach (var peer in peers.Values) if (!peer.Host && peer.Roster.ContainsKey(host.Id)) SendState(peer, host);
				}
				foreach (var peer in peers.Values) if (!peer.Host) UpdateRoster(peer, now);
				// Logs at most once every 10 seconds.
				if (now >= nextDiagnostic)
				{
					nextDiagnostic = now + 10;
					Plugin.Log.LogInfo($"[VOICE] Peers {PeerCount}, allocated slots {AllocatedSlots}, {HostPlayback.Status}, voice packets received {receivedVoicePackets}, sent {sentVoicePackets}.");
				}
			}
			finally { refreshing = false; }
		}

		internal static void Flush()
		{
			float now = Time.unscaledTime;
			// The count is captured first, so frames that are not yet due and go back in the queue
			// are visited only once per call, and they keep their order.
			for (int count = delayed.Count; count > 0; count--)
			{
				var frame = delayed.Dequeue();
				if (frame.At > now) { delayed.Enqueue(frame); continue; }
				// A due frame is sent only if both ids still map to peers with the same names and
				// connection pointers, and the source is still on the listener's roster and
				// audible. Otherwise it is dropped.
				if (peers.TryGetValue(frame.Listener, out var listener) && peers.TryGetValue(frame.Source, out var source)
					&& listener.Name == frame.ListenerName && source.Name == frame.SourceName
					&& (listener.Connection?.Pointer ?? IntPtr.Zero) == frame.ListenerConnection && (source.Connection?.Pointer ?? IntPtr.Zero) == frame.SourceConnection
					&& listener.Roster.ContainsKey(frame.Source) && Audible(source, listener))
					Send(listener, new Il2CppSystem.ArraySegment<byte>(new Il2CppStructArray<byte>(frame.Data)), false);
			}
		}

		internal static void FinishQuality(RelayQuality.Job job)
		{
			// Results from an older session, or from a source whose connection changed after
			// submission, are dropped.
			if (job.Session != session || !peers.TryGetValue(job.Source, out var peer) || (peer.Connection?.Pointer ?? IntPtr.Zero) != job.Connection) return;
			RelayToGuests(peer, job.Recipients, job.Data, Time.unscaledTime);
		}
	}
}
