/*
 * Declares a role with a name and an untyped sequence of permission rules.
 */
using System.Collections;


namespace Common.Authorization
{
  public interface IRole
  {
    string Name { get; }
    
    IEnumerable PermissionRules { get; }
  }
}
