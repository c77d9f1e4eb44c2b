/*
 * Separates a failure of the pre-commit stage from the post-commit exception type beside it. Each
 * constructor only forwards its arguments to ApplicationTransactionCommitActionsException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Transactions.Exceptions
{
    /// <summary>
    /// Gathers the exceptions thrown by the pre-commit actions of an application transaction.
    /// </summary>
    [Serializable]
    public class ApplicationTransactionPreCommitActionsException : ApplicationTransactionCommitActionsException
    {
        public ApplicationTransactionPreCommitActionsException(IList<Exception> pExceptions)
            : base(pExceptions)
        {
        }

        /// <summary>
        /// Like the list-only constructor, but passes a caller-chosen message to the base as well.
        /// </summary>
        public ApplicationTransactionPreCommitActionsException(String pMessage, IList<Exception> pExceptions)
            : base(pMessage, pExceptions)
        {
        }

        /// <summary>
        /// Deserialization constructor, which a [Serializable] exception needs; it forwards to the
        /// base unchanged.
        /// </summary>
        protected ApplicationTransactionPreCommitActionsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
