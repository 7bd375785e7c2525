/*
 * Wraps a ReaderWriterLockSlim that allows recursion. WriteLock enters the write lock and returns
 * a disposable that exits it. UpgradeableReadLock looks up or creates one TLock per key, shared by
 * the whole process. It holds that lock's upgradeable read lock only while the body runs, and
 * passes the keyed lock to the body.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TLibs
{
    /// <summary>A reader/writer lock; UpgradeableReadLock takes one lock of its own for each key.</summary>
    public class TLock
    {
        /// <summary>
        /// This is static, so a key maps to the same TLock from every instance. Nothing here
        /// removes an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TLock> keyed = new ConcurrentDictionary<string, TLock>();
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public IDisposable Lock() => WriteLock();

        public IDisposable WriteLock()
        {
            locker.EnterWriteLock();
            return new Releaser(locker.ExitWriteLock);
        }

        public T UpgradeableReadLock<T>(string key, Func<TLock, T> body)
        {
            TLock l = keyed.GetOrAdd(key, k => new TLock());
            l.locker.EnterUpgradeableReadLock();
            try { return body(l); }
            finally { l.locker.ExitUpgradeableReadLock(); }
        }

        private sealed class Releaser : IDisposable
        {
            private Action release;
            public Releaser(Action release) { this.release = release; }
            /// <summary>
            /// Exchange swaps in null, so a second Dispose finds null and the exit runs at most
            /// once.
            /// </summary>
            public void Dispose() { Interlocked.Exchange(ref release, null)?.Invoke(); }
        }
    }
}
