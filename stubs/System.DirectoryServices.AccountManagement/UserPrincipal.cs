// Stand-in for System.DirectoryServices.AccountManagement.dll (Mono has none): the current user, read from
// the environment, with no directory behind it.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal
    {
        public string DisplayName { get; set; }

        public string SamAccountName { get; set; }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        /// <summary>The user this process runs as; with no directory there is no e-mail address.</summary>
        public static UserPrincipal Current
        {
            get { return new UserPrincipal { SamAccountName = Environment.UserName, DisplayName = Environment.UserName }; }
        }

        public string EmailAddress { get; set; }
    }
}
