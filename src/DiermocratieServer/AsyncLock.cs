/*
 * Extension methods that run async work while holding a SemaphoreSlim, releasing it in a finally
 * block so a throwing delegate cannot leave the semaphore taken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DiermocratieServer
{
    public static class AsyncLock
    {
        public static async Task Locked(this SemaphoreSlim semaphore, Func<Task> func)
        {
            await semaphore.WaitAsync();
            try
            {
                await func();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public static async Task<T> Locked<T>(this SemaphoreSlim semaphore, Func<Task<T>> func)
        {
            await semaphore.WaitAsync();
            try
            {
                return await func();
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Double-checked: the condition is tested once without the lock so the false case skips
        /// waiting, then again under the lock because it may have changed meanwhile. Only
        /// trueBranch runs under the lock; falseBranch runs after release, or without the lock at
        /// all.
        /// </summary>
        public static async Task LockedConditional(this SemaphoreSlim semaphore, Func<bool> func, Func<Task> trueBranch, Func<Task> falseBranch)
        {
            if (func())
            {
                await semaphore.WaitAsync();
                try
                {
                    if (func())
                    {
                        await trueBranch();
                        return;
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }

            await falseBranch();
        }
    }
}
