using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Transactions.Exceptions
{
    /// <summary>
    /// Gathers the exceptions thrown by the post-commit actions of an application transaction.
    /// </summary>
    [Serializable]
    public class ApplicationTransactionPostCommitActionsException : ApplicationTransactionCommitActionsException
    {
        public ApplicationTransactionPostCommitActionsException(IList<Exception> pExceptions)
            : base(pExceptions)
        {
        }

        protected ApplicationTransactionPostCommitActionsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
