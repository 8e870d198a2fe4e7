using System;
using System.Collections.Generic;
using System.IO;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// Message layer over a transport, for the client (Connect, SendToServer) and the server (Listen, Send).
    /// A packet is the MessageType byte followed by the message's payload; each registered handler gets the
    /// sender's connection id and the decoded message. Handlers and connection events run inside Poll.
    /// </summary>
    public class NetworkManager
    {
        private readonly INetworkTransport _transport;
        private readonly Dictionary<MessageType, Action<int, BinaryReader>> _handlers = new Dictionary<MessageType, Action<int, BinaryReader>>();
        private int _serverId = -1;

        public event Action<int> OnClientConnected;
        public event Action<int> OnClientDisconnected;

        public NetworkManager(INetworkTransport transport)
        {
            _transport = transport;
            _transport.Connected += id => OnClientConnected?.Invoke(id);
            _transport.Disconnected += id => OnClientDisconnected?.Invoke(id);
            _transport.Received += HandlePacket;
        }

        /// <summary>A later registration for the same type replaces the earlier one.</summary>
        public void Register<T>(MessageType type, Action<int, T> handler) where T : INetworkMessage, new()
        {
            _handlers[type] = (sender, reader) =>
            {
                var message = new T();
                message.Read(reader);
                handler(sender, message);
            };
        }

        public void Connect(string ip, int port, string joinTicket)
        {
            _serverId = _transport.Connect(ip, port, joinTicket ?? string.Empty);
        }

        /// <summary>Server side: accepts connections whose key passes acceptKey; port 0 picks one. Returns the port.</summary>
        public int Listen(string address, int port, Func<string, bool> acceptKey)
        {
            return _transport.Listen(address, port, acceptKey);
        }

        /// <summary>Server side: the join ticket a client connected with.</summary>
        public string GetConnectionKey(int connectionId) => _transport.KeyOf(connectionId);

        public void SendToServer(INetworkMessage message)
        {
            Send(_serverId, message);
        }

        public void Send(int connectionId, INetworkMessage message)
        {
            // Snapshots and inputs go unreliable: the next one replaces a lost one.
            var reliable = message.Type != MessageType.SendGameState && message.Type != MessageType.Replicate;
            _transport.Send(connectionId, Encode(message), reliable);
        }

        public void Poll()
        {
            _transport.Poll();
        }

        public void Disconnect()
        {
            _transport.Stop();
            _serverId = -1;
        }

        public static byte[] Encode(INetworkMessage message)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write((byte)message.Type);
            message.Write(writer);
            writer.Flush();
            return stream.ToArray();
        }

        private void HandlePacket(int sender, byte[] data)
        {
            if (data.Length == 0 || !_handlers.TryGetValue((MessageType)data[0], out var handler)) return;
            using var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            handler(sender, reader);
        }
    }
}
