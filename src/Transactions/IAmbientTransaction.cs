/*
 * A COM-visible wrapper that exposes an ambient transaction as an untyped object.
 */
using System;
using System.Runtime.InteropServices;



namespace Common.Transactions
{
  [Guid("9BBD9F9F-0C0C-4f19-86A1-026D41E9F5CC")]  
  [ComVisible(true)]
  public interface IAmbientTransaction
  {
    object Transaction { get; }
  }
}
