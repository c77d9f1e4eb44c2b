/*
 * Pairs a permission category with a permission and exposes an object HashKey.
 */
namespace Common.Authorization
{
  public interface IPermissionRule
  {
    IPermissionCategory Category { get; }
    IPermission Permission { get; }
    
    object HashKey { get; }
  }
}
