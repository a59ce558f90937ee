// Stand-in for the Epic Online Services SDK, its Unity plug-in manager and the EOS transport for Mirror:
// lobby calls that keep the member limit they were given. The native SDK exists only in the game on Windows.
using System;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace Epic.OnlineServices
{
    public enum Result { Success = 0, InvalidParameters = 2 }

    public class Handle : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public IntPtr InnerHandle => Pointer;
    }

    public class ProductUserId : Handle { }
}

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyPermissionLevel { Publicadvertised = 0, Joinviapresence = 1, Inviteonly = 2 }

    public struct LobbyModificationSetMaxMembersOptions
    {
        public uint MaxMembers { get; set; }
    }

    public struct UpdateLobbyModificationOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public class CreateLobbyOptions
    {
        public uint MaxLobbyMembers { get; set; }
    }

    public class LobbyModification : Handle
    {
        /// <summary>
        /// Only this stub keeps the limit readable; the SDK's LobbyModification exposes no getter
        /// for it.
        /// </summary>
        public uint MaxMembers { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result SetMaxMembers(ref LobbyModificationSetMaxMembersOptions options)
        {
            if (options.MaxMembers == 0) return Result.InvalidParameters;
            MaxMembers = options.MaxMembers;
            return Result.Success;
        }
        /// <summary>
        /// Does nothing here; the SDK's Release frees the native modification handle.
        /// </summary>
        public void Release() { }
    }

    public class LobbyInterface : Handle
    {
        public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            outLobbyModificationHandle = string.IsNullOrEmpty(options.LobbyId) ? null : new LobbyModification();
            return outLobbyModificationHandle == null ? Result.InvalidParameters : Result.Success;
        }
    }
}

namespace PlayEveryWare.EpicOnlineServices
{
    public class EOSManager
    {
        public static EOSManager Instance;
        public LobbyInterface LobbyInterface = new();
        public ProductUserId ProductUserId = new();
        public LobbyInterface GetEOSLobbyInterface() => LobbyInterface;
        public ProductUserId GetProductUserId() => ProductUserId;
    }
}

namespace EpicTransport
{
    public class EosTransport : UnityEngine.MonoBehaviour { }

    public class Server
    {
        Server(int maxConnections) => this.maxConnections = maxConnections;
        public int maxConnections { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Server CreateServer(EosTransport transport, int maxConnections) => new(maxConnections);
    }

    public class EOSLobby : UnityEngine.MonoBehaviour
    {
        /// <summary>The member limit of the lobby this player created.</summary>
        public uint MaxMembers { get; private set; }
        /// <summary>
        /// Only records the limit; the permission level and presence flag are ignored, and no lobby
        /// is created through the SDK.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateLobby(uint maxConnections, LobbyPermissionLevel permissionLevel, bool presenceEnabled) => MaxMembers = maxConnections;
    }
}
