/*
 * Acts as the Excel COM add-in and its ribbon callback target, holding the shared add-in state in
 * static fields. OnConnection stores the Excel application and UI language, builds the resource
 * helper, the Office tool wrapper, the license objects and the ribbon settings in dependency
 * order, then runs a non-user license check that loads a companion xll add-in. Ribbon callbacks
 * release the control they get and mostly delegate to RibbonSetting, with visibility tied to the
 * license state. The conversion button runs LOOKMR_FormulaConverter and may keep a
 * LOOKMR_CSE_Sender for later disposal. OnDisconnection uninstalls the xll, closes the license
 * window, unloads the ribbon and releases the COM objects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Extensibility;

namespace ValneRia
{
    internal partial class LOOKMR_Contents : IDTExtensibility2, Office.IRibbonExtensibility
    {
        /// <summary>
        /// Set to this in OnConnection; StoreAddInAssemblyInformations reads its type, so it must
        /// be filled before any of the Create methods run.
        /// </summary>
        internal static object addInObject = null;

        internal static Type addInType = null;
        /// <summary>
        /// Becomes the class name of addInObject, here "LOOKMR_Contents", and is the base of the
        /// xll file name and of the web page path.
        /// </summary>
        internal static string addInName = "";

        internal static IntPtr xlhInstance;

        // 実行環境ビット数
        internal static bool running64bit = false;

        // Xl_DotNetTools
        internal static Assembly assembly = null;
        internal static Xl_DotNetTools xl_DotNetTools = null;

        internal static ResourceUtil resourceUtil;
        internal static RibbonSetting ribbonSetting;

        // Excel application object for this addin
        internal static Excel.Application xlApp = null;

        // From COM Addin of its Excel application
        internal static Office.COMAddIn AddInInstance = null;

        // load Language ID of user interface = appication language
        internal static Office.LanguageSettings languageSettings = null;
        internal static int LanguageID_UI = 0;
        internal static string LanguageISO = "";

        internal static bool hookWnActivate = false;

        //license related environments
        internal static LicenseNatives licenseNatives = null;
        internal static AppLicenseStatus appLicenseStatus = null;

        /// <summary>
        /// When false, ActivateAddIn only checks the license and DisconnectXll does nothing.
        /// </summary>
        internal static bool useXll = true;
        /// <summary>
        /// Cached xll reference; ActivateAddIn reuses it and DisconnectXll releases it and sets it
        /// back to null.
        /// </summary>
        internal static Excel.AddIn xll = null;

        //dispose
        internal bool Isdisposed { get; private set; } = false;

        /// <summary>
        /// Only an explicit Dispose disposes the sendCSE held from the last button click; the
        /// finalizer path just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (sendCSE != null) { sendCSE.Dispose(); }
            }
            Isdisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~LOOKMR_Contents() 
        {
            Dispose(false);
        }


        /////////////////////////////////////////////////

        private void StoreAddInAssemblyInformations()
        {
            // Precondition: OnConnection must have stored the add-in object before type
            // information can be read.
            if (addInObject == null)
                                throw new ApplicationException("Store the addInObject to class property first.");

            addInType = addInObject.GetType();
            addInName = addInType.Name;
            running64bit = Environment.Is64BitProcess;
            assembly = Assembly.GetAssembly(addInType);
        }

        /// <summary>
        /// Each Create method fills the type and assembly information on demand, so they can be
        /// called in any order after addInObject is set.
        /// </summary>
        private void CreateResourceUtil()
        {
            if (addInType == null)
            {
                StoreAddInAssemblyInformations();
            }
            resourceUtil = new ResourceUtil(addInType, "Resources");
        }

        private void CreateXlDotNetTools()
        {
            if (assembly == null)
            {
                StoreAddInAssemblyInformations();
            }

            xl_DotNetTools = new Xl_DotNetTools(assembly, xlApp);
        }

        private void CreateLicenseControl()
        {
            if (xl_DotNetTools == null)
            {
                CreateXlDotNetTools();
            }
            // Loads license natives from the add-in's own xll next to the assembly, e.g. <assembly
            // folder>\Resources\LOOKMR_Contents.xll; the assembly field is filled by
            // CreateXlDotNetTools above.
            licenseNatives = new LicenseNatives(Path.GetDirectoryName(assembly.Location) + @"\Resources\" + addInName + ".xll");
            appLicenseStatus = new AppLicenseStatus(licenseNatives, xl_DotNetTools);
        }

        private void CreateRibbonSetting()
        {
            if (xl_DotNetTools == null)
            {
                CreateXlDotNetTools();
            }
            ribbonSetting = new RibbonSetting(xl_DotNetTools);
        }

        // アドインのインスタンス接続をオフにし(実行中かどうかの判定に用いられるのは addin.Connect である。メソッドは Connect プロパティ)
        internal void DisconnectIt()
        {
            // Turns this add-in off in Excel's COM add-in list through the instance stored in
            // OnConnection.
            AddInInstance.Connect = false;
        }

        // COMアドインが読み込まれた際に発生
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            xlApp = (Excel.Application)Application;
            AddInInstance = (Office.COMAddIn)AddInInst;
            addInObject = this;

            languageSettings = xlApp.LanguageSettings;
            LanguageID_UI = languageSettings.LanguageID[Office.MsoAppLanguageID.msoLanguageIDUI];

            // Order matters: the resource helper first, then the tool wrapper, which supplies
            // LanguageISO and is needed by both the license objects and the ribbon settings.
            CreateResourceUtil();
            CreateXlDotNetTools();
            LanguageISO = xl_DotNetTools.languageISO;
            CreateLicenseControl();
            CreateRibbonSetting();

            // ユーザー以外による起動のライセンス確認
            ActivateAddIn(false);
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        // COMアドオンが完全に読み込まれた際に発生
        public void OnStartupComplete(ref Array custom)
        {
        }

        // COMアドオンの切断が行われる直前に発生
        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// COMアドインが削除されるときに発生
        /// </summary>
        /// <param name = "RemoveMode"></param>
        /// <param name = "custom"></param>
        public void OnDisconnection(Extensibility.ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                // Shutdown steps share one try so the finally still releases the add-in instance
                // and application when one of them throws.
                DisconnectXll();
                appLicenseStatus.CloseLicenseRegistryWindow();
                ribbonSetting.OnRibbonUnload();
            }
            finally
            {
                Xl_DotNetTools.ReleaseOfficeObject(AddInInstance);
                Xl_DotNetTools.ReleaseOfficeObject(xlApp);
                // Collecting and waiting for finalizers lets released runtime wrappers let go of
                // Excel objects before Excel finishes the disconnect.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// 登録済みのアドインから指定した名前のものを探す
        /// </summary>
        /// <param name="xllName">アドインＦファイル名</param>
        /// <returns>見つからなければそのまま null を返す</returns>
        private Excel.AddIn FindRegisteredAddIn(Excel.AddIns xlAddIns, string xllName)
        {
            // Matches Name exactly with ordinal ==. Each non-matching item is released; the match
            // leaves the loop before its release, so the caller owns it. Returns null when nothing
            // matches.
            Excel.AddIn ret = null;
            foreach (Excel.AddIn xl in xlAddIns)
            {
                if (ret==null && xl.Name == xllName)
                {
                    ret = xl;
                    break;
                }
                Xl_DotNetTools.ReleaseOfficeObject(xl);
            }
            return ret;
        }

        //AddInと一連託生していることを予定しているXll Addin の名前
        private string XllName
        {
            // E.g. addInName "LOOKMR_Contents" gives "LOOKMR_Contents.xll".
            get { return (addInName + ".xll"); }
        }

        /// <summary>
        /// appLicense による許可を確認してから、連携する Xll アドインを読み込む。
        /// </summary>
        /// <param name="InvokeByUser">ユーザー操作呼出し(true)かホルダーからの呼出し(false)か </param>
        private bool ActivateAddIn(bool InvokeByUser)
        {
            // Anything other than a consistent license returns false before the xll is touched;
            // ShowActivateWindow then skips the ribbon reload.
            if (appLicenseStatus.GetAppPermStatus(InvokeByUser) != ULIC.ULIC_CONSISTENCY_OK) { return false; }

            if (useXll)
            {
                Excel.AddIns adIns = xlApp.AddIns;
                try
                {
                    //既に連携済みならそれを継続使用
                    if (xll == null)
                    {
                        // Searches Excel's registered add-ins only while nothing is cached, so a
                        // later call reuses the first reference found.
                        xll = FindRegisteredAddIn(adIns, XllName);
                    }

                    //連携未のとき
                    if (xll == null)
                    {
                        //連託予定先のオブジェクトのフルパス
                        string xllFUP = resourceUtil.GetDirectoryPath() + @"\Resources\" + XllName;

                        if (!File.Exists(xllFUP))
                        {
                            throw new FileNotFoundException($"添付されているマクロ {XllName}が見つかりません。インストールのしかたでマクロは正常に機能できずに終わります", XllName);
                        }

                        // Registers the file with Excel; Missing.Value leaves the CopyFile
                        // argument at its default.
                        xll = adIns.Add(xllFUP, Missing.Value);
                    }

                    // firstly false, secondly true do load normally.
                    xll.Installed = false;
                    xll.Installed = true;
                }
                catch (Exception e)
                {
                    // Any failure, including the missing-file exception above, is shown in a
                    // dialog with the resource folder and message and then swallowed, so the
                    // method still returns true.
                    CommonForm fm = new CommonForm();
                    fm.Text = xl_DotNetTools.LoadFailMessage("title");
                    fm.Label.Text = resourceUtil.GetDirectoryPath() + "\r\n" + xl_DotNetTools.LoadFailMessage("message") + "\r\n" + e.Message;
                    fm.Cancel_Btn.Visible = false;
                    fm.ShowDialog();
                    fm.Dispose();
                }
                finally
                {
                    // The AddIns collection is released on every path, while the found or added
                    // xll stays cached in the static field.
                    Xl_DotNetTools.ReleaseOfficeObject(adIns);
                }
            }
            return true;
        }

        private void DisconnectXll()
        {
            if (useXll && xll != null)
            {
                try
                {
                    // Uninstalls only when still installed; the finally releases the reference and
                    // clears the cache even if this throws.
                    if (xll.Installed)
                    {
                        xll.Installed = false;
                    }
                }
                finally
                {
                    Xl_DotNetTools.ReleaseOfficeObject(xll);
                    xll = null;
                }
            }
        }

        #region The callbacks for Ribbon

        // The callbacks for Ribbon

        // リボンのカスタマイズされたUIの規定 with C#.
        // リボンがロードされた時呼び出される
        // インターフェイス IRibbonExtensibility のメソッドの実装

        #region IRibbonExtibility のメソッド実装

        public string GetCustomUI(string ribbonID)
        {
            // The ribbonID argument is ignored, so every ribbon requested gets the same XML.
            return ribbonSetting.GetRibbonUI();
        }

        /// <summary>
        /// Hands the ribbon object and Excel's main window handle to RibbonSetting, which keeps
        /// them for later reloads.
        /// </summary>
        public void OnRibbonLoad(Office.IRibbonUI ribbonUI)
        {
            // Sets the ribbon object in ribbonSetting
            ribbonSetting.OnRibbonLoad(ribbonUI, (IntPtr)(xlApp.Hwnd));
        }


        #endregion

        /// <summary>
        /// Each icon callback loads from the control before releasing it, because the control
        /// identifies which icon to load.
        /// </summary>
        public stdole.IPictureDisp LOOKMR_App_icon(Office.IRibbonControl control)
        {
            stdole.IPictureDisp icon = ribbonSetting.LoadIcon(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return icon;
        }
        public stdole.IPictureDisp MR2UP_btn_icon(Office.IRibbonControl control)
        {
            stdole.IPictureDisp icon = ribbonSetting.LoadIcon(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return icon;
        }

        /// <summary>
        /// All label, supertip and screentip callbacks share LoadLabelText, which chooses the text
        /// from the control, so they differ only by name.
        /// </summary>
        public string LOOKMR_menu_label(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string MR2UP_btn_label(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_activation_label(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_url_label(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_menu_supertip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string MR2UP_btn_supertip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_activation_supertip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_url_supertip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_launcher_screentip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        public string LOOKMR_launcher_supertip(Office.IRibbonControl control)
        {
            string text = ribbonSetting.LoadLabelText(control);
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return text;
        }

        /// <summary>
        /// The control is not needed, so it is released first; enablement comes only from
        /// RibbonSetting.
        /// </summary>
        public bool EnableAddInMenu(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.IsButtonEnable();
        }

        /// <summary>
        /// Visible only when the license is consistent. LicenseCheck uses the control only to
        /// release it.
        /// </summary>
        public bool MR2UP_visible(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            if (LicenseCheck(control)) { return true; }
            else { return false; }
        }

        /// <summary>
        /// The exact complement of MR2UP_visible, so one of the two buttons shows at a time.
        /// </summary>
        public bool VisibleActivationButton(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return !LicenseCheck(control);
        }

        /// <summary>
        /// A user-triggered license check; the ribbon is reloaded only on success, so the
        /// visibility callbacks run again with the new license state.
        /// </summary>
        public void ShowActivateWindow(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            if (ActivateAddIn(true))
            {
                ribbonSetting.ReloadRibbon();
            }
        }

        public void MR2UP_btn_click(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            mR_EXCHANGE = new LOOKMR_FormulaConverter();
            // A positive count keeps the new sender in sendCSE for Dispose. If the user declines
            // the confirmation, the sender is cleaned up straight away. A count of zero or less
            // discards the converter's undo data instead.
            if (mR_EXCHANGE.EXCH_MRFORMULAS(ref xlApp) > 0)
            {
                sendCSE = new LOOKMR_CSE_Sender();
                // Check confirmation from user
                if (!sendCSE.BuildUpConfirmProcess(xlApp))
                {
                    // Not allowed to continue
                    sendCSE.CleanUpConfirmProcess(3);
                    return;
                }
            }
            else
            {
                LOOKMR_FormulaConverter.UndoRedoDispose();
            }
        }

        private bool LicenseCheck(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // Before CreateLicenseControl has run there is no license state, and the add-in is
            // treated as unlicensed.
            if (appLicenseStatus == null) { return false; }
            if (appLicenseStatus.GetULIC() != ULIC.ULIC_CONSISTENCY_OK)
            {
                return false;
            }
            return true;
        }

        public void AddIn_url_open(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The native call writes into a 255-character buffer of NULs, and the unused NULs are
            // stripped afterwards.
            int nSize = 255;
            string domain = new string('\0', nSize);
            if (licenseNatives.GetDomain(ref domain, nSize))
            {
                domain = domain.Replace("\0", "");
                // Opens domain + "/addins/lookmr_contents/" with the lowercased add-in name. The
                // using block only disposes the Process handle; the started program keeps running.
                using (Process site = Process.Start(domain + "/addins/" + LOOKMR_Contents.addInName.ToLower() + "/"))
                { }
            }
        }

        public void AddIn_button_replace(Office.IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // Delegates to RibbonSetting.Place_Ask.
            ribbonSetting.Place_Ask();
            return;
        }
    }
    #endregion

    partial class LOOKMR_Contents
    {
        /// <summary>
        /// Replaced with a new converter on every conversion button click.
        /// </summary>
        internal LOOKMR_FormulaConverter mR_EXCHANGE = null;
        /// <summary>
        /// Set only when a conversion finds formulas; disposed by Dispose(true).
        /// </summary>
        internal LOOKMR_CSE_Sender sendCSE = null;
    }
}
