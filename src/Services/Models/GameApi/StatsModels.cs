/*
 * Profile and aggregate statistics of one player; PlayerProfileDto nests one StatsSummaryDto and a
 * list of RatingDto.
 */
using System;
using System.Collections.Generic;

namespace Elbevo.Services.Models.GameApi
{
    /// <summary>
    /// Profildaten eines Spielers.
    /// </summary>
    public class PlayerProfileDto
    {
        public Guid PlayerId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public DateTime MemberSince { get; set; }
        public DateTime? LastMatchAt { get; set; }

        /// <summary>
        /// Overall and Ratings start as new instances, not null.
        /// </summary>
        public StatsSummaryDto Overall { get; set; } = new();
        public List<RatingDto> Ratings { get; set; } = new();
    }

    public class StatsSummaryDto
    {
        public int Games { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Draws { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int LeftEarly { get; set; }
        public long SecondsPlayed { get; set; }
        /// <summary>
        /// WinRate and KillDeathRatio are stored as given; nothing here derives them from the
        /// counts above.
        /// </summary>
        public double WinRate { get; set; }
        public double KillDeathRatio { get; set; }
    }
}
