/*
 * Adapts LiteNetLib's NetManager to INetworkTransport. Connect and Listen each stop any earlier
 * manager before building a new one, so one instance is either a client or a server at a time. The
 * listener built in CreateManager turns LiteNetLib events into Connected, Disconnected and
 * Received with the peer id, and these fire only while Poll calls PollEvents. On the server, the
 * key sent with each connection request is checked by acceptKey and stored per peer id for KeyOf
 * until Stop clears it.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// LiteNetLib transport. The socket and its thread start only on Connect or Listen and end on Stop.
    /// </summary>
    public class LiteNetTransport : INetworkTransport
    {
        private NetManager _manager;
        private Func<string, bool> _acceptKey;
        private readonly Dictionary<int, string> _keys = new Dictionary<int, string>();

        public event Action<int> Connected;
        public event Action<int> Disconnected;
        public event Action<int, byte[]> Received;

        public int Connect(string ip, int port, string key)
        {
            Stop();
            _manager = CreateManager();
            _manager.Start();
            var peer = _manager.Connect(ip, port, key);
            // Returns -1 when no peer is returned.
            return peer?.Id ?? -1;
        }

        public int Listen(string address, int port, Func<string, bool> acceptKey)
        {
            Stop();
            _acceptKey = acceptKey;
            _manager = CreateManager();
            // Binds the given IPv4 address and every IPv6 address. LocalPort reports the port
            // actually bound when 0 was passed.
            _manager.Start(address, "::", port);
            return _manager.LocalPort;
        }

        public string KeyOf(int connectionId) => _keys.TryGetValue(connectionId, out var key) ? key : null;

        public void Send(int connectionId, byte[] data, bool reliable)
        {
            if (_manager == null || !_manager.TryGetPeerById(connectionId, out var peer)) return;

            // Unreliable data uses Sequenced delivery, so a packet older than one already
            // delivered is dropped.
            var method = reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Sequenced;
            // Only reliable channels fragment, so an unreliable packet above one datagram goes reliable.
            if (!reliable && data.Length > peer.GetMaxSinglePacketSize(method))
            {
                method = DeliveryMethod.ReliableUnordered;
            }

            peer.Send(data, method);
        }

        public void Poll()
        {
            _manager?.PollEvents();
        }

        public void Stop()
        {
            _manager?.Stop();
            _manager = null;
            _keys.Clear();
        }

        private NetManager CreateManager()
        {
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request =>
            {
                var key = request.Data.GetString();
                // With no acceptKey set, as on a client, every incoming request is rejected.
                if (_acceptKey != null && _acceptKey(key)) _keys[request.Accept().Id] = key;
                else request.Reject();
            };
            listener.PeerConnectedEvent += peer => Connected?.Invoke(peer.Id);
            listener.PeerDisconnectedEvent += (peer, info) => Disconnected?.Invoke(peer.Id);
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                // The bytes are copied out before Recycle returns the reader to LiteNetLib's pool.
                var data = reader.GetRemainingBytes();
                reader.Recycle();
                Received?.Invoke(peer.Id, data);
            };
            return new NetManager(listener);
        }
    }
}
