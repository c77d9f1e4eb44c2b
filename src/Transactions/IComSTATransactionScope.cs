/*
 * A COM-visible transaction scope with methods to enter, either from a marshalled scope or without
 * one, and to complete and exit. It is exposed as an IUnknown-only interface, so clients bind
 * through the vtable rather than IDispatch.
 */
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Transactions;

using log4net.Util;

using Common.Logging;
using Common.Serialization.Context;
using Common.Threading;



namespace Common.Transactions
{
  [Guid("BF8062BD-8BC6-4525-BF96-C9744DBD797C")]  
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IComSTATransactionScope
  {
    void Enter(IMarshalledTransactionScope pScope);

    void Enter();

    void Complete();

    void Exit();
  }
}
