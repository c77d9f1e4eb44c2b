/*
 * Swaps the calling thread's principal for a supplied one while a using block runs. By default it
 * also suppresses execution-context flow, so work queued from the block does not inherit the
 * principal. Construction records the prior principal and the flow handle; Dispose undoes the
 * suppression where recorded and puts the prior principal back. ConstructGuard hands out guards
 * through a replaceable static factory, so derived classes can supply their own guard type.
 */
using System;
using System.Security.Principal;
using System.Threading;


/*Description: Allows the setting of the Thread.CurrentPrincipal to a
 *specific principal, and then switches back on dispose
 * 
 *This implementation supresses the flow of security on the async thread
 */
namespace Common.Threading
{
    public class ThreadPrincipalGuard : IDisposable
    {

        public ThreadPrincipalGuard(IPrincipalContext pPrincipal)
            : this(pPrincipal, true)
        { }

        /// <summary>
        /// When pSuppressFlow is false, context flow is left untouched and only the principal is
        /// swapped.
        /// </summary>
        public ThreadPrincipalGuard(IPrincipalContext pPrincipal, bool pSuppressFlow)
        {
            /*If the user has tried to set the Thread CurrentPrincipal to null
             *force them to use the clearprincipal guard functionality if 
             *they really want to do this
             */
            if (pPrincipal == null)
                throw new System.InvalidOperationException("Attempting to set null Thread.CurrentPrincipal");
            else
            {
                mCurrentPrincipal = pPrincipal;

                // Captured before the swap so Dispose can restore it, even when it is null.
                mPrevPrincipal = Thread.CurrentPrincipal;

                Thread.CurrentPrincipal = pPrincipal;

                //flow surpress parameter may be false, so function acts like context guard
                if (pSuppressFlow)
                {
                    // SuppressFlow throws if flow is already suppressed, so a nested guard skips
                    // it and the outer guard that suppressed flow owns the undo.
                    if (ExecutionContext.IsFlowSuppressed() == false)
                    {
                        mFlowControl = ExecutionContext.SuppressFlow();
                        // Dispose undoes the suppression in every AppDomain.
                        mFlowRestoreRequired = true;
                    }
                }

            }
        }


        //Use the construct guard method is you particular class wants 
        //to use alternative Principal guard (e.g. TransactionPrincipalGuard)
        #region ConstructGuard
        protected delegate IDisposable ConstructGuardDel(IPrincipalContext pContext);

        /// <summary>
        /// Static and shared by every caller in the AppDomain, so SetConstructGuardDelegate changes
        /// what ConstructGuard returns for everyone.
        /// </summary>
        private static ConstructGuardDel sConstructGuardDel = (IPrincipalContext pContext) =>
            {
                //Provide a default guard for the base case
                return new ThreadPrincipalGuard(pContext);
            };

        public static IDisposable ConstructGuard(IPrincipalContext pContext)
        {
            if (pContext == null)
                throw new System.NullReferenceException("Attempting to call ThreadPrincipalGuard.ConstructGuard with null Context");
            else
            {
                return sConstructGuardDel(pContext);
            }
        }

        protected static void SetConstructGuardDelegate(ConstructGuardDel pDelegate)
        {
            sConstructGuardDel = pDelegate;
        }
        #endregion




        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool pDisposing)
        {
            // Repeated Dispose calls do nothing, so the previous principal is restored only once.
            if (mIsDisposed == false)
            {
                if (pDisposing)
                {
                    // AsyncFlowControl.Undo must run on the thread that suppressed flow, so the
                    // guard must be disposed on the thread that created it.
                    if (mFlowRestoreRequired == true)
                        mFlowControl.Undo();

                    Thread.CurrentPrincipal = mPrevPrincipal;
                }

                mIsDisposed = true;
            }
        }

        protected IPrincipalContext CurrentPrincipal
        {
            get { return mCurrentPrincipal; }
        }
        #endregion


        #region Data Members
        private bool mIsDisposed = false;

        private IPrincipal mPrevPrincipal;
        private IPrincipalContext mCurrentPrincipal;

        private AsyncFlowControl mFlowControl;
        private bool mFlowRestoreRequired;
        #endregion
    }
}
