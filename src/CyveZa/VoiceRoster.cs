/*
 * Keeps, on the hosting server, a roster of at most twelve voice sources for each listener and
 * filters the packets the Mirror voice server sends, so each guest gets state and voice only for
 * roster sources that are audible by distance or through a broadcasting radio. Tick drives
 * periodic refreshes and radio retrigger work. FilterOutgoing sees every outgoing voice packet,
 * and Send raises Sending so the roster's own packets pass that filter untouched. BeforeUse and
 * AfterUse track radio presses, and listeners that gain a radio source mid-press are sent the
 * press again. Bind must run for each new session; it clears per-session state but keeps mutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Dissonance;
using Dissonance.Audio.Capture;
using Mirror;
using Dissonance.Integrations.MirrorIgnorance;
using Dissonance.Networking;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.ObjectModel;
using UnityEngine;

namespace CyveZa
{
	internal static partial class VoiceRoster
	{
		/// <summary>
		/// Roster capacity per listener; for a guest the host takes one slot when hostId is set,
		/// leaving eleven for other sources.
		/// </summary>
		internal const int Slots = 12;
		/// <summary>
		/// Peers keyed by the ushort voice player id that packets carry as source and roster ids.
		/// </summary>
		private static readonly Dictionary<ushort, Peer> peers = new();
		private static readonly Dictionary<string, Peer> voiceNames = new(StringComparer.Ordinal);
		/// <summary>
		/// Keyed by the radio's native pointer; an entry lasts 0.3 s after BeforeUse, and
		/// BuildSpecialRoutes treats that radio as broadcasting by the recorded player meanwhile.
		/// </summary>
		private static readonly Dictionary<IntPtr, PendingUse> pendingUses = new();
		/// <summary>
		/// At most one pending retrigger per radio pointer; QueueRadioRefresh replaces it when the
		/// room or the use changes.
		/// </summary>
		private static readonly Dictionary<IntPtr, RadioRefresh> radioRefreshes = new();
		/// <summary>
		/// Mirror connectionId to roster id, the map FilterOutgoing uses to find which listener a
		/// packet goes to.
		/// </summary>
		private static readonly Dictionary<int, ushort> connections = new();
		/// <summary>
		/// Connection ids whose handshake was already logged, so each connection logs once per
		/// session.
		/// </summary>
		private static readonly HashSet<int> handshakes = new();
		/// <summary>
		/// Mute keys from MuteKey; ClearState(false) keeps them, so mutes survive rebinding to a
		/// new session.
		/// </summary>
		private static readonly HashSet<string> muted = new(StringComparer.Ordinal);
		private static readonly HashSet<string> roomNames = new(StringComparer.Ordinal);
		private static readonly Dictionary<string, RoomMembership> joinedRooms = new(StringComparer.Ordinal);
		/// <summary>
		/// Radio speaker routes, rebuilt from scratch on each BuildSpecialRoutes call.
		/// </summary>
		private static readonly List<Route> special = new();
		private static readonly HashSet<ushort> pinnedSources = new();
		private static readonly HashSet<string> mutedNames = new(StringComparer.Ordinal);
		private static readonly Il2CppSystem.Collections.Generic.List<ClientInfo<MirrorConn>> clientBuffer = new();
		private static readonly Il2CppSystem.Collections.Generic.List<ClientInfo<MirrorConn>> roomBuffer = new();
		private static readonly HashSet<string> qualityFormatWarnings = new(StringComparer.Ordinal);
		/// <summary>
		/// Voice packets held until a listener's roster entry becomes due; QueueOnset bounds its
		/// size.
		/// </summary>
		private static readonly Queue<Delayed> delayed = new();
		internal static MirrorIgnoranceServer Server;
		/// <summary>
		/// True while Send forwards a packet; FilterOutgoing passes everything then, and Send
		/// restores the prior value so nested sends stay correct.
		/// </summary>
		internal static bool Sending;
		private static DissonanceComms comms;
		private static ushort? hostId;
		/// <summary>
		/// Session id of the bound server; packets stamped with any other session pass
		/// FilterOutgoing unfiltered.
		/// </summary>
		private static uint session;
		/// <summary>
		/// Unscaled-time deadlines; setting nextRefresh to 0 makes the next Tick refresh.
		/// </summary>
		private static float nextRefresh, nextError, nextDiagnostic;
		private static bool refreshing;
		private static int publishedRoomCount;
		private static long receivedVoicePackets, sentVoicePackets;

		internal static float Range => Plugin.HearingDistance.Value;
		internal static bool Enabled => VoicePatches.Ready && NetworkServer.active;
		internal static DissonanceComms CaptureComms => comms;
		/// <summary>
		/// Sum of guest roster sizes, e.g. guests holding 4, 5 and 11 entries give 20.
		/// </summary>
		internal static int AllocatedSlots => peers.Values.Where(p => !p.Host).Sum(p => p.Roster.Count);
		internal static int PeerCount => peers.Count;

		/// <summary>
		/// Roster maps a source id to the time from which its voice may be sent directly; Onset
		/// holds the source's latest packets with their send times.
		/// </summary>
		private sealed class Peer
		{
			internal ClientInfo<MirrorConn> Info;
			internal ushort Id;
			internal string Name;
			internal MirrorConn Transport;
			internal Mirror.NetworkConnection Connection;
			internal PlayerCharacter Player;
			internal Vector3 Position;
			internal bool Located;
			internal bool Host;
			internal bool Muted;
			internal float Loudness;
			/// <summary>
			/// Starts far in the past so a new peer never counts as having spoken in the last
			/// second.
			/// </summary>
			internal float LastLoud = -100f;
			internal readonly Dictionary<ushort, float> Roster = new();
			internal readonly Queue<(float At, byte[] Data)> Onset = new();
		}

		/// <summary>
		/// A radio speaker through which Source is heard; when Positional is false it reaches
		/// listeners at any distance.
		/// </summary>
		private readonly struct Route
		{
			internal readonly ushort Source;
			internal readonly Vector3 Position;
			internal readonly float Radius;
			internal readonly bool Positional;
			internal Route(ushort source, Vector3 position, float radius, bool positional)
			{
				Source = source; 
				Position = position; 
				Radius = radius; 
				Positional = positional;
			}
		}

		private sealed class PendingUse
		{
			internal RadioVoiceAssigner Radio;
			internal PlayerCharacter Player;
			internal PeckContext Context;
			internal float Until;
		}

		/// <summary>
		/// At is when the next step runs; Reset marks a release-then-press sequence, Released
		/// records that the release step is done, and Deadline caps the drain wait.
		/// </summary>
		private sealed class RadioRefresh
		{
			internal RadioVoiceAssigner Radio;
			internal PeckContext Context;
			internal string Room;
			internal float At, Deadline;
			internal bool Reset, Released;
			internal readonly HashSet<ushort> Listeners = new();
		}

		/// <summary>
		/// Snapshots ids, names and connection pointers at queue time instead of holding Peer
		/// references.
		/// </summary>
		private sealed class Delayed
		{
			internal readonly ushort Listener, Source;
			internal readonly float At;
			internal readonly byte[] Data;
			internal readonly string ListenerName, SourceName;
			internal readonly IntPtr ListenerConnection, SourceConnection;
			internal Delayed(Peer listener, Peer source, float at, byte[] data)
			{ Listener = listener.Id; Source = source.Id; At = at; Data = data;
				ListenerName = listener.Name; SourceName = source.Name;
				ListenerConnection = listener.Connection?.Pointer ?? IntPtr.Zero;
				SourceConnection = source.Connection?.Pointer ?? IntPtr.Zero; }
		}

		/// <summary>
		/// A no-op for the same native server and session; otherwise it drops all per-session state
		/// except mutes and finds the scene's DissonanceComms.
		/// </summary>
		internal static void Bind(MirrorIgnoranceServer server)
		{
			if (!Enabled || server == null) return;
			if (Server != null && Server.Pointer == server.Pointer && session == server.SessionId)
				return;
			ClearState(false);
			Server = server; session = server.SessionId;
			comms = UnityEngine.Object.FindObjectOfType<DissonanceComms>();
			HostPlayback.ReserveVoices();
			Plugin.Log.LogInfo("[VOICE] Session started: per-listener 12-slot rosters; host reserves one routing slot.");
		}

		/// <summary>
		/// Full teardown, which unlike Bind also forgets mutes.
		/// </summary>
		internal static void Reset()
		{ ClearState(true); Server = null; comms = null; session = 0; HostPlayback.Clear(); }

		/// <summary>
		/// Leaves the rooms the host joined one by one; a failed Leave is ignored so the rest still
		/// run.
		/// </summary>
		private static void ClearState(bool clearMute)
		{
			RelayQuality.Reset();
			qualityFormatWarnings.Clear();
			if (comms != null)
				foreach (var membership in joinedRooms.Values)
				{
					try { comms.Rooms.Leave(membership); }
					catch { }
				}
			joinedRooms.Clear(); roomNames.Clear();
			peers.Clear(); voiceNames.Clear(); connections.Clear(); pendingUses.Clear(); radioRefreshes.Clear(); handshakes.Clear();
			special.Clear(); pinnedSources.Clear();
			mutedNames.Clear();
			hostId = null; nextRefresh = nextDiagnostic = 0f; delayed.Clear();
			publishedRoomCount = 0; receivedVoicePackets = sentVoicePackets = 0;
			if (clearMute) muted.Clear();
		}
		/// <summary>
		/// The local player yields null and so can never be muted.
		/// </summary>
		private static string MuteKey(PlayerNetworking player)
		{
			if (player == null || player.isLocalPlayer) return null;
			return MuteKey(player.connectionToClient);
		}
		/// <summary>
		/// Connection id 0 yields null; the key is the transport address when one exists, else the
		/// session-scoped connection id, so a session key only matches that same connection.
		/// </summary>
		private static string MuteKey(Mirror.NetworkConnection connection)
		{
			if (connection == null || connection.connectionId == 0) return null;
			var remote = connection.TryCast<NetworkConnectionToClient>();
			return string.IsNullOrEmpty(remote?.address) ?
				"session:" + connection.connectionId : "eos:" + remote.address;
		}
		internal static bool IsMuted(PlayerNetworking player)
		{ var key = MuteKey(player); return key != null && muted.Contains(key); }
		/// <summary>
		/// Returns false when disabled or when no key can be made; a mute also cuts the player's
		/// radio broadcasts and host playback before roster refresh.
		/// </summary>
		internal static bool SetMuted(PlayerNetworking player, bool value)
		{
			if (!Enabled || player == null) return false;
			var key = MuteKey(player); if (key == null) return false;
			if (value) muted.Add(key); else muted.Remove(key);
			if (value) { StopMutedBroadcasts(); HostPlayback.Discard(player); }
			Refresh(true);
			Plugin.Log.LogInfo("[VOICE] " + (value ? "Muted" : "Unmuted") + " connection " + player.connectionToClient.connectionId + ".");
			return true;
		}
		/// <summary>
		/// Reads the peer's own Muted flag, not the key set, so it reflects whatever set that flag.
		/// </summary>
		private static bool IsMuted(Peer peer) => peer.Muted;
		internal static bool NameMuted(string name)
		{ return name != null && mutedNames.Contains(name); }
		/// <summary>
		/// Smooths loudness toward the clamped amplitude at rate 8 per second: at 60 fps dt is
		/// about 0.0167, so 1-exp(-0.133) is about 0.125 and loudness moves 12.5% of the gap each
		/// frame. Muted or non-finite input is ignored.
		/// </summary>
		internal static void ObserveVoice(string name, float amplitude)
		{
			if (name == null || !voiceNames.TryGetValue(name, out var peer)
				|| peer.Muted || !float.IsFinite(amplitude)) return;
			peer.Loudness = Mathf.Lerp(peer.Loudness, Mathf.Max(0, amplitude),
				1 - Mathf.Exp(-Time.unscaledDeltaTime * 8));
			if (amplitude < Plugin.QuietThreshold.Value) return;
			float now = Time.unscaledTime;
			// A speaker who was quiet for at least a second forces an immediate refresh, so they
			// regain slots without waiting for the schedule.
			if (now - peer.LastLoud >= 1) nextRefresh = 0;
			peer.LastLoud = now;
		}

		internal static void Tick()
		{
			// Losing Enabled while bound tears everything down; while unbound nothing runs.
			if (!Enabled) { if (Server != null) Reset(); return; }
			if (Server == null) return;
			try
			{
				// A changed session id on the same server rebinds, clearing per-session state.
				if (Server.SessionId != session) Bind(Server);
				HostPlayback.Tick();
				if (Time.unscaledTime >= nextRefresh) Refresh(false);
				RefreshRadioProviders();
			}
			catch (Exception error) { Report("update", error); }
		}

		/// <summary>
		/// Logs at most one error per 5 s; errors in between are dropped.
		/// </summary>
		internal static void Report(string operation, Exception error)
		{
			if (Time.unscaledTime < nextError) return;
			nextError = Time.unscaledTime + 5;
			Plugin.Log.LogError("[VOICE] " + operation + ": " + error);
		}

		/// <summary>
		/// Rebuilds radio routes: expired pending uses are dropped, active radios are grouped by
		/// room with their broadcasters, and only rooms with exactly one broadcaster get routes,
		/// one per receiving radio in that room. Rooms with two or more broadcasters yield no
		/// routes.
		/// </summary>
		private static void BuildSpecialRoutes(float now)
		{
			special.Clear(); pinnedSources.Clear();
			foreach (var key in pendingUses.Where(p => p.Value.Until < now || p.Value.Radio == null).Select(p => p.Key).ToArray()) pendingUses.Remove(key);
			var radios = RadioVoiceAssigner.allRadios; if (radios == null) return;
			var broadcasters = new Dictionary<string,
				List<(RadioVoiceAssigner Radio, PlayerCharacter Player)>>(StringComparer.Ordinal);
			for (int i = 0; i < radios.Count; i++)
			{
				var radio = radios[i]; if (radio == null || !radio.isActiveAndEnabled || radio.isInDeadZone || string.IsNullOrEmpty(radio.roomName)) continue;
				var player = radio.latestBroadcastPlayer; bool broadcasting = radio.isBroadcasting;
				// A pending use counts as broadcasting by its recorded player even before the
				// radio reports it.
				if (pendingUses.TryGetValue(radio.Pointer, out var use)) { broadcasting = true; player = use.Player; }
				if (!broadcasting || player == null || IsMuted(player.playerNetworking)) continue;
				if (!broadcasters.TryGetValue(radio.roomName, out var sources))
					broadcasters[radio.roomName] = sources = new List<(RadioVoiceAssigner, PlayerCharacter)>();
				// Every room with a broadcaster is remembered for HostRooms until ClearState.
				sources.Add((radio, player)); roomNames.Add(radio.roomName);
			}
			foreach (var broadcast in broadcasters)
			{
				if (broadcast.Value.Count != 1) continue;
				var broadcaster = broadcast.Value[0];
				var peer = peers.Values.FirstOrDefault(p => p.Player == broadcaster.Player);
				if (peer == null) continue;
				for (int j = 0; j < radios.Count; j++)
				{
					var radio = radios[j];
					if (radio == null || !radio.isActiveAndEnabled || radio.isInDeadZone
						|| radio.roomName != broadcast.Key || radio.voicePlayer == null) continue;
					// The sending radio only plays its own room's audio when full duplex.
					if (radio == broadcaster.Radio && !radio.fullDuplex) continue;
					var voice = radio.voicePlayer;
					// Radius comes from the cached voice type: 30 or 800 for the two handheld
					// types, 20 for any other.
					float radius = radio._cachedVoiceType switch { VoicePlayer.VoicePlayerType.HandheldRadio => 30,
						VoicePlayer.VoicePlayerType.HandheldRadioDistorted => 800, _ => 20 };
					bool positional = true;
					float sensitivity = 0f;
					// The route becomes non-positional, audible everywhere, when GetX succeeds
					// with a value of 0.001 or less.
					if (voice.GetX((AudioRTPC.XAxisType)170, ref sensitivity))
						positional = sensitivity > 0.001f;
					special.Add(new Route(peer.Id, voice.transform.position, radius,
						positional));
					pinnedSources.Add(peer.Id);
				}
			}
		}
		/// <summary>
		/// True if any route of this source is non-positional or has the listener strictly inside
		/// its radius.
		/// </summary>
		private static bool SpecialAudible(ushort source, Peer listener)
		{ foreach (var route in special) if (route.Source == source && (!route.Positional || DistanceSquared(route.Position, listener.Position) < route.Radius * route.Radius)) return true; return false; }
		private static bool SpecialPinned(ushort source) => pinnedSources.Contains(source);
		/// <summary>
		/// Both peers must have a known position; then either hearing range or a radio route
		/// suffices.
		/// </summary>
		private static bool Audible(Peer source, Peer listener)
		{ return listener.Located && source.Located && (DistanceSquared(source.Position, listener.Position) < Range * Range || SpecialAudible(source.Id, listener)); }
		private static float DistanceSquared(Vector3 first, Vector3 second)
		{ float x = first.x - second.x, y = first.y - second.y, z = first.z - second.z; return x * x + y * y + z * z; }

		/// <summary>
		/// The host always takes a slot first. Guests in range or on a radio route compete for the
		/// rest. If they outnumber the free slots, only radio sources and those loud within the
		/// last second stay, ordered by radio, then loudness to thousandths, then distance, then
		/// existing membership, then id. Example: a guest with 14 candidates has 11 free slots, so
		/// it is congested.
		/// </summary>
		private static void UpdateRoster(Peer listener, float now)
		{
			var desired = new HashSet<ushort>();
			if (hostId.HasValue && hostId.Value != listener.Id) desired.Add(hostId.Value);
			var candidates = peers.Values.Where(p => p != listener && !p.Host && p.Located && listener.Located && !IsMuted(p))
				.Select(p => (Peer: p, Special: SpecialAudible(p.Id, listener), Distance: DistanceSquared(p.Position, listener.Position))).Where(p => p.Special || p.Distance < Range * Range).ToList();
			// At 12 self-spatial peers, keeping all transmitters would crowd out
			// every passive listener. A recent-speaker floor keeps latency low.
			bool congested = candidates.Count > Slots - desired.Count;
			foreach (var candidate in candidates.Where(
				p => !congested || p.Special || now - p.Peer.LastLoud < 1).OrderByDescending(p => p.Special).ThenByDescending(p => congested ? Mathf.Round(p.Peer.Loudness * 1000) : 0)
				.ThenBy(p => p.Distance).ThenByDescending(p => listener.Roster.ContainsKey(p.Peer.Id)).ThenBy(p => p.Peer.Id).Take(Slots - desired.Count)) desired.Add(candidate.Peer.Id);
			// Removals go out before additions, so the client never holds more than the capacity.
			foreach (var id in listener.Roster.Keys.Where(id => !desired.Contains(id)).ToArray()) { SendRemove(listener, id); listener.Roster.Remove(id); }
			foreach (var id in desired)
				if (!listener.Roster.ContainsKey(id) && peers.TryGetValue(id, out var peer))
				{ SendState(listener, peer); listener.Roster[id] = now + 0.15f;
					if (SpecialPinned(id)) ScheduleRadioRefresh(peer, listener, now);
					// Packets the source sent in the last 0.2 s are replayed at the due time so
					// the new listener hears the start of speech.
					foreach (var old in peer.Onset) if (now - old.At <= 0.2f) QueueOnset(listener, peer, old.Data, now + 0.15f); }
		}

		/// <summary>
		/// Builds a fresh context with the given state, copying only identities and action number.
		/// </summary>
		private static PeckContext CopyContext(PeckContext context, int state)
		{ return new PeckContext(state) { playerIdentity = context.playerIdentity, propIdentity = context.propIdentity, actionNumber = context.actionNumber }; }
		/// <summary>
		/// A null on either side is never the same use.
		/// </summary>
		private static bool SameUse(PeckContext first, PeckContext second)
		{ return first != null && second != null && first.state == second.state
				&& first.actionNumber == second.actionNumber
				&& first.playerIdentity?.Pointer == second.playerIdentity?.Pointer
				&& first.propIdentity?.Pointer == second.propIdentity?.Pointer; }
		/// <summary>
		/// Reuses an existing entry only for the same room and use, keeping its listeners and its
		/// earlier At; otherwise replaces it with a fresh entry due at the given time.
		/// </summary>
		private static RadioRefresh QueueRadioRefresh(RadioVoiceAssigner radio, PeckContext context, float at)
		{
			if (!radioRefreshes.TryGetValue(radio.Pointer, out var refresh)
				|| refresh.Room != radio.roomName || !SameUse(refresh.Context, context))
				radioRefreshes[radio.Pointer] = refresh = new RadioRefresh
				{ Radio = radio, Context = CopyContext(context, context.state), Room = radio.roomName, At = at };
			return refresh;
		}
		/// <summary>
		/// For every radio whose pending or latest user is the source and whose press is active
		/// (nonzero state), queues a retrigger 0.25 s later for this listener.
		/// </summary>
		private static void ScheduleRadioRefresh(Peer source, Peer listener, float now)
		{
			var radios = RadioVoiceAssigner.allRadios;
			if (radios == null) return;
			for (int index = 0; index < radios.Count; index++)
			{
				var radio = radios[index];
				if (radio == null || radio.trackedStateSystem == null) continue;
				pendingUses.TryGetValue(radio.Pointer, out var use);
				var player = use?.Player ?? radio.latestBroadcastPlayer;
				var context = use?.Context ?? radio.trackedStateSystem.currentPeckContext;
				if (player != source.Player || (!radio.isBroadcasting && use == null)
					|| context == null || context.state == 0) continue;
				QueueRadioRefresh(radio, context, now + 0.25f).Listeners.Add(listener.Id);
			}
		}
		/// <summary>
		/// Runs due entries. An entry whose radio, room, use or player changed, or whose player is
		/// muted, is dropped. A Reset entry first sends a release, waits, polls the drain every
		/// 0.05 s until the 2 s deadline, then presses again. Any other entry resends the current
		/// press to listeners that still route the broadcaster.
		/// </summary>
		private static void RefreshRadioProviders()
		{
			float now = Time.unscaledTime;
			foreach (var pointer in radioRefreshes.Where(p => p.Value.At <= now).Select(p => p.Key).ToArray())
			{
				var refresh = radioRefreshes[pointer];
				var radio = refresh.Radio;
				var tracked = radio?.trackedStateSystem;
				var player = refresh.Context.GetPlayerCharacter();
				if (radio == null || !radio.isActiveAndEnabled || radio.roomName != refresh.Room
					|| tracked == null || !SameUse(tracked.currentPeckContext, refresh.Context)
					|| player == null || IsMuted(player.playerNetworking))
				{ radioRefreshes.Remove(pointer); continue; }
				if (refresh.Reset && !refresh.Released)
				{
					// Let the sender's real-time latch open. The next fixed Unity
					// tick after this network tick is the first eligible release.
					refresh.Released = true;
					refresh.At = now + 0.25f; refresh.Deadline = now + 2;
					// Action number -1 marks the sent state as not belonging to any real client
					// action.
					var release = CopyContext(refresh.Context, 0); release.actionNumber = -1;
					VoicePatches.ApplyRadioLocally(radio, release);
					foreach (var peer in peers.Values)
						if (!peer.Host) SendRadioRefresh(peer, tracked, release);
					continue;
				}
				if (refresh.Reset && radio.isWaitingForMessageEnd && now < refresh.Deadline)
				{ refresh.At = now + 0.05f; continue; }
				radioRefreshes.Remove(pointer);
				if (refresh.Reset)
				{
					// Deliver a genuinely new true->false edge to transports whose
					// latch was not open at generator Start. Then, from an ordinary
					// quiescent state, advance once to a fresh tagged true press.
					if (radio.isWaitingForMessageEnd)
						Plugin.Log.LogWarning("[VOICE] Radio re-press drain timed out: " + radio.roomName + "; restarting current press once.");
					VoicePatches.ApplyRadioLocally(radio, refresh.Context);
					var press = CopyContext(refresh.Context, refresh.Context.state); press.actionNumber = -1;
					foreach (var peer in peers.Values)
						if (!peer.Host) SendRadioRefresh(peer, tracked, press);
					Plugin.Log.LogInfo("[VOICE] Radio re-press correction applied: " + refresh.Room + ", action=" + refresh.Context.actionNumber + ".");
					continue;
				}
				// Ordinary retriggers only go out while the radio still broadcasts.
				if (!radio.isBroadcasting) continue;
				foreach (var id in refresh.Listeners)
				{
					// The broadcaster's roster id comes through its connection, and the listener
					// must still list it.
					if (!peers.TryGetValue(id, out var peer) || player.playerNetworking == null
						|| !connections.TryGetValue(player.playerNetworking.connectionToClient?.connectionId ?? 0, out var routeId)
						|| !peer.Roster.ContainsKey(routeId)) continue;
					SendRadioRefresh(peer, tracked, refresh.Context);
				}
			}
		}
		/// <summary>
		/// Sends a Retrigger target RPC carrying the shell reference and context to one guest only;
		/// host, absent or unready connections and a missing PeckManager are skipped, and the
		/// pooled writer is always returned.
		/// </summary>
		private static void SendRadioRefresh(Peer listener, TrackedPeckState tracked, PeckContext context)
		{
			var manager = PeckManager.Instance;
			if (listener.Host || listener.Connection == null || !listener.Connection.isReady || manager == null) return;
			var writer = NetworkWriterPool.Get();
			try
			{
				GeneratedNetworkCode.Method_Public_Static_Void_NetworkWriter_ShellReference_PDM_0(writer, tracked.shellReference);
				GeneratedNetworkCode._Write_PeckContext(writer, context);
				manager.SendTargetRPCInternal(listener.Connection, "System.Void PeckManager::Retrigger(SeaShell/ShellReference,PeckContext)", 1132943209, writer, 0);
			}
			finally { NetworkWriterPool.Return(writer); }
		}
		/// <summary>
		/// State 0 is a release, so any pending use or retrigger for the radio is dropped.
		/// </summary>
		internal static void AfterUse(RadioVoiceAssigner radio, PeckContext context)
		{ if (!Enabled || radio == null) return;
			if (context.state == 0) { pendingUses.Remove(radio.Pointer); radioRefreshes.Remove(radio.Pointer); } Refresh(true); }

		private static void QueueOnset(Peer listener, Peer source, byte[] data, float at)
		{ if (delayed.Count < Math.Max(512, peers.Count * Slots * Slots)) delayed.Enqueue(new Delayed(listener, source, at, data)); }

		private static void Send(Peer listener, Il2CppSystem.ArraySegment<byte> data, bool reliable)
		{ bool wasSending = Sending; Sending = true; try { Server.Send(data, listener.Transport, reliable ? MirrorIgnoranceCommsNetwork.ReliableSequencedChannel : MirrorIgnoranceCommsNetwork.UnreliableChannel); if (!reliable) sentVoicePackets++; } finally { Sending = wasSending; } }
		/// <summary>
		/// Each call makes a new 8192-byte buffer, so packets never share storage.
		/// </summary>
		private static PacketWriter Writer() => new(new Il2CppStructArray<byte>(8192L));
		/// <summary>
		/// Lists every radio room seen this session, advertised as the host's rooms.
		/// </summary>
		private static Il2CppSystem.Collections.ObjectModel.ReadOnlyCollection<string> HostRooms()
		{ var list = new Il2CppSystem.Collections.Generic.List<string>();
			foreach (var room in roomNames) list.Add(room);
			return new Il2CppSystem.Collections.ObjectModel.ReadOnlyCollection<string>(list.Cast<Il2CppSystem.Collections.Generic.IList<string>>()); }
		/// <summary>
		/// A host source advertises HostRooms instead of its own room list.
		/// </summary>
		private static void SendState(Peer listener, Peer source)
		{ var participant = source.Info; var packet = Writer().WriteClientState(session, participant.PlayerName, participant.PlayerId, participant.CodecSettings, source.Host ? HostRooms() : participant.Rooms); Send(listener, packet.Written, true); }
		private static void SendRemove(Peer listener, ushort id) { Send(listener, Writer().WriteRemoveClient(session, id).Written, true); }
		internal static bool Header(Il2CppSystem.ArraySegment<byte> data, out MessageTypes type)
		{ return EventVoice.VoicePacket.TryReadType(data, out type); }

		/// <summary>
		/// Returns true to let the voice server send and false to drop. Local destinations get
		/// everything except voice from muted peers. Guests get packets only for roster sources,
		/// voice only when audible, host state rewritten with HostRooms, and no host delta states.
		/// </summary>
		internal static bool FilterOutgoing(MirrorIgnoranceServer server, ref Il2CppSystem.ArraySegment<byte> data, MirrorConn destination)
		{
			if (!Enabled || Sending) return true;
			Bind(server);
			if (!Header(data, out var type)) return true;
			var connection = destination.Connection;
			bool local = connection == null || connection.connectionId == 0
				|| (NetworkServer.localConnection != null && connection.Pointer == NetworkServer.localConnection.Pointer)
				|| (hostId.HasValue && peers.TryGetValue(hostId.Value, out var localHost)
					&& localHost.Connection?.Pointer == connection.Pointer);
			var reader = new PacketReader(data);
			var header = default(MessageTypes);
			reader.ReadPacketHeader(ref header);
			// A handshake means a new client may need a roster, so it refreshes and forces another
			// refresh next tick.
			if (type == MessageTypes.HandshakeResponse)
			{
				reader.ReadHandshakeResponseHeader(out _, out var participant);
				Refresh(true);
				if (destination.Connection != null && handshakes.Add(destination.Connection.connectionId))
					Plugin.Log.LogInfo("[VOICE] Native handshake: connection " +
						destination.Connection.connectionId + ", voice participant " + participant + ".");
				nextRefresh = 0; return true;
			}
			if (type == MessageTypes.HandshakeRequest) return true;
			// Packets of another session are not judged against this roster.
			if (reader.ReadUInt32() != session) return true;
			bool state = type == MessageTypes.ClientState, delta = type == MessageTypes.DeltaChannelState, remove = type == MessageTypes.RemoveClient, voice = type == MessageTypes.VoiceData;
			ushort sourceId;
			switch (type)
			{
				case MessageTypes.ClientState: sourceId = reader.ReadClientStateHeader().PlayerId; break;
				case MessageTypes.DeltaChannelState: reader.ReadDeltaChannelState(out _, out sourceId, out _); break;
				case MessageTypes.RemoveClient: reader.ReadRemoveClient(out sourceId); break;
				case MessageTypes.VoiceData: reader.ReadVoicePacketHeader1(out sourceId); break;
				default: return true;
			}
			if (local)
				return type != MessageTypes.VoiceData || !peers.TryGetValue(sourceId, out var blockedLocal) || !IsMuted(blockedLocal);
			// A guest with no mapped roster is sent nothing.
			if (!connections.TryGetValue(destination.Connection.connectionId, out var rosterId) || !peers.TryGetValue(rosterId, out var listener)) return false;
			// A guest gets its own state but never its own voice back.
			if (sourceId == rosterId) return type != MessageTypes.VoiceData;
			// A removal passes only if the source was in the roster, and the roster forgets it
			// then.
			if (remove) return listener.Roster.Remove(sourceId);
			if (!listener.Roster.ContainsKey(sourceId)) return false;
			if (voice && peers.TryGetValue(sourceId, out var source) && (IsMuted(source) || !Audible(source, listener))) return false;
			if (state && hostId == sourceId && peers.TryGetValue(sourceId, out var hostPeer))
				data = Writer().WriteClientState(session, hostPeer.Info.PlayerName, sourceId, hostPeer.Info.CodecSettings, HostRooms()).Written;
			if (delta && hostId == sourceId) return false;
			return true;
		}

		/// <summary>
		/// Keeps the source's last twelve packets for onset replay and builds the packet once; each
		/// listener that lists the source and can hear it gets it now, or queued until the entry is
		/// due.
		/// </summary>
		private static void RelayToGuests(Peer source, IEnumerable<ushort> recipients, byte[] copy, float now, Il2CppSystem.ArraySegment<byte> packet = null)
		{
			while (source.Onset.Count >= Slots) source.Onset.Dequeue();
			source.Onset.Enqueue((now, copy)); packet ??= new Il2CppSystem.ArraySegment<byte>(new Il2CppStructArray<byte>(copy));
			foreach (var id in recipients)
				if (id != source.Id && hostId != id && peers.TryGetValue(id, out var listener)
					&& listener.Roster.TryGetValue(source.Id, out var due) && Audible(source, listener))
				{
					if (now < due) QueueOnset(listener, source, copy, due); else Send(listener, packet, false);
				}
		}

		/// <summary>
		/// Drops queued and onset audio and removes every non-host roster entry from each guest, so
		/// rosters are rebuilt from scratch at the next Tick.
		/// </summary>
		internal static void ResetGuestQuality()
		{
			delayed.Clear();
			foreach (var peer in peers.Values) peer.Onset.Clear();
			foreach (var peer in peers.Values.Where(p => !p.Host))
				foreach (var id in peer.Roster.Keys.ToArray())
					if (hostId != id) { SendRemove(peer, id); peer.Roster.Remove(id); }
			nextRefresh = 0;
		}
		/// <summary>
		/// Returns false to block a muted player's press after releasing the radio. Otherwise it
		/// clears the radio's wait flag so the press proceeds, records a 0.3 s pending use, and, if
		/// the radio was still waiting, schedules a release-and-press retrigger 50 ms later.
		/// </summary>
		internal static bool BeforeUse(RadioVoiceAssigner radio, PeckContext context)
		{
			if (!Enabled || radio == null || context == null) return true;
			if (context.state == 0) { pendingUses.Remove(radio.Pointer); radioRefreshes.Remove(radio.Pointer); return true; }
			var player = context.GetPlayerCharacter();
			if (player == null) return true;
			if (IsMuted(player.playerNetworking))
			{
				ReleaseMutedRadio(radio, player);
				return false;
			}
			bool waiting = radio.isWaitingForMessageEnd;
			radio.isWaitingForMessageEnd = false;
			pendingUses[radio.Pointer] = new PendingUse { Radio = radio, Player = player, Context = CopyContext(context, context.state), Until = Time.unscaledTime + 0.3f };
			if (waiting) QueueRadioRefresh(radio, context, Time.unscaledTime + 0.05f).Reset = true;
			Refresh(true); return true;
		}

		/// <summary>
		/// If a press is active, sets a release state carrying the muted player's identity, then
		/// rejects that player's prediction so their client reverts.
		/// </summary>
		private static void ReleaseMutedRadio(RadioVoiceAssigner radio, PlayerCharacter player)
		{
			pendingUses.Remove(radio.Pointer); radioRefreshes.Remove(radio.Pointer);
			var tracked = radio.trackedStateSystem;
			if (tracked == null) return;
			var current = tracked.currentPeckContext;
			if (current != null && current.state != 0) {
				var release = CopyContext(current, 0);
				release.playerIdentity = player.playerNetworking.netIdentity; release.actionNumber = -1;
				tracked.SetState(release); }
			tracked.ServerRejectPrediction(player);
		}

		/// <summary>
		/// Releases every radio still broadcasting for a now-muted player and drops its pending use
		/// and retrigger.
		/// </summary>
		private static void StopMutedBroadcasts()
		{
			var radios = RadioVoiceAssigner.allRadios; if (radios == null) return;
			for (int index = 0; index < radios.Count; index++)
			{
				var radio = radios[index];
				if (radio == null || !radio.isBroadcasting || radio.latestBroadcastPlayer == null
					|| !IsMuted(radio.latestBroadcastPlayer.playerNetworking)) continue;
				var tracked = radio.trackedStateSystem; if (tracked == null) continue;
				if (tracked.currentPeckContext.state != 0) ReleaseMutedRadio(radio, radio.latestBroadcastPlayer);
				pendingUses.Remove(radio.Pointer); radioRefreshes.Remove(radio.Pointer);
			}
		}
	}
}
