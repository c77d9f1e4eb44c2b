/*
 * Runs caller-supplied actions around a block of work: an optional enter action fires during
 * construction, and exit actions build up until Dispose runs them. Exit actions can come from the
 * constructor, the ExitAction setter or ExitActionDisposable, and all of them are combined into
 * one multicast delegate field. Dispose runs that delegate one target at a time, so an action that
 * throws is logged and the others still run. One flag lets callers skip the exit actions, and a
 * disposed flag makes any repeat Dispose call do nothing.
 */
using System;
using Common.Logging;

namespace Common.Utility
{
    /// <summary>
    /// Class OperationScopeGuard.
    /// </summary>
    public class OperationScopeGuard : IDisposable
    {
        /// <summary>
        /// The c log
        /// </summary>
        private static readonly ILog cLog = LogFactory.GetLogger(typeof(OperationScopeGuard));

        /// <summary>
        /// The m scope enter delegate
        /// </summary>
        private ScopeEnterAction mScopeEnterAction;
        /// <summary>
        /// The m scope exit delegate
        /// </summary>
        private ScopeExitAction mScopeExitAction;
        /// <summary>
        /// The m scope exit delegate enabled
        /// </summary>
        private bool mScopeExitActionEnabled = true;
        /// <summary>
        /// The m disposed
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Defines the <see cref="ScopeEnterAction"/> type.
        /// </summary>
        public delegate void ScopeEnterAction();

        /// <summary>
        /// Defines the <see cref="ScopeExitAction"/> type.
        /// </summary>
        public delegate void ScopeExitAction();

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationScopeGuard"/> class.
        /// </summary>
        public OperationScopeGuard()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationScopeGuard"/> class.
        /// </summary>
        /// <param name="pScopeExitDel">The scope exit delegate.</param>
        public OperationScopeGuard(ScopeExitAction pScopeExitDel)
        {
            // Only the exit action is stored, so no enter action runs for a guard built this way.
            mScopeExitAction = pScopeExitDel;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationScopeGuard" /> class.
        /// </summary>
        /// <param name="pScopeEnterDel">The scope enter delegate.</param>
        /// <param name="pScopeExitDel">The scope exit delegate.</param>
        public OperationScopeGuard(ScopeEnterAction pScopeEnterDel, ScopeExitAction pScopeExitDel)
        {
            mScopeEnterAction = pScopeEnterDel;
            mScopeExitAction = pScopeExitDel;

            // The enter action runs synchronously inside the constructor; if it throws, the
            // exception escapes and no guard exists to run the exit action.
            if (mScopeEnterAction != null)
            {
                mScopeEnterAction();
            }
        }

        /// <summary>
        /// Sets the exit action disposable.
        /// </summary>
        /// <value>The exit action disposable.</value>
        public IDisposable ExitActionDisposable
        {
            set
            {
                // The disposable is captured now but checked for null only when the exit actions
                // run, so assigning null adds a harmless no-op action.
                ExitAction = () =>
                {
                    if (value != null)
                    {
                        value.Dispose();
                    }
                };
            }
        }

        /// <summary>
        /// Sets the exit action.
        /// </summary>
        /// <value>The exit action.</value>
        public ScopeExitAction ExitAction
        {
            set
            {
                // This adds rather than replaces, so each assignment appends another action that
                // runs after those already registered, including any from the constructor.
                mScopeExitAction += value;
            }
        }

        /// <summary>
        /// Disables ExitAction being called when this guard is disposed.
        /// </summary>
        public void DisableExitAction()
        {
            // This only skips the exit actions; Dispose still marks the guard disposed, so
            // enabling them again afterwards cannot make them run.
            mScopeExitActionEnabled = false;
        }

        /// <summary>
        /// Enables ExitAction being called when this guard is disposed.
        /// </summary>
        public void EnableExitAction()
        {
            mScopeExitActionEnabled = true;
        }

        /// <summary>
        /// Ensure that Dispose is true.
        /// </summary>
        public void Dispose()
        {
            // call our worker which does the actual dispose.
            Dispose(true);
            // supress the calling of the finalizer. This just prevents problems if this resource has a finailzer that gets called later (it can happen).
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protect from being called multiple times.
        /// </summary>
        /// <param name="pDisposing">if set to <c>true</c> [p disposing].</param>
        protected void Dispose(bool pDisposing)
        {
            if (!mDisposed)
            {
                if (pDisposing)
                {
                    if (mScopeExitActionEnabled && mScopeExitAction != null)
                    {
                        // Each target is invoked separately so that one failing action cannot stop
                        // the rest; with three actions where the second throws, the first and
                        // third still run and one error is logged.
                        Delegate[] lDelegates = mScopeExitAction.GetInvocationList();

                        foreach (Delegate lDelegate in lDelegates)
                        {
                            try
                            {
                                lDelegate.DynamicInvoke();
                            }
                            catch (Exception e)
                            {
                                cLog.Error("Dispose() exception calling ScopeExitDelegate", e);
                            }
                        }
                    }
                }

                // This is set whether or not any actions ran, including when pDisposing is false,
                // so a repeat call is ignored.
                mDisposed = true;
            }
        }

    }
}
