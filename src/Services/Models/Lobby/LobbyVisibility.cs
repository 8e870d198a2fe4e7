/*
 * Three lobby visibility levels, numbered 0 to 2 in declared order.
 */
namespace Elbevo.Services.Models.Lobby
{
    public enum LobbyVisibility
    {
        Public,
        FriendsOnly,
        Private
    }
}
