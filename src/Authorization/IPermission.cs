/*
 * Declares a permission contract that exposes only a name string.
 */
namespace Common.Authorization
{
  public interface IPermission
  {
    string Name { get; }
  }
}
