/*
 * Base exception that carries a list of exceptions next to its message, writes the list under a
 * fixed serialization key and reads it back under the same key. ToString prints the listed
 * exceptions in place of its own text whenever the list has entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Transactions.Exceptions
{
    [Serializable]
    public abstract class ApplicationTransactionCommitActionsException : ApplicationException
    {
        private const string cExceptionsKey = "ApplicationTransactionCommitActionsException.Exceptions";
        private IList<Exception> mExceptions;

        public ApplicationTransactionCommitActionsException(IList<Exception> pExceptions)
        {
            this.mExceptions = pExceptions;
        }

        public ApplicationTransactionCommitActionsException(String pMessage, 
            IList<Exception> pExceptions)
            : base(pMessage)
        {
            this.mExceptions = pExceptions;
        }

        protected ApplicationTransactionCommitActionsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            mExceptions = info.GetValue(cExceptionsKey, 
                typeof(IList<Exception>)) as IList<Exception>;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(cExceptionsKey, mExceptions);
        }

        public override string ToString()
        {
            // A null or empty list falls back to the base text; otherwise, e.g., two entries give
            // their two ToString texts joined by one CRLF, without this exception's own message.
            if (mExceptions != null && mExceptions.Count > 0)
            {
                string exceptions = String.Empty;
                foreach (Exception ex in mExceptions)
                {
                    if (exceptions.Length > 0) exceptions += "\r\n";
                    exceptions += ex.ToString();
                }
                return exceptions;
            }
            return base.ToString();
        }
    }
}
