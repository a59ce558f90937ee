// Stand-in for the game's own types (global namespace and SeaShell): the hosting calls, players,
// voice playback controls and their cue stack, audio buses and radios, with the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;

namespace SeaShell
{
    public class ShellReference
    {
        public uint id;
    }
}

public class HouseNetworkManager : NetworkManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartHost() => CreateHostEosLobbyAsync();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateHostEosLobbyAsync() { }
}

public class EOSPrivateLobbyManager : MonoBehaviour
{
    public static EOSPrivateLobbyManager Instance;
    public string currentLobbyID;
    public bool IsHostingLobby;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FeedUpdateAttributes(LobbyModification update) { }
}

public class PlayerNetworking : NetworkBehaviour { }

public class PlayerCharacter : MonoBehaviour
{
    public PlayerNetworking playerNetworking;
}

public class AudioBus : MonoBehaviour
{
    public static List<AudioMixerGroup> S_AllMixerGroups = new();
    public AudioMixerGroup mixerGroup;
}

public class SoundCue : MonoBehaviour
{
    public AudioBus bus;
    public int index;
}

public class GlobalAudioEffects : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class PlayerVoicePlaybackControl : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerVoicePlaybackControl> controls = new();
    /// <summary>The game's free voice cues.</summary>
    public static Stack<SoundCue> cueStack = new();
    public SoundCue _cue;
    public int _index;
    public AudioMixer _mixer;
    public bool _cueUnusable, _reportedNoCue, _setUp;
    public object _sourceController;
    public PlayerCharacter playerCharacter;
    public SamplePlaybackComponent dissonanceSampleProvider;
    public VoicePlayback voicePlayback;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTakeCue()
    {
        if (_cue != null || cueStack.Count == 0) return _cue != null;
        _cue = cueStack.Pop(); _index = _cue.index; _mixer = _cue.bus?.mixerGroup?.audioMixer;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (_cue != null) cueStack.Push(_cue);
        _cue = null; _mixer = null;
    }
}

public class AudioRTPC
{
    public enum XAxisType { }
}

public class VoicePlayer : MonoBehaviour
{
    public enum VoicePlayerType { Proximity = 0, HandheldRadio = 1, HandheldRadioDistorted = 2, Megaphone = 3 }
    public readonly Dictionary<AudioRTPC.XAxisType, float> axes = new();
    public bool GetX(AudioRTPC.XAxisType axis, ref float value) => axes.TryGetValue(axis, out value);
}

public class PeckContext
{
    public PeckContext(int state) => this.state = state;
    public int state;
    public int actionNumber;
    public NetworkIdentity playerIdentity;
    public NetworkIdentity propIdentity;
    public PlayerCharacter GetPlayerCharacter() => playerIdentity == null ? null : UnityEngine.Object.FindObjectsOfType<PlayerCharacter>().FirstOrDefault(p => p.playerNetworking?.netIdentity == playerIdentity);
}

public class TrackedPeckState : MonoBehaviour
{
    public PeckContext currentPeckContext = new(0);
    public SeaShell.ShellReference shellReference = new();
    public void SetState(PeckContext context) => currentPeckContext = context;
    public void ServerRejectPrediction(PlayerCharacter player) { }
}

public class RadioVoiceAssigner : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<RadioVoiceAssigner> allRadios = new();
    public string roomName;
    public bool isInDeadZone, isBroadcasting, fullDuplex, isWaitingForMessageEnd;
    public PlayerCharacter latestBroadcastPlayer;
    public VoicePlayer voicePlayer;
    public VoicePlayer.VoicePlayerType _cachedVoiceType;
    public TrackedPeckState trackedStateSystem;

    /// <summary>A press (state other than 0) starts a broadcast by the pressing player; a release ends it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Peck(PeckContext context)
    {
        trackedStateSystem?.SetState(context);
        isBroadcasting = context.state != 0;
        if (isBroadcasting) latestBroadcastPlayer = context.GetPlayerCharacter();
    }
}

public class PeckManager : NetworkBehaviour
{
    public static PeckManager Instance;
}

public static class GeneratedNetworkCode
{
    public static void Method_Public_Static_Void_NetworkWriter_ShellReference_PDM_0(NetworkWriter writer, SeaShell.ShellReference value) => writer.WriteBytes(BitConverter.GetBytes(value.id));
    public static void _Write_PeckContext(NetworkWriter writer, PeckContext value) { writer.WriteBytes(BitConverter.GetBytes(value.state)); writer.WriteBytes(BitConverter.GetBytes(value.actionNumber)); }
}
