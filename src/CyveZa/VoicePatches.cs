/*
 * Hooks the Dissonance voice server, the comms network, the playback and radio components with
 * Harmony. It diverts their traffic into VoiceRoster and HostPlayback when the lobby voice relay
 * is enabled. Install applies every patch or none. VoicePump drives the per-frame work in a fixed
 * order.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Dissonance;
using Dissonance.Config;
using Dissonance.Integrations.MirrorIgnorance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Audio.Codecs.Opus.OpusNative;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSystem.Collections.Generic;
using Mirror;
using UnityEngine;
namespace CyveZa;
internal static class VoicePatches
{
	internal static bool Ready;

	private static Harmony harmony;

	private static bool replayingRadio;

	internal static void Install()
	{
		harmony = new Harmony("SampleModder.BigLobbies.Voice");
		try
		{
			// Any failure from here on unpatches everything and disposes the send hook, so voice
			// runs unmodified.
			VoiceSendHook.Install();
			Patch(typeof(MirrorIgnoranceServer), "OnMessageReceived", "Receive");
			Patch(typeof(MirrorIgnoranceServer), "Connect", null, "Connected");
			Patch(typeof(MirrorIgnoranceServer), "Update", null, "ServerUpdated");
			Patch(typeof(MirrorIgnoranceServer), "Disconnect", "Disconnect");
			Patch(typeof(MirrorIgnoranceCommsNetwork), "PreprocessPacketToServer", "HostSend");
			Patch(typeof(PlayerVoicePlaybackControl), "TryTakeCue", "TakeCue");
			Patch(typeof(PlayerVoicePlaybackControl), "OnDisable", "PlaybackDisabling", "PlaybackDisabled");
			Patch(typeof(GlobalAudioEffects), "Update", null, "AudioEffectsUpdated");
			Patch(typeof(RadioVoiceAssigner), "Peck", "RadioUse", "RadioUsed");
			// Registration lets VoicePump be attached as a Unity component under Il2Cpp.
			ClassInjector.RegisterTypeInIl2Cpp<VoicePump>();
			Ready = true;
		}
		catch (Exception exception)
		{
			harmony.UnpatchAll(harmony.Id);
			VoiceSendHook.Dispose();
			Ready = false;
			Plugin.Log.LogError($"[VOICE] Initialization failed; voice patches rolled back. Lobby cap still active. {exception}");
			throw;
		}
	}

	private static void Patch(Type type, string name, string prefix = null, string postfix = null)
	{
		HarmonyMethod Hook(string method)
		{
			return method != null ? new HarmonyMethod(typeof(VoicePatches), method) : null;
		}
		// A missing target method throws, which makes Install roll back every patch.
		MethodInfo methodInfo = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
		harmony.Patch(methodInfo, Hook(prefix), Hook(postfix));
	}

	/// <summary>
	/// Runs after other prefixes; if one of them already skipped the original, this one leaves the
	/// message alone.
	/// </summary>
	[HarmonyPriority(Priority.Last)]
	private static bool Receive(MirrorIgnoranceServer __instance, NetworkConnection source, DissonanceNetworkMessage msg, bool __runOriginal)
	{
		if (!__runOriginal)
		{
			return true;
		}
		try
		{
			// False means the roster did not take the packet and the original handler processes
			// it. True means the packet was consumed, so the message is disposed.
			if (!VoiceRoster.Incoming(__instance, source, msg.Data))
			{
				return true;
			}
			msg.Dispose();
			return false;
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("incoming packet", ex);
			msg.Dispose();
			// On a fault the message is disposed and dropped rather than handed to the original
			// handler.
			return false;
		}
	}

	private static bool HostSend(Il2CppSystem.ArraySegment<byte> packet, ref bool __result)
	{
		if (!VoiceRoster.Enabled || VoiceRoster.Server == null)
		{
			return true;
		}
		try
		{
			// The host's own outgoing packet enters the roster with no source connection. __result
			// true tells the caller the send succeeded when the original is skipped.
			if (!VoiceRoster.Incoming(VoiceRoster.Server, null, packet, fromHost: true))
			{
				return true;
			}
			__result = true;
			return false;
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("host packet", ex);
			__result = true;
			return false;
		}
	}

	private static void Connected(MirrorIgnoranceServer __instance)
	{
		VoiceRoster.Bind(__instance);
	}

	private static void ServerUpdated(MirrorIgnoranceServer __instance)
	{
		if (!VoiceRoster.Enabled)
		{
			return;
		}
		try
		{
			// Binding again on every update keeps the roster pointed at the live server instance.
			VoiceRoster.Bind(__instance);
			VoiceRoster.Tick();
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("server update", ex);
		}
	}

	private static void Disconnect()
	{
		VoiceRoster.Reset();
	}

	private static bool TakeCue(PlayerVoicePlaybackControl __instance, ref bool __result)
	{
		// When HostPlayback supplies the cue, success is reported and the original lookup is
		// skipped.
		if (!HostPlayback.TryTake(__instance))
		{
			return true;
		}
		__result = true;
		return false;
	}

	private static void AudioEffectsUpdated()
	{
		if (VoiceRoster.Enabled)
		{
			try
			{
				HostPlayback.SyncEffects();
			}
			catch (Exception ex)
			{
				VoiceRoster.Report("native voice effects", ex);
			}
		}
	}

	private static void PlaybackDisabling(PlayerVoicePlaybackControl __instance)
	{
		HostPlayback.BeforeDisable(__instance);
	}

	private static void PlaybackDisabled(PlayerVoicePlaybackControl __instance)
	{
		HostPlayback.AfterDisable(__instance);
	}

	private static bool RadioUse(RadioVoiceAssigner __instance, PeckContext context)
	{
		if (replayingRadio)
		{
			return true;
		}
		try
		{
			// The roster's answer decides whether the original Peck runs; on a fault it runs.
			return VoiceRoster.BeforeUse(__instance, context);
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("radio use", ex);
			return true;
		}
	}

	/// <summary>
	/// Replays RadioVoiceAssigner.Peck locally while the radio hooks are suppressed.
	/// </summary>
	internal static void ApplyRadioLocally(RadioVoiceAssigner radio, PeckContext context)
	{
		// The previous flag is saved so nested replays restore it correctly.
		bool wasReplaying = replayingRadio;
		replayingRadio = true;
		try
		{
			// A non-default state clears the wait flag before replaying Peck.
			if (context.state != default)
			{
				radio.isWaitingForMessageEnd = false;
			}
			radio.Peck(context);
		}
		finally
		{
			replayingRadio = wasReplaying;
		}
	}

	private static void RadioUsed(RadioVoiceAssigner __instance, PeckContext context)
	{
		// Skips replayed calls, empty contexts, radios without a tracked state system and a
		// disabled relay.
		if (replayingRadio || context == null || __instance.trackedStateSystem == null || !VoiceRoster.Enabled)
		{
			return;
		}
		try
		{
			VoiceRoster.AfterUse(__instance, context);
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("radio activation", ex);
		}
	}
}
public sealed class VoicePump : MonoBehaviour
{
	/// <summary>
	/// Il2Cpp-injected types need this pointer constructor to wrap native instances.
	/// </summary>
	public VoicePump(nint pointer)
		: base(pointer)
	{
	}

	public void Update()
	{
		try
		{
			// Relay quality is processed before pending settings apply, so a new bitrate takes
			// effect on the following frame.
			RelayQuality.Tick();
			Plugin.ApplyPendingSettings();
			MaxConnectionsPatch.ApplyLive();
			UpdateRateCap.Tick();
			VoiceRoster.Tick();
			VoiceRoster.Flush();
		}
		catch (Exception ex)
		{
			VoiceRoster.Report("voice pump", ex);
		}
	}
}
