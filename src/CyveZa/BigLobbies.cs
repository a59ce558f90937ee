/*
 * Forces one configured player limit onto each layer that caps connections while hosting. These
 * layers are Mirror's NetworkManager and NetworkServer, the EOS transport server, Steam lobby
 * creation and limit changes, and EOS lobby modifications. The small patch classes overwrite limit
 * arguments or hand objects to MaxConnectionsPatch, which owns the limit value and the reflection
 * helpers. ApplyLive re-pushes the limit to a running server and to an EOS lobby already being
 * hosted, and skips work it has already done. Its native lobby update shares static in-flight
 * fields with OnLobbyUpdated, which either records success or sets a five-second retry delay.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using PlayEveryWare.EpicOnlineServices;
using Debug = UnityEngine.Debug;

namespace CyveZa;

/// <summary>
/// Passes the lobby modification object to ApplyToLobbyModification after the original method runs,
/// so its max members becomes the configured limit.
/// </summary>
public static class EosLobbyManagerPatch { public static void FeedUpdateAttributesPostfix(object update) => MaxConnectionsPatch.ApplyToLobbyModification(update); }
/// <summary>
/// Replaces the requested lobby size with the configured limit. That limit is at least 1, so the
/// uint never wraps.
/// </summary>
public static class EosLobbyPatch { public static void CreateLobbyPrefix(ref uint maxConnections) => maxConnections = MaxConnectionsPatch.ConfiguredMaxConnectionsUInt; }
/// <summary>
/// The prefix overrides the size argument. The postfix stores the created server in
/// ActiveTransportServer so ApplyLive can notice a replaced instance, then writes the limit into
/// the server by reflection.
/// </summary>
public static class EpicTransportServerPatch { public static void CreateServerPrefix(ref int maxConnections) => maxConnections = MaxConnectionsPatch.ConfiguredMaxConnections; public static void CreateServerPostfix(object __result) { MaxConnectionsPatch.ActiveTransportServer = __result; MaxConnectionsPatch.ApplyToEosServer(__result); if (__result is EpicTransport.Server server) Plugin.Log.LogInfo($"[CAPACITY] Transport player limit={server.maxConnections}"); } }
/// <summary>
/// Each prefix pushes the limit onto the manager before server start, host start or EOS lobby
/// creation reads it.
/// </summary>
public static class HouseNetworkManagerPatch {
    public static void OnStartServerPrefix(HouseNetworkManager __instance) => MaxConnectionsPatch.ApplyToNetworkManager(__instance);

    public static void OnStartHostPrefix(HouseNetworkManager __instance) => MaxConnectionsPatch.ApplyToNetworkManager(__instance);

    public static void CreateHostEosLobbyAsyncPrefix(HouseNetworkManager __instance) => MaxConnectionsPatch.ApplyToNetworkManager(__instance);
}

/// <summary>
/// Both prefixes overwrite the member count argument, so lobby creation and later limit changes use
/// the configured limit.
/// </summary>
public static class SteamMatchmakingPatch {
    public static void CreateLobbyPrefix(ref int cMaxMembers) {
        cMaxMembers = MaxConnectionsPatch.ConfiguredMaxConnections;
    }

    public static void SetLobbyMemberLimitPrefix(ref int cMaxMembers) {
        cMaxMembers = MaxConnectionsPatch.ConfiguredMaxConnections;
    }
}

public static class NetworkManagerPatch {
    public static void StartServerPrefix(NetworkManager __instance) => MaxConnectionsPatch.ApplyToNetworkManager(__instance);

    public static void StartHostPrefix(NetworkManager __instance) => MaxConnectionsPatch.ApplyToNetworkManager(__instance);
}

public static class NetworkServerPatch {
    /// <summary>
    /// Overrides the argument and also writes NetworkServer.maxConnections directly. A failure is
    /// only logged, so Listen still runs with the overridden argument.
    /// </summary>
    public static void ListenPrefix(ref int maxConns) {
        var limit = MaxConnectionsPatch.ConfiguredMaxConnections;
        maxConns = limit;
        try { NetworkServer.maxConnections = limit; Plugin.Log.LogInfo($"[CAPACITY] Mirror Listen player limit={limit}"); } catch (Exception ex) { Plugin.Log.LogWarning($"Failed to set NetworkServer.maxConnections {ex}"); }
    }
}

public static class MaxConnectionsPatch {
    /// <summary>
    /// Includes NonPublic so the reflection lookups also find private members.
    /// </summary>
    private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static Type lobbyModificationSetMaxMembersOptionsType;
    /// <summary>
    /// Cached from the first modification object seen and reused for every later object.
    /// </summary>
    private static MethodInfo setMaxMembersMethod;

    /// <summary>
    /// Set by the transport postfix. ApplyLive compares it with configuredTransport to detect a new
    /// server.
    /// </summary>
    internal static object ActiveTransportServer;
    /// <summary>
    /// True while a native UpdateLobby request is waiting for its callback. It blocks a second
    /// request.
    /// </summary>
    private static bool updatingLobby;
    /// <summary>
    /// The lobby id and limit most recently confirmed by a successful callback.
    /// </summary>
    private static string appliedLobby;
    private static int appliedLimit;
    /// <summary>
    /// Unscaled time before which ApplyLive will not retry the lobby update.
    /// </summary>
    private static float nextLobbyAttempt;
    /// <summary>
    /// The transport and limit that ApplyLive last pushed to the local server objects.
    /// </summary>
    private static object configuredTransport;
    private static int localLimit;
    /// <summary>
    /// The values sent with the in-flight request. They are committed to appliedLobby and
    /// appliedLimit only on success.
    /// </summary>
    private static string updatingLobbyId;
    private static int updatingLimit;
    /// <summary>
    /// The delegate is held in a static field so it stays referenced while native code may still
    /// invoke it.
    /// </summary>
    private static readonly UpdateCallback LobbyUpdated = OnLobbyUpdated;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void UpdateCallback(nint info);
    [DllImport("EOSSDK-Win64-Shipping", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EOS_Lobby_UpdateLobby")] private static extern void EOS_Lobby_UpdateLobby(nint handle, ref NativeUpdateOptions options, nint clientData, UpdateCallback callback);
    /// <summary>
    /// Sequential layout mirrors the native options structure: an API version, then the
    /// modification handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct NativeUpdateOptions { public int ApiVersion; public nint ModificationHandle; }
    /// <summary>
    /// Treats the first 32-bit value at info as the result code. The finally clears updatingLobby
    /// even if logging throws, so later attempts are not blocked forever.
    /// </summary>
    private static void OnLobbyUpdated(nint info) {
        try {
            var result = (Result)Marshal.ReadInt32(info);
            if (result == Result.Success) { appliedLobby = updatingLobbyId; appliedLimit = updatingLimit; Plugin.Log.LogInfo($"[CAPACITY] Active lobby limit={appliedLimit}"); }
            else { nextLobbyAttempt = Time.unscaledTime + 5; Plugin.Log.LogWarning($"[CAPACITY] Active lobby update failed: {result}"); }
        } catch (Exception ex) { Plugin.Log.LogWarning($"[CAPACITY] Lobby update callback failed: {ex.Message}"); }
        finally { updatingLobby = false; }
    }
    /// <summary>
    /// Clearing the applied record when no server is active makes the next hosting session update
    /// its lobby again.
    /// </summary>
    internal static void ApplyLive() {
        if (!NetworkServer.active) { appliedLobby = null; appliedLimit = 0; return; }
        var limit = ConfiguredMaxConnections;
        // Re-applies local limits only when the configured value changed, the transport was
        // replaced, or NetworkServer.maxConnections was altered elsewhere.
        if (localLimit != limit || configuredTransport != ActiveTransportServer || NetworkServer.maxConnections != limit) {
            ApplyToNetworkManager(NetworkManager.singleton); NetworkServer.maxConnections = limit; ApplyToEosServer(ActiveTransportServer);
            configuredTransport = ActiveTransportServer; localLimit = limit;
        }
        var lobby = EOSPrivateLobbyManager.Instance; var lobbyId = lobby?.currentLobbyID;
        // Example: while hosting lobby A with appliedLimit 8, a config change to 12 fails the
        // "already applied" test, so an update proceeds unless one is in flight or the retry delay
        // is still running.
        if (lobby == null || !lobby.IsHostingLobby || string.IsNullOrEmpty(lobbyId) || updatingLobby || (appliedLobby == lobbyId && appliedLimit == limit) || Time.unscaledTime < nextLobbyAttempt) return;
        var context = EOSManager.Instance; var interfaceHandle = context?.GetEOSLobbyInterface(); var userId = context?.GetProductUserId();
        if (interfaceHandle == null || userId == null) return;
        var modOptions = new UpdateLobbyModificationOptions { LobbyId = lobbyId, LocalUserId = userId };
        // Every failure path below sets a five-second delay before the next attempt.
        var result = interfaceHandle.UpdateLobbyModification(ref modOptions, out var modification);
        if (result != Result.Success || modification == null) { nextLobbyAttempt = Time.unscaledTime + 5; Plugin.Log.LogWarning($"[CAPACITY] Cannot update active lobby: {result}"); return; }
        try {
            var capacityOptions = new LobbyModificationSetMaxMembersOptions { MaxMembers = (uint)limit };
            result = modification.SetMaxMembers(ref capacityOptions);
            if (result != Result.Success) { nextLobbyAttempt = Time.unscaledTime + 5; Plugin.Log.LogWarning($"[CAPACITY] Cannot set active lobby limit: {result}"); return; }
            var update = new NativeUpdateOptions { ApiVersion = 1, ModificationHandle = modification.InnerHandle };
            // The in-flight fields are set before the native call so the callback sees them
            // whenever it fires.
            updatingLobbyId = lobbyId; updatingLimit = limit; updatingLobby = true;
            EOS_Lobby_UpdateLobby(interfaceHandle.InnerHandle, ref update, IntPtr.Zero, LobbyUpdated);
        } catch { updatingLobby = false; nextLobbyAttempt = Time.unscaledTime + 5; throw; }
        finally { modification.Release(); }
    }
    /// <summary>
    /// Clamps the configured value to at least 1. For example, 0 or -5 becomes 1.
    /// </summary>
    public static int ConfiguredMaxConnections { get => Math.Max(1, Plugin.MaxConnections.Value); }
    public static uint ConfiguredMaxConnectionsUInt { get => (uint)ConfiguredMaxConnections; }
    public static void ApplyToNetworkManager(NetworkManager networkManager) { if (networkManager != null) networkManager.maxConnections = ConfiguredMaxConnections; }
    /// <summary>
    /// Writes only a writable int property named maxConnections. Other server types are left
    /// unchanged without a warning.
    /// </summary>
    public static void ApplyToEosServer(object server) {
        try { var property = server?.GetType().GetProperty("maxConnections", InstanceFlags); if (property != null && property.CanWrite && property.PropertyType == typeof(int)) property.SetValue(server, ConfiguredMaxConnections); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Failed to set EOS server maxConnections {ex}"); }
    }
    public static void ApplyToLobbyModification(object lobbyModification) {
        if (lobbyModification == null) return;
        try {
            // Resolves the options type by name once and caches it. A null result is re-resolved
            // on the next call.
            var optionsType = lobbyModificationSetMaxMembersOptionsType ?? (lobbyModificationSetMaxMembersOptionsType = Plugin.ResolveKnownType("Epic.OnlineServices.Lobby.LobbyModificationSetMaxMembersOptions"));
            if (optionsType == null) { Plugin.Log.LogWarning("Failed to set EOS lobby MaxMembers: options type not found"); return; }
            // Sets MaxMembers through SetNumericMember, so the member's actual numeric type does
            // not need to be known here.
            var options = Activator.CreateInstance(optionsType); SetNumericMember(options, "MaxMembers", ConfiguredMaxConnections);
            var method = setMaxMembersMethod ?? (setMaxMembersMethod = lobbyModification.GetType().GetMethod("SetMaxMembers", InstanceFlags));
            if (method == null) { Plugin.Log.LogWarning("Failed to set EOS lobby MaxMembers SetMaxMembers method not found"); return; }
            var result = method.Invoke(lobbyModification, new object[] { options });
            // Compares the returned value's text with "Success", which works without a
            // compile-time reference to the result enum.
            if (result == null || result.ToString() != "Success") Plugin.Log.LogError($"[CAPACITY] EOS SetMaxMembers({ConfiguredMaxConnections}) failed: {result}");
        } catch (TargetInvocationException ex) { Plugin.Log.LogWarning($"Failed to set EOS lobby MaxMembers {ex.InnerException ?? ex}"); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Failed to set EOS lobby MaxMembers {ex}"); }
    }
    /// <summary>
    /// Tries, in order: a field named with a leading underscore and a _k__BackingField suffix, a
    /// plain field, then a settable non-indexed property. The first match wins.
    /// </summary>
    private static void SetNumericMember(object target, string memberName, int value) {
        var type = target.GetType();
        var field = type.GetField($"_{memberName}_k__BackingField", InstanceFlags) ?? type.GetField(memberName, InstanceFlags);
        if (field != null) { field.SetValue(target, ConvertNumber(value, field.FieldType)); return; }
        var property = type.GetProperty(memberName, InstanceFlags);
        if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0) property.SetValue(target, ConvertNumber(value, property.PropertyType));
    }
    /// <summary>
    /// Unsigned targets clamp negatives to 0; for example, -3 for a uint gives 0. Target types not
    /// listed, including int, get the boxed int unchanged.
    /// </summary>
    private static object ConvertNumber(int value, Type targetType) {
        if (targetType == typeof(uint)) return (uint)Math.Max(0, value); if (targetType == typeof(ushort)) return (ushort)Math.Max(0, value); if (targetType == typeof(byte)) return (byte)Math.Max(0, value);
        if (targetType == typeof(long)) return (long)value; if (targetType == typeof(ulong)) return (ulong)Math.Max(0, value); return value;
    }
}
