/*
 * Listens for TCP connections on every interface, upgrades those that carry a WebSocket request,
 * and binds each one to a session through a handshake before handing packets to that session.
 * AcceptLoopAsync awaits one client at a time, prunes dead sessions, and then runs each connection
 * on its own task. ProcessTcpClientAsync reads the HTTP header, picks a sub-protocol, and loops
 * the handshake until a session is bound. It then holds that session's lock while the session
 * sends through this connection, from OnOpen through OnClose. One WebSessionManager is shared by
 * all connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ninja.WebSockets;

namespace DiermocratieServer.Ninja
{
    public class WebServer : IDisposable
    {
        private readonly IWebSocketServerFactory mWebSocketServerFactory;
        private readonly WebSessionManager mSessionManager;
        private readonly HashSet<string> mSupportedSubProtocols;

        private readonly TcpListener mListener;
        
        private bool mDisposed = false;
        private int mPrevConnId;
        private int mPrevSessionId;

        public WebServer(int port, IWebSocketServerFactory webSocketServerFactory, Func<string, WebSession> sessionFactory, IList<string> supportedSubProtocols = null)
        {
            mWebSocketServerFactory = webSocketServerFactory;
            // Every session the manager creates gets a fresh id from GenerateUniqueSessionID.
            mSessionManager = new WebSessionManager(() => sessionFactory(GenerateUniqueSessionID()));
            mSupportedSubProtocols = new HashSet<string>(supportedSubProtocols ?? Array.Empty<string>());

            mListener = new TcpListener(IPAddress.Any, port);
            // Listening starts as soon as the object is built, before AcceptLoopAsync is called.
            mListener.Start();

            Logging.Debug($"Server started listening on port {port}");
        }

        public async Task AcceptLoopAsync()
        {
            while (true)
            {
                try
                {
                    var tcpClient = await mListener.AcceptTcpClientAsync();

                    // Pruning runs once per accepted connection, before the new client is handled.
                    await mSessionManager.Cleanup();
                    
                    // The task is not awaited. ProcessTcpClientAsync catches its own exceptions,
                    // so one bad client does not stop the loop.
                    _ = Task.Run(() => ProcessTcpClientAsync(tcpClient));
                }
                catch (SocketException ex)
                {
                    // A socket error is wrapped and rethrown, which ends the accept loop.
                    throw new Exception("Error accepting connection", ex);
                }
            }
        }

        /// <summary>
        /// Returns the first requested protocol, in the client's order, that is also supported, or
        /// null if none is. For example, a request for ["a", "b"] with only "b" supported gives
        /// "b".
        /// </summary>
        private string GetSubProtocol(IList<string> requestedSubProtocols)
        {
            foreach (var subProtocol in requestedSubProtocols)
            {
                if (mSupportedSubProtocols.Contains(subProtocol))
                {
                    Logging.Debug($"Http header has requested sub protocol {subProtocol} which is supported");
                    return subProtocol;
                }
            }

            if (requestedSubProtocols.Count > 0)
            {
                Logging.Debug($"Http header has requested the following sub protocols: {string.Join(", ", requestedSubProtocols)}. There are no supported protocols configured that match.");
            }

            return null;
        }

        private async Task ProcessTcpClientAsync(TcpClient tcpClient)
        {
            // Cancelled in the finally block, which marks this connection as gone.
            // WebSessionManager.Cleanup checks that flag.
            var cancelConnectionSource = new CancellationTokenSource();
            
            // Interlocked gives concurrent connections distinct ids.
            var connId = Interlocked.Increment(ref mPrevConnId);

            try
            {
                Logging.Debug($"Server: Connection {connId} opened");
                var stream = tcpClient.GetStream();
                
                var context = await mWebSocketServerFactory.ReadHttpHeaderFromStreamAsync(stream);

                if (!context.IsWebSocketRequest)
                {
                    Logging.Debug("Http header contains no web socket upgrade request. Ignoring");
                    return;
                }

                var subProtocol = GetSubProtocol(context.WebSocketRequestedProtocols);

                var options = new WebSocketServerOptions
                {
                    KeepAliveInterval = TimeSpan.MaxValue, SubProtocol = subProtocol 
                };

                var webSocket = await mWebSocketServerFactory.AcceptWebSocketAsync(context, options);
                var webClient = new WebClient(connId, webSocket, cancelConnectionSource.Token);

                webClient.Debug("Looping communication for handshake");
                var handshake = new WebHandshake(mSessionManager, cancelConnectionSource)
                {
                    Sender = webClient.SendAsync
                };
                // The loop stops once the handshake has bound a session. If it ends any other way,
                // Session stays null.
                await webClient.CommunicateLoopAsyncUntil(handshake, () => handshake.Session != null);

                var session = handshake.Session;
                if (session == null)
                {
                    webClient.Debug("Did not successfully bind to session");
                }
                else
                {
                    webClient.Debug("Bound to session " + session.ID);

                    // A session's Lock has one slot. A second connection for the same session
                    // waits here until the first leaves, and the manager has already cancelled the
                    // first connection's token.
                    await session.Lock.Locked(async () =>
                    {
                        // The sender is switched to this connection before OnOpen, so packets
                        // queued after failed sends are replayed here.
                        session.Sender = webClient.SendAsync;
                        webClient.Debug("Calling onOpen on " + session.ID);
                        await session.OnOpen();

                        try
                        {
                            webClient.Debug("Looping communication for packets on " + session.ID);
                            // Packets that came in during the handshake but were not handled there
                            // are passed on, so they are not dropped.
                            var received = handshake.UnhandledIncomingPackets;
                            await webClient.CommunicateLoopAsync(handshake.Session, received);
                        }
                        finally
                        {
                            webClient.Debug("Calling onClose " + session.ID);
                            await session.OnClose();
                        }
                    });
                }
            }
            catch (ObjectDisposedException)
            {
                Logging.Debug("Listener disposed, dropping client");
            }
            catch (Exception ex)
            {
                Logging.Error("Other client error: " + ex.Message);
            }
            finally
            {
                Logging.Debug($"Server: Connection {connId} closed");

                try
                {
                    tcpClient.Close();
                    // Cancelling after the close lets the session manager see this connection as
                    // ended.
                    cancelConnectionSource.Cancel();
                }
                catch (Exception ex)
                {
                    Logging.Error($"Failed to close TCP connection: {ex}");
                }
            }
        }
        
        public void Dispose()
        {
            // The flag makes repeated calls do nothing after the first.
            if (!mDisposed)
            {
                mDisposed = true;
                try
                {
                    mListener.Stop();
                }
                catch (Exception exc)
                {
                    Logging.Error(exc.ToString());
                }

                Logging.Debug("Web Server Disposed");
            }
        }

        private string GenerateUniqueSessionID()
        {
            // 32 random bytes become 64 uppercase hex characters. The counter part is also hex, so
            // the 26th id starts "SESSION-1A-".
            var randomBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            var randomPart = BitConverter.ToString(randomBytes).Replace("-", string.Empty);
            return $"SESSION-{Interlocked.Increment(ref mPrevSessionId):X}-{randomPart}";
        }
    }
}
