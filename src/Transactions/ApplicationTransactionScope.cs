/*
 * Pairs each application-level scope with the ApplicationTransaction singleton and, optionally, a
 * System.Transactions TransactionScope. Every constructor first calls EnterScope, and Dispose
 * calls ExitScope with whether Complete ran. Scopes should therefore be created and disposed in
 * nested using order. Complete runs the application prepare step before completing the physical
 * scope, and PrepareCommit runs that step for scopes without one.
 */
using System;
using System.Transactions;

namespace Common.Transactions
{
    public class ApplicationTransactionScope : IDisposable
    {
        private bool mDisposed;
        private bool mIsCompleted;
        private TransactionScope mTxScope;

		public ApplicationTransactionScope()
            : this(false)
		{
		}

        public ApplicationTransactionScope(bool pStartPhysicalTransactionScope)
        {
            ApplicationTransaction.GetInstance().EnterScope(this);
            // With false, no TransactionScope is created, so Complete and Dispose deal only with
            // the application transaction.
            if (pStartPhysicalTransactionScope)
            {
                mTxScope = new TransactionScope();
            }   
        }

        public ApplicationTransactionScope(ApplicationTransaction.Options pTxOptions)
        {
            ApplicationTransaction.GetInstance().EnterScope(this);

            // When an ambient transaction exists, a default scope joins it and the given options
            // are not used.
            if (Transaction.Current != null)
            {
                mTxScope = new TransactionScope();
            }
            else
            {
                if (pTxOptions.IsDefault)
                {
                    mTxScope = new TransactionScope(TransactionScopeOption.Required);
                }
                else
                {
                    mTxScope = new TransactionScope(TransactionScopeOption.Required,
                                                    pTxOptions.InternalOptions);
                }
            }
        }

		public ApplicationTransactionScope(ApplicationTransaction.DependentApplicationTransaction pTx)
		{
            ApplicationTransaction.GetInstance().EnterScope(this, pTx);
            mTxScope = new TransactionScope(pTx.InternalTransaction);
		}

        public ApplicationTransactionScope(ApplicationTransaction.IndependentApplicationTransaction pTx, ApplicationTransaction.Options pTxOptions)
        {
            ApplicationTransaction.GetInstance().EnterScope(this, pTx);
            // Null options leave no physical scope, as with the parameterless constructor.
            if( pTxOptions != null ) 
            {
                if (pTxOptions.IsDefault)
                {
                    mTxScope = new TransactionScope(TransactionScopeOption.Required);
                }
                else
                {
                    mTxScope = new TransactionScope(TransactionScopeOption.Required,
                                                    pTxOptions.InternalOptions);
                }
            }
        }

		public void Dispose()
		{
            Dispose(true);
		}

        public void Complete()
        {
            if (mTxScope != null)
            {
                // Prepare runs first, so a failure there throws before the physical scope is
                // marked complete, and disposing it then rolls it back.
                ApplicationTransaction.GetInstance().PrepareCommitInternal();
                mTxScope.Complete();
            }
            // Set even without a physical scope, because this flag is what ExitScope receives on
            // dispose.
            mIsCompleted = true;
        }

        public void PrepareCommit()
        {
            // no physical transaction scope and no databases connections
            if (mTxScope == null)
            {
                ApplicationTransaction.GetInstance().PrepareCommitInternal();
            }
        } 

        public static bool IsInTransaction
        {
            get 
            {
                return (CurrentTransaction != null);
            }
        }

        public static Transaction CurrentTransaction
        {
            get
            {
                return Transaction.Current;
            }          
        }

		protected virtual void Dispose(bool pIsDisposing)
		{
			// The flag makes a second Dispose do nothing, so ExitScope runs once per scope.
			if( ! mDisposed )
			{
                try
                {
                    if( pIsDisposing && mTxScope != null)
                    {
                        mTxScope.Dispose();
                    }
                }
                finally
                {
                    // Sits in finally so the application scope is left even if disposing the
                    // TransactionScope throws, for example when the transaction aborts.
                    ApplicationTransaction.GetInstance().ExitScope(mIsCompleted);
                    mDisposed = true;
                }
			}
		}
    }
}
