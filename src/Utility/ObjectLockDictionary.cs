/*
 * Keeps one lock object per key, made on the first Lock for that key and dropped when the last
 * matching Unlock brings its count to zero. All bookkeeping runs under a monitor on the shared
 * dictionary, but the wait on the per-key lock happens after that monitor is released, so a
 * blocked caller never stops other keys being locked or unlocked. Subclasses change what a lock is
 * through four protected hooks: create, acquire, release and close. Every Lock must be paired with
 * one Unlock on the same key.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common.Utility
{
    /// <summary>
    /// A dictionary that can be used to provide reference counted locks indexed by some T (e.g. the Root Element)
    /// Each T triggers a lock on the specific type T
    /// </summary>
    public class ObjectLockDictionary<T, L> where L : class
    {
        /// <summary>
        /// Maps each key to its lock object and count, and is itself the monitor that guards every
        /// read and change of the counts.
        /// </summary>
        private Dictionary<T, LockHolder> mLockDict = new Dictionary<T, LockHolder>();

        /// <summary>
        /// Locks a particular T value, using a reference count, so users can spur on
        /// This does no unlocking, so be sure to call Unlock
        /// </summary>
        public int Lock(T pObjKey)
        {
            LockHolder lHolder = null;
            int lRefCount = 0;
            L lLock = default(L);
            // Finding or creating the holder and raising its count happen as one step, so two
            // first callers for a key always share one lock object.
            lock (mLockDict)
            {
                if (!mLockDict.TryGetValue(pObjKey, out lHolder))
                {
                    lHolder = new LockHolder();
                    lHolder.mLock = CreateLockObject(pObjKey);
                    mLockDict[pObjKey] = lHolder;
                }
                // The count rises before the wait, so it counts callers holding or waiting on the
                // lock; two threads calling Lock("a") get 1 and 2, and the holder cannot be
                // removed while either is still waiting.
                lHolder.mLockRefCount++;
                lRefCount = lHolder.mLockRefCount;
                lLock = lHolder.mLock;
            }
            // Acquired outside the dictionary monitor so that waiting here never blocks Lock or
            // Unlock on other keys.
            LockObject(lLock);
            return lRefCount;
        }

        /// <summary>
        /// Unlocks a particular T value, use a reference count so users can spur on
        /// </summary>
        public int Unlock(T pObjKey)
        {
            LockHolder lHolder = null;
            int lRefCount = 0;
            L lLock = default(L);
            try
            {
                lock (mLockDict)
                {
                    // The indexer throws KeyNotFoundException when the key has no holder, as when
                    // Unlock is called without a matching Lock.
                    lHolder = mLockDict[pObjKey];
                    lLock = lHolder.mLock;
                    lHolder.mLockRefCount--;

                    lRefCount = lHolder.mLockRefCount;

                    // At zero the holder is removed, so the next Lock for the key builds a fresh
                    // lock object through CreateLockObject.
                    if (lRefCount <= 0)
                    {
                        mLockDict.Remove(pObjKey);
                    }
                }
            }
            finally
            {
                // Release runs in finally, after the count has been updated, and closing happens
                // only after release and only when no caller still counts on this lock object.
                UnlockObject(lLock);
                if (lRefCount <= 0)
                {
                    CloseLockObject(lLock);
                }
            }
            return lRefCount;
        }

        /// <summary>
        /// Pairs a lock object with its count; both are only read or changed while mLockDict is
        /// locked.
        /// </summary>
        private class LockHolder
        {
            public int mLockRefCount;
            public L mLock = default(L);
        }

        /// <summary>
        /// Called once per key while the dictionary monitor is held, so it should not block.
        /// </summary>
        protected virtual L CreateLockObject(T pObjKey)
        {
            return new Object() as L;
        }

        protected virtual void CloseLockObject(L pLockObj)
        {
        }

        /// <summary>
        /// Default acquire and release use Monitor, so an Unlock must run on the thread that called
        /// Lock.
        /// </summary>
        protected virtual void LockObject(L pLockObj)
        {
            System.Threading.Monitor.Enter(pLockObj);
        }

        protected virtual void UnlockObject(L pLockObj)
        {
            if (pLockObj != null)
            {
                System.Threading.Monitor.Exit(pLockObj);
            }
        }
    }
}
