/*
 * Reads map JSON from the assembly's manifest resources under a "Maps/<folder>/" prefix. Two
 * shared instances cover the listed and hidden folders. Names strips the prefix and the ".json"
 * ending and sorts the results. TryReadJson loads one map's text by the same name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// Map files shipped inside Elbevo.Core (Maps/Data/&lt;folder&gt;/&lt;name&gt;.json). Listed holds the playable
    /// maps, Hidden the ones that load by name only (Tutorial).
    /// </summary>
    public sealed class EmbeddedMapSource : IMapSource
    {
        public static readonly EmbeddedMapSource Listed = new EmbeddedMapSource("Listed");
        public static readonly EmbeddedMapSource Hidden = new EmbeddedMapSource("Hidden");

        private static readonly Assembly s_assembly = typeof(EmbeddedMapSource).Assembly;
        private readonly string _prefix;

        private EmbeddedMapSource(string folder)
        {
            _prefix = "Maps/" + folder + "/";
        }

        /// <summary>
        /// The 5 removed characters are ".json", so "Maps/Listed/Arena.json" lists as "Arena".
        /// </summary>
        public IEnumerable<string> Names => s_assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(_prefix) && n.EndsWith(".json"))
            .Select(n => n.Substring(_prefix.Length, n.Length - _prefix.Length - 5))
            .OrderBy(n => n);

        public bool TryReadJson(string mapName, out string json)
        {
            json = null;
            // A null or empty name returns false without a resource lookup, as does a name with no
            // matching resource.
            using var stream = string.IsNullOrEmpty(mapName) ? null : s_assembly.GetManifestResourceStream(_prefix + mapName + ".json");
            if (stream == null) return false;
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
            return true;
        }
    }
}
