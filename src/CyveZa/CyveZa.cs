/*
 * Host-side load and audio adjustments, plus EOS lobby capacity hooks. UpdateRateCap lowers
 * Mirror's server tick rate to a configured cap while hosting and restores it afterwards.
 * HostPlayback raises Unity's voice budget for the configured player count. When a voice control
 * has no cue and the shared cue stack is empty, it lends the control a slot from extra cue banks,
 * keeping each bank's effect parameters equal to a template mixer. Clear marks the session as
 * closing and disposes the banks once every lent slot has been returned. EosCapacityPatch detours
 * native CreateLobby and patches SetMaxMembers to apply the configured limit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using HarmonyLib;
using Mirror;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Audio;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Debug = UnityEngine.Debug;

namespace CyveZa;

/// <summary>
/// On the first tick while hosting, records the game's rate. A cap of 0 means no cap. Example: game
/// rate 60 with cap 30 gives 30, and with cap 120 gives 60. Game rate 0 with cap 30 gives 30.
/// </summary>
internal static class UpdateRateCap {
    private static bool hosting;
    private static int previousRate;
    private static int appliedRate;
    internal static void Tick() {
        // When hosting ends, the old rate is restored only if the tick rate still equals the value
        // set here. A rate changed elsewhere is left alone.
        if (!NetworkServer.active) { if (hosting && NetworkServer.tickRate == appliedRate) NetworkServer.tickRate = previousRate; hosting = false; return; }
        if (!hosting) { previousRate = NetworkServer.tickRate; appliedRate = previousRate; hosting = true; }
        int desired = Plugin.UpdateCapValue == 0 ? previousRate : previousRate > 0 ? Math.Min(previousRate, Plugin.UpdateCapValue) : Plugin.UpdateCapValue;
        if (appliedRate != desired) { NetworkServer.tickRate = appliedRate = desired; Plugin.Log.LogInfo($"[LOAD] World update rate={desired}Hz; game default={previousRate}Hz."); }
    }
}

internal static partial class HostPlayback {
    /// <summary>
    /// Exposed mixer parameter names copied from the template mixer into every bank.
    /// </summary>
    static readonly string[] globals = { "VoicePitch", "Room", "RoomHF", "RoomLF", "DecayTime", "DecayHFRatio", "Reflections", "ReflectDelay", "Reverb", "ReverbDelay", "HFReference", "LFReference", "Diffusion", "Density" };
    static readonly List<Bank> banks = new();
    /// <summary>
    /// One lendable cue with its bus, mixer group and index. Used marks it as lent.
    /// </summary>
    private sealed class Slot { internal Bank Bank; internal SoundCue Cue; internal AudioBus Bus; internal AudioMixerGroup Group; internal int Index; internal bool Used; }
    private sealed class Bank {
        internal AudioMixer Mixer;
        internal readonly List<Slot> Slots = new();
        /// <summary>
        /// Last value written per parameter, used to skip redundant SetFloat calls.
        /// </summary>
        internal readonly Dictionary<string, float> Globals = new(StringComparer.Ordinal);
        /// <summary>
        /// Destroys each slot's cue and bus and removes its group from the shared mixer group list,
        /// then destroys the mixer.
        /// </summary>
        internal void Dispose() {
            foreach (var slot in Slots) {
                if (slot.Cue != null) UnityEngine.Object.Destroy(slot.Cue);
                if (slot.Group != null) AudioBus.S_AllMixerGroups?.Remove(slot.Group);
                if (slot.Bus != null) UnityEngine.Object.Destroy(slot.Bus);
            }
            if (Mixer != null) UnityEngine.Object.Destroy(Mixer);
        }
    }
    /// <summary>
    /// Keyed by the control's native pointer and mapped to the slot lent to that control.
    /// </summary>
    static readonly Dictionary<nint, Slot> borrowed = new();
    /// <summary>
    /// failed stops lending after an error. closing delays disposal until all slots are returned.
    /// lastFrame limits Tick to once per frame.
    /// </summary>
    static AudioMixer template; static bool failed; static bool closing; static int lastFrame = -1;
    static int oldRealVoices, reservedRealVoices, oldVirtualVoices, reservedVirtualVoices;
    internal static int Count { get; private set; }
    internal static string Status => failed ? "host overflow unavailable (see log)" : $"native host playback: {Count}, extra cue banks: {banks.Count}";
    /// <summary>
    /// Needs clamp(limit, 1, 128) plus 32 real voices; for example, limit 40 needs 72. It only
    /// raises the budget, remembers the old values for Clear, and does nothing more once a
    /// reservation exists.
    /// </summary>
    internal static void ReserveVoices() {
        // Resets failed only when nothing is lent and no banks exist.
        closing = false; if (borrowed.Count == 0 && banks.Count == 0) failed = false;
        if (reservedRealVoices != 0) return;
        var current = AudioSettings.GetConfiguration(); oldRealVoices = current.numRealVoices; oldVirtualVoices = current.numVirtualVoices;
        var required = Math.Clamp(MaxConnectionsPatch.ConfiguredMaxConnections, 1, 128) + 32;
        if (current.numRealVoices >= required) return;
        current.numRealVoices = required; current.numVirtualVoices = Math.Max(current.numVirtualVoices, required);
        // On rejection reservedRealVoices stays 0, so the next call tries again.
        if (!AudioSettings.Reset(current)) { Plugin.Log.LogWarning("[VOICE] Unity rejected larger host audio budget."); return; }
        current = AudioSettings.GetConfiguration(); reservedRealVoices = current.numRealVoices; reservedVirtualVoices = current.numVirtualVoices;
        Plugin.Log.LogInfo($"[VOICE] Host Unity audio budget: {reservedRealVoices} real voices (includes 32 for world audio).");
        if (reservedRealVoices < required) Plugin.Log.LogWarning("[VOICE] Unity clamped host audio budget; simultaneous playback capacity needs checking.");
    }
    internal static bool TryTake(PlayerVoicePlaybackControl control) {
        // Lends only when the control has no cue, the cue stack exists and is empty, and the
        // control is not already borrowing.
        if (!VoiceRoster.Enabled || control == null || failed || closing || control._cue != null || PlayerVoicePlaybackControl.cueStack is not { } existingStack || existingStack.Count > 0 || borrowed.ContainsKey(control.Pointer)) return false;
        try {
            Slot slot = null;
            // Takes the first unused slot, searching the banks in creation order.
            foreach (var bank in banks) { foreach (var candidate in bank.Slots) if (!candidate.Used) { slot = candidate; break; } if (slot != null) break; }
            if (slot == null) {
                // Bank count is capped at the limit divided by slots per bank, rounded up. For
                // example, limit 20 with 8 slots gives (20 + 7) / 8 = 3 banks.
                int maxBanks = (Math.Clamp(MaxConnectionsPatch.ConfiguredMaxConnections, 1, 128) + VoiceRoster.Slots - 1) / VoiceRoster.Slots;
                if (banks.Count >= maxBanks) return false;
                var created = CreateBank(); banks.Add(created); slot = created.Slots[0];
                Plugin.Log.LogInfo($"[VOICE] Independent native host cue bank {banks.Count} created: {created.Slots.Count} slots. Multiplayer audio validation required.");
            }
            slot.Used = true; borrowed.Add(control.Pointer, slot);
            // Points the control's cue, index and mixer at the slot and clears its error flags so
            // it plays through the lent cue.
            control._cue = slot.Cue; control._index = slot.Index; control._mixer = slot.Bank.Mixer; control._cueUnusable = false; control._reportedNoCue = false; return true;
        } catch (Exception ex) { failed = true; Plugin.Log.LogError($"[VOICE] Cannot extend native host cue capacity; keeping vanilla playback instead of approximating audio: {ex}"); return false; }
    }
    /// <summary>
    /// Copies template values into one bank, writing only values that changed. It throws if the
    /// bank's mixer refuses a parameter.
    /// </summary>
    static void SyncBank(Bank bank) {
        foreach (var name in globals) if (template.GetFloat(name, out var value)) {
            if (!bank.Globals.TryGetValue(name, out var previous) || previous != value) { if (!bank.Mixer.SetFloat(name, value)) throw new InvalidOperationException($"Cannot sync native voice effect {name}."); bank.Globals[name] = value; }
        }
    }
    /// <summary>
    /// Same as SyncBank, applied to every bank. It does nothing until a template exists.
    /// </summary>
    internal static void SyncEffects() {
        if (!VoiceRoster.Enabled || template == null) return;
        foreach (var name in globals) if (template.GetFloat(name, out var value)) foreach (var bank in banks) if (!bank.Globals.TryGetValue(name, out var previous) || previous != value) { if (!bank.Mixer.SetFloat(name, value)) throw new InvalidOperationException($"Cannot sync native voice effect {name}."); bank.Globals[name] = value; }
    }
    /// <summary>
    /// Detaches the bank's cue and mixer from a borrowing control so the control no longer
    /// references them while it is disabled.
    /// </summary>
    internal static void BeforeDisable(PlayerVoicePlaybackControl control) { if (control != null && borrowed.ContainsKey(control.Pointer)) { control._cue = null; control._mixer = null; } }
    /// <summary>
    /// Returns the slot to the pool. If the session is closing, the last return disposes every
    /// bank.
    /// </summary>
    internal static void AfterDisable(PlayerVoicePlaybackControl control) { if (control != null && borrowed.Remove(control.Pointer, out var slot)) slot.Used = false; if (closing && borrowed.Count == 0) DisposeBanks(); }
    static void DisposeBanks() { foreach (var bank in banks) bank.Dispose(); banks.Clear(); template = null; failed = false; }
    /// <summary>
    /// Matches controls to the player by native pointer and discards their playback sessions.
    /// </summary>
    internal static void Discard(PlayerNetworking player) { if (PlayerVoicePlaybackControl.controls is not { } controls) return; for (int i = 0; i < controls.Count; i++) { var control = controls[i]; if (control?.playerCharacter?.playerNetworking is { } network && network.Pointer == player.Pointer) control.dissonanceSampleProvider?.DiscardSession(); } }
    internal static void Tick() {
        if (lastFrame == Time.frameCount) return; lastFrame = Time.frameCount; Count = 0;
        if (PlayerVoicePlaybackControl.controls is not { } controls) return;
        // Counts controls that are set up with a source controller. It also reports each control's
        // ARV, or 0 without an active session, to VoiceRoster under its player name.
        for (int i = 0; i < controls.Count; i++) { var control = controls[i]; if (control == null || !control.isActiveAndEnabled) continue; if (control._setUp && control._sourceController != null) Count++; var playback = control.dissonanceSampleProvider; if (playback != null) VoiceRoster.ObserveVoice(control.voicePlayback?.PlayerName, playback.HasActiveSession ? playback.ARV : 0); }
    }
    /// <summary>
    /// Disposes at once only if nothing is lent. Otherwise AfterDisable disposes later. Old voice
    /// counts are restored only if the configuration still matches the reservation, so changes made
    /// elsewhere are kept.
    /// </summary>
    internal static void Clear() { closing = true; Count = 0; lastFrame = -1; if (borrowed.Count == 0) DisposeBanks(); if (reservedRealVoices != 0) { var current = AudioSettings.GetConfiguration(); if (current.numRealVoices == reservedRealVoices && current.numVirtualVoices == reservedVirtualVoices) { current.numRealVoices = oldRealVoices; current.numVirtualVoices = oldVirtualVoices; AudioSettings.Reset(current); } reservedRealVoices = reservedVirtualVoices = 0; } }
}

internal static partial class EosCapacityPatch {
    /// <summary>
    /// Signature used for the detour, with five pointer-sized arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NativeCreate(nint lobby, nint options, nint clientData, nint completion, nint method);
    /// <summary>
    /// Held statically so the detour target stays referenced.
    /// </summary>
    private static readonly NativeCreate createCallback = Create;
    private static INativeDetour createHook;
    private static NativeCreate originalCreate;
    internal static void Install(Harmony harmony) {
        // Throws on anything other than Windows x64, because the hook and the layout check assume
        // 8-byte pointers.
        if (!OperatingSystem.IsWindows() || IntPtr.Size != 8) throw new PlatformNotSupportedException("EOS capacity hook requires Windows x64.");
        // Forces both types' static initializers to run before their native class data and
        // method-info field are read.
        RuntimeHelpers.RunClassConstructor(typeof(CreateLobbyOptions).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(LobbyInterface).TypeHandle);
        var offset = (long)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(Il2CppClassPointerStore<CreateLobbyOptions>.NativeClassPtr, "<MaxLobbyMembers>k__BackingField"));
        // The offset minus two pointer sizes must equal 8, which means offset 24 on x64. Any other
        // layout throws before the detour is applied.
        if (offset - 2 * IntPtr.Size != 8) throw new InvalidOperationException("EOS lobby creation options layout changed.");
        var method = typeof(LobbyInterface).GetField("NativeMethodInfoPtr_CreateLobby_Public_Void_byref_CreateLobbyOptions_Object_OnCreateLobbyCallback_0", BindingFlags.NonPublic | BindingFlags.Static) ?? throw new MissingFieldException("EOS CreateLobby native method info not found.");
        // The static field holds a native method-info pointer. Its first pointer-sized value is
        // used as the function address to detour.
        var target = Marshal.ReadIntPtr((IntPtr)method.GetValue(null));
        createHook = INativeDetour.CreateAndApply<NativeCreate>(target, createCallback, out originalCreate);
        harmony.Patch(AccessTools.Method(typeof(LobbyModification), nameof(LobbyModification.SetMaxMembers)), prefix: new HarmonyMethod(typeof(EosCapacityPatch), nameof(MaxMembersPrefix)), postfix: new HarmonyMethod(typeof(EosCapacityPatch), nameof(MaxMembersPostfix)));
        Plugin.Log.LogInfo($"[CAPACITY] EOS SDK creation/update hooks installed; configured player limit={MaxConnectionsPatch.ConfiguredMaxConnections}");
    }
    /// <summary>
    /// Overrides the requested size only while a server is active, so modifications made when not
    /// hosting keep their value.
    /// </summary>
    static void MaxMembersPrefix(ref LobbyModificationSetMaxMembersOptions options) { if (NetworkServer.active) options.MaxMembers = MaxConnectionsPatch.ConfiguredMaxConnectionsUInt; }
    static void MaxMembersPostfix(Result __result) { if (NetworkServer.active && __result != Result.Success) Plugin.Log.LogError($"[CAPACITY] EOS SetMaxMembers rejected: {__result}"); }
}
