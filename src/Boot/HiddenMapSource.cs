using System.Collections.Generic;
using Elbevo.Core.Maps;

namespace Elbevo.Boot
{
    /// <summary>
    /// Listet nur <see cref="_listed"/>.
    /// Karten der verborgenen Quelle bleiben dennoch ladebar.
    /// </summary>
    public sealed class HiddenMapSource : IMapSource
    {
        private readonly IMapSource _listed;
        private readonly IMapSource _hidden;

        public HiddenMapSource(IMapSource listed, IMapSource hidden)
        {
            _listed = listed;
            _hidden = hidden;
        }

        // Gives the catalog its source as soon as the game assembly loads: the listed maps, and Tutorial by name.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SetAsCatalogSource() => MapCatalog.Source = new HiddenMapSource(EmbeddedMapSource.Listed, EmbeddedMapSource.Hidden);

        public IEnumerable<string> Names => _listed.Names;

        public bool TryReadJson(string mapName, out string json)
        {
            // The listed source wins when both hold a name. Hidden maps load by name but never
            // appear in Names.
            return _listed.TryReadJson(mapName, out json) || _hidden.TryReadJson(mapName, out json);
        }
    }
}
