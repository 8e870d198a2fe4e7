using System;

namespace Elbevo.Core.Networking
{
    /// <summary>Packet transport under NetworkManager. Events are raised from Poll.</summary>
    public interface INetworkTransport
    {
        event Action<int> Connected;
        event Action<int> Disconnected;
        event Action<int, byte[]> Received;

        /// <summary>Connects as a client and returns the connection id of the server.</summary>
        int Connect(string ip, int port, string key);

        /// <summary>Listens as a server on address and port (0 picks one) and returns the port.</summary>
        int Listen(string address, int port, Func<string, bool> acceptKey);

        /// <summary>Server side: the key a connection was accepted with.</summary>
        string KeyOf(int connectionId);

        void Send(int connectionId, byte[] data, bool reliable);
        void Poll();
        void Stop();
    }
}
