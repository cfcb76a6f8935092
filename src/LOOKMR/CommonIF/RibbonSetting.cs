/*
 * Supplies the ribbon's customUI with its buttons on the tab saved in the user's registry, plus
 * labels from a JSON resource and PNG icons, both found by the calling callback's name.
 * OnRibbonLoad keeps the IRibbonUI so ReloadRibbon can make the ribbon query its callbacks again,
 * and OnRibbonUnload releases it. Place_Ask saves a tab that GetRibbonUI reads the next time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Office = Microsoft.Office.Core;

namespace ValneRia
{
    /// <summary>
    /// リボンの UI 定義、文言、アイコンとボタンの配置先を扱います。
    /// </summary>
    [ComVisible(false)]
    internal class RibbonSetting
    {
        private readonly Xl_DotNetTools xl_DotNetTools;
        private readonly ResourceUtil resourceUtil;
        private readonly ExpandoObject ribbonTexts;
        private Office.IRibbonUI ribbonUI = null;
        private IntPtr xlHwnd = IntPtr.Zero;

        // ボタンの配置先（リボンのタブ）
        private const string TabAddIns = "TabAddIns";
        private const string TabFormulas = "TabFormulas";
        private const string PlaceValueName = "ButtonPlace";

        internal RibbonSetting(Xl_DotNetTools xl_DotNetTools)
        {
            this.xl_DotNetTools = xl_DotNetTools;
            resourceUtil = new ResourceUtil(typeof(RibbonSetting), "Resources");
            ribbonTexts = JSON.Parse(resourceUtil.GetResourceText("RibbonTexts.json"));
        }

        private string SettingKey
        {
            // Per-user key built from the add-in's namespace and name, e.g. Software\N\A;
            // GetRibbonUI reads it and Place_Ask creates it.
            get { return @"Software\" + xl_DotNetTools.addInNameSpace + @"\" + xl_DotNetTools.addInName; }
        }

        /// <summary>customUI の XML。ボタンは保存された配置先のタブに置く。</summary>
        internal string GetRibbonUI()
        {
            string place;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingKey))
            {
                // A missing key or value, or a value that isn't a string, puts the buttons on
                // TabAddIns.
                place = key?.GetValue(PlaceValueName) as string ?? TabAddIns;
            }
            return resourceUtil.GetResourceText("Ribbon.xml").Replace("[TabIdMso]", place);
        }

        internal void OnRibbonLoad(Office.IRibbonUI ribbonUI, IntPtr xlHwnd)
        {
            this.ribbonUI = ribbonUI;
            this.xlHwnd = xlHwnd;
        }

        internal void OnRibbonUnload()
        {
            Xl_DotNetTools.ReleaseOfficeObject(ribbonUI);
            ribbonUI = null;
        }

        internal void ReloadRibbon()
        {
            // Does nothing before OnRibbonLoad; otherwise the ribbon calls its get callbacks
            // again.
            ribbonUI?.Invalidate();
        }

        /// <summary>呼出し元のコールバック名で文言を取得する。</summary>
        internal string LoadLabelText(Office.IRibbonControl control, [CallerMemberName] string callerMemberName = null)
        {
            // CallerMemberName fills in the calling callback's name, e.g. a callback named
            // Btn_GetLabel asks for the key Btn_GetLabel.
            return xl_DotNetTools.GetLanguageMessage(ribbonTexts, new List<string> { callerMemberName });
        }

        /// <summary>呼出し元のコールバック名の画像（[名前].png）を返す。</summary>
        internal stdole.IPictureDisp LoadIcon(Office.IRibbonControl control, [CallerMemberName] string callerMemberName = null)
        {
            Bitmap bitmap = resourceUtil.GetResourceBitmap(callerMemberName + ".png");
            if (bitmap == null) return null;
            // Tries the AxHost conversion first; where the runtime throws NotImplementedException,
            // the GCHandle-based PictureDisp is used instead.
            try { return PictureConverter.ToPictureDisp(bitmap); }
            catch (NotImplementedException) { return new PictureDisp(bitmap); }
        }

        /// <summary>ブックが開かれているときメニューを有効にする。</summary>
        internal bool IsButtonEnable()
        {
            // Needs both the application and an active workbook, so the menu is disabled when no
            // workbook is open.
            return LOOKMR_Contents.xlApp != null && LOOKMR_Contents.xlApp.ActiveWorkbook != null;
        }

        /// <summary>アドインのボタンを置くタブを尋ね、次回の読込みから反映する。</summary>
        internal void Place_Ask()
        {
            // OK answers Yes for the Formulas tab, and Cancel answers No for the Add-ins tab.
            CommonForm askForm = new CommonForm
            {
                Text = Message("title"),
                Label = { Text = Message("message") },
                OK_Btn = { Text = Message("formulas"), AutoSize = true },
                OK_Btn_Result = DialogResult.Yes,
                Cancel_Btn = { Text = Message("addins"), AutoSize = true },
                Cancel_Btn_Result = DialogResult.No
            };
            DialogResult result = askForm.ShowDialog();
            askForm.Dispose();
            // Any other close, such as the title-bar button, leaves the setting as it was.
            if (result != DialogResult.Yes && result != DialogResult.No) return;

            // CreateSubKey opens the key or creates it, so the very first choice is saved too.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingKey))
            {
                key.SetValue(PlaceValueName, result == DialogResult.Yes ? TabFormulas : TabAddIns);
            }
        }

        private string Message(string place)
        {
            return xl_DotNetTools.GetLanguageMessage(ribbonTexts, new List<string> { "Place_Ask", place });
        }

        /// <summary>リボンに渡す画像（GDI ビットマップの IPictureDisp）を AxHost で作る。</summary>
        private class PictureConverter : AxHost
        {
            /// <summary>
            /// The private constructor keeps it from being created; it derives from AxHost only to
            /// reach the protected static GetIPictureDispFromPicture.
            /// </summary>
            private PictureConverter() : base("") { }
            internal static stdole.IPictureDisp ToPictureDisp(Image image) => (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
        }

        /// <summary>
        /// リボンに渡す画像。Mono では AxHost による変換が実装されていないため、
        /// Handle はビットマップを指す GCHandle の値とする。
        /// </summary>
        private class PictureDisp : stdole.IPictureDisp
        {
            private const short PICTYPE_BITMAP = 1;
            private readonly Bitmap bitmap;
            /// <summary>
            /// A normal, unpinned GCHandle keeps the bitmap reachable while this picture lives; the
            /// finalizer frees it.
            /// </summary>
            private readonly GCHandle handle;

            internal PictureDisp(Bitmap bitmap)
            {
                this.bitmap = bitmap;
                handle = GCHandle.Alloc(bitmap);
            }

            ~PictureDisp() { handle.Free(); }

            public int Handle => (int)GCHandle.ToIntPtr(handle);
            public int hPal { get; set; }
            public short Type => PICTYPE_BITMAP;
            // HIMETRIC
            public int Width => bitmap.Width * 2540 / 96;
            public int Height => bitmap.Height * 2540 / 96;

            public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds)
            {
                using (Graphics g = Graphics.FromHdc((IntPtr)hdc))
                {
                    // The whole bitmap is scaled into cx by cy at x,y, whatever source rectangle
                    // was asked for.
                    g.DrawImage(bitmap, x, y, cx, cy);
                }
            }
        }
    }
}
