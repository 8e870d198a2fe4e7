/*
 * Lobby and match-flow messages, each writing its payload after NetworkManager's type byte. Hello,
 * player joined, player left and end of game carry data. StartGame, NotifyIsReady and Go are plain
 * signals whose type byte is the whole packet. Player and score records go through BinaryFields,
 * so each array read expects exactly what the matching write produced.
 */
using System.Collections.Generic;
using System.IO;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.Networking.Types.Lobby
{
    /// <summary>
    /// Only Players goes on the wire.
    /// </summary>
    public class LobbyData
    {
        public List<PlayerData> Players = new List<PlayerData>();
    }

    /// <summary>Server to a new client, first: its connection id and the lobby so far.</summary>
    public class SendHelloMessage : INetworkMessage
    {
        public int Id;
        public LobbyData LobbyData = new LobbyData();

        public MessageType Type => MessageType.SendHello;

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            // Written as an Int32 count followed by each PlayerData in field order.
            BinaryFields.WriteArray(writer, LobbyData.Players.ToArray());
        }

        public void Read(BinaryReader reader)
        {
            Id = reader.ReadInt32();
            // A new LobbyData replaces the initial one rather than adding to it.
            LobbyData = new LobbyData { Players = new List<PlayerData>(BinaryFields.ReadArray<PlayerData>(reader)) };
        }
    }

    public class SendPlayerJoinedMessage : INetworkMessage
    {
        public PlayerData PlayerData;

        public MessageType Type => MessageType.SendPlayerJoined;
        /// <summary>
        /// PlayerData is written field by field with no length prefix.
        /// </summary>
        public void Write(BinaryWriter writer) => BinaryFields.Write(writer, PlayerData);
        public void Read(BinaryReader reader) => PlayerData = BinaryFields.Read<PlayerData>(reader);
    }

    public class SendPlayerLeftMessage : INetworkMessage
    {
        public int Id;

        public MessageType Type => MessageType.SendPlayerLeft;
        public void Write(BinaryWriter writer) => writer.Write(Id);
        public void Read(BinaryReader reader) => Id = reader.ReadInt32();
    }

    /// <summary>Client to server (debug start).</summary>
    public class StartGameMessage : INetworkMessage
    {
        public MessageType Type => MessageType.StartGame;
        /// <summary>
        /// The payload is empty, so the packet is the type byte alone.
        /// </summary>
        public void Write(BinaryWriter writer) { }
        public void Read(BinaryReader reader) { }
    }

    /// <summary>Client to server, once its level is loaded.</summary>
    public class NotifyIsReadyMessage : INetworkMessage
    {
        public MessageType Type => MessageType.NotifyIsReady;
        public void Write(BinaryWriter writer) { }
        public void Read(BinaryReader reader) { }
    }

    /// <summary>Server to all, once every human is ready: the match clock starts.</summary>
    public class GoMessage : INetworkMessage
    {
        public MessageType Type => MessageType.Go;
        public void Write(BinaryWriter writer) { }
        public void Read(BinaryReader reader) { }
    }

    public class EndGameMessage : INetworkMessage
    {
        /// <summary>0 = draw, otherwise a base id.</summary>
        public byte WinnerId;
        public EndGameReason Reason;
        public PlayerScore[] Scores;

        public MessageType Type => MessageType.EndGame;

        public void Write(BinaryWriter writer)
        {
            writer.Write(WinnerId);
            // Reason takes one byte, matching EndGameReason's byte base.
            writer.Write((byte)Reason);
            // A null Scores array is written as length -1 and reads back as null.
            BinaryFields.WriteArray(writer, Scores);
        }

        public void Read(BinaryReader reader)
        {
            WinnerId = reader.ReadByte();
            Reason = (EndGameReason)reader.ReadByte();
            Scores = BinaryFields.ReadArray<PlayerScore>(reader);
        }
    }
}
