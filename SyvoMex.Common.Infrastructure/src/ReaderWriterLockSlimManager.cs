/*
 * Wraps a shared ReaderWriterLockSlim so that one held mode (read, write or upgradeable read) is
 * released by Dispose, typically from a using block. The caller constructs the wrapper with the
 * lock, calls one Enter method, and lets Dispose call ExitLock. The wrapper records the mode it
 * entered so that ExitLock calls the matching Exit method. A null lock field marks the wrapper as
 * disposed.
 */
using System;
using System.Threading;

namespace SyvoMex.Common.Infrastructure
{
    public sealed class ReaderWriterLockSlimManager : IDisposable
    {
        /// <summary>
        /// The lock is not owned here. Dispose only drops this reference and never disposes the
        /// lock itself.
        /// </summary>
        private ReaderWriterLockSlim readerWriterLock;
        /// <summary>
        /// This is None until an Enter call succeeds, and None again after ExitLock. That is what
        /// makes repeated ExitLock or Dispose calls exit the lock only once.
        /// </summary>
        private LockTypes enteredLockType;

        private enum LockTypes
        {
            None,
            Read,
            Write,
            Upgradeable
        }

        /// <summary>
        /// Throws System.ArgumentNullException.
        /// </summary>
        public ReaderWriterLockSlimManager(ReaderWriterLockSlim readerWriterLock)
        {
            if (readerWriterLock == null)
            {
                throw new ArgumentNullException("readerWriterLock");
            }
            this.readerWriterLock = readerWriterLock;
        }

        /// <summary>
        /// Ensures ExitLock is called if Dispose is not called.
        /// </summary>
        ~ReaderWriterLockSlimManager()
        {
            if (readerWriterLock != null)
            {
                try
                {
                    ExitLock();
                }
                catch (SynchronizationLockException)
                {
                    // The finalizer thread does not own the lock, so it cannot exit it.
                }
            }
        }
        
        /// <summary>
        /// Throws System.ObjectDisposedException or System.InvalidOperationException.
        /// </summary>
        public void EnterReadLock()
        {
            // Used only as the ObjectDisposedException message.
            var lockName = GetType().FullName;
            if (readerWriterLock == null)
            {
                throw new ObjectDisposedException(lockName);
            }
            if (enteredLockType != LockTypes.None) // Because ExitLock can be called automatically by the finalizer also.
            {
                // This rejects only a second Enter while a mode is held. Once ExitLock resets the
                // state, the same instance can enter again.
                throw new InvalidOperationException("Create a new ReaderWriterLockSlimManager for each state you wish to enter");
            }
            // The state is recorded only after the call returns. If entering throws, for example a
            // LockRecursionException, a later ExitLock does nothing instead of exiting a lock that
            // was never entered.
            readerWriterLock.EnterReadLock();
            enteredLockType = LockTypes.Read;
        }

        /// <summary>
        /// Throws System.ObjectDisposedException or System.InvalidOperationException.
        /// </summary>
        public void EnterWriteLock()
        {
            var lockName = GetType().FullName;
            if (readerWriterLock == null)
            {
                throw new ObjectDisposedException(lockName);
            }
            if (enteredLockType != LockTypes.None) // Because ExitLock can be called automatically by the finalizer also.
            {
                throw new InvalidOperationException("Create a new ReaderWriterLockSlimManager for each state you wish to enter");
            }
            readerWriterLock.EnterWriteLock();
            enteredLockType = LockTypes.Write;
        }

        /// <summary>
        /// Throws System.ObjectDisposedException or System.InvalidOperationException.
        /// </summary>
        public void EnterUpgradeableReadLock()
        {
            var lockName = GetType().FullName;
            if (readerWriterLock == null)
            {
                throw new ObjectDisposedException(lockName);
            }
            if (enteredLockType != LockTypes.None) // Because ExitLock can be called automatically by the finalizer also.
            {
                throw new InvalidOperationException("Create a new ReaderWriterLockSlimManager for each state you wish to enter");
            }
            readerWriterLock.EnterUpgradeableReadLock();
            enteredLockType = LockTypes.Upgradeable;
        }

        /// <returns>
        /// Indicates whether or not ExitLock actually exited the lock.
        /// </returns>
        public bool ExitLock()
        {
            switch (enteredLockType)
            {
                case LockTypes.Read:
                    readerWriterLock.ExitReadLock();
                    enteredLockType = LockTypes.None;
                    return true;
                case LockTypes.Write:
                    readerWriterLock.ExitWriteLock();
                    enteredLockType = LockTypes.None;
                    return true;
                case LockTypes.Upgradeable:
                    readerWriterLock.ExitUpgradeableReadLock();
                    enteredLockType = LockTypes.None;
                    return true;
                default:
                    return false;
            }
        }

        public void Dispose()
        {
            // Nulling the field makes later Enter calls throw ObjectDisposedException and makes a
            // second Dispose do nothing. Suppressing finalization stops the finalizer from calling
            // ExitLock again.
            if (readerWriterLock != null)
            {
                ExitLock();
                readerWriterLock = null;
                GC.SuppressFinalize(this);
            }
        }
    }
}
