namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates
{
    /// <summary>One melee hit of a tick.</summary>
    public struct MeleeEvent
    {
        public byte _ownerId;
        public byte _hellmetId;
    }
}
