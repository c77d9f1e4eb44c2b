using System;
using System.Security.Principal;

using Common.Threading;


namespace Common.Security
{
    /// <summary>
    /// The principal context the library itself creates: the process's own identity with full
    /// authority, under which the threads of ThreadPoolMgr run.
    /// </summary>
    public class DefaultFullAuthorityPrincipalContext : IPrincipalContext
    {
        private static readonly DefaultFullAuthorityPrincipalContext cInstance =
            new DefaultFullAuthorityPrincipalContext(WindowsIdentity.GetCurrent());

        private IIdentity mIdentity;

        private DefaultFullAuthorityPrincipalContext(IIdentity pIdentity)
        {
            mIdentity = pIdentity;
        }

        public static DefaultFullAuthorityPrincipalContext GetInstance()
        {
            return cInstance;
        }

        public IIdentity Identity
        {
            get { return mIdentity; }
        }

        /// <summary>
        /// Full authority: every role is granted.
        /// </summary>
        public bool IsInRole(string pRole)
        {
            return true;
        }

        public bool IsFullyAuthorized()
        {
            return true;
        }

        public object Clone()
        {
            return new DefaultFullAuthorityPrincipalContext(mIdentity);
        }

        public IDisposable ConstructThreadGuard()
        {
            return new ThreadPrincipalGuard(this);
        }
    }
}
