/*
 * Scopes a ReaderWriterLock acquisition to a using block: the two-argument constructor takes a
 * read or write lock, and Dispose releases what the current thread holds. A write request from a
 * thread that already holds a read lock upgrades instead of acquiring. It keeps the returned
 * cookie so Dispose can downgrade back to the read lock rather than release it. Every acquire or
 * upgrade waits up to cLockTimeout milliseconds, and the framework throws if that time passes.
 */
namespace Common.Threading
{
    using System.Threading;

    public class ReaderWriterLockGuard : System.IDisposable
    {
        public enum LockType
        {
            ForWriting = 0,
            ForReading
        }

        /// <summary>
        /// Timeout in milliseconds for every acquire and upgrade call.
        /// </summary>
        private const int cLockTimeout = 65535;
        private System.Threading.ReaderWriterLock mLock = null;
        private System.Boolean mIsDisposed = false;
        private bool mIsLockUpgraded = false;
        private LockCookie mLockCookie;

        /// <summary>
        /// Stores the lock without acquiring it; a later Dispose still releases whatever lock the
        /// current thread holds by then.
        /// </summary>
        public ReaderWriterLockGuard(System.Threading.ReaderWriterLock pLock)
        {
            CommonConstruct(pLock);
        }

        public ReaderWriterLockGuard(System.Threading.ReaderWriterLock pLock, LockType pLockType)
        {
            CommonConstruct(pLock);
            switch (pLockType)
            {
                case LockType.ForWriting:
                    LockForWrite();
                    break;
                case LockType.ForReading:
                    LockForRead();
                    break;
            }
        }

        private void CommonConstruct(System.Threading.ReaderWriterLock pLock)
        {
            mIsDisposed = false;
            mIsLockUpgraded = false;
            mLock = pLock;
        }

        ~ReaderWriterLockGuard()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected void LockForWrite()
        {
            mIsLockUpgraded = false; 

            // A thread that already holds a reader lock upgrades it, and the cookie records that
            // prior state for DowngradeFromWriterLock.
            if (mLock.IsReaderLockHeld)
            {
                mLockCookie = mLock.UpgradeToWriterLock(cLockTimeout);
                mIsLockUpgraded = true;
            }
            else
            {
                mLock.AcquireWriterLock(cLockTimeout);
            }
        }

        protected void LockForRead()
        {
            mLock.AcquireReaderLock(cLockTimeout);
        }

        protected void Dispose(bool pDisposing)
        {
            if (!mIsDisposed)
            {
                // Checks what the current thread holds rather than what this guard took, and
                // releases one level: an upgraded writer lock is downgraded back to the read lock
                // the caller still owns.
                if (mLock.IsWriterLockHeld)
                {
                    if (mIsLockUpgraded)
                    {
                        mLock.DowngradeFromWriterLock(ref mLockCookie);
                        mIsLockUpgraded = false;

                    }
                    else
                    {
                        mLock.ReleaseWriterLock();                        
                    }
                }
                else if (mLock.IsReaderLockHeld)
                {
                    mLock.ReleaseReaderLock();
                }

                // Set after the release so a second Dispose does nothing.
                mIsDisposed = true;
            }
        }
    }
}
