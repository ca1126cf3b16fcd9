/*
 * Reports whether the current Windows identity belongs to the built-in Administrators role,
 * checked afresh on every read.
 */
using System.Security.Principal;

namespace Fennetia.Container.Core
{
    public static class RunningUser
    {
        public static bool IsAdmin => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
            WindowsBuiltInRole.Administrator);
    }
}
