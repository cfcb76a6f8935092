/*
 * Builds a principal from the current process identity and tests it against the built-in
 * Administrators role.
 */
using System.Security.Principal;

namespace ExcelAddinInstaller
{
    static class ChangePrivilege
    {
        // 管理者として実行されているかどうか
        internal static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
