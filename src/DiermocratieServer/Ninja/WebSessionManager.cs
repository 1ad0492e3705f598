/*
 * Tracks open sessions by id behind one async lock. GetOrAdd either reuses a known id, cancelling
 * the connection that was attached to it, or creates a new session under a fresh id. In both cases
 * it attaches the caller's cancellation source. Cleanup removes sessions whose connection is
 * cancelled and which hold no references.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;

namespace DiermocratieServer.Ninja
{
    public class WebSessionManager
    {
        private readonly Func<WebSession> mSessionFactory;
        
        private readonly SemaphoreSlim mLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, WebSession> mOpenSessions = new Dictionary<string, WebSession>();
        
        public WebSessionManager(Func<WebSession> sessionFactory)
        {
            mSessionFactory = sessionFactory;
        }

        public Task<WebSession> GetOrAdd(string sessionId, CancellationTokenSource cancelConnection) => mLock.Locked(() =>
        {
            if (mOpenSessions.TryGetValue(sessionId, out var session))
            {
                session.CancelConnection.Cancel();
                Debug($"Session ID restored: \"{sessionId}\"");
            }
            else
            {
                session = mSessionFactory();
                Debug($"Session ID not found: \"{sessionId}\", created: \"{session.ID}\"");
                // The new session is stored under its own generated ID, not under the unknown id
                // the client asked for.
                mOpenSessions.Add(session.ID, session);
            }
            
            session.CancelConnection = cancelConnection;
            return Task.FromResult(session);
        });

        public Task Cleanup() => mLock.Locked(() =>
        {
            foreach (var (key, session) in mOpenSessions)
            {
                // Both conditions must hold: the last connection has ended, and nothing has
                // incremented the reference count.
                if (session.CancelConnection.IsCancellationRequested && !session.KeepAlive())
                {
                    Debug(mOpenSessions.Remove(key, out var _) ? $"Removed {key}" : $"Cannot remove {key}");
                }
            }
            return Task.CompletedTask;
        });

        public void Debug(string txt)
        {
            Logging.Debug("[WebSessionManager] " + txt, ConsoleColor.Yellow);
        }
    }
}
