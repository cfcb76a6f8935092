/*
 * Checks and manages the add-in's license state through the native license module and shows the
 * related dialogs. GetAppPermStatus is the entry point: it asks the native side for the state and
 * stores it in LicPerm, then, by that state, opens the registration window, starts a version
 * check, or runs the account-transfer flow. The registration window is handed this instance, and
 * the query methods here write their native result back into LicPerm, so the value returned can
 * change during the dialogs. CheckLatestVersion reads version info on a worker thread, then asks
 * the user and opens the downloaded file or the download address. OfflineAuthenticateDialogs runs
 * a three-step dialog sequence when a regular license cannot reach the server.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;

namespace ValneRia
{
    /// <summary>
    /// Add-inのライセンス登録状態にかかわる処理を行うクラスです。
    /// </summary>
    public class AppLicenseStatus
    {
        /// <summary>
        /// Message lookup built in the constructor from the same tools object; every dialog title
        /// and text here comes from its FormMessage(section, key).
        /// </summary>
        private readonly LicenseMessages licenseMessages;
        private readonly LicenseNatives licenseNatives;
        /// <summary>
        /// Supplies the add-in name and version and the host application version that are sent to
        /// the native calls and put into messages.
        /// </summary>
        private readonly Xl_DotNetTools xl_DotNetTools;
        /// <summary>
        /// The registration window currently open, or null when none is; OpenLicenseRegistryWindow
        /// uses it to avoid opening a second one.
        /// </summary>
        private LicenseRegistry LicRegistry;
        /// <summary>
        /// Cached license state; ULIC_CONSISTENCY_NONE means the native side has not been queried
        /// yet, which makes GetAppPermStatus query it even on a non-user start.
        /// </summary>
        private ULIC LicPerm = ULIC.ULIC_CONSISTENCY_NONE;


        /// <summary>
        /// ライセンスの認証を行うインスタンスを生成します。 
        /// <para>ライセンスのnativeモジュールと<see cref="Xl_DotNetTools"/>を引数とします。</para>
        /// <para>LicenseNativesは<see cref="Xl_DotNetTools"/>のプロパティから取得します。</para>
        /// </summary>
        /// <param name="licenseNatives">ライセンスのnativeモジュール</param>
        /// <param name="xl_DotNetTools"><see cref="Xl_DotNetTools"/>インスタンスです。</param>
        public AppLicenseStatus(LicenseNatives licenseNatives, Xl_DotNetTools xl_DotNetTools)
        {
            // Both references are kept for the object's lifetime; the native module handles every
            // query and update below.
            this.licenseNatives = licenseNatives;
            this.xl_DotNetTools = xl_DotNetTools;
            this.licenseMessages = new LicenseMessages(xl_DotNetTools);
        }

        /// <summary>
        /// The finalizer does no cleanup; the registration window is released only through
        /// CloseLicenseRegistryWindow.
        /// </summary>
        ~AppLicenseStatus()
        {
        }

        /// <summary>
        /// ライセンス登録画面を閉じ、保持していた登録画面のインスタンスを削除します。
        /// </summary>
        public void CloseLicenseRegistryWindow()
        {
            // Does nothing when no window is held, so calling it twice is harmless.
            if (LicRegistry != null)
            {
                // InvokeRequired is true when the caller runs on a thread other than the one that
                // created the form; Invoke then runs the close and dispose on the form's own
                // thread and blocks until done.
                if (LicRegistry.InvokeRequired)
                {
                    LicRegistry.Invoke(new NoArgDelegate(() =>
                    {
                        // Clearing the field after disposal lets the next
                        // OpenLicenseRegistryWindow create a new window.
                        LicRegistry.Close();
                        LicRegistry.Dispose();
                        LicRegistry = null;
                    }));
                }
                else
                {
                    // On the form's own thread, as right after ShowDialog returns, the form is
                    // disposed directly and the field cleared.
                    LicRegistry.Dispose();
                    LicRegistry = null;
                }
            }
        }

        /// <summary>
        /// Parameterless delegate type used to pass the close-and-dispose lambda to Control.Invoke.
        /// </summary>
        private delegate void NoArgDelegate();

        /// <summary>
        /// ライセンス登録画面を表示します。
        /// </summary>
        /// <returns>ライセンス登録画面の戻り値</returns>
        private DialogResult OpenLicenseRegistryWindow()
        {
            // Stays None when a window is already open, because only the branch that shows a new
            // dialog sets a result.
            DialogResult result = DialogResult.None;
            if (LicRegistry == null)
            {
                // The window gets the current LicPerm as its FormType and this instance as
                // AppLiStatus, so it can call back into the query and message methods here.
                LicRegistry = new LicenseRegistry(xl_DotNetTools.addInName, licenseNatives, licenseMessages)
                {
                    // ライセンス登録をもとめる画面種別
                    FormType = LicPerm,
                    AppLiStatus = this,
                };
                // ShowDialog blocks until the window closes; the window is then disposed and the
                // field cleared so a later call opens a fresh one.
                result = LicRegistry.ShowDialog();
                CloseLicenseRegistryWindow();
            }
            else
            {
                // 表示中の登録画面を前面に出す
                LicRegistry.TopMost = true;
                // Setting TopMost on and then off again raises the existing window above others
                // without leaving it pinned on top.
                LicRegistry.TopMost = false;
            }
            return result;
        }

        /// <summary>
        /// 認証後のライセンス状態を返します。
        /// </summary>
        /// <returns>認証ライセンス状態</returns>
        public ULIC GetULIC()
        {
            // Returns the cached state without querying the native module; it stays
            // ULIC_CONSISTENCY_NONE until a query has run.
            return LicPerm;
        }

        /// <summary>
        /// ライセンス登録状態を設定します。
        /// </summary>
        /// <param name="uLIC">ライセンス登録状態型</param>
        private void SetULIC(ULIC uLIC)
        {
            // Overwrites the cached state directly, with no native call.
            LicPerm = uLIC;
        }

        /// <summary>
        /// Add-inの起動ライセンスを取得します。
        /// </summary>
        /// <param name="InvokeByUser">ユーザーによる起動のとき:<see langword="True"/>,ユーザー以外が起動に係るとき:<see langword="False"/></param>
        /// <returns>ライセンス状態 ＜ ii_ULICConsistency ＞</returns>
        public ULIC GetAppPermStatus(bool InvokeByUser)
        {
            // Add-inの起動可否の状態を確認する。起動不可のとき、ライセンス登録が活性になるので処理を続行する
            if (LicPerm == ULIC.ULIC_CONSISTENCY_NONE | true == InvokeByUser)
            {
                // The native query runs when the state is still unknown or when the user started
                // the add-in; on a non-user start with a known state the cached value is reused.
                LicPerm = licenseNatives.AddInRegStatus(InvokeByUser);
            }
            switch (LicPerm)
            {
                // The native side asks for registration, so the registration window is shown.
                case ULIC.ULIC_INVOKE_ON:
                    // ライセンス登録画面を表示する
                    OpenLicenseRegistryWindow();
                    break;
                // An expired trial first gets an OK-only notice, Cancel being hidden, and then the
                // registration window.
                case ULIC.ULIC_EXPIRED_TRIAL:
                    {
                        var UanadEx = new CommonForm
                        {
                            Text = licenseMessages.FormMessage("TrialExpired", "title"),
                            Label = { Text = licenseMessages.FormMessage("TrialExpired", "message") },
                            Cancel_Btn = { Visible = false }
                        };
                        // The notice is modal and disposed as soon as it closes, before the
                        // registration window opens.
                        UanadEx.ShowDialog();
                        UanadEx.Dispose();
                        // ライセンス登録画面を表示する
                        OpenLicenseRegistryWindow();
                    }
                    break;
                // A valid license triggers the update check; the async task is started and not
                // awaited, so this method can return while that check is still running.
                case ULIC.ULIC_CONSISTENCY_OK:
                    // Add-inのバージョンアップの確認
                    CheckLatestVersion();
                    break;
                // A mismatched license also leads to the registration window.
                case ULIC.ULIC_CONSISTENCY_NG:
                    // ライセンス登録画面を表示する
                    OpenLicenseRegistryWindow();
                    break;
                case ULIC.ULIC_ACCOUNT_TO_MS:
                // Both account-transfer states go to UserLicenseCheck, which asks the user and may
                // change LicPerm.
                case ULIC.ULIC_ACCOUNT_TO_LU:
                    // アカウントの移行確認
                    // Add-inの起動ライセンスを取得する
                    UserLicenseCheck();
                    break;
                // Any other state passes through with no dialog.
                default:
                    break;
            }
            // Returns LicPerm as it stands after the dialogs, which may differ from the native
            // result read above.
            return LicPerm;
        }

        /// <summary>
        /// インストールしているバージョンが最新のものかどうか調べる
        /// </summary>
        internal async Task CheckLatestVersion()
        {
            // The buffers are filled by native code on a worker thread, so they are declared here
            // to be visible after the await.
            string DownloadUrl;
            int DownloadUrlLen;
            string LatestVersion;
            int LatestVersionLen;

            // Any exception, including one from a malformed version string or Process.Start, is
            // caught below and ends the check with no message.
            try
            {
                // Each buffer holds 255 characters; the same count is passed to the native call as
                // its capacity.
                DownloadUrlLen = 255;
                DownloadUrl = "";
                LatestVersionLen = 255;
                LatestVersion = "";
                if (await Task.Run(() =>
                    {
                        // ダウンロードするアドレスを格納する文字列の初期化
                        DownloadUrl = new string('\0', DownloadUrlLen);
                        // 最新バージョン番号を格納する文字列の初期化
                        LatestVersion = new string('\0', LatestVersionLen);
                        // The native call writes into the null-filled strings; if it reports
                        // failure the check ends quietly.
                        if (!licenseNatives.GetLatestVersionInfo(ref DownloadUrl, DownloadUrlLen, ref LatestVersion, LatestVersionLen))
                        {
                            return false;
                        }

                        // Removes the unused null padding, so a 255-character buffer holding "1.3"
                        // becomes just "1.3".
                        DownloadUrl = DownloadUrl.Replace("\0", "");
                        LatestVersion = LatestVersion.Replace("\0", "");

                        // バージョンクラスを生成
                        var LatestVersion_Ver = new Version(LatestVersion);

                        // 最新バージョンの新旧判定
                        if (LatestVersion_Ver.CompareTo(xl_DotNetTools.addInVersion) <= 0) { return false; }

                        return true;
                    }) == false)
                {
                    // Reached when the info could not be read or no newer version exists.
                    return;
                }

                // Name shown to the user and used for the temp folder, such as the add-in name
                // followed by "Ver1.3".
                var NewFileName = xl_DotNetTools.addInName + "Ver" + LatestVersion;

                // 最新バージョンがネット上にあるとき
                // ダウンロードするかの確認
                var downloadConfirmation = new CommonForm();
                downloadConfirmation.Text = licenseMessages.FormMessage("NewVersionAvailable", "title");
                // The [appname_version] placeholder in the message is replaced with that name.
                downloadConfirmation.Label.Text = licenseMessages.FormMessage("NewVersionAvailable", "message").Replace("[appname_version]", NewFileName);
                downloadConfirmation.Cancel_Btn.Visible = true;
                downloadConfirmation.OK_Btn.Visible = true;

                var result = downloadConfirmation.ShowDialog();
                downloadConfirmation.Dispose();

                // Only OK goes on to the download; any other result ends the check.
                if (result == DialogResult.OK)
                {
                    // 一時フォルダ内に更新ファイルを格納するフォルダのパス
                    string NewFolderPath = Environment.GetEnvironmentVariable("temp") + "\\" + NewFileName + "\\";
                    // ダウンロードファイルのUrlからファイル名を取得
                    string Filename = DownloadUrl.Substring(DownloadUrl.LastIndexOf("/") + 1);
                    // ファイル名と、ダウンロードファイルの格納ディレクトリとファイル名を合成し、ファイルの格納ディレクトリを特定
                    var FilePath = new StringBuilder(NewFolderPath + Filename);
                    // ダウンロード元のアドレス
                    var ServerPublicPath = new StringBuilder(DownloadUrl);
                    // ネット上のファイルを一時フォルダにダウンロードできなかったとき
                    if (!licenseNatives.GetServerPublicFile(ServerPublicPath, FilePath))
                    {
                        downloadConfirmation = new CommonForm();
                        downloadConfirmation.Text = licenseMessages.FormMessage("DownloadFail", "title");
                        downloadConfirmation.Label.Text = licenseMessages.FormMessage("DownloadFail", "message").Replace("[appname_version]", NewFileName);
                        downloadConfirmation.Cancel_Btn.Visible = true;
                        downloadConfirmation.OK_Btn.Visible = true;

                        // On a failed download the user is asked again; OK opens the download
                        // address instead.
                        result = downloadConfirmation.ShowDialog();
                        downloadConfirmation.Dispose();

                        if (result == DialogResult.OK)
                        {
                            // ドメインを取得するための文字列の初期化
                            int DomainLen = 255;
                            string sDomain = new string('\0', DomainLen);
                            // Reads a domain into a 255-character null-filled buffer; the padding
                            // is stripped before the domain is prefixed to the download address.
                            licenseNatives.GetDomain(ref sDomain, DomainLen);
                            sDomain = sDomain.Replace("\0", "");
                            // Process.Start hands the combined address to the shell; the using
                            // only releases the returned Process object and does not wait for it.
                            using (Process.Start(sDomain + DownloadUrl)) { };
                        }
                        // After a failed download the method ends whatever the user chose.
                        return;
                    }
                    // Opens the downloaded file through the shell, then returns.
                    using (Process.Start(FilePath.ToString())) { return; };
                }

            }
            catch (Exception) { }
        }


        /// <summary>
        /// トライアル登録のライセンス情報を送信する
        /// </summary>
        /// <returns>ライセンス状態 <seealso cref="ULIC"/></returns>
        internal ULIC QueryTrialLicense()
        {
            // The version strings are passed to native code with their lengths, as in the other
            // send calls.
            string AddInVer = xl_DotNetTools.addInVersion.ToString();
            string XlAppVer = xl_DotNetTools.xlAppVersion;
            // This value is IntPtr.Size, which is 4 in a 32-bit process and 8 in a 64-bit one.
            int ProcessID = IntPtr.Size;
            // The trial query result replaces the cached state and is also returned.
            LicPerm = licenseNatives.SendDataForTrial(AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
            return LicPerm;
        }

        /// <summary>
        /// 正規ライセンス登録のキーの照会結果
        /// </summary>
        /// <param name="CharStr">照会する正規ライセンス登録キーの文字列を格納した配列</param>
        /// <param name="CharLength">照会する正規ライセンス登録キーの長さ</param>
        /// <returns>照会結果</returns>
        internal ULIC QueryRegularLicense(string CharStr, int CharLength)
        {
            // Same inputs as the trial query, plus the key text and its length.
            string AddInVer = xl_DotNetTools.addInVersion.ToString();
            string XlAppVer = xl_DotNetTools.xlAppVersion;
            int ProcessID = IntPtr.Size;
            // The regular-key result replaces the cached state, so a later GetULIC sees it.
            LicPerm = licenseNatives.SendDataForRegular(CharStr, CharLength, AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
            return LicPerm;
        }

        /// <summary>
        /// オフライン認証のための対話形式のメッセージの表示等
        /// </summary>
        /// <param name="QueryResult">照会結果</param>
        internal void OfflineAuthenticateDialogs(ref ULIC QueryResult, string LicenseCode)
        {
            // First of up to three dialogs; cancelling any one ends the offline flow with
            // QueryResult unchanged.
            var OfflineAMessage = new CommonForm();
            OfflineAMessage.Text = licenseMessages.FormMessage("OfflineAssignment", "title");

            // オフライン認証について
            OfflineAMessage.Label.Text = licenseMessages.FormMessage("OfflineAssignment", "message");
            OfflineAMessage.Cancel_Btn.Visible = true;
            OfflineAMessage.OK_Btn.Visible = true;
            var DResult1 = OfflineAMessage.ShowDialog();
            OfflineAMessage.Dispose();

            // 認証トークンの発行確認のため表示
            if (DResult1 == DialogResult.OK)
            {
                // Capacity of the token buffer, passed to the native call as its size.
                int TokenSize = 52;

                // 認証トークンを格納するための配列
                var AuthtokenSB = new StringBuilder(TokenSize);

                // 認証トークンの生成
                licenseNatives.CreateOfflineAuthToken(LicenseCode, 21, ref AuthtokenSB, TokenSize);

                // 認証トークンを示し、その申請を勧める
                OfflineAMessage = new CommonForm();
                OfflineAMessage.Text = licenseMessages.FormMessage("OfflineAuthenticationToken", "title");
                OfflineAMessage.Label.Text = licenseMessages.FormMessage("OfflineAuthenticationToken", "message");
                // Shows the generated token in the dialog's text box.
                OfflineAMessage.TextBox.Text = AuthtokenSB.ToString();
                OfflineAMessage.TextBox.Visible = true;
                // Sample text for the width-dummy control, whose width is then scaled by 1.5, so
                // 200 pixels becomes 300.
                OfflineAMessage.TextBoxWidthDummy.Text = "-WWWWW-WWWW-WWWW-WWWW-WWWW-";
                OfflineAMessage.TextBoxWidthDummy.Width = (int)(OfflineAMessage.TextBoxWidthDummy.Width * 1.5);
                OfflineAMessage.Cancel_Btn.Visible = true;
                OfflineAMessage.OK_Btn.Visible = true;
                // The second dialog's OK leads to entering the returned code; any other result
                // ends the flow.
                var DResult2 = OfflineAMessage.ShowDialog();
                OfflineAMessage.Dispose();

                // 段階認証ファイルの保存
                if (DResult2 == DialogResult.OK)
                {
                    OfflineAMessage = new CommonForm();
                    // The formatter is attached to this dialog's text box and validates what the
                    // user types.
                    OfflineAMessage.licenseFormatter = new LicenseFormatter(OfflineAMessage.TextBox);
                    OfflineAMessage.Text = licenseMessages.FormMessage("OfflineAuthenticationCode", "title");
                    OfflineAMessage.Label.Text = licenseMessages.FormMessage("OfflineAuthenticationCode", "message");
                    OfflineAMessage.TextBox.Visible = true;
                    OfflineAMessage.TextBox.ReadOnly = false;
                    // Limits typed input to 25 characters.
                    OfflineAMessage.TextBox.MaxLength = 25;
                    OfflineAMessage.TextBoxWidthDummy.Text = "-WWWWW-WWWW-WWWW-WWWW-WWWW-";
                    OfflineAMessage.TextBoxWidthDummy.Width = (int)(OfflineAMessage.TextBoxWidthDummy.Width * 1.5);
                    OfflineAMessage.Cancel_Btn.Visible = true;
                    OfflineAMessage.OK_Btn.Visible = true;
                    // OK starts greyed out until the entered code passes the formatter.
                    OfflineAMessage.OK_Btn.ForeColor = SystemColors.ButtonShadow;
                    OfflineAMessage.TextBox.TextChanged += (s, e) =>
                    {
                        // On each text change OK is greyed if formatting fails and shown in normal
                        // text color when it succeeds.
                        if (!OfflineAMessage.licenseFormatter.StrFormat())
                        {
                            OfflineAMessage.OK_Btn.ForeColor = SystemColors.ButtonShadow;
                            return;
                        }
                        OfflineAMessage.OK_Btn.ForeColor = SystemColors.ControlText;
                    };

                    OfflineAMessage.OK_Btn.Click += (s, e) =>
                    {
                        // When the code is not complete, the form's DialogResult is reset to None,
                        // which keeps a modal dialog open instead of closing with OK.
                        if (!OfflineAMessage.licenseFormatter.compstr)
                        {
                            OfflineAMessage.DialogResult = DialogResult.None;
                        }
                    };

                    var DResult3 = OfflineAMessage.ShowDialog();
                    OfflineAMessage.Dispose();

                    if (DResult3 == DialogResult.OK)
                    {
                        // Typed code with its hyphens removed, so "ABCD-EFGH" is sent as
                        // "ABCDEFGH" with length 8.
                        string ClickString = OfflineAMessage.TextBox.Text;
                        ClickString = ClickString.Replace("-", "");

                        // The native module checks the entered code against the license code.
                        ULIC AuthenResult = licenseNatives.RecieveAuthenticateCode(LicenseCode, LicenseCode.Length, ClickString, ClickString.Length);

                        OfflineAMessage = new CommonForm();
                        if (AuthenResult == ULIC.ULIC_CONSISTENCY_OK)
                        {
                            OfflineAMessage.Text = licenseMessages.FormMessage("LicensePermitted", "title");
                            OfflineAMessage.Label.Text = licenseMessages.FormMessage("LicensePermitted", "message").Replace("[product_name]", xl_DotNetTools.addInName);
                            OfflineAMessage.Cancel_Btn.Visible = false;
                            OfflineAMessage.ShowDialog();
                            OfflineAMessage.Dispose();

                            // Only a successful check changes QueryResult, through the ref
                            // parameter, so the caller sees ULIC_CONSISTENCY_OK.
                            QueryResult = ULIC.ULIC_CONSISTENCY_OK;
                        }
                        else
                        {
                            // On a mismatch a no-match notice is shown and QueryResult keeps its
                            // earlier value.
                            OfflineAMessage.Text = licenseMessages.FormMessage("LicenseNoMatch", "title");
                            OfflineAMessage.Label.Text = licenseMessages.FormMessage("LicenseNoMatch", "message");
                            OfflineAMessage.Cancel_Btn.Visible = false;
                            OfflineAMessage.ShowDialog();
                            OfflineAMessage.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 正規ライセンスのキーの照会結果のメッセージ表示
        /// </summary>
        /// <param name="QueryResult">照会結果</param>
        /// <param name="LicenseCode">認証できなかったと時の認証アイテム</param>
        internal void MessageAfterRegularRegistry(ref ULIC QueryResult, string LicenseCode = null)
        {
            // One dialog per call; each handled case sets its text, hides Cancel and shows it.
            var LStatusMessage = new CommonForm();
            switch (QueryResult)
            {
                case ULIC.ULIC_CONSISTENCY_OK:
                    LStatusMessage.Text = licenseMessages.FormMessage("LicensePermitted", "title");
                    // [product_name] is replaced with the add-in name.
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("LicensePermitted", "message").Replace("[product_name]", xl_DotNetTools.addInName);
                    LStatusMessage.Cancel_Btn.Visible = false;
                    LStatusMessage.ShowDialog();
                    LStatusMessage.Dispose();
                    break;
                case ULIC.ULIC_ACCOUNT_DUPLICATE:
                    LStatusMessage.Text = licenseMessages.FormMessage("AccountDuplicate", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("AccountDuplicate", "message")
                        .Replace("[account_type]", 1 == licenseNatives.GetACTP() ?
                        licenseMessages.FormMessage("AccountDuplicate", "local_account") :
                        licenseMessages.FormMessage("AccountDuplicate", "microsoft_account"));
                    LStatusMessage.Cancel_Btn.Visible = false;
                    LStatusMessage.ShowDialog();
                    LStatusMessage.Dispose();
                    break;
                // A key that does not match shows the no-match notice.
                case ULIC.ULIC_CONSISTENCY_NG:
                    LStatusMessage.Text = licenseMessages.FormMessage("LicenseNoMatch", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("LicenseNoMatch", "message");
                    LStatusMessage.Cancel_Btn.Visible = false;
                    LStatusMessage.ShowDialog();
                    LStatusMessage.Dispose();
                    break;
                case ULIC.ULIC_CONNECTION_ERR:
                    LStatusMessage.Text = licenseMessages.FormMessage("ConnectionError", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("ConnectionError", "message");
                    LStatusMessage.Cancel_Btn.Visible = false;
                    LStatusMessage.ShowDialog();
                    LStatusMessage.Dispose();

                    // With a license code the connection error leads into the offline flow, which
                    // can change QueryResult to OK; without one, as when called from
                    // UserLicenseCheck, only the notice is shown.
                    if (LicenseCode != null)
                    {
                        OfflineAuthenticateDialogs(ref QueryResult, LicenseCode);
                    }
                    break;
                case ULIC.ULIC_UNEXPECTED_ERR:
                    LStatusMessage.Text = licenseMessages.FormMessage("AccountUnexpected", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("AccountUnexpected", "message");
                    LStatusMessage.Cancel_Btn.Visible = false;
                    LStatusMessage.ShowDialog();
                    LStatusMessage.Dispose();
                    break;
                // Other states show no dialog.
                default:
                    break;
            }
        }


        /// <summary>
        /// トライアル登録の照会結果のメッセージ表示と確認
        /// </summary>
        /// <param name="QueryResult">照会結果</param>
        internal void MessageAfterTrialRegistry(ULIC QueryResult)
        {
            // Unlike the regular-key messages, every case here, default included, reaches the
            // single display at the end.
            var LStatusMessage = new CommonForm();
            switch (QueryResult)
            {
                case ULIC.ULIC_CONSISTENCY_OK:
                    // Remaining trial days from the native module, used in the message.
                    int RemainingDay = licenseNatives.GetRestDays();
                    LStatusMessage.Text = licenseMessages.FormMessage("TrialPermitted", "title");
                    // A value of 1 picks the singular template; any other value picks the plural
                    // one, so 5 gives the plural text with [rest_days] replaced by 5.
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("TrialPermitted", "message").Replace("[day_expression]",
                        (1 == RemainingDay ? licenseMessages.FormMessage("TrialPermitted", "aday") : licenseMessages.FormMessage("TrialPermitted", "days")).Replace("[rest_days]", RemainingDay.ToString()));
                    break;
                case ULIC.ULIC_EXPIRED_TRIAL:
                    LStatusMessage.Text = licenseMessages.FormMessage("TrialExpired", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("TrialExpired", "message");
                    break;
                case ULIC.ULIC_CONNECTION_ERR:
                    LStatusMessage.Text = licenseMessages.FormMessage("ConnectionError", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("ConnectionError", "message");
                    break;
                case ULIC.ULIC_UNEXPECTED_ERR:
                    LStatusMessage.Text = licenseMessages.FormMessage("AccountUnexpected", "title");
                    LStatusMessage.Label.Text = licenseMessages.FormMessage("AccountUnexpected", "message");
                    break;
                default:
                    break;
            }
            // Shared display: Cancel hidden, shown modally, then disposed.
            LStatusMessage.Cancel_Btn.Visible = false;
            LStatusMessage.ShowDialog();
            LStatusMessage.Dispose();
        }
        /// <summary>
        /// ユーザーアカウントのライセンスを確認し、必要に応じてアカウントの移行を行う。
        /// </summary>
        private void UserLicenseCheck()
        {
            // Sends the same version data as the query methods and receives the account's license
            // type through the out parameter.
            string AddInVer = xl_DotNetTools.addInVersion.ToString();
            string XlAppVer = xl_DotNetTools.xlAppVersion;
            int ProcessID = IntPtr.Size;
            ULIC ret = licenseNatives.AccountLicenseCheck(out ULTP ultp, AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);

            // Regular licenses go through the transfer prompts; trial licenses are updated without
            // asking; any other type changes nothing.
            if (ULTP.ULTP_REGULAR == ultp)
            {
                // Repeats only when the Yes/No dialog closes with another result, such as closing
                // the window; each pass builds a new dialog for the same state.
                while (true)
                {
                    // Yes/No dialog built on the shared form, with its buttons relabelled and
                    // mapped to Yes and No.
                    var LStatusMessage = new CommonForm
                    {
                        OK_Btn =
                    {
                        Visible = true,
                        Text = "Yes"
                    },
                        OK_Btn_Result = DialogResult.Yes,
                        Cancel_Btn =
                    {
                        Visible = true,
                        Text = "No"
                    },
                        Cancel_Btn_Result = DialogResult.No
                    };
                    switch (ret)
                    {
                        // Account already consistent: account info is updated and the result
                        // becomes the cached state.
                        case ULIC.ULIC_CONSISTENCY_OK:
                            LicPerm = licenseNatives.UpdateAccountInf(AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
                            return;
                        case ULIC.ULIC_ACCOUNT_DUPLICATE:
                            // Shows the duplicate-account notice, then the registration window;
                            // with no license code passed, no offline flow is started.
                            MessageAfterRegularRegistry(ref ret);
                            // ライセンス登録画面表示
                            OpenLicenseRegistryWindow();
                            return;
                        case ULIC.ULIC_ACCOUNT_TO_MS:
                            LStatusMessage.Text = licenseMessages.FormMessage("AccountMoveToMS", "title");
                            LStatusMessage.Label.Text = licenseMessages.FormMessage("AccountMoveToMS", "message");
                            // Yes moves the account and reports the result; No records the refusal
                            // through the native module; both end the method.
                            DialogResult result = LStatusMessage.ShowDialog();
                            if (result == DialogResult.Yes)
                            {
                                // ユーザーアカウントの移行
                                LicPerm = licenseNatives.UpdateAccountInf(AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
                                // 移行した場合のメッセージ
                                MessageAfterRegularRegistry(ref LicPerm);
                                return;
                            }
                            else if (result == DialogResult.No) { LicPerm = licenseNatives.NoUpdateAccountInf(); return; }
                            else { LStatusMessage.Dispose(); break; }
                        case ULIC.ULIC_ACCOUNT_TO_LU:
                            LStatusMessage.Text = licenseMessages.FormMessage("AccountMoveToLU", "title");
                            LStatusMessage.Label.Text = licenseMessages.FormMessage("AccountMoveToLU", "message");
                            // Same handling as the Microsoft-account transfer, with the
                            // local-account messages.
                            result = LStatusMessage.ShowDialog();
                            if (result == DialogResult.Yes)
                            {
                                // ユーザーアカウントの移行
                                LicPerm = licenseNatives.UpdateAccountInf(AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
                                // 移行した場合のメッセージ
                                MessageAfterRegularRegistry(ref LicPerm);
                                return;
                            }
                            else if (result == DialogResult.No) { LicPerm = licenseNatives.NoUpdateAccountInf(); return; }
                            else { LStatusMessage.Dispose(); break; }
                        default:
                            // Other states end the check with LicPerm unchanged.
                            return;
                    }
                }
            }
            else if (ULTP.ULTP_TRIAL == ultp)
            {
                // For a trial, account info is updated and its result shown; an expired trial then
                // opens the registration window.
                LicPerm = licenseNatives.UpdateAccountInf(AddInVer, AddInVer.Length, XlAppVer, XlAppVer.Length, ProcessID);
                MessageAfterTrialRegistry(LicPerm);
                // ライセンス登録画面表示
                if (LicPerm == ULIC.ULIC_EXPIRED_TRIAL) { OpenLicenseRegistryWindow(); }
            }

        }
        /// <summary>
        /// 今後アプリ起動時にライセンス登録画面を表示しないように設定する。
        /// </summary>
        /// <param name="dontshow">表示しないとき true</param>
        internal void DoNotAskRegistry(bool dontshow)
        {
            // Passes the flag straight to the native module, which keeps the setting for later
            // starts.
            licenseNatives.SetInvoke(dontshow);
        }
    }

}
