// Stand-in for Steamworks.NET (namespace Steamworks): SteamUser, SteamFriends, SteamMatchmaking and SteamUtils
// as src calls them. Lobbies live in the file shared by the processes (SteamStandIn); results come back
// through SteamAPI.RunCallbacks.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public static class SteamUser
    {
        private static uint s_nextTicket;

        /// <summary>The ticket is the UTF-8 text "&lt;steamId&gt;:&lt;persona name&gt;"; the backend stand-in reads it.</summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            // The identity argument is ignored here; in Steamworks it names the remote system that
            // will verify the ticket.
            var bytes = Encoding.UTF8.GetBytes($"{SteamStandIn.User.m_SteamID}:{SteamStandIn.Persona}");
            pcbTicket = (uint)System.Math.Min(bytes.Length, cbMaxTicket);
            System.Array.Copy(bytes, pTicket, pcbTicket);
            var ticket = new HAuthTicket(++s_nextTicket);
            SteamAPI.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = ticket, m_eResult = EResult.k_EResultOK });
            return ticket;
        }

        /// <summary>
        /// Does nothing in this stub; in Steam it invalidates the ticket so that it can no longer
        /// be verified.
        /// </summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }

        public static CSteamID GetSteamID() => SteamStandIn.User;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamStandIn.Persona;

        /// <summary>Known for the local user and for members of the shared lobbies; otherwise empty.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            steamIDFriend == SteamStandIn.User
                ? SteamStandIn.Persona
                : SteamStandIn.Lobbies(f => f.Lobbies.Select(l => l.Member(steamIDFriend.m_SteamID)).FirstOrDefault(m => m != null)?.Name, false) ?? string.Empty;

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            SteamStandIn.SetRichPresence(pchKey, pchValue);
            return true;
        }

        public static void ClearRichPresence() => SteamStandIn.ClearRichPresence();

        /// <summary>
        /// Only records the request in the overlay list and the log; Steam opens its invite dialog
        /// in the overlay.
        /// </summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => SteamStandIn.Overlay($"invite {steamIDLobby.m_SteamID}");

        public static void ActivateGameOverlay(string pchDialog) => SteamStandIn.Overlay(pchDialog);
    }

    public static class SteamUtils
    {
        /// <summary>
        /// Always false in this stub, whatever the hardware; Steam reports true when the game runs
        /// on a Steam Deck.
        /// </summary>
        public static bool IsSteamRunningOnSteamDeck() => false;
    }

    public static class SteamMatchmaking
    {
        private const ulong LobbyIdBase = 0x0186000000000000UL;

        private static readonly List<(string key, string value)> s_filters = new List<(string, string)>();
        private static int s_resultCount = 50;
        private static List<CSteamID> s_lastList = new List<CSteamID>();

        private static ulong Me => SteamStandIn.User.m_SteamID;

        private static SteamStandIn.LobbyRecord Find(SteamStandIn.LobbyFile file, CSteamID lobby) =>
            file.Lobbies.FirstOrDefault(l => l.Id == lobby.m_SteamID);

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var created = SteamStandIn.Lobbies(f =>
            {
                var lobby = new SteamStandIn.LobbyRecord { Id = LobbyIdBase + ++f.NextLobby, Owner = Me, Type = eLobbyType, MemberLimit = cMaxMembers };
                lobby.Members.Add(SteamStandIn.NewMember());
                f.Lobbies.Add(lobby);
                return lobby;
            }, true);
            SteamStandIn.Watch(created.Id, created);
            // Only the LobbyCreated_t result is posted, and always with OK; Steam also sends the
            // creator a LobbyEnter_t callback.
            return SteamAPI.PostResult(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = created.Id });
        }

        /// <summary>Refused when the lobby is gone or not joinable, or full (member limit).</summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamStandIn.LobbyRecord joined = null;
            var response = SteamStandIn.Lobbies(f =>
            {
                var lobby = Find(f, steamIDLobby);
                if (lobby == null || !lobby.Joinable) return EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                if (lobby.Member(Me) == null)
                {
                    if (lobby.MemberLimit > 0 && lobby.Members.Count >= lobby.MemberLimit) return EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    lobby.Members.Add(SteamStandIn.NewMember());
                }
                joined = lobby;
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            }, true);
            if (joined != null) SteamStandIn.Watch(joined.Id, joined);
            return SteamAPI.PostResult(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamStandIn.Watch(steamIDLobby.m_SteamID, null);
            SteamStandIn.Lobbies(f =>
            {
                var lobby = Find(f, steamIDLobby);
                if (lobby == null) return;
                SteamStandIn.Remove(lobby, lobby.Members.Where(m => m.Id == Me).ToList());
                if (lobby.Members.Count == 0) f.Lobbies.Remove(lobby);
            });
        }

        /// <summary>Only the owner changes the lobby itself, as in Steam.</summary>
        private static bool AsOwner(CSteamID steamIDLobby, System.Action<SteamStandIn.LobbyRecord> change) =>
            SteamStandIn.Lobbies(f =>
            {
                var lobby = Find(f, steamIDLobby);
                if (lobby == null || lobby.Owner != Me) return false;
                change(lobby);
                return true;
            }, true);

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) => AsOwner(steamIDLobby, l => l.Joinable = bLobbyJoinable);

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) => AsOwner(steamIDLobby, l => l.MemberLimit = cMaxMembers);

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType) => AsOwner(steamIDLobby, l => l.Type = eLobbyType);

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => AsOwner(steamIDLobby, l => l.Data[pchKey] = pchValue);

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            SteamStandIn.Lobbies(f => Find(f, steamIDLobby)?.Data.GetValueOrDefault(pchKey), false) ?? string.Empty;

        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            SteamStandIn.Lobbies(f =>
            {
                var member = Find(f, steamIDLobby)?.Member(Me);
                if (member != null) member.Data[pchKey] = pchValue;
            });

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
            SteamStandIn.Lobbies(f => Find(f, steamIDLobby)?.Member(steamIDUser.m_SteamID)?.Data.GetValueOrDefault(pchKey), false) ?? string.Empty;

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
            new CSteamID(SteamStandIn.Lobbies(f => Find(f, steamIDLobby)?.Owner ?? 0UL, false));

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
            SteamStandIn.Lobbies(f => Find(f, steamIDLobby)?.Members.Count ?? 0, false);

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            new CSteamID(SteamStandIn.Lobbies(f => Find(f, steamIDLobby)?.Members.ElementAtOrDefault(iMember)?.Id ?? 0UL, false));

        /// <summary>
        /// The comparison type is ignored, so every filter keeps only lobbies whose value equals
        /// the given one exactly; Steam also honours not-equal and the other comparisons.
        /// </summary>
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) =>
            s_filters.Add((pchKeyToMatch, pchValueToMatch));

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) => s_resultCount = cMaxResults;

        /// <summary>Public, joinable lobbies that match the filters added since the last request.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            var filters = s_filters.ToList();
            var count = s_resultCount;
            s_filters.Clear();
            s_resultCount = 50;
            s_lastList = SteamStandIn.Lobbies(f => f.Lobbies
                .Where(l => l.Type == ELobbyType.k_ELobbyTypePublic && l.Joinable)
                .Where(l => filters.All(x => l.Data.GetValueOrDefault(x.key) == x.value))
                .Take(count)
                .Select(l => new CSteamID(l.Id))
                .ToList(), false);
            return SteamAPI.PostResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)s_lastList.Count });
        }

        public static CSteamID GetLobbyByIndex(int iLobby) =>
            iLobby >= 0 && iLobby < s_lastList.Count ? s_lastList[iLobby] : CSteamID.Nil;
    }
}
