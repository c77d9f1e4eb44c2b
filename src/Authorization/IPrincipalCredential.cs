/*
 * Declares a COM-visible credential contract exposing read-only login and password strings.
 */
using System;
using System.Runtime.InteropServices;



namespace Common.Authorization
{
  [Guid("2E8E76CB-7EE4-4b87-8CE8-83381418CD27")]  
  [ComVisible(true)]
  public interface IPrincipalCredential
  {
    string Login { get;}
    string Password { get;}
  }
}
