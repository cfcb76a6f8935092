/*
 * Runs the installer from its arguments through to msiexec. Arguments set the action, package and
 * scope, a dialog supplies a missing scope, and the package defaults to one matching Excel's
 * bitness. It stops early if Excel's version number is below 15 or if an uninstall isn't
 * confirmed. Errors are logged and shown, and for any error other than the two detection errors
 * the user may choose to send the log. The result is the process exit code.
 */
using System;
using System.Windows.Forms;

namespace ExcelAddinInstaller
{
    // インストーラーの処理の流れ
    static class InstallFlow
    {
        /// <summary>
        /// Returned for the version check and for exceptions thrown before RunMsi; after RunMsi,
        /// the catch returns msiexec's own code.
        /// </summary>
        internal const int ERROR_INSTALL_FAILURE = 1603;

        // レポートを受け取るアプリケーションの ID
        internal static readonly string AppID = "LOOKMR";

        // インストールログの送信先（LOOKMR_REPORT_SERVER、既定はこのマシン）
        internal static readonly string reportServer
            = Environment.GetEnvironmentVariable("LOOKMR_REPORT_SERVER") ?? "http://127.0.0.1:8081/";

        // 引数: install / uninstall, INSTALLMSI=x86_Setup / x64_Setup, perMachine / perUser
        internal static int Run(string[] args)
        {
            int exitCode = ERROR_INSTALL_FAILURE;
            try
            {
                // This way, an argument list that names no action installs.
                MsiProvider.SetExecuteAction(MsiProvider.ActionInstall);
                foreach (string arg in args)
                {
                    // Each argument goes to the three parsers in turn and is taken by the first
                    // that accepts it; an argument that none accepts is only logged.
                    if (!MsiProvider.TrySetExecuteAction(arg) && !MsiProvider.TrySetInstallMsi(arg) && !InstallScope.TrySetInstallScope(arg))
                        InstallerMsg.RecordLog("Unknown argument : " + arg);
                }

                // インストール範囲の選択
                if (InstallScope.Target == null)
                {
                    using (DialogInstallScope dialog = new DialogInstallScope())
                    {
                        if (dialog.ShowDialog() != DialogResult.OK)
                            return MsiProvider.ERROR_INSTALL_USEREXIT;
                        // The scope chosen in the dialog goes through the same parser as an
                        // argument would.
                        InstallScope.TrySetInstallScope(dialog.InstallScopeResult);
                    }
                }

                // Excel のビット数に合う msi パッケージ
                if (MsiProvider.InstallMsi == null)
                    MsiProvider.TrySetInstallMsi("INSTALLMSI=" + ExcelInf.ExcelPlatform + "_Setup");

                // Excel 2013 (15) 以上
                if (int.Parse(ExcelInf.ExcelVersionNum) < 15)
                {
                    MessageBox.Show(InstallerMsg.ErrorVersionRangeText, InstallerMsg.ErrorVersionRangeCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return exitCode;
                }

                bool uninstall = MsiProvider.ExecuteAction == MsiProvider.ActionUninstall;
                if (uninstall && MessageBox.Show(InstallerMsg.AskUninstallText, InstallerMsg.AskUninstallCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return MsiProvider.ERROR_INSTALL_USEREXIT;

                exitCode = MsiProvider.RunMsi();
                // A user cancel inside msiexec isn't an error; any other non-success code is
                // thrown so it reaches the logging and error display below.
                if (exitCode != MsiProvider.ERROR_SUCCESS && exitCode != MsiProvider.ERROR_INSTALL_USEREXIT)
                    throw new Exception("msiexec failed with code " + exitCode);

                // Only a successful uninstall gets a closing message.
                if (uninstall && exitCode == MsiProvider.ERROR_SUCCESS)
                    MessageBox.Show(InstallerMsg.FinUninstallText, InstallerMsg.FinUninstallCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return exitCode;
            }
            catch (Exception e)
            {
                // The log gets the whole exception text, while ShowError only compares and shows
                // Message.
                InstallerMsg.RecordLog("Error : " + e);
                ShowError(e.Message);
                return exitCode;
            }
        }

        // エラーの表示。想定外のエラーはログの送信を尋ねる
        private static void ShowError(string error)
        {
            // Matched by message text, so detection errors must carry exactly these strings.
            if (error == ExcelInf.Error.ErrorDetectPath)
            {
                MessageBox.Show(InstallerMsg.ErrorDetectPathText, InstallerMsg.ErrorDetectPathCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (error == ExcelInf.Error.ErrorDetectPlatform)
            {
                MessageBox.Show(InstallerMsg.ErrorDetectPlatformText, InstallerMsg.ErrorDetectPlatformCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (MessageBox.Show(InstallerMsg.ErrorMsgText, InstallerMsg.ErrorMsgCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                try
                {
                    InstallerMsg.SendLog().Wait();
                    MessageBox.Show(InstallerMsg.ThankCooperationText, InstallerMsg.ThankCooperationCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (AggregateException e)
                {
                    // Wait wraps a send failure in AggregateException, and only its first inner
                    // message is logged.
                    InstallerMsg.RecordLog("Could not send the log : " + e.InnerException?.Message);
                }
            }
        }
    }
}
