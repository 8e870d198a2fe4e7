using System;
using Newtonsoft.Json;

namespace Elbevo.Services.Models.GameApi
{
    /// <summary>Zusammenfassung eines Matches aus dem Match-Verlauf des Spielers.</summary>
    public class MatchSummaryDto
    {
        /// <summary>Eindeutige Id des Matches.</summary>
        [JsonProperty("matchId", Required = Required.Always)]
        public Guid MatchId { get; set; }

        /// <summary>Match-Ende (UTC).</summary>
        [JsonProperty("endedAt", Required = Required.Always)]
        public DateTime EndedAt { get; set; }

        /// <summary>Tatsächliche Spieldauer in Sekunden.</summary>
        [JsonProperty("durationSeconds", Required = Required.Always)]
        public int DurationSeconds { get; set; }

        /// <summary>Name der Map.</summary>
        [JsonProperty("mapName", Required = Required.Always)]
        public string MapName { get; set; } = string.Empty;

        /// <summary>Queue des Matches.</summary>
        [JsonProperty("queue", Required = Required.Always)]
        public string Queue { get; set; } = string.Empty;

        /// <summary>Spielformat.</summary>
        [JsonProperty("format", Required = Required.Always)]
        public string Format { get; set; } = string.Empty;

        /// <summary>Grund für das Match-Ende.</summary>
        [JsonProperty("endReason", Required = Required.Always)]
        public string EndReason { get; set; } = string.Empty;

        /// <summary>Ergebnis aus Sicht des Spielers.</summary>
        [JsonProperty("outcome", Required = Required.Always)]
        public string Outcome { get; set; } = string.Empty;

        /// <summary>Platzierung am Match-Ende; kann null sein.</summary>
        [JsonProperty("placement", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Include)]
        public int? Placement { get; set; }

        /// <summary>Kills des Spielers in der Partie.</summary>
        [JsonProperty("kills", Required = Required.Always)]
        public int Kills { get; set; }

        /// <summary>Tode des Spielers in der Partie.</summary>
        [JsonProperty("deaths", Required = Required.Always)]
        public int Deaths { get; set; }

        /// <summary>True, wenn der Spieler das Match vorzeitig verlassen hat.</summary>
        [JsonProperty("leftEarly", Required = Required.Always)]
        public bool LeftEarly { get; set; }

        /// <summary>Rating-Änderung durch dieses Match (negativ = Verlust); kann null sein.</summary>
        [JsonProperty("ratingChange", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Include)]
        public int? RatingChange { get; set; }
    }
}
