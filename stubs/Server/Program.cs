// Stand-in for the game's hosted servers (no source counterpart): starts the HTTP backend (Backend.cs) on
// HttpListener, which allocates game servers (GameServer.cs) in this process. Memory only, loopback by default.
// Settings: --http-port N (5080, 0 = pick), --game-port N (0 = pick), --address A (127.0.0.1),
// --match-seconds N (0 = the match's own duration; shortens matches for tests and quick runs).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Elbevo.Server
{
    public sealed class ServerHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Backend _backend;

        /// <summary>The base URL the game takes as --api-url (ends in "/").</summary>
        public string Url { get; }

        private ServerHost(int httpPort, Backend backend, string address)
        {
            _backend = backend;
            Url = $"http://{address}:{httpPort}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Serve();
        }

        public static ServerHost Start(int httpPort = 5080, int gamePort = 0, string address = "127.0.0.1", int matchSeconds = 0)
        {
            if (httpPort == 0)
            {
                var probe = new TcpListener(IPAddress.Parse(address), 0);
                probe.Start();
                httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new ServerHost(httpPort, new Backend(address, gamePort, matchSeconds), address);
        }

        public void Dispose()
        {
            _listener.Close();
            _backend.Dispose();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();

            var (status, reply) = _backend.Handle(request.HttpMethod, request.Url.AbsolutePath, request.QueryString,
                request.Headers["Authorization"], body);
            // A string is an auth error, whose body text the client shows as it is.
            var text = reply as string ?? JsonConvert.SerializeObject(reply);
            var bytes = Encoding.UTF8.GetBytes(text);
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = reply is string ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            Console.WriteLine($"[http] {request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int httpPort = 5080, gamePort = 0, matchSeconds = 0;
            var address = "127.0.0.1";
            for (var i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--http-port": httpPort = int.Parse(args[++i]); break;
                    case "--game-port": gamePort = int.Parse(args[++i]); break;
                    case "--address": address = args[++i]; break;
                    case "--match-seconds": matchSeconds = int.Parse(args[++i]); break;
                }
            }

            using var host = ServerHost.Start(httpPort, gamePort, address, matchSeconds);
            Console.WriteLine($"Elbevo server stand-in listening on {host.Url} (game servers on {address}, port {(gamePort == 0 ? "picked per match" : gamePort.ToString())})");
            Console.WriteLine($"Start the game with: --api-url {host.Url}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            return 0;
        }
    }
}
