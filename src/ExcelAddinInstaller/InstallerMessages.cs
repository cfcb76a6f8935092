/*
 * Supplies every user-facing installer string in Japanese or English and keeps a timestamped
 * install log that can be uploaded to a report server. The static constructor opens the log
 * through AssemblyLog the first time InstallerMsg is used. RecordLog appends lines, and SendLog
 * closes the file and posts it from a worker thread. Each message property returns its cached
 * backing field. The first read of any of them calls SetInstallerMsg, which fills every field in
 * one pass for the UI language and returns the requested one by reflection. Once SendLog has been
 * called, further RecordLog calls write nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;


namespace ExcelAddinInstaller
{
    /// <summary>
    /// A null backing field means the messages are not loaded yet, never that a message is empty;
    /// SetInstallerMsg fills every field at once.
    /// </summary>
    static class InstallerMsg
    {
        /// <summary>
        /// Captured once during type initialisation, so a UI culture changed later does not switch
        /// the message language; only 0x0411 selects the Japanese set, and every other LCID gets
        /// English.
        /// </summary>
        static readonly int LangID = Thread.CurrentThread.CurrentUICulture.LCID;// 0x0409：ENU（英語）、0x0411：JPN（日本語）

        // messages
        static string _ErrorMsgCaption = null;
        static string _ErrorMsgText = null;

        static string _AskUninstallCaption = null;
        static string _AskUninstallText = null;

        static string _FinUninstallCaption = null;
        static string _FinUninstallText = null;

        static string _AskUpgradeCaption = null;
        static string _AskUpgradeText = null;

        static string _AskDowngradeCaption = null;
        static string _AskDowngradeText = null;

        static string _ErrorRemoveFirstCaption = null;
        static string _ErrorRemoveFirstText = null;

        static string _ErrorChangePrivilegeCaption = null;
        static string _ErrorChangePrivilegeText = null;

        static string _ErrorUnknownCaption = null;
        static string _ErrorUnknownText = null;

        static string _ErrorDetectPathCaption = null;
        static string _ErrorDetectPathText = null;

        static string _ErrorDetectPlatformCaption = null;
        static string _ErrorDetectPlatformText = null;

        static string _ErrorVersionRangeCaption = null;
        static string _ErrorVersionRangeText = null;

        /// <summary>
        /// Display labels for the two install scopes, separate from the perUser and perMachine
        /// marker strings held by InstallScope, which are the values passed to msiexec.
        /// </summary>
        static string _perUser = null;
        static string _perMachine = null;

        static string _Yes = null;
        static string _No = null;

        static string _AskCancelledReasonCaption = null;
        static string _AskCancelledReasonText = null;
        static string _AskCancelledReasonLeaveCmt = null;
        static string _AskCancelledReasonComment = null;
        static string _AskCancelledReasonFinish = null;
        static string _AskCancelledReasonSendReport = null;

        static string _ThankCooperationCaption = null;
        static string _ThankCooperationText = null;




        #region ログ

        // アセンブリのログ出力用
        class AssemblyLog
        {
            // 呼出し元アセンブリ
            static private Assembly ThisAssembly = Assembly.GetExecutingAssembly();
            /// <summary>
            /// The log path combines this name with a second-resolution timestamp taken at type
            /// initialisation, e.g. &lt;temp&gt;\_&lt;name&gt;_&lt;yyyy-MM-dd_HH-mm-ss&gt;.log; if
            /// the temp variable is unset, null concatenates as empty and the path is rooted at the
            /// current drive.
            /// </summary>
            static private string ThisAssemblyName = ThisAssembly.GetName().Name;

            // ログ出力先
            static private string LogFilePath = Environment.GetEnvironmentVariable("temp") + @"\_" + ThisAssemblyName + "_" + DateTime.Now.ToString(@"yyyy-MM-dd_HH-mm-ss") + @".log";

            // ログ出力に使うストリーム
            static private StreamWriter InstallLog;


            /// <summary>
            /// The instance constructor assigns the static writer, and InstallerMsg creates a
            /// single AssemblyLog in its static constructor. new StreamWriter overwrites any file
            /// already at the path. The ProcessExit handler closes the writer at exit so buffered
            /// lines reach disk even if the finalizer never runs. Its null-conditional skips the
            /// close after SendAssemblyLog has closed and cleared the writer.
            /// </summary>
            public AssemblyLog()
            {
                // インストールログを開く
                InstallLog = new StreamWriter(LogFilePath);
                // プロセス終了時、ファイナライザより先にログを閉じる
                AppDomain.CurrentDomain.ProcessExit += (s, e) => InstallLog?.Close();
            }


            /// <summary>
            /// Closes and clears the shared writer if it is still open, so WriteLine and the exit
            /// handler afterwards see null instead of a closed writer.
            /// </summary>
            ~AssemblyLog()
            {
                // インストーラーログを閉じる
                if (InstallLog != null)
                {
                    InstallLog.Close();
                    InstallLog = null;
                }
            }


            // 外部からのログ書込み
            internal void WriteLine(string lineString)
            {
                // インストールログに書き込む
                if (InstallLog != null)
                {
                    // Each line gets a local time prefix in the form [yyyy-MM-dd HH:mm:ss]: text.
                    // StreamWriter buffers output, so lines reach the file only on flush or close;
                    // calls made after the writer is closed are dropped.
                    InstallLog.WriteLine("[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]: " + lineString);
                }
            }


            // ログをサーバーに送信
            internal Task SendAssemblyLog()
            {
                // ログの書き込みを止める
                if (InstallLog != null)
                {
                    // Closing flushes every buffered line and releases the handle before the file
                    // is read below. Clearing the field turns all later RecordLog calls into
                    // no-ops, so nothing logged after this point is sent.
                    InstallLog.Close();
                    InstallLog = null;
                }

                // Reading and uploading run on a thread-pool thread. The returned task completes
                // when the POST finishes, and an exception from reading or posting is stored in
                // the task rather than thrown here.
                return System.Threading.Tasks.Task.Run
                (() =>
                    {
                        string logData = System.IO.File.ReadAllText(LogFilePath);
                        // The greedy match removes everything up to the last slash or backslash,
                        // plus a following '..' if present. For example, C:\Tmp\_Setup_t.log
                        // becomes _Setup_t.log, so only the bare file name is sent.
                        string logName = Regex.Replace(LogFilePath, @"^.*(\\|\/)(\.\.)?", "");


                        // The whole log text travels as one form field, together with the bare
                        // file name, the AppID from InstallFlow, fixed sendFor and errorCode
                        // values and an empty comment.
                        var param = new System.Collections.Generic.Dictionary<string, string>()
                        {
                            { "sendFor"  , "installIssue" }         ,
                            { "AppID"     , InstallFlow.AppID }     ,
                            { "errorCode", "9999" }                 ,
                            { "logName"  , logName }                ,
                            { "logData"  , logData }                ,
                            { "comment"  , "" }
                        };
                        // FormUrlEncodedContent percent-encodes each key and value, so line breaks
                        // and symbols in the log survive as an application/x-www-form-urlencoded
                        // body.
                        var contents = new System.Net.Http.FormUrlEncodedContent(param);


                        HttpClient client = null;
                        try
                        {
                            // This assignment is process-wide: it restricts every later HTTPS
                            // connection made through ServicePointManager to TLS 1.2, not only
                            // this request.
                            System.Net.ServicePointManager.SecurityProtocol =
                                System.Net.SecurityProtocolType.Tls12;

                            client = new HttpClient();
                            // Wait blocks the worker thread until a response arrives. Any HTTP
                            // status completes the task, while a transport failure comes out as an
                            // AggregateException inside it.
                            client.PostAsync(InstallFlow.reportServer, contents).Wait();
                        }
                        finally
                        {
                            // The null check covers an exception thrown before the client was
                            // created.
                            if (client != null)
                                client.Dispose();
                        }
                    }
                );
            }
        }

        #endregion ログ




        #region スタティック変数初期化
        /// <summary>
        /// The single log instance shared by RecordLog and SendLog.
        /// </summary>
        static readonly AssemblyLog asmlog;

        /// <summary>
        /// Runs once, before the first access to any InstallerMsg member and after the static field
        /// initialisers such as LangID, so merely reading a message string also creates the log
        /// file.
        /// </summary>
        static InstallerMsg()
        {
            asmlog = new AssemblyLog();
        }
        #endregion スタティック変数初期化




        #region immediate execution

        // アセンブリのログ（ファイル出力用）
        internal static void RecordLog(string lineString)
        {
            // Passes the line to the shared log; after SendLog the line is dropped.
            asmlog.WriteLine(lineString);
        }

        // アセンブリのログ（ユーザー投稿用）
        internal static Task SendLog()
        {
            // The caller decides whether to wait on the returned task; logging stops as soon as
            // this is called, even before the upload finishes.
            return asmlog.SendAssemblyLog();
        }



        // リソースから文字列を取り出す処理をプロパティゲッターで定義
        private delegate string GetterProp();

        // プロパティ定義
        public static string ErrorMsgCaption          { get { return (_ErrorMsgCaption          == null) ? SetInstallerMsg() : _ErrorMsgCaption;         } }
        /// <summary>
        /// This property and all its neighbours use one pattern: return the cached field, or call
        /// SetInstallerMsg with no argument, whose [CallerMemberName] parameter then receives the
        /// property's name. Reading AskUpgradeText, for example, loads all fields and returns
        /// _AskUpgradeText. A property and its field must keep names that differ only by the
        /// leading underscore.
        /// </summary>
        public static string ErrorMsgText             { get { return (_ErrorMsgText             == null) ? SetInstallerMsg() : _ErrorMsgText;            } }
        public static string AskUninstallCaption      { get { return (_AskUninstallCaption      == null) ? SetInstallerMsg() : _AskUninstallCaption;     } }
        public static string AskUninstallText         { get { return (_AskUninstallText         == null) ? SetInstallerMsg() : _AskUninstallText;        } }
        public static string FinUninstallCaption      { get { return (_FinUninstallCaption      == null) ? SetInstallerMsg() : _FinUninstallCaption;     } }
        public static string FinUninstallText         { get { return (_FinUninstallText         == null) ? SetInstallerMsg() : _FinUninstallText;        } }
        public static string AskUpgradeCaption        { get { return (_AskUpgradeCaption        == null) ? SetInstallerMsg() : _AskUpgradeCaption;       } }
        public static string AskUpgradeText           { get { return (_AskUpgradeText           == null) ? SetInstallerMsg() : _AskUpgradeText;          } }
        public static string AskDowngradeCaption      { get { return (_AskDowngradeCaption      == null) ? SetInstallerMsg() : _AskDowngradeCaption;     } }
        public static string AskDowngradeText         { get { return (_AskDowngradeText         == null) ? SetInstallerMsg() : _AskDowngradeText;        } }
        public static string ErrorRemoveFirstCaption  { get { return (_ErrorRemoveFirstCaption  == null) ? SetInstallerMsg() : _ErrorRemoveFirstCaption; } }
        public static string ErrorRemoveFirstText     { get { return (_ErrorRemoveFirstText     == null) ? SetInstallerMsg() : _ErrorRemoveFirstText;    } }
        public static string ErrorChangePrivilegeCaption { get { return (_ErrorChangePrivilegeCaption == null) ? SetInstallerMsg() : _ErrorChangePrivilegeCaption; } }
        public static string ErrorChangePrivilegeText { get { return (_ErrorChangePrivilegeText == null) ? SetInstallerMsg() : _ErrorChangePrivilegeText; } }
        public static string ErrorUnknownCaption      { get { return (_ErrorUnknownCaption      == null) ? SetInstallerMsg() : _ErrorUnknownCaption;     } }
        public static string ErrorUnknownText         { get { return (_ErrorUnknownText         == null) ? SetInstallerMsg() : _ErrorUnknownText;        } }
        public static string ErrorDetectPathCaption   { get { return (_ErrorDetectPathCaption   == null) ? SetInstallerMsg() : _ErrorDetectPathCaption;  } }
        public static string ErrorDetectPathText      { get { return (_ErrorDetectPathText      == null) ? SetInstallerMsg() : _ErrorDetectPathText;     } }
        public static string ErrorDetectPlatformCaption{get { return (_ErrorDetectPlatformCaption== null) ? SetInstallerMsg() : _ErrorDetectPlatformCaption; } }
        public static string ErrorDetectPlatformText  { get { return (_ErrorDetectPlatformText  == null) ? SetInstallerMsg() : _ErrorDetectPlatformText;} }
        public static string ErrorVersionRangeCaption { get { return (_ErrorVersionRangeCaption == null) ? SetInstallerMsg() : _ErrorVersionRangeCaption;} }
        public static string ErrorVersionRangeText    { get { return (_ErrorVersionRangeText    == null) ? SetInstallerMsg() : _ErrorVersionRangeText;   } }


        public static string perUser                  { get { return (_perUser                  == null) ? SetInstallerMsg() : _perUser;                 } }
        public static string perMachine               { get { return (_perMachine               == null) ? SetInstallerMsg() : _perMachine;              } }

        public static string Yes                      { get { return (_Yes                      == null) ? SetInstallerMsg() : _Yes;                     } }
        public static string No                       { get { return (_No                       == null) ? SetInstallerMsg() : _No;                      } }

        public static string AskCancelledReasonCaption { get { return (_AskCancelledReasonCaption == null) ? SetInstallerMsg() : _AskCancelledReasonCaption; } }
        public static string AskCancelledReasonText   { get { return (_AskCancelledReasonText   == null) ? SetInstallerMsg() : _AskCancelledReasonText;  } }
        public static string AskCancelledReasonLeaveCmt { get { return (_AskCancelledReasonLeaveCmt == null) ? SetInstallerMsg() : _AskCancelledReasonLeaveCmt; } }
        public static string AskCancelledReasonComment{ get { return (_AskCancelledReasonComment == null) ? SetInstallerMsg() : _AskCancelledReasonComment;} }
        public static string AskCancelledReasonFinish { get { return (_AskCancelledReasonFinish == null) ? SetInstallerMsg() : _AskCancelledReasonFinish; } }
        public static string AskCancelledReasonSendReport { get { return (_AskCancelledReasonSendReport == null) ? SetInstallerMsg() : _AskCancelledReasonSendReport; } }

        public static string ThankCooperationCaption  { get { return (_ThankCooperationCaption  == null) ? SetInstallerMsg() : _ThankCooperationCaption; } }
        public static string ThankCooperationText     { get { return (_ThankCooperationText     == null) ? SetInstallerMsg() : _ThankCooperationText;    } }
        #endregion immediate execution

        /* プロパティ設定関数（特定のプロパティの値が必要になったら、スタティック変数を初期化してやる。ことでその他の不要なスタティック変数の初期化を省いて初期化を高速化する) */
        private static string SetInstallerMsg([CallerMemberName]string name = null)
        {
            // Every call assigns all fields in the chosen language, whichever name was requested,
            // so one call serves every later property read.
            if (LangID == 0x0411)
            {

            _ErrorMsgCaption            = "インストールエラー";
            _ErrorMsgText               = "インストール処理中に予期しないエラーが発生しました。\r\nインストーラー改良のため、製作者にインストールログを送信してもよろしいですか？";

            _AskUninstallCaption        = "アンインストール";
            _AskUninstallText           = "このアドインをアンインストールしますか？";

            _FinUninstallCaption        = "完了";
            _FinUninstallText           = "アンインストールが完了しました。";

            _AskUpgradeCaption          = "アップグレード";
            _AskUpgradeText             = "アップグレードしますか？";

            _AskDowngradeCaption        = "ダウングレード";
            _AskDowngradeText           = "ダウングレードしますか？";

            _ErrorRemoveFirstCaption    = "インストールできません";
            // This text and _ErrorChangePrivilegeText carry a {0} placeholder in both languages,
            // so they need one format argument before display; keep the placeholder when editing
            // either language.
            _ErrorRemoveFirstText       = "インストールを開始する前に「アプリと機能（プログラムのアンインストールまたは変更）」または「プログラムの追加と削除」から、{0} を手動でアンインストールしてください。";

            _ErrorChangePrivilegeCaption = "起動時エラー";
            _ErrorChangePrivilegeText   = "インストーラーの実行権限を変更することが出来ませんでした。インストーラーを{0}として実行してください。";

            _ErrorUnknownCaption        = "インストール失敗";
            _ErrorUnknownText           = "インストール中に予期しないエラーが発生しました。このエラーが繰り返し発生する場合は、アプリケーション開発者にご連絡ください。";

            _ErrorDetectPathCaption     = "Excel検出失敗";
            _ErrorDetectPathText        = "ご利用のコンピューターに Excel アプリケーションが無いか、発見できませんでした。";

            _ErrorDetectPlatformCaption = "bit判定失敗";
            _ErrorDetectPlatformText    = "Excel アプリケーションのビットタイプ（32bit/64bit）を判定できませんでした。";

            _ErrorVersionRangeCaption   = "バージョン範囲外";
            _ErrorVersionRangeText      = "本アドインには Excel 2013 以上のバージョンが必要です。";

            _perUser                    = "ユーザー";
            _perMachine                 = "管理者";

            _Yes                        = "はい";
            _No                         = "いいえ";

            _AskCancelledReasonCaption  = "インストールをキャンセルしました";
            _AskCancelledReasonText     = "インストール作業に問題が発生しましたか？";
            _AskCancelledReasonLeaveCmt = "コメントを書く";
            _AskCancelledReasonComment  = "どのような問題が生じましたか？";
            _AskCancelledReasonFinish   = "終了";
            _AskCancelledReasonSendReport = "レポート送信";

            _ThankCooperationCaption    = "送信完了";
            _ThankCooperationText       = "レポートが送信されました。\r\nご協力ありがとうございました！";
            }
            else
            {

            // Both branches must assign the same fields. A field left null here would make its
            // property call SetInstallerMsg on every read, and the final ToString would throw on
            // the null value.
            _ErrorMsgCaption            = "Installation Error";
            _ErrorMsgText               = "An unexpected error has occurred during the installation process.\r\nAre you sure you want to send the installation log to the creator to improve the installer?";  

            _AskUninstallCaption        = "Unistallation";
            _AskUninstallText           = "Are you sure you want to unistall this add-in?";

            _FinUninstallCaption        = "Completed";
            _FinUninstallText           = "Uninstallation completed.";

            _AskUpgradeCaption          = "Upgrade";
            _AskUpgradeText             = "Are you sure you want to Upgrade?";

            _AskDowngradeCaption        = "Downgrade";
            _AskDowngradeText           = "Are you sure you want to Downgrade?";

            _ErrorRemoveFirstCaption    = "Unable to upgrade";
            _ErrorRemoveFirstText       = "Please uninstall {0} from \"Apps & Features (Uninstall or change a program)\" or \"Add or remove programs\" before start this installation.";

            _ErrorChangePrivilegeCaption = "Start-up Error";
            _ErrorChangePrivilegeText   = "The execute privilege of the installer could not be changed. Please execute the installer as {0}.";

            _ErrorUnknownCaption        = "Installation failure";
            _ErrorUnknownText           = "An unexpected error occurred during the installation. If this error occurs repeatedly, please contact the application developer.";

            _ErrorDetectPathCaption     = "Excel detection failed";
            _ErrorDetectPathText        = "Excel application is missing or could not be found on your computer.";

            _ErrorDetectPlatformCaption = "Bitness detection failed";
            _ErrorDetectPlatformText    = "Bit type 32bit/64bit of the Excel application could not be detected.";

            _ErrorVersionRangeCaption   = "Out of version range";
            _ErrorVersionRangeText      = "This add-in requires Excel 2013 and higher version.";

            _perUser                    = "User";
            _perMachine                 = "Administrator";

            _Yes                        = "Yes";
            _No                         = "No";

            _AskCancelledReasonCaption  = "Canceled installation ";
            _AskCancelledReasonText     = "Did you have any problems with the installation process?";
            _AskCancelledReasonLeaveCmt = "Comment";
            _AskCancelledReasonComment  = "What kind of problem did you encounter?";
            _AskCancelledReasonFinish   = "Finish";
            _AskCancelledReasonSendReport = "Send report";

            _ThankCooperationCaption    = "Report sent";
            _ThankCooperationText       = "The report has been sent.\r\nThank you for your cooperation!";
            }
            // Looks up the private static field named by an underscore plus the caller's name and
            // returns its text; for example, the name Yes reads _Yes. A name with no such field
            // makes GetField return null and this line throw.
            return typeof(InstallerMsg).GetField("_" + name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null).ToString();
        }
    }   // class InstallerMsg
}   // namespace ExcelAddinInstaller
