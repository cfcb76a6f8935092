/*
 * Tests the installer's argument parsing, MSI package data, Excel detection, command building and
 * whole install and uninstall runs. The static constructor builds a user-like environment once for
 * all tests: %temp%, a stub msiexec first on the PATH, a Python report server on a free loopback
 * port, and Excel registered under App Paths. Runs answer their dialogs through Dialogs.Answer,
 * then check exit codes and files on disk. MsiProvider and InstallScope keep static state across
 * tests, so each test sets the scope, package and action it relies on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ExcelAddinInstaller;
using Microsoft.Win32;
using Xunit;

namespace ValneRia.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Four levels above the test binaries' folder; the stubs directory is found under it.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A new folder for each test run, passed to the report server, where sent logs land.
        /// </summary>
        private static readonly string Reports = Path.Combine(Path.GetTempPath(), "lookmr-reports-" + Guid.NewGuid().ToString("N"));
        private static readonly string Installed = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/AppData/Local/Programs/Program Files/LOOKMR/LOOKMR.dll";
        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
        private static readonly string ExcelExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EXCEL.exe");
        private const string Extensions = @"Software\Microsoft\Windows\CurrentVersion\Extensions";

        // Windows' %temp%, msiexec on the PATH, the report server and Excel registered, as on a user's machine
        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("temp", Path.GetTempPath());
            // The colon is the Unix PATH separator; the stub directory comes first, so its msiexec
            // is found before any other.
            Environment.SetEnvironmentVariable("PATH", Root + "/stubs/msiexec:" + Environment.GetEnvironmentVariable("PATH"));
            // Binding to port 0 lets the system pick a free port; the listener is stopped again so
            // the server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Process.Start(new ProcessStartInfo("python3", $"\"{Root}/stubs/reportserver/report_server.py\" {port} \"{Reports}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no test posts a report before it
            // is listening.
            server.StandardOutput.ReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
            Environment.SetEnvironmentVariable("LOOKMR_REPORT_SERVER", $"http://127.0.0.1:{port}/");
            RegisterExcel();
        }

        /// <summary>
        /// Points the App Paths default value at the EXCEL.exe beside the test binaries; also used
        /// to restore it after the detection test deletes it.
        /// </summary>
        private static void RegisterExcel()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AppPaths))
                key.SetValue("", ExcelExe);
        }

        /// <summary>
        /// Setting DialogResult closes a modal form and makes ShowDialog return Yes.
        /// </summary>
        private static readonly Action<Form> Yes = form => form.DialogResult = DialogResult.Yes;

        [Fact]
        public void ArgumentsAreAcceptedOrRefused()
        {
            Assert.True(MsiProvider.TrySetExecuteAction("uninstall"));
            Assert.Same(MsiProvider.ActionUninstall, MsiProvider.ExecuteAction);
            Assert.False(MsiProvider.TrySetExecuteAction("repair"));
            // Matching ignores case and allows a space after "="; an empty name, an unknown
            // package or a value without the INSTALLMSI= key is refused.
            Assert.True(MsiProvider.TrySetInstallMsi("installmsi= x64_Setup"));
            Assert.Same(MsiProvider.x64_Setup, MsiProvider.InstallMsi);
            Assert.False(MsiProvider.TrySetInstallMsi("INSTALLMSI="));
            Assert.False(MsiProvider.TrySetInstallMsi("INSTALLMSI=arm_Setup"));
            Assert.False(MsiProvider.TrySetInstallMsi("x86_Setup"));
            Assert.True(InstallScope.TrySetInstallScope("perMachine"));
            Assert.Same(InstallScope.perMachine, InstallScope.Target);
            Assert.False(InstallScope.TrySetInstallScope("everyone"));
        }

        [Fact]
        public void MsiFilesReadTheBuiltPackages()
        {
            Assert.Equal("LOOKMR", MsiProvider.x86_Setup.ProductName);
            Assert.Equal(new Version(1, 1, 8), MsiProvider.x64_Setup.ProductVersion);
            Assert.NotEqual(MsiProvider.x86_Setup.ProductCode, MsiProvider.x64_Setup.ProductCode);
            Assert.True(File.Exists(MsiProvider.x64_Setup.Path));
        }

        [Fact]
        public void ExcelInfFindsTheRegisteredExcelAndTheCommandCarriesIt()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(AppPaths, false);
                // Resets the private static field to null, so the next read of ExcelVersionNum
                // detects Excel again; with App Paths gone and no fallback, that detection throws.
                typeof(ExcelInf).GetField("_ExcelVersionNum", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
                Assert.Equal("ErrorDetectPath", Assert.Throws<Exception>(() => ExcelInf.ExcelVersionNum).Message);

                // without App Paths, the path that opens .xls files, with its extension mark
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Extensions))
                    key.SetValue("xls", ExcelExe + " ^.xls");
                // Without App Paths, the .xls entry under the user's Extensions key is used; the
                // trailing " ^.xls" mark does not stop the executable from being found.
                Assert.Equal("16", ExcelInf.ExcelVersionNum);
            }
            finally
            {
                // Restores both keys, so later tests find Excel through App Paths again.
                Registry.CurrentUser.DeleteSubKeyTree(Extensions, false);
                RegisterExcel();
            }
            Assert.Equal("16", ExcelInf.ExcelVersionNum);
            Assert.Equal("x64", ExcelInf.ExcelPlatform);

            InstallScope.SetInstallScope(InstallScope.perUser);
            MsiProvider.SetInstallMsi(MsiProvider.x64_Setup);
            MsiProvider.SetExecuteAction(MsiProvider.ActionInstall);
            string install = MsiProvider.MakeExecuteCmd();
            // The install command carries the package, a verbose log, the scope and the detected
            // Excel version as properties.
            Assert.Equal($"/i \"{MsiProvider.x64_Setup.Path}\" /l*v \"{MsiProvider.LogPath}\" INSTALLSCOPE=perUser EXCELVERSIONNUM=16", install);
            // The log path ends in a literal \..\ segment followed by the package name, a word and
            // six digits.
            Assert.Matches(@"\\\.\.\\x64_Setup_\w+_\d{6}\.log$", MsiProvider.LogPath);
            MsiProvider.SetExecuteAction(MsiProvider.ActionUninstall);
            // Uninstall swaps /i for /x and adds /qn, so msiexec shows no UI.
            Assert.StartsWith($"/x \"{MsiProvider.x64_Setup.Path}\" /qn /l*v ", MsiProvider.MakeExecuteCmd());
        }

        [Fact]
        public void InstallThenUninstallThroughMsiexec()
        {
            // With no scope set, Run asks for one through the Select Install Scope dialog.
            InstallScope.SetInstallScope(null);
            int code = 1;
            var shown = Dialogs.Answer(() => code = InstallFlow.Run(new[] { "INSTALLMSI=x86_Setup" }), scope =>
            {
                Dialogs.Find<RadioButton>(scope, "asUser").Checked = true;
                Dialogs.Click(scope, "btnOK");
            });
            Assert.Equal(new[] { "Select Install Scope" }, shown);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Installed));

            // Yes confirms the uninstall question and Close dismisses the completion message; the
            // titles are matched exactly as the program shows them.
            shown = Dialogs.Answer(() => code = InstallFlow.Run(new[] { "uninstall", "perUser", "INSTALLMSI=x86_Setup" }), Yes, Dialogs.Close);
            Assert.Equal(new[] { "Unistallation", "Completed" }, shown);
            Assert.Equal(0, code);
            Assert.False(File.Exists(Installed));

            InstallScope.SetInstallScope(null);
            // Cancelling the scope dialog ends the run with ERROR_INSTALL_USEREXIT.
            shown = Dialogs.Answer(() => code = InstallFlow.Run(new string[0]), scope => Dialogs.Click(scope, "btnCancel"));
            Assert.Equal(MsiProvider.ERROR_INSTALL_USEREXIT, code);
        }

        [Fact]
        public void AFailedRunSendsItsLogOnYes()
        {
            int code = 0;
            // Uninstalling the x64 package, which is not installed, fails: the first Yes confirms
            // the uninstall, the second agrees to send the log, and Close dismisses the "Report
            // sent" message.
            var shown = Dialogs.Answer(() => code = InstallFlow.Run(new[] { "uninstall", "perMachine", "INSTALLMSI=x64_Setup" }), Yes, Yes, Dialogs.Close);
            Assert.Equal(new[] { "Unistallation", "Installation Error", "Report sent" }, shown);
            // msiexec's 1605 (unknown product), as a Linux exit code keeps its low byte
            Assert.Equal(1605 & 0xFF, code);
            // Single fails unless exactly one log reached the report server's folder.
            string log = Directory.GetFiles(Reports, "_ExcelAddinInstaller_*.log").Single();
            Assert.Contains("Msi execution was finished with code : " + code, File.ReadAllText(log));
        }
    }
}
