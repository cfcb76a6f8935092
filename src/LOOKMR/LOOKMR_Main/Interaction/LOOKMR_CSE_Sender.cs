/*
 * Switches Excel's sheet change and selection events, together with a periodic window check, on or
 * off during confirmation, and declares user32 calls for the foreground window and its title.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValneRia{
    public partial class LOOKMR_CSE_Sender{
        // ウィンドウチェックの間隔(ms)
        private const int WndCheckInterval=500;

        /// <summary>
        /// 確定処理中の Excel のイベントとウィンドウチェックを開始(true)、終了(false)する。
        /// </summary>
        internal void EnableCheckEvent(bool enable){
            // Calls must alternate: each true subscribes the handlers again, so two in a row would
            // run them twice per event.
            if(enable){
                xlApp.SheetChange+=CallConfirm;
                xlApp.SheetSelectionChange+=ActiveRangeCheck;
                StartWndCheckLoop(WndCheckInterval);
            }else{
                xlApp.SheetChange-=CallConfirm;
                xlApp.SheetSelectionChange-=ActiveRangeCheck;
                EndWndCheckLoop();
            }
        }
    }

    internal static class NativeMethods{
        internal static class WIN32API_WND{
            [DllImport("user32")]
            internal static extern int GetWindowText(IntPtr hWnd,StringBuilder lpString,int nMaxCount);

            [DllImport("user32")]
            internal static extern IntPtr GetForegroundWindow();
        }
    }
}
