/*
 * Saves Excel's calculation mode, screen updating, alert and event flags, plus the active window,
 * workbook, selected sheets, active sheet and selection. It then switches Excel to manual
 * calculation with updating, alerts and events off for the length of a run. Restore,
 * IDisposable.Dispose or the finalizer hand back through Dispose(bool), which reselects the saved
 * objects, writes the saved flags back and releases the saved COM references. A static flag allows
 * only one unrestored instance at a time.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

using ValneRia;

namespace xl_SetForRun
{
    #region CLASS for running time
    [ComVisible(false)]
    class Xl_SFR : IDisposable
    {
        readonly Excel.Application xlApp;
        readonly Excel.XlCalculation CalculationMode;
        readonly bool ScreenUpdating = true;
        readonly bool DisplayAlerts = true;
        readonly bool EnableEvents = true;
        private static bool IsSet { get; set; } = false;
        
        private Excel.Window DefWindow = null;
        private Excel.Workbook DefBook = null;
        private Excel.Sheets DefSheets = null;
        private dynamic DefSheet = null;
        private dynamic DefSheetObj = null;

        private bool disposedValue;

        internal Xl_SFR(ref Excel.Application refxlApp)
        {
            // A second instance would capture the already-switched settings as the ones to
            // restore, so it is refused until the first has been restored.
            if (IsSet) { throw new Exception("Application settings are already set for run addin. Can't set this again."); }
            try
            {
                xlApp = refxlApp;

                // 今の状態をメモしておき、計算を手動計算モードにする
                CalculationMode = xlApp.Calculation;
                ScreenUpdating = xlApp.ScreenUpdating;
                DisplayAlerts = xlApp.DisplayAlerts;
                EnableEvents = xlApp.EnableEvents;

                DefWindow = xlApp.ActiveWindow;
                DefBook = xlApp.ActiveWorkbook;
                DefSheets = DefWindow.SelectedSheets;
                DefSheet = DefWindow.ActiveSheet;
                DefSheetObj = xlApp.Selection;

                // The original values must be read above before these writes, or Dispose would
                // write the run settings back instead of the user's.
                xlApp.Calculation = Excel.XlCalculation.xlCalculationManual;
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;
                xlApp.EnableEvents = false;
                // Set last, so a failure anywhere above leaves IsSet false and a later instance
                // can still be created.
                IsSet = true;
            }
            catch (Exception)
            {
                // Puts back whatever was captured before the failure; flags not read yet keep
                // their initial true, so Dispose writes true for them.
                Dispose(false);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The guard makes every call after the first (Restore, Dispose or the finalizer)
            // return without touching Excel.
            if (!disposedValue)
            {
                // Sheetをクリアするときのリアクションを防ぐため、計算状態は戻す前に全リアクションを停止
                if (DefWindow != null) {  DefWindow.Activate(); }
                if (DefBook != null) { DefBook.Activate(); }
                if (DefSheets != null) { DefSheets.Select(); }
                if (DefSheet != null) { DefSheet.Activate(); }
                if (DefSheetObj!=null) { DefSheetObj.Select(); }

                // Settings are written back only after reselection, so the Activate and Select
                // calls above still run with events off and calculation manual.
                xlApp.Calculation = CalculationMode;
                xlApp.ScreenUpdating = ScreenUpdating;
                xlApp.DisplayAlerts = DisplayAlerts;
                xlApp.EnableEvents = EnableEvents;
                
                Xl_DotNetTools.ReleaseOfficeObject(DefWindow);
                Xl_DotNetTools.ReleaseOfficeObject(DefBook);
                Xl_DotNetTools.ReleaseOfficeObject(DefSheets);
                Xl_DotNetTools.ReleaseOfficeObject(DefSheet);
                Xl_DotNetTools.ReleaseOfficeObject(DefSheetObj);
                // Clearing the static flag lets the next Xl_SFR be constructed.
                IsSet = false;

                disposedValue = true;
            }
        }

        ~Xl_SFR()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Same work as Dispose but without suppressing finalization; the finalizer later finds
        /// disposedValue set and does nothing.
        /// </summary>
        public void Restore()
        {
            Dispose(false);
        }
    }

    #endregion
}
