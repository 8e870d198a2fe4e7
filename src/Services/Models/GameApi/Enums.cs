namespace Elbevo.Services.Models.GameApi
{
    /// <summary>Art eines Platzes in der Aufstellung; Open ist der Standard.</summary>
    public enum LobbySlotType
    {
        Open,
        Bot,
        Closed,
        Player
    }

    public enum MatchState
    {
        Waiting,
        Allocating,
        Ready,
        Failed
    }

    /// <summary>Wird als Name (ToString) an das Backend geschickt.</summary>
    public enum MatchmakingMode
    {
        QuickPlay,
        Ranked1v1
    }

    public class MatchmakingProgress
    {
        public MatchmakingMode Mode { get; set; }
        public int WaitedSeconds { get; set; }
        public int PlayersSearching { get; set; }
        public bool Found { get; set; }
    }

    /// <summary>Werte von ShopEntryDto.Kind und PurchaseResultDto.Kind.</summary>
    public static class ShopItemKind
    {
        public const int Skin = 0;
        public const int Music = 1;
    }
}
