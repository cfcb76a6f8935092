/*
 * Holds the process-wide install scope as one of two shared marker objects, perMachine or perUser,
 * chosen directly or by matching a string.
 */
namespace ExcelAddinInstaller
{
    // 標準プロパティ
    static class InstallScope
    {
        internal static Iper Target { get; private set; }
        internal static void SetInstallScope(Iper scope)  { Target = scope; }
        /// <summary>
        /// The match is exact and case-sensitive; any other string returns false and leaves Target
        /// unchanged.
        /// </summary>
        internal static bool TrySetInstallScope(string scope){ if(scope == perMachine.str){ SetInstallScope(perMachine); return true; } else if(scope == perUser.str){ SetInstallScope(perUser); return true; } else return false; }
        internal interface Iper { string str { get; } }
        internal static readonly Iper perMachine = new   per("perMachine");
        internal static readonly Iper perUser    = new   per("perUser");
        private class per : Iper {
            public string str { get; set; }
            public per(string scope){ str = scope; }
        }
    }   // static class InstallScope

}
