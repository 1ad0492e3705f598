/*
 * Holds outgoing packets for one client-side target until its context ID is known, then sends them
 * in order; once SetID has run, sends go straight through.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DiermocratieServer.Ninja;

namespace DiermocratieServer
{
    public class SendQueue
    {
        private readonly WebSession mSession;

        private readonly SemaphoreSlim mLock = new SemaphoreSlim(1, 1);
        private readonly Queue<Func<Task>> mQueue = new Queue<Func<Task>>();
        private int? mId = null;

        public SendQueue(WebSession session)
        {
            mSession = session;
        }

        public Task SetID(int id)
        {
            return mLock.Locked(async () =>
            {
                mId = id;
                // A SendAsync that sees no ID waits for this lock, so it cannot enqueue after the
                // flush and be left behind.
                while (mQueue.TryDequeue(out Func<Task> sendOnSession))
                {
                    mSession.Debug("Sending buffered message from queue");
                    await sendOnSession();
                }
            });
        }

        public async Task SendAsync<T>(T packet) where T : JsonPacket
        {
            await mLock.LockedConditional(() => !mId.HasValue, () =>
            {
                mSession.Debug("Buffering send queue message");
                // The closure reads mId when flushed, so it uses the ID that SetID has just
                // stored.
                mQueue.Enqueue(() => mSession.SendAsync(mId.Value, packet));

                return Task.CompletedTask;
            }, () => mSession.SendAsync(mId.Value, packet));
        }
    }
}
