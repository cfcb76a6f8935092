/*
 * Extracts two MSI packages embedded in the assembly into a timestamped temp folder, reads each
 * package's Property table, and runs msiexec on the selected one. Both packages are written to
 * disk during type initialisation, before either is selected. A package, an action and
 * InstallScope.Target must all be set before MakeExecuteCmd runs. RunMsi records the msiexec exit
 * code, and that code decides what the MsiFile finalizers leave behind in the temp folder.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Linq;
using ExcelAddinInstaller.Properties;


namespace ExcelAddinInstaller
{
    // msiファイルのダウンロード、実行、削除を担当
    static class MsiProvider
    {
        internal const int ERROR_SUCCESS = 0;
        /// <summary>
        /// 1602 is the Windows Installer code for a user-cancelled installation; 0 means success.
        /// </summary>
        internal const int ERROR_INSTALL_USEREXIT = 1602;
        /// <summary>
        /// Starts at success and is changed only by RunMsi. The finalizers read it, so if msiexec
        /// never ran, the temp folder is cleaned as after a success.
        /// </summary>
        static int exitCode = ERROR_SUCCESS;
        internal static IMsiFile InstallMsi { get; private set; }
        internal static System.Version incompatibleVersion = new System.Version("1.0.5");

        // msiexec のログ出力先
        internal static string LogPath;

        #region assembly and temp folder

        static readonly Assembly ThisAssembly = Assembly.GetExecutingAssembly();
        static readonly string ThisAssemblyName = ThisAssembly.GetName().Name;
        /// <summary>
        /// Fixed once per process, e.g. &lt;temp&gt;\&lt;assembly&gt;_&lt;yyyy-MM-dd_HH-mm-ss&gt;\.
        /// The trailing backslash lets file names be appended directly, and MakeExecuteCmd places
        /// the msiexec log one level up through ..\.
        /// </summary>
        static readonly string tempFolderPath
            = Environment.GetEnvironmentVariable("temp") + @"\"
            + ThisAssemblyName + @"_"
            + DateTime.Now.ToString(@"yyyy-MM-dd_HH-mm-ss") + @"\";

        private const string resourceFolder = "MsiSetupFiles";

        #endregion assembly and temp folder
        
        #region data binding

        private class ActionType : IActionType
        {
            public string val { get; private set; }
            public string cmd { get; private set; }
            internal ActionType(string presetVal, string presetCmd)
            {
                val = presetVal;
                cmd = presetCmd;
            }
        }

        // パブリックActionType型プロパティ定義
        internal static readonly IActionType ActionInstall = new ActionType("install", @"/i ""{0}""");
        /// <summary>
        /// Uninstall adds /qn, so it runs without UI, while install shows the package's UI.
        /// Neutral's template is empty, so string.Format yields no action and msiexec receives only
        /// the log and property arguments.
        /// </summary>
        internal static readonly IActionType ActionUninstall = new ActionType("uninstall", @"/x ""{0}"" /qn");
        internal static readonly IActionType ActionNeutral = new ActionType("neutral", "");

        // ActionType辞書
        private static readonly Dictionary<string, IActionType>
        msiActions = new Dictionary<string, IActionType>()
        {
            { ActionInstall.val, ActionInstall } ,
            { ActionUninstall.val, ActionUninstall } ,
            { ActionNeutral.val, ActionNeutral }
        };

        #endregion data binding


        #region execute action

        // パブリックプロパティ
        internal static IActionType ExecuteAction { get; private set; }

        // プロパティをセットする関数
        internal static void SetExecuteAction(IActionType actionType)
        {
            ExecuteAction = actionType;
        }

        // プロパティを文字列で条件付きセットする関数
        internal static bool TrySetExecuteAction(string actionTypeVal)
        {
            // Keys match case-sensitively, so install matches but Install does not. On a miss
            // ExecuteAction keeps its previous value, and a null argument throws from ContainsKey.
            if (msiActions.ContainsKey(actionTypeVal))
            {
                SetExecuteAction(msiActions[actionTypeVal]);
                return true;
            }
            return false;
        }
        #endregion execute action

        
        #region execute process

        // msiファイルの実行
        internal static int RunMsi()
        {
            // Blocks until msiexec exits. The exit code is stored in the shared field before it is
            // returned, so the finalizers can decide whether to keep log files.
            using (Process msiExec = Process.Start("msiexec.exe", MakeExecuteCmd()))
            {
                msiExec.WaitForExit();
                exitCode = msiExec.ExitCode;
                msiExec.Close();

                InstallerMsg.RecordLog(@"Msi execution was finished with code : " + exitCode.ToString());

                return exitCode;
            }
        }

        // インストーラーの実行コマンドの生成
        internal static string MakeExecuteCmd()
        {
            DateTime now = DateTime.Now;
            // The msiexec log goes to the parent of the temp folder, e.g.
            // <temp>\x64_Setup_<yyyyMMMdd_hhmmss>.log. MMM is the culture's abbreviated month
            // name, and hh is a 12-hour clock with no AM/PM marker.
            LogPath = tempFolderPath + @"..\" + InstallMsi.Name + @"_" + now.ToString(@"yyyyMMMdd_hhmmss") + @".log";
            string properties
                = @"INSTALLSCOPE=" + InstallScope.Target.str        // インストールターゲットの選択
                + @" "
                + @"EXCELVERSIONNUM=" + ExcelInf.ExcelVersionNum    // インストール先の Excel アプリケーションのバージョン番号
                ;

            // With install chosen this yields, for example, /i "<folder>x64_Setup.msi" /l*v
            // "<LogPath>" INSTALLSCOPE=perUser EXCELVERSIONNUM=<n>, where /l*v writes a verbose
            // log of everything. InstallMsi and ExecuteAction must be set first.
            string executeCmd = string.Format(ExecuteAction.cmd, InstallMsi.Path)
                              + @" /l*v """ + LogPath + @""" "                  // ログの出力
                              + properties;                                     // 追加パラメータ

            InstallerMsg.RecordLog("Execute command : (" + executeCmd + ")");
            return executeCmd;
        }

        #endregion execute process
        
        #region msi file

        // msiファイルの処理
        private class MsiFile : IMsiFile
        {
            /// <summary>
            /// Shared by all instances, this holds the names currently extracted. It is used to
            /// reject a second object for the same package and to let the last finalizer know it is
            /// last.
            /// </summary>
            private static List<string> Names { get; set; }
            public string Name { get; private set; }
            public string Path { get; private set; }
            public System.Version ProductVersion { get; private set;  }
            public string UpgradeCode { get; private set; }
            public string ProductCode { get; private set; }
            public string ProductName { get; private set; }
    
            public MsiFile(string msiFileName)
            {
                // 同じオブジェクトが使われていないかの確認
                if (Names == null)
                {
                    Names = new List<string>();
                }
                else if (Names.Contains(msiFileName))
                {
                    // A second MsiFile for the same name throws before anything is extracted.
                    throw new Exception("MsiFile object for the " + msiFileName + " is already exist.");
                }


                // プロパティセット
                Name = msiFileName;
                Names.Add(Name);


                // 一時ファイルパスのセット
                if (!Directory.CreateDirectory(tempFolderPath).Exists)
                    throw new Exception("Couldn't create temp directory.");


                // 埋め込んだmsiファイルのパスを取得
                string resName = typeof(MsiProvider).Namespace + @"." + resourceFolder + @"." + Name + @".msi";
                // The resource must be embedded as <namespace>.MsiSetupFiles.<name>.msi, e.g.
                // ExcelAddinInstaller.MsiSetupFiles.x64_Setup.msi. With any other name
                // GetManifestResourceStream returns null and the CopyTo below throws.
                using (Stream srcStream = ThisAssembly.GetManifestResourceStream(resName))
                {
                    // 出力先にmsiファイルの出力
                    Path = tempFolderPath + Name + @".msi";
                    InstallerMsg.RecordLog(@"Extracting resource msi : " + Path);
                    using (FileStream dstStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        Path = dstStream.Name;

                        srcStream.CopyTo(dstStream);
                        dstStream.Close();
                    }
                }


                // msiファイルのプロパティを取得
                using (var database = new QDatabase(Path, DatabaseOpenMode.ReadOnly))
                {
                    InstallerMsg.RecordLog(@"Dumping msi properties.");
                    IQueryable<Microsoft.Deployment.WindowsInstaller.Linq.Entities.Property_> props
                        = from p in database.Properties select p;


                    foreach (var p in props)
                    {
                        // propertyがクラスに定義されているかどうかの確認
                        PropertyInfo pinfo = this.GetType().GetProperty(p.Property, BindingFlags.Instance | BindingFlags.Public);
                        if (pinfo != null)
                        {
                            // プロパティの型変換
                            dynamic val;
                            // Convert.ChangeType cannot produce a System.Version, so the value is
                            // parsed instead: 1.2.3 becomes Version 1.2.3, and a malformed value
                            // throws out of the constructor.
                            if (pinfo.PropertyType == typeof(System.Version))
                            {
                                // System.Version型への変換
                                val = new System.Version(p.Value);
                            }
                            else
                            {
                                // それ以外
                                val = Convert.ChangeType(p.Value, pinfo.PropertyType);
                            }

                            // プロパティの書き込み
                            pinfo.SetValue(this, val);
                        }
                    }
                }
            }    // public MsiFile(string msiFileName)


            // デストラクタ
            ~MsiFile()
            {
                // 一時ファイルの削除
                Names.Remove(Name);
                // Finalizers run at garbage collection or process exit, not at a fixed point; each
                // one deletes its own package file.
                File.Delete(Path);

                // Only the last remaining instance clears the folder. After any nonzero msiexec
                // exit code it keeps .log files and the folder; otherwise it deletes every file
                // and then the folder.
                if (Names.Count == 0)
                {
                    IEnumerable<string> tempFilePaths = Directory.EnumerateFiles(tempFolderPath);

                    if (exitCode != ERROR_SUCCESS)
                        tempFilePaths = tempFilePaths.Where(eName => !eName.Contains(@".log"));

                    foreach (var eName in tempFilePaths)
                        File.Delete(eName);

                    if (exitCode == ERROR_SUCCESS)
                        Directory.Delete(tempFolderPath);
                }
            }

        }   // private class MsiFile : IMsiFile

        // インターフェース定義
        internal interface IActionType
        {
            string val { get;  }
            string cmd { get; }
        }
        internal interface IMsiFile
        {
            string Name { get; }
            string Path { get; }
            System.Version ProductVersion { get;  }
            string UpgradeCode { get; }
            string ProductCode { get; }
            string ProductName { get; }
        }



        // インストール対象の msi パッケージの切り替え
        internal static readonly IMsiFile x86_Setup = new MsiFile("x86_Setup");
        /// <summary>
        /// These initialisers run in textual order after ThisAssembly and tempFolderPath, which the
        /// MsiFile constructor reads. Moving them above those fields would leave those fields null
        /// during extraction.
        /// </summary>
        internal static readonly IMsiFile x64_Setup = new MsiFile("x64_Setup");
        internal static readonly Dictionary<string, IMsiFile>
        msiFiles = new Dictionary<string, IMsiFile>()
        {
            { x86_Setup.Name, x86_Setup } ,
            { x64_Setup.Name, x64_Setup }
        };
        // msiファイルパスによるｍsiファイル情報のセット
        internal static void SetInstallMsi(IMsiFile msiFile)
        {
            InstallMsi = msiFile;
        }
        // "INSTALLMSI=" オプションによるmsiファイルのセット
        internal static bool TrySetInstallMsi(string installMsiArg)
        {
            // For example, INSTALLMSI= x64_Setup passes the case-insensitive prefix test; the text
            // after the first = is trimmed to x64_Setup and found by the case-sensitive key
            // lookup. By contrast, installmsi=x64_setup fails at the lookup. Any failure returns
            // false and leaves InstallMsi unchanged.
            if (!installMsiArg.StartsWith("INSTALLMSI", StringComparison.OrdinalIgnoreCase))
                return false;

            int eqIndex = installMsiArg.IndexOf("=");
            if (eqIndex < 0)
                return false;

            string msiId = installMsiArg.Substring(eqIndex + 1).Trim();
            if (msiId == "")
                return false;

            if (msiFiles.ContainsKey(msiId))
            {
                SetInstallMsi(msiFiles[msiId]);
                return true;
            }
            return false;
        }
        
        #endregion msi file
    }   // static class MsiProvider
}
