/*
 * Reports whether the current Windows identity is in the built-in Administrators role, answering
 * false whenever the identity or role lookup throws, so callers never see an exception from it.
 */
using System.Security.Principal;

namespace Optimizer.Utils
{
    public static class AdminHelper
    {
        /// <summary>
        /// Checks if the current user is an administrator
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
