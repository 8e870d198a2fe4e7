/*
 * Carries match setup to each client and heads replay files. The full constructor fills the
 * read-only properties on the server, while the parameterless one plus Read rebuilds them on the
 * receiving side. Write and Read must keep the same field order.
 */
using System.IO;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Lobby
{
    /// <summary>
    /// Server to each client: everything to build the match world, and that client's base id. Also the header
    /// of a replay file.
    /// </summary>
    public class SendGameInitMessage : INetworkMessage
    {
        public string MapName { get; private set; }
        public InitPlayerData[] PlayerData { get; private set; }
        public byte StartElbevo { get; private set; }
        public byte Id { get; private set; }
        public WeaponSetId WeaponSet { get; private set; }
        public int MaxTicks { get; private set; }
        public bool FriendlyFire { get; private set; }
        public string MusicId { get; private set; }

        public MessageType Type => MessageType.SendGameInit;

        public SendGameInitMessage()
        {
        }

        public SendGameInitMessage(string mapName, InitPlayerData[] playerData, byte startElbevo, byte id,
            WeaponSetId weaponSet, int maxTicks, bool friendlyFire, string musicId)
        {
            MapName = mapName;
            PlayerData = playerData;
            StartElbevo = startElbevo;
            Id = id;
            WeaponSet = weaponSet;
            MaxTicks = maxTicks;
            FriendlyFire = friendlyFire;
            MusicId = musicId;
        }

        public void Write(BinaryWriter writer)
        {
            // Null strings go out as empty, so a null MapName or MusicId reads back as an empty
            // string.
            writer.Write(MapName ?? string.Empty);
            // The bases are written as a length-prefixed array, with -1 when PlayerData is null.
            BinaryFields.WriteArray(writer, PlayerData);
            writer.Write(StartElbevo);
            writer.Write(Id);
            // WeaponSetId is encoded by BinaryFields, so its byte form follows that type's own
            // shape.
            BinaryFields.Write(writer, WeaponSet);
            writer.Write(MaxTicks);
            writer.Write(FriendlyFire);
            writer.Write(MusicId ?? string.Empty);
        }

        public void Read(BinaryReader reader)
        {
            MapName = reader.ReadString();
            PlayerData = BinaryFields.ReadArray<InitPlayerData>(reader);
            StartElbevo = reader.ReadByte();
            // Id is the receiving client's own base id, while the other fields are the same for
            // every client.
            Id = reader.ReadByte();
            WeaponSet = BinaryFields.Read<WeaponSetId>(reader);
            MaxTicks = reader.ReadInt32();
            FriendlyFire = reader.ReadBoolean();
            MusicId = reader.ReadString();
        }
    }
}
