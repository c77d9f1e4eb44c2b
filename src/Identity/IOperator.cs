using System;
using System.Collections;



namespace Common.Identity
{
  /// <summary>
  /// An identity carrying the operator it was authenticated for.
  /// </summary>
  public interface IAuthenticatedIdentity : System.Security.Principal.IIdentity
  {
    Common.Identity.IOperator Operator { get; }
  }

  /// <summary>
  /// A person signed in to the application.
  /// </summary>
  public interface IOperator
  {
    string FirstName { get; }
    string LastName { get; }
    string LoginName { get; }
    /// <summary>
    /// Nullable, because an operator can exist without an identity uid.
    /// </summary>
    Guid? IdentityUid { get; }

    /// <summary>
    /// Contained roles were loaded and copied to the CallContext (hence,
    /// can be modified without affecting any cache).  
    /// This is so if the OperatorInfo is stashed in the AppDomain.
    /// </summary>
    IEnumerable Roles { get; }
  }
}
