/*
 * Abstract base for a session that outlives single connections. It holds the Lock the server keeps
 * for a connection's whole life, a reference count that protects it from cleanup, and a queue of
 * sends that failed. All sends are serialised by mSendLock. A failed send is queued and replayed
 * in order by OnOpen when the next connection attaches, before OnConnected runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DiermocratieServer.Ninja
{
    public abstract class WebSession : PacketContext
    {
        public readonly string ID;
        public readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by WebSessionManager.GetOrAdd to the current connection's source.
        /// </summary>
        public CancellationTokenSource CancelConnection;

        private int mRefCount;

        private readonly Queue<Func<Task>> mToSend = new Queue<Func<Task>>();
        private readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1, 1);

        protected abstract Task OnConnected();
        protected abstract Task OnDisconnected();

        public WebSession(string sessionId)
        {
            ID = sessionId;
        }
        
        public virtual bool KeepAlive()
        {
            // Cleanup may drop a cancelled session only while this returns false.
            return mRefCount > 0;
        }

        public async Task OnOpen()
        {
            await mSendLock.Locked(async () =>
            {
                while (mToSend.Count > 0)
                {
                    // Peek comes before Dequeue so that a packet is removed only after it is
                    // resent. If the replay throws, it stays at the front for the next OnOpen.
                    var toSend = mToSend.Peek();
                    await toSend();
                    mToSend.Dequeue();
                }
            });
            
            await OnConnected();
        }

        public async Task OnClose()
        {
            await OnDisconnected();
        }

        public override async Task SendAsync<T>(int contextID, T packet)
        {
            await mSendLock.Locked(async () =>
            {
                try
                {
                    await base.SendAsync(contextID, packet);
                }
                catch (Exception ex)
                {
                    Debug($"Failed to send packet {packet.Type}: {ex.Message}");
                    // The retry calls the base send directly, so replaying it does not take
                    // mSendLock a second time.
                    mToSend.Enqueue(() => base.SendAsync(contextID, packet));
                }
            });
        }

        public void IncrementRef()
        {
            int v = Interlocked.Increment(ref mRefCount);
            Debug($"Incremented ref count to {v}");
        }

        public void DecrementRef()
        {
            int v = Interlocked.Decrement(ref mRefCount);
            Debug($"Decremented ref count to {v}");
        }

        public void Debug(string txt)
        {
            Logging.Debug("[WebSession " + ID + "] " + txt, ConsoleColor.White);
        }
    }
}
