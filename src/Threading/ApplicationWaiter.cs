/*
 * Lets threads sleep or wait on a handle but end early once the application starts shutting down,
 * using one shared instance from GetInstance. ApplicationShuttingDown sets an integer flag and a
 * manual-reset event. The event stays set, so every current and later wait returns at once. The
 * flag lets code poll through IsShuttingDown or ThrowOnShutDown.
 */
namespace Common.Threading
{
    using System.Threading;
    using Common.Exceptions;

    public class ApplicationWaiter
    {
        private static ApplicationWaiter sWaiter = new ApplicationWaiter();
        private ManualResetEvent mShutdownEvent = new ManualResetEvent(initialState: false);
        private int mIsShuttingDown;

        public static ApplicationWaiter GetInstance()
        {
            return sWaiter;
        }

        public void ApplicationShuttingDown()
        {
            // The flag is set before the event, so a woken waiter already sees IsShuttingDown.
            Interlocked.Exchange(ref mIsShuttingDown, 1);
            mShutdownEvent.Set();
        }

        public bool IsShuttingDown
        {
            get
            { 
                return mIsShuttingDown == 1;
            }
        }

        public bool CurrentThreadSleep(int pMilliseconds)
        {
            // Returns true when shutdown cut the sleep short and false when the full time passed.
            return mShutdownEvent.WaitOne(pMilliseconds, exitContext: false);
        }

        public ApplicationWaitState WaitOne(WaitHandle pWaitHandle, int pMilliseconds)
        {
            // The shutdown event sits at index 0, and WaitAny reports the lowest signaled index,
            // so shutdown wins when both handles are set.
            int index = WaitHandle.WaitAny(
                new WaitHandle[] { mShutdownEvent, pWaitHandle },
                pMilliseconds,
                exitContext: false);

            if (index == WaitHandle.WaitTimeout)
            {
                return ApplicationWaitState.Timeout;
            }
            else if (index == 0)
            {
                return ApplicationWaitState.Shutdown;
            }
            return ApplicationWaitState.Signaled;
        }

        public ApplicationWaitState WaitOne(WaitHandle pWaitHandle)
        {
            // Waits with no time limit until either shutdown or the handle is signaled.
            int index = WaitHandle.WaitAny(
                new WaitHandle[] { mShutdownEvent, pWaitHandle });

            if (index == WaitHandle.WaitTimeout)
            {
                return ApplicationWaitState.Timeout;
            }
            else if (index == 0)
            {
                return ApplicationWaitState.Shutdown;
            }
            return ApplicationWaitState.Signaled;
        }

        /// <summary>
        /// Turns a Shutdown result into ApplicationShuttingDownException, so callers only ever
        /// receive Signaled or Timeout.
        /// </summary>
        public ApplicationWaitState WaitOneAndThrowOnShutdown(WaitHandle pWaitHandle)
        {
            ApplicationWaitState retVal = WaitOne(pWaitHandle);
            if (retVal == ApplicationWaitState.Shutdown)
            {
                throw new ApplicationShuttingDownException("Application is shutting down");
            }
            return  retVal;
        }

        public ApplicationWaitState WaitOneAndThrowOnShutdown(WaitHandle pWaitHandle, int pMilliseconds)
        {
            // Same as the overload above, but the wait is bounded by pMilliseconds.
            ApplicationWaitState retVal = WaitOne(pWaitHandle, pMilliseconds);
            if (retVal == ApplicationWaitState.Shutdown)
            {
                throw new ApplicationShuttingDownException("Application is shutting down");
            }
            return retVal;
        }

        public void ThrowOnShutDown()
        {
            // This reads only the flag and never waits.
            if (IsShuttingDown)
            {
                throw new ApplicationShuttingDownException("Application is shutting down");
            }
        }
    }
}
