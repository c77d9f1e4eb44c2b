/*
 * Declares a category contract whose only member is a name string.
 */
namespace Common.Authorization
{
  public interface IPermissionCategory
  {
    string Name { get; }
  }
}
