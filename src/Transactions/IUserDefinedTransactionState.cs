/*
 * Exposes a user-defined transaction id object and accepts a getter delegate for it.
 */
using System;

using Common.Collections;
using Common.Logging;



namespace Common.Transactions
{
  public interface IUserDefinedTransactionState
  {
    object UserDefinedTransactionId { get; }
    void SetUserDefinedTransactionIdGetter(Func<object> pGetter);
  }
}
