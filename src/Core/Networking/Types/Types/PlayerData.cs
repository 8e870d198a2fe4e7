/*
 * A mutable value type: each assignment makes an independent copy, so setting a property on a copy
 * taken from a collection leaves the stored entry unchanged.
 */
namespace Elbevo.Core.Networking.Types.Types
{
    /// <summary>A lobby player as the server announces it.</summary>
    public struct PlayerData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsReady { get; set; }
        public byte Team { get; set; }
        public bool IsBot { get; set; }
        public string HelmetName { get; set; }
        public string FaceName { get; set; }
        public string BodyName { get; set; }
        public string LegsName { get; set; }
        public string PlatformName { get; set; }
        public string HouseName { get; set; }
    }
}
