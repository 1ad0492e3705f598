/*
 * Wraps one WebSocket connection. SendAsync writes a UTF-8 string as a single message. The
 * communicate loop gathers incoming frames into one buffer, decodes them and hands each text
 * message to a PacketContext. Messages held back from an earlier stage can be replayed first. The
 * loop ends on cancellation, on the until condition, on a client close, or after closing an
 * oversized message.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiermocratieServer.Ninja
{
    // Simple wrapper for web socket transactions
    public class WebClient
    {
        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes, the largest message the receive loop accepts.
        /// </summary>
        private const int BUFFER_SIZE = 4 * 1024 * 1024;

        private readonly int mConnId;
        private readonly WebSocket mWebSocket;
        private readonly CancellationToken mToken;

        /// <summary>
        /// One buffer is reused for every message; each message is decoded to a string and awaited
        /// before the next receive overwrites it.
        /// </summary>
        private readonly ArraySegment<byte> mBuffer = new ArraySegment<byte>(new byte[BUFFER_SIZE]);

        public WebClient(int connId, WebSocket webSocket, CancellationToken token)
        {
            mConnId = connId;
            mWebSocket = webSocket;
            mToken = token;
            Debug("Created WebClient");
        }

        public async Task SendAsync(string txt)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(txt);
            // Text is sent with the Binary message type, as one complete message.
            await mWebSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, mToken);
        }

        public Task CommunicateLoopAsync(PacketContext context, Queue<string> received = null)
        {
            // This will run indefinitely until client disconnects
            return CommunicateLoopAsyncUntil(context, () => false, received);
        }

        public async Task CommunicateLoopAsyncUntil(PacketContext context, Func<bool> until, Queue<string> received = null)
        {
            if (received != null)
            {
                // The queue is only enumerated, not dequeued, so the caller keeps its contents.
                foreach (string packet in received)
                {
                    Debug($"Handling buffered packet from handshake: {packet}");
                    await context.OnMessageAsync(packet);
                }
            }

            // until is checked only between messages, so a pending ReceiveAsync is not interrupted
            // by it.
            while (!mToken.IsCancellationRequested && !until())
            {
                WebSocketReceiveResult result = await mWebSocket.ReceiveAsync(mBuffer, mToken);
                int count = result.Count;
                // A message may come in several frames: they are gathered until its end or a full buffer.
                while (!result.EndOfMessage && count < BUFFER_SIZE)
                {
                    result = await mWebSocket.ReceiveAsync(mBuffer.Slice(count), mToken);
                    count += result.Count;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Debug($"Client initiated close. Status: {result.CloseStatus} Description: {result.CloseStatusDescription}");
                    break;
                }
                else if (!result.EndOfMessage)
                {
                    // Reaching here means the buffer filled before the message ended, e.g.
                    // 4,194,304 bytes received with EndOfMessage still false.
                    await mWebSocket.CloseAsync(WebSocketCloseStatus.MessageTooBig,
                        $"Web socket message cannot exceed buffer size of {BUFFER_SIZE:#,##0} bytes.", mToken);
                    break;
                }

                await context.OnMessageAsync(Encoding.UTF8.GetString(mBuffer.Array, mBuffer.Offset, count));
            }
        }

        public void Debug(string txt)
        {
            Logging.Debug($"[WebClient {mConnId}] {txt}", ConsoleColor.Green);
        }
    }
}
