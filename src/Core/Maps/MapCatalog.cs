using System.Collections.Generic;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// The maps of the game. Until the game hands in its own source (HiddenMapSource), the shipped listed maps
    /// are used.
    /// </summary>
    public static class MapCatalog
    {
        public static IMapSource Source { get; set; } = EmbeddedMapSource.Listed;

        public static IEnumerable<string> Names => Source.Names;

        /// <summary>False for an unknown name; a fresh MapData per call.</summary>
        public static bool TryBuild(string name, out MapData map)
        {
            map = null;
            if (!Source.TryReadJson(name, out string json)) return false;
            map = MapData.FromJson(json);
            return true;
        }
    }
}
