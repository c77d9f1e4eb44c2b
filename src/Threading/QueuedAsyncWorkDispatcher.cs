/*
 * Serializes work on a thread pool. Producers enqueue objects under a lock on the queue, and the
 * first enqueue while nothing is pending schedules one worker run. Each run takes one object, or
 * for the batch form up to the step total, and invokes the callback outside the lock. Under the
 * lock again, it then either schedules the next run if items remain or clears the pending flag.
 * Because mWorkPending stays true from scheduling until a run finds the queue empty, runs follow
 * one another and callbacks see items in enqueue order.
 */
namespace Common.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class QueuedAsyncWorkDispatcher<T> : IDisposable where T : class
    {
        public delegate void WaitCallback(T pObject);
        public delegate void WaitCallbackCol(T[] pObjectCol);

        private static readonly Common.Logging.ILog cLog = Common.Logging.LogFactory.GetLogger(typeof(QueuedAsyncWorkDispatcher<T>));

        private Queue<T> mWorkQueue;
        private WaitCallback mCallback;
        private WaitCallbackCol mCallbackCol;
        /// <summary>
        /// True from the moment a run is scheduled until a run finds the queue empty; it stops a
        /// second concurrent run from being scheduled.
        /// </summary>
        private bool mWorkPending;
        /// <summary>
        /// Largest batch handed to the collection callback; unused in single-item mode.
        /// </summary>
        private int mStepTotal;
        /// <summary>
        /// Bound once at construction to DoWorkCol or DoWork, and every scheduling call passes this
        /// delegate.
        /// </summary>
        private System.Threading.WaitCallback mDoWorkDel;
        private IThreadPool mThreadPool;
        /// <summary>
        /// When true, at most one object waits in the queue; see QueueWork.
        /// </summary>
        private bool mIsSingleDepth;

        private bool mDisposed = false;

        #region QueuedAsyncWorkDispatcher()
        public QueuedAsyncWorkDispatcher(WaitCallback pCallback, IThreadPool pThreadPoolToUse)
        {
            CommonConstruct(pCallback, null, 0, pThreadPoolToUse);
        }

        public QueuedAsyncWorkDispatcher(WaitCallback pCallback, IThreadPool pThreadPoolToUse, bool pSingleDepth)
        {
            CommonConstruct(pCallback, null, 0, pThreadPoolToUse);
            mIsSingleDepth = pSingleDepth;
        }

        public QueuedAsyncWorkDispatcher(WaitCallbackCol pCallbackCol, int pStepTotal, IThreadPool pThreadPoolToUse)
        {
            CommonConstruct(null, pCallbackCol, pStepTotal, pThreadPoolToUse);
        }
        #endregion

        #region CommonConstruct()
        private void CommonConstruct(WaitCallback pCallback, WaitCallbackCol pCallbackCol, int pStepTotal, IThreadPool pThreadPoolToUse)
        {
            mWorkQueue = new Queue<T>();
            mCallback = pCallback;
            mWorkPending = false;
            mCallbackCol = pCallbackCol;
            mStepTotal = pStepTotal;

            // The collection callback is chosen when set; the single-item constructors pass null
            // here, so DoWork is bound.
            if (mCallbackCol != null)
            {
                mDoWorkDel = new System.Threading.WaitCallback(DoWorkCol);
            }
            else
            {
                mDoWorkDel = new System.Threading.WaitCallback(DoWork);

            }
                   
            mThreadPool = pThreadPoolToUse;
        }
        #endregion

        #region QueueWork()
        public void QueueWork(T pObject)
        {
            lock (mWorkQueue)
            {
                // In single-depth mode an object that arrives while another is waiting is
                // discarded rather than queued. The object being processed has already been
                // dequeued, so one more can still wait behind it.
                if (!mIsSingleDepth || mWorkQueue.Count < 1)
                {
                    mWorkQueue.Enqueue(pObject);
                }

                // A run is scheduled only when none is pending, which keeps runs from overlapping;
                // a run in progress picks this object up when it rechecks the queue.
                if (!mWorkPending)
                {
                    mWorkPending = true;
                    ThreadPool.QueueUserWorkItem(mDoWorkDel);
                }
            }
        }
        #endregion

        #region DoWorkCol()
        protected void DoWorkCol(Object pState)
        {
            try
            {
                T[] workObjCol = null;

                lock (mWorkQueue)
                {
                    // Takes at most mStepTotal objects; for example, 25 queued with a step of 10
                    // gives batches of 10, 10 and 5 over three runs, each run scheduling the next.
                    if (mWorkQueue.Count > mStepTotal)
                    {
                        workObjCol = new T[mStepTotal];
                    }
                    else
                    {
                        workObjCol = new T[mWorkQueue.Count];
                    }

                    int i, i_Len = workObjCol.Length;
                    for (i = 0; i < i_Len; i++)
                    {
                        workObjCol[i] = mWorkQueue.Dequeue();
                    }
                }

                // The callback runs outside the lock so producers can keep enqueuing while it
                // works.
                try
                {
                    mCallbackCol.Invoke(workObjCol);
                }
                finally
                {
                    // This sits in finally so a throwing callback still reschedules or clears the
                    // flag; otherwise mWorkPending would stay true and no further run would be
                    // scheduled.
                    lock (mWorkQueue)
                    {
                        if (mWorkQueue.Count > 0)
                        {
                            mWorkPending = true;
                            ThreadPool.QueueUserWorkItem(mDoWorkDel);
                        }
                        else
                        {
                            mWorkPending = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so they do not propagate out of the run.
                cLog.Error("DoWorkCol() exception", e);
            }
        }
        #endregion

        #region DoWork()
        protected void DoWork(Object pState)
        {
            try
            {
                T workObj;

                lock (mWorkQueue)
                {
                    // One object per run; any remaining objects are handled by the runs that the
                    // finally block schedules. Clear may have emptied the queue since this run was
                    // scheduled.
                    if (mWorkQueue.Count == 0)
                    {
                        mWorkPending = false;
                        return;
                    }
                    workObj = mWorkQueue.Dequeue();
                }

                try
                {
                    mCallback.Invoke(workObj);
                }
                finally
                {
                    // Same hand-off as in DoWorkCol: schedule the next run if objects remain,
                    // otherwise mark nothing pending.
                    lock (mWorkQueue)
                    {
                        if (mWorkQueue.Count > 0)
                        {
                            mWorkPending = true;
                            ThreadPool.QueueUserWorkItem(mDoWorkDel);
                        }
                        else
                        {
                            mWorkPending = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cLog.Error("DoWork() exception", e);
            }
        }
        #endregion

        #region ThreadPool
        /// <summary>
        /// Work is scheduled on the Unsecured member of the configured pool; the property is
        /// virtual so a subclass can supply another pool.
        /// </summary>
        protected virtual IThreadPool ThreadPool
        {
            get { return ConfiguredThreadPool.Unsecured; }
        }

        protected IThreadPool ConfiguredThreadPool
        {
            get { return mThreadPool; }
        }
        #endregion

        #region Clear()
        /// <summary>
        /// Drops every waiting object; a callback that is already running still finishes, and the
        /// pending flag stays set until the scheduled or running run finds the queue empty.
        /// </summary>
        public void Clear()
        {
            lock (mWorkQueue)
            {
                mWorkQueue.Clear();
            }
        }
        #endregion

        #region Dispose()
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once and only nulls the delegates; the queue and the pool reference are left in
        /// place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!mDisposed)
                {
                    mDisposed = true;

                    // Dispose managed resources
                    mCallback = null;
                    mCallbackCol = null;
                    mDoWorkDel = null;
                }
            }
        }

        ~QueuedAsyncWorkDispatcher()
        {
            Dispose(true);
        }
        #endregion
    }
}
