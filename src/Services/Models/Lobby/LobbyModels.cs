/*
 * Lobby list entries and members keyed by Steam id, plus SteamIdGuid, which maps a 64-bit Steam id
 * into a Guid and back.
 */
using System;
using System.Collections.Generic;
using Elbevo.Core.Maps;

namespace Elbevo.Services.Models.Lobby
{
    /// <summary>
    /// Ein Eintrag in der Lobbyliste.
    /// </summary>
    public sealed class LobbyInfo
    {
        public ulong  Id         { get; set; }
        public string OwnerName  { get; set; }
        public int    MemberCount { get; set; }
        public int    MaxMembers  { get; set; }
        public string MapName     { get; set; }
    }

    /// <summary>
    /// Ein Lobby-Teilnehmer -- Steam-Id, Name und ob er die Lobby besitzt.
    /// </summary>
    public readonly struct LobbyMember
    {
        /// <summary>
        /// All three properties are get-only and set only here, so a member cannot change after it
        /// is built.
        /// </summary>
        public LobbyMember(ulong steamId, string displayName, bool isOwner)
        {
            SteamId     = steamId;
            DisplayName = displayName;
            IsOwner     = isOwner;
        }

        public ulong  SteamId     { get; }
        public string DisplayName { get; }
        public bool   IsOwner     { get; }
    }

    public static class SteamIdGuid
    {
        public static Guid ToGuid(ulong steamId)
        {
            // The id's eight bytes, in the machine's byte order, fill the first half of the Guid,
            // and the other eight stay zero.
            var bytes = new byte[16];
            BitConverter.GetBytes(steamId).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        public static ulong FromGuid(Guid value)
        {
            // Reads the first eight bytes back, so FromGuid(ToGuid(id)) returns id.
            return BitConverter.ToUInt64(value.ToByteArray(), 0);
        }
    }
}
