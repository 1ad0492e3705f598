/*
 * Handles the Handshake packet of a connection: it gets a session from the session manager using
 * the client's session ID, or an empty string when none was sent, stores it in Session, and
 * replies with that session's ID on the same context.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace DiermocratieServer.Ninja
{
    // Handles handshake logic given a data packet.
    public class WebHandshake : PacketContext
    {
        public WebSession Session { get; private set; }

        public WebHandshake(WebSessionManager sessionManager, CancellationTokenSource cancelConnection)
        {
            AddHandler<Handshake>(async handshake =>
            {
                Session = await sessionManager.GetOrAdd(handshake.SessionID ?? string.Empty, cancelConnection);
                // Respond with session ID.
                await SendAsync(handshake.ContextID, new Handshake { SessionID = Session.ID });
            });
        }
    }
}
