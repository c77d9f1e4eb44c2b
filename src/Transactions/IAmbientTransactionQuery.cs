/*
 * A COM-visible lookup whose Current property returns the ambient transaction wrapper.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.Transactions
{
  [Guid("10AFCA09-CA2A-4b0e-BE7A-CCB73F8F0536")]  
  [ComVisible(true)]
  public interface IAmbientTransactionQuery
  {
    IAmbientTransaction Current { get; }
  }
}
