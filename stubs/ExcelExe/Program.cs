// Stand-in for Excel's executable (EXCEL.EXE): a tiny x64 PE with file version 16 for the installer's
// Excel detection. Run with /regserver, as Excel can be, it registers its own path as Excel's App Path
// (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe) in Mono's registry.
using System;
using System.Linq;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (!args.Any(a => a.Equals("/regserver", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("Excel stand-in: only /regserver is supported.");
            return 1;
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe"))
        {
            key.SetValue("", typeof(Program).Assembly.Location);
        }
        return 0;
    }
}
