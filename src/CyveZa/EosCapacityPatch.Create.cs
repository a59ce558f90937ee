using System.Runtime.InteropServices;

namespace CyveZa;

internal static partial class EosCapacityPatch {
    /// <summary>
    /// The native CreateLobby detour. MaxLobbyMembers sits 8 bytes into the options data, as Install
    /// checked. No exception may reach native code, so a failure is logged and the original still runs.
    /// </summary>
    private static void Create(nint lobby, nint options, nint clientData, nint completion, nint method) {
        try { Marshal.WriteInt32(options, 8, unchecked((int)MaxConnectionsPatch.ConfiguredMaxConnectionsUInt)); Plugin.Log.LogInfo($"[CAPACITY] EOS lobby creation player limit={MaxConnectionsPatch.ConfiguredMaxConnections}"); }
        catch (Exception exception) { Plugin.Log.LogError("[CAPACITY] EOS lobby creation limit failed: " + exception); }
        originalCreate(lobby, options, clientData, completion, method);
    }
}
