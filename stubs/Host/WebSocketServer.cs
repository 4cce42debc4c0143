// Stand-in for the DordeTor Client host agent's WebSocket server: listens on 127.0.0.1 at a free port,
// accepts the SRE, hands each text frame to the message router and sends the router's messages back.
// TLS is left out; the certificate is still made by the plug-in and handed to the SRE.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;

namespace Torritix.DordeTor.Client.WebSocketServer
{
    public interface IWebSocketServerManager
    {
        int WSSPort { get; }
        bool StartServer(X509Certificate2 certificate, EClientSource clientSource);
        bool StopServer();
    }

    public sealed class WebSocketServerManager(IServiceProvider provider) : IWebSocketServerManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(WebSocketServerManager));
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private TcpListener _listener;
        private WebSocket _client;

        public int WSSPort { get; private set; }

        public bool StartServer(X509Certificate2 certificate, EClientSource clientSource)
        {
            StopServer();
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            WSSPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            logger.Info($"WebSocket server for {clientSource} listening on 127.0.0.1:{WSSPort}");
            _ = AcceptClientsAsync(_listener);
            return true;
        }

        public bool StopServer()
        {
            _listener?.Stop();
            _listener = null;
            WSSPort = 0;
            _client?.Abort();
            _client = null;
            return true;
        }

        /// <summary>Sends a text frame to the connected client; false when none is connected.</summary>
        public bool SendMessage(string message)
        {
            WebSocket client = _client;
            if (client == null || client.State != WebSocketState.Open)
            {
                return false;
            }
            _sendLock.Wait();
            try
            {
                client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"Send failed: {ex.Message}");
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task AcceptClientsAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = ServeClientAsync(tcpClient);
            }
        }

        private async Task ServeClientAsync(TcpClient tcpClient)
        {
            using (tcpClient)
            {
                NetworkStream stream = tcpClient.GetStream();
                string key = await ReadHandshakeKeyAsync(stream);
                if (key == null)
                {
                    return;
                }
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                using WebSocket socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                _client = socket;
                logger.Info("SRE connected");
                await ReceiveAsync(socket);
                if (ReferenceEquals(_client, socket))
                {
                    _client = null;
                }
                logger.Info("SRE disconnected");
                (provider.GetRequiredService<IMessageRouterManager>() as MessageRouterManager)?.ProcessExternalClientClosed();
            }
        }

        private async Task ReceiveAsync(WebSocket socket)
        {
            var router = provider.GetRequiredService<IMessageRouterManager>() as MessageRouterManager;
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        router?.ProcessExternalMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info($"SRE connection ended: {ex.Message}");
            }
        }

        private static async Task<string> ReadHandshakeKeyAsync(NetworkStream stream)
        {
            var header = new StringBuilder();
            var oneByte = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(oneByte) == 0 || header.Length > 8192)
                {
                    return null;
                }
                header.Append((char)oneByte[0]);
            }
            string keyLine = header.ToString().Split("\r\n").FirstOrDefault(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase));
            return keyLine?.Substring("Sec-WebSocket-Key:".Length).Trim();
        }
    }
}
