/*
 * Seat data for one lobby player; LobbySlots.TeamOf reads Team from it for Open rows.
 */
using System;

namespace Elbevo.Services.Models.GameApi
{
    public class PlayerDto
    {
        public Guid PlayerId { get; set; }
        public string PlayerName { get; set; } = string.Empty;
        public byte Team { get; set; }
        public SkinDataDto Skin { get; set; }
    }
}
