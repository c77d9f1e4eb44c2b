/*
 * A COM-visible query that returns null when no System.Transactions ambient transaction is
 * current, and otherwise returns a fresh handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Transactions
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IAmbientTransactionQuery))]
    [Guid("E8034547-ABCE-4050-8D68-76A797A012DB")]
    [ComVisible(true)]
    public class AmbientTransactionQuery : IAmbientTransactionQuery
    {
        public IAmbientTransaction Current
        {
            get
            {
                if (System.Transactions.Transaction.Current == null)
                {
                    return null;
                }

                return new AmbientTransaction();
            }
        }

        class AmbientTransaction : IAmbientTransaction
        {
            /// <summary>
            /// The handle stores nothing. Each read returns whatever Transaction.Current is at that
            /// moment, which can differ later or on another thread.
            /// </summary>
            public object Transaction
            {
                get 
                {
                    return System.Transactions.Transaction.Current; 
                }
            }
        }
    }
}
