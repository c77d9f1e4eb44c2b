/*
 * A scope passed to COM as an IUnknown-only interface with an untyped Current. An internal view
 * adds a transaction snapshot and a principal context.
 */
using System;
using System.Runtime.InteropServices;
using Common.Threading;
using Common.Transactions;


namespace Common.Transactions
{
  [Guid("EF1A4C82-26ED-4114-A477-C37E0BFD7C9E")]  
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IMarshalledTransactionScope
  {
    object Current { get; }
  }

  internal interface IMarshalledTransactionScopeInternal
  {
    object TxSnapshot { get; }
    IPrincipalContext PrincipalContext { get; }
  }
}
