// Stand-in for the Ninja.WebSockets package, which no registry here serves. Written from its
// callers in src/DiermocratieServer with only the members they use: it reads the HTTP upgrade
// request, answers 101 Switching Protocols as RFC 6455 asks, and hands the stream to the
// framework's WebSocket for the framing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ninja.WebSockets
{
    public class WebSocketServerOptions
    {
        /// <summary>
        /// Left unset, this field is zero, which the framework's WebSocket takes as sending no
        /// keep-alive pings; the library's own options constructor sets it to sixty seconds.
        /// </summary>
        public TimeSpan KeepAliveInterval;
        public string SubProtocol;
    }

    public class WebSocketRequestContext
    {
        public bool IsWebSocketRequest;
        public IList<string> WebSocketRequestedProtocols;
        public string SecWebSocketKey;
        public Stream Stream;
    }

    public interface IWebSocketServerFactory
    {
        Task<WebSocketRequestContext> ReadHttpHeaderFromStreamAsync(Stream stream);
        Task<WebSocket> AcceptWebSocketAsync(WebSocketRequestContext context, WebSocketServerOptions options);
    }

    public class WebSocketServerFactory : IWebSocketServerFactory
    {
        private const string ACCEPT_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        public async Task<WebSocketRequestContext> ReadHttpHeaderFromStreamAsync(Stream stream)
        {
            // Byte by byte, so nothing after the header is taken from the stream.
            var header = new StringBuilder();
            var oneByte = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(oneByte, 0, 1) == 1)
            {
                header.Append((char)oneByte[0]);
            }

            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in header.ToString().Split("\r\n").Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            fields.TryGetValue("Upgrade", out var upgrade);
            fields.TryGetValue("Sec-WebSocket-Key", out var key);
            fields.TryGetValue("Sec-WebSocket-Protocol", out var protocols);
            return new WebSocketRequestContext
            {
                IsWebSocketRequest = "websocket".Equals(upgrade, StringComparison.OrdinalIgnoreCase) && key != null,
                WebSocketRequestedProtocols = (protocols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                SecWebSocketKey = key,
                Stream = stream
            };
        }

        public async Task<WebSocket> AcceptWebSocketAsync(WebSocketRequestContext context, WebSocketServerOptions options)
        {
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(context.SecWebSocketKey + ACCEPT_GUID)));
            var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n" +
                (options.SubProtocol != null ? $"Sec-WebSocket-Protocol: {options.SubProtocol}\r\n" : "") + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(response);
            await context.Stream.WriteAsync(bytes, 0, bytes.Length);

            return WebSocket.CreateFromStream(context.Stream, new WebSocketCreationOptions
            {
                IsServer = true,
                SubProtocol = options.SubProtocol,
                // TimeSpan.MaxValue asks for no keep-alive pings, which the framework spells as infinite.
                KeepAliveInterval = options.KeepAliveInterval == TimeSpan.MaxValue ? Timeout.InfiniteTimeSpan : options.KeepAliveInterval
            });
        }
    }
}
