/*
 * Exception signalling that work needing an active transaction ran without one; its constructors
 * only forward the message and inner exception.
 */
using System;

namespace Common.Transactions.Exceptions
{
	public class NotInTransactionException : ApplicationException
	{
	    public NotInTransactionException()
        {
        }

        public NotInTransactionException(String pMessage) : base(pMessage)
        {
        }

        public NotInTransactionException(String pMessage, Exception pEx) : base(pMessage, pEx)
        {
        }
	}
}
