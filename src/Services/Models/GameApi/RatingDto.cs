using Newtonsoft.Json;

namespace Elbevo.Services.Models.GameApi
{
    /// <summary>Rating-Werte einer Queue des eigenen Spielerprofils.</summary>
    public class RatingDto
    {
        /// <summary>Aktueller Rating-Wert. Immer gesetzt.</summary>
        [JsonProperty("rating", Required = Required.Always)]
        public int Rating { get; set; }

        /// <summary>Höchster bisher erreichter Rating-Wert dieser Queue. Immer gesetzt.</summary>
        [JsonProperty("peak", Required = Required.Always)]
        public int Peak { get; set; }

        /// <summary>Anzahl der gewerteten Partien. Immer gesetzt.</summary>
        [JsonProperty("games", Required = Required.Always)]
        public int Games { get; set; }

        /// <summary>Anzahl der Siege. Immer gesetzt.</summary>
        [JsonProperty("wins", Required = Required.Always)]
        public int Wins { get; set; }

        /// <summary>Anzahl der Niederlagen. Immer gesetzt.</summary>
        [JsonProperty("losses", Required = Required.Always)]
        public int Losses { get; set; }

        /// <summary>True, solange das Rating noch vorläufig ist.</summary>
        [JsonProperty("isProvisional", Required = Required.Always)]
        public bool IsProvisional { get; set; }

        /// <summary>Rang-Stufe; kann null sein.</summary>
        [JsonProperty("rank", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Include)]
        public int? Rank { get; set; }

        /// <summary>Pool als Display-Kategorie; kann null sein.</summary>
        [JsonProperty("pool", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Include)]
        public string Pool { get; set; } = string.Empty;
    }
}
