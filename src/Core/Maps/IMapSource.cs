using System.Collections.Generic;

namespace Elbevo.Core.Maps
{
    /// <summary>Where map JSON comes from: the names it lists and the text of a map by name.</summary>
    public interface IMapSource
    {
        IEnumerable<string> Names { get; }

        bool TryReadJson(string mapName, out string json);
    }
}
