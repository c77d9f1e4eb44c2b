using System;
using System.Security.Principal;

using Common.Threading;



namespace Common.Threading
{
  /// <summary>
  /// A principal that can be cloned and applied to the current thread for a limited scope.
  /// </summary>
  public interface IPrincipalContext : IPrincipal, ICloneable
  {
    // This is appropriate for basePrincipal (not userPrincipal)
    bool IsFullyAuthorized();

    /// <summary>
    /// Constructs a scoped copy or switch/reset of the current Principal
    /// as a result the SecurityContext for this thread.
    /// </summary>
    /// <returns>Scoped instance constructed Principal or null if not
    /// principal was composed from Thread.CurrentPrincipal or was not
    /// a PrincipalContext.</returns>
    IDisposable ConstructThreadGuard();
  }
}
