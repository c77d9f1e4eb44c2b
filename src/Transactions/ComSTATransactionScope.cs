using Common.Exceptions;
using Common.Threading;
using System;
using System.Runtime.InteropServices;
using System.Transactions;
namespace Common.Transactions
{
    #region ComSTAProxyImpl [ComSTATransactionScope]
    /// <summary>
    /// TransactionScope wrapper for the a VB.NET/VBA/VBS to VBA threads for the sake of context bridging
    /// through which MarshalledTransactionScope is made possible.
    /// </summary>
    [Guid("B08B7824-13BF-471f-8CC9-7F3297BB094A")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IComSTATransactionScope))]
    public class ComSTATransactionScope : IComSTATransactionScope
    {
        /// <summary>
        /// Scopes are held as fields so Enter, Complete and Exit can run as separate COM calls;
        /// Exit disposes them in the reverse order of creation.
        /// </summary>
        private static readonly Common.Logging.ILog cLog = Common.Logging.LogFactory.GetLogger(typeof(ComSTATransactionScope));
        ApplicationTransactionScope mAppTxScope = null;
        TransactionScope mTxScope = null;
        IDisposable mPrincipalGuard = null;
        #region IComProxyTransactionScope methods
        /// <summary>
        /// Enters a new transaction scope via the passed in IMarshalledTransactionScope
        /// </summary>
        /// <param name="pScope">Could be Nothing (VB) or nil (C++)</param>
        public void Enter(IMarshalledTransactionScope pScope)
        {
            // A scope that does not also implement the internal interface still gives its
            // transaction but carries no principal or thread snapshot.
            IMarshalledTransactionScopeInternal impl = pScope as IMarshalledTransactionScopeInternal;
            // Pick up security principal off the remote object FIRST as it
            // might be needed for say a login check (say an ApplicationTransaction
            // invokes a business entity component which calls GetDBConnection()
            // and IDataAccessConfig requires Thread.CurrentPrincipal to impersonate.
            if (impl != null)
            {
                IPrincipalContext pc = impl.PrincipalContext;
                if (pc != null)
                {
                    // The guard is only taken when the scope carries a principal, and Exit
                    // disposes it last, after both transaction scopes.
                    mPrincipalGuard = pc.ConstructThreadGuard();
                }
            }
            // This has to be read before Enter() creates an application transaction, or it would
            // always be false.
            bool newAppTx = (ApplicationTransaction.Current == null);
            Enter();

            if (pScope != null)
            {
                Transaction tx = pScope.Current as Transaction;
                // A non-null scope whose Current is not a Transaction leaves mTxScope null, so
                // Complete then skips PrepareCommit and the marshalled flag.
                if (tx != null) mTxScope = new TransactionScope(tx);

                // Set the ApplicationContext data slots with the caller's
                // (e.g. C#'s) ApplicationTransaction thread snapshot if
                // we entered the proxy from a non-transaction context; to
                // stich back the caller's ApplicationContext.
                if (newAppTx)
                {
                    ApplicationTransaction apptx = ApplicationTransaction.Current;
                    // The caller's snapshot only replaces this thread's state when this call
                    // created the application transaction, so an existing context is never
                    // overwritten.
                    if (apptx != null && impl != null) apptx.OverrideThreadStaticSnapshot(impl.TxSnapshot);
                }
            }
        }

        /// <summary>
        /// Enters a new transaction scope
        /// </summary>
        public void Enter()
        {
            // Calling Enter twice replaces this reference without disposing the earlier scope.
            mAppTxScope = new ApplicationTransactionScope();

            //Must invoke IndicateMarshalledDependentTransaction(true) exactly once
            //before any action that is registered post this invocation, but before
            //anything registered prior to this invocation, which is to ensure that
            //if the client hasn't committed the scope, rolls it back too.
            ApplicationTransaction.GetInstance().EnqueuePreCommitAction(null, delegate(ApplicationTransaction.SnapshotState pState)
            {
                // The action runs at pre-commit, so an uncompleted scope marks the transaction as
                // a marshalled dependent and rolls it back.
                MarshalledTransactionScope.IndicateMarshalledDependentTransaction(true);
            });
        }

        /// <summary>
        /// Complete all scopes
        /// </summary>
        public void Complete()
        {
            if (mTxScope != null)
            {
                //Prepare commit first as the mTxScope.Complete call is most
                //likely to invoke the DTC to request commit of resources
                //which doesn't preclude completion notifications, during
                //which if this is a completion of the last ATx, we trigger Commit
                //notifications and when this tx scope is given the completion notification,
                //it will enter the un-preparable state.
                ApplicationTransaction.GetInstance().PrepareCommit();

                // The flag is cleared only after PrepareCommit, so the completion that follows is
                // not treated as an abandoned marshalled dependent.
                MarshalledTransactionScope.IndicateMarshalledDependentTransaction(false);

                // Completing the System.Transactions scope before the application scope keeps the
                // inner scope completing before the outer one.
                mTxScope.Complete();
            }
            if (mAppTxScope != null)
            {
                mAppTxScope.Complete();
            }
        }

        /// <summary>
        /// Exit all scopes.
        /// </summary>
        public void Exit()
        {
            // A scope whose disposal throws, as an aborted transaction's does, still lets the
            // scopes after it exit.
            try
            {
                if (mTxScope != null)
                {
                    // Each field is set to null after disposal, so a second Exit does nothing.
                    mTxScope.Dispose(); mTxScope = null;
                }
            }
            finally
            {
                try
                {
                    if (mAppTxScope != null)
                    {
                        mAppTxScope.Dispose(); mAppTxScope = null;
                    }
                }
                finally
                {
                    if (mPrincipalGuard != null)
                    {
                        mPrincipalGuard.Dispose(); mPrincipalGuard = null;
                    }
                }
            }
        }
        #endregion IComProxyTransactionScope methods
    }
    #endregion ComSTAProxyImpl [ComSTATransactionScope]
}
