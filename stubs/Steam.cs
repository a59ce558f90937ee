// Stand-in for the Steamworks API: lobby creation and member-limit calls keep the limit they were given.
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    public struct CSteamID
    {
        public CSteamID(ulong id) => m_SteamID = id;
        public ulong m_SteamID;
    }

    public static class SteamMatchmaking
    {
        /// <summary>The member limit that the last lobby call asked for.</summary>
        public static int MemberLimit { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => MemberLimit = cMaxMembers;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) { MemberLimit = cMaxMembers; return true; }
    }
}
