namespace Elbevo.Core.ECS.Ai
{
    /// <summary>What a bot does at the largest scale.</summary>
    public enum BaseMoveStep : byte
    {
        Idle,
        Build,
        Attack,
    }

    public enum BuildStep : byte
    {
        None,
        FetchBox,
        CarryBox,
        CashIn,
        FetchItem,
    }

    public enum CombatState : byte
    {
        None,
        Engage,
    }
}
