/*
 * Transaction state holding a unique id plus the current and next sequence numbers.
 */
using System;



namespace Common.Transactions
{
  public interface ITransactionState
  {
    Guid TransactionUid { get; }

    int CurrentSequence { get; }

    int NextSequence { get; }
  }
}
