/*
 * Reports whether a transaction is a marshalled dependent transaction.
 */
namespace Common.Transactions
{
  public interface IDependentTransactionState
  {
    bool IsMarshalledDependentTransaction { get; }
  }
}
