/*
 * Captures three things at construction: the calling thread's ambient System.Transactions
 * transaction, an ApplicationTransaction thread-static snapshot and, if the thread principal
 * supports it, a principal context. It serves them back through its interfaces. Being a
 * MarshalByRefObject, calls from another AppDomain go through a proxy to this object, so they get
 * what was captured on the creating thread rather than their own thread's state. The static
 * members set and read a flag on the current ApplicationTransaction's state that marks it as a
 * marshalled dependent transaction.
 */
using System;
using System.Threading;
using System.Transactions;

namespace Common.Transactions
{
    #region MarshalledTransactionScope
    /// <summary>
    /// A lightweight marshallable object that captures, resumes the current
    /// ApplicationTransaction.  To be used with passing Transaction.Current
    /// across AppDomain boundaries
    /// </summary>
    public class MarshalledTransactionScope : MarshalByRefObject, 
        IMarshalledTransactionScope, IMarshalledTransactionScopeInternal
    {
        private static readonly Common.Logging.ILog cLog = Common.Logging.LogFactory.GetLogger(typeof(MarshalledTransactionScope));
        System.Transactions.Transaction mTx;
        Object mTxSnapshot;
        Common.Threading.IPrincipalContext mPrincipalContext;

        internal MarshalledTransactionScope()
        {
            // Only a principal implementing IPrincipalContext is kept, and what is stored is the
            // result of its Clone(); any other principal leaves mPrincipalContext null.
            Common.Threading.IPrincipalContext pc = Thread.CurrentPrincipal as
                Common.Threading.IPrincipalContext;
            if (pc != null)
            {
                mPrincipalContext = pc.Clone() as Common.Threading.IPrincipalContext;
            }
            mTx = System.Transactions.Transaction.Current;
            mTxSnapshot = ApplicationTransaction.GetInstance().GetThreadStaticSnapshot();
        }

        internal static void IndicateMarshalledDependentTransaction(bool pIsMarshalledDependendTransaction)
        {
            // Does nothing when there is no current ApplicationTransaction, when it has no state,
            // or when the state is not the concrete TransactionStateImpl.
            ApplicationTransaction appTx = ApplicationTransaction.Current;
            if (appTx != null)
            {
                ITransactionState ts = appTx.TransactionState;
                if (ts != null)
                {
                    ApplicationTransaction.TransactionStateImpl tsi = ts as 
                        ApplicationTransaction.TransactionStateImpl;
                    if (tsi != null) tsi.IsMarshalledDependentTransaction = pIsMarshalledDependendTransaction;
                }
            }
        }

        public static bool IsMarshalledDependentTransaction
        {
            get
            {
                // Reads through the IDependentTransactionState interface and reports false
                // whenever there is no current transaction or no such state.
                ApplicationTransaction appTx = ApplicationTransaction.Current;
                if (appTx == null) return false;
                IDependentTransactionState ts = appTx.TransactionState as 
                    IDependentTransactionState;
                if (ts == null) return false;
                return ts.IsMarshalledDependentTransaction;
            }
        }

        #region IMarshalledTransactionScope Members

        public object Current
        {
            get { 
                return mTx; 
            }
        }

        #endregion

        #region IMarshalledTransactionScopeInternal Members

        object IMarshalledTransactionScopeInternal.TxSnapshot
        {
            get { 
                return mTxSnapshot; 
            }
        }

        Common.Threading.IPrincipalContext IMarshalledTransactionScopeInternal.PrincipalContext
        {
            get
            {
                return mPrincipalContext;
            }
        }
        #endregion
    }
    #endregion MarshalledTransactionScope
}
