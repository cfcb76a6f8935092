/*
 * Passes the arguments to the install flow and returns its result as the exit code.
 */
using System;

namespace ExcelAddinInstaller
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            return InstallFlow.Run(args);
        }
    }
}
