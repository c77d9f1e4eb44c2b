namespace Common.Threading
{
    using System.Threading;

    /// <summary>
    /// A pool that runs queued work items; QueuedAsyncWorkDispatcher schedules its runs on one.
    /// </summary>
    public interface IThreadPool
    {
        bool QueueUserWorkItem(WaitCallback pCallback);

        /// <summary>
        /// The pool whose threads run work under the pool's own principal, never the caller's.
        /// </summary>
        IThreadPool Unsecured { get; }
    }
}
