/*
 * Re-enters array formulas one cell at a time for logged results that came back as Excel errors,
 * by selecting each cell and sending F2 then Ctrl+Shift+Enter to Excel. BuildUpConfirmProcess
 * collects the pending entries and starts the first one. Later Excel events re-enter through
 * CallConfirm, which moves to the next cell until all are done or the user stops. When the user
 * moves to another window or cell, ActiveWindowCheck and ActiveRangeCheck open the stop dialog
 * through ShowCSEstop. CleanUpConfirmProcess ends the run and is guarded by ConfirmProcessNeeded,
 * so only the first call does any work.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using xl_SetForRun;
using Excel=Microsoft.Office.Interop.Excel;

namespace ValneRia{
    [ComVisible(false)]
    public partial class LOOKMR_CSE_Sender:IDisposable{
        /// <summary>
        /// 配列数式値再計算中にセット。
        /// これが実行中だとExcel再計算処理時に、Excel自身ではなくExcelプロセスからのメッセージ(クリックなど)を処理してしまうので
        /// この場合には別の処理を進行しないようにするが、あまり確実ではない為にウィンドウチェック側で確認する。
        /// </summary>
        internal bool ConfirmProcessNeeded;

        internal bool Isdisposed{get;private set;}

        private Excel.Application xlApp;
        private Xl_SFR xlsetForRun;
        private LOOKMR_ConvertFormsManager formsController;

        private StringBuilder xlwT=new StringBuilder(254);
        private IntPtr hwnd;
        private string xlTitle;
        /// <summary>
        /// Indexes into LOOKMR_FormulaConverter.UndoRedo for entries whose value was an error;
        /// curIndex walks this array and nDone counts processed entries for the progress form.
        /// </summary>
        private int[] nFArray=new int[0];
        private int nFArraySize;
        private int curIndex;
        private int nDone;
        /// <summary>
        /// Set when one event starts an undo, so that the next event call is skipped instead of
        /// being processed.
        /// </summary>
        private bool disposeEvent;
        private Excel.Range TargetCell;

        /// <summary>
        /// Snapshot taken before each key send, so ShowCSEstop can roll back and retry the same
        /// cell.
        /// </summary>
        private int lastDone;
        private int lastIndex;
        /// <summary>
        /// Kept as an int rather than a bool so that Interlocked.CompareExchange can switch it in
        /// ShowCSEstop.
        /// </summary>
        private int DialogStatus;//0...非表示, 1...表示
        private readonly int DialogActive=1;
        private readonly int DialogInactive=0;

        private Task loopTask;
        private bool KeepChecking;

        private IntPtr CurActWnd;
        private string lastCellAddr;
        private string ActiCellAddr;
        private Excel.Workbook CallerBook;

        /// <summary>
        /// 二重処理の回避。
        /// </summary>
        protected virtual void Dispose(bool disposing){
            // Dispose passes reason 0, so cleanup shows no notification dialog.
            if(!Isdisposed){
                CleanUpConfirmProcess();
                hwnd=IntPtr.Zero;
                Isdisposed=true;
            }
        }
        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// ガベージコレクタによる終了。
        /// </summary>
        ~LOOKMR_CSE_Sender(){
            Dispose(false);
        }
        /// <summary>
        /// LOOK-L CSE関数読込。
        /// 確定処理に移行できたかどうかを返す。
        /// </summary>
        [SuppressMessage("Usage","CC0022:Catch generic exception type",
            Justification="Unknown exception against external process")]
        [SuppressMessage("Usage","CC0021:Use nameof to get name of type or object property",
            Justification="Debugging purpose only.")]
        internal bool BuildUpConfirmProcess(Excel.Application refxlApp){
            try{
                if(LOOKMR_FormulaConverter.UndoRedo!=null){
                    nFArray=new int[0];
                    nFArraySize=0;
                    curIndex=0;
                    nDone=0;
                    //配列数式の記録があるか?
                    int i=0;
                    // Only entries that should be redone as array formulas, but are not arrays
                    // yet, are checked; i is the entry's position in UndoRedo. For example, if
                    // entries 0 and 2 hold error values, nFArray becomes {0,2}.
                    foreach(var nLog in LOOKMR_FormulaConverter.UndoRedo){
                        if(nLog.RedoFormulaArray&&nLog.Range.HasArray!=true){
                            object nFormula=nLog.Range.Value;
                            if(Xl_DotNetTools.IsXLCVErr(ref nFormula)){
                                nFArraySize++;
                                // The array grows by one element for each match, so its length
                                // always equals nFArraySize.
                                Array.Resize(ref nFArray,nFArraySize);
                                nFArray[nFArraySize-1]=i;
                            }
                            Xl_DotNetTools.ReleaseOfficeObject(nFormula,nameof(BuildUpConfirmProcess));
                        }
                        i++;
                    }
                    // No error cells means nothing to confirm, so the log is released and no run
                    // starts.
                    if(nFArraySize==0){
                        LOOKMR_FormulaConverter.UndoRedoDispose();
                        return false;
                    }
                    xlApp=refxlApp;
                    xlsetForRun=new Xl_SFR(ref xlApp);
                    xlApp.ScreenUpdating=true;
                    if(LOOKMR_ConvertFormsManager.CautionMsgBeforeConfirm()==DialogResult.Cancel){
                        LOOKMR_FormulaConverter.UndoRedoDispose();
                        // The user cancelled after Xl_SFR was created, so its settings are
                        // restored before returning.
                        xlsetForRun.Restore();
                        return false;
                    }
                    formsController=new LOOKMR_ConvertFormsManager();
                    ConfirmProcessNeeded=true;
                    formsController.ShowCSEform();
                    formsController.RefreshCSEform(nDone,nFArraySize);
                    dynamic xlSheet=xlApp.ActiveSheet;
                    try{
                        xlSheet.Select();
                        // The window handle and title are kept for later window comparisons and
                        // for AppActivate, which finds Excel by its title.
                        hwnd=new IntPtr(xlApp.Hwnd);
                        NativeMethods.WIN32API_WND.GetWindowText(hwnd,xlwT,254);
                        xlTitle=xlwT.ToString();
                        Microsoft.VisualBasic.Interaction.AppActivate(xlTitle);
                    }finally{
                        Xl_DotNetTools.ReleaseOfficeObject(xlSheet,nameof(BuildUpConfirmProcess));
                    }
                    EnableCheckEvent(true);
                    // Called directly with no event arguments so that the first cell is sent at
                    // once, without waiting for an Excel event.
                    CallConfirm(null,null);
                    return true;
                }
                return false;
            }catch{
                return false;
            }
        }
        /// <summary>
        /// Excel.ApplicationイベントAfterCalculateにセットする。
        /// </summary>
        public void CallConfirm(object Sh,Excel.Range EventCell){
            try{
                //EventCell!=nullなら再計算により離れたセルに数式が反映される度にイベント発生
                if(EventCell!=null&&EventCell.HasFormula==false&&!disposeEvent){
                    disposeEvent=true;
                    xlApp.Undo();
                    ShowCSEstop();
                    return;
                }
                //再計算イベントが2つ以上あるとき２度目以後中止
                if(disposeEvent){
                    disposeEvent=false;
                    return;
                }
                //配列数式の確定処理
                if(ConfirmFormulaArray()==false){
                    formsController.RefreshCSEform(nDone,nFArraySize);
                }else{
                    //完了したら終了処理
                    CleanUpConfirmProcess(1);
                }
            }catch(Exception){
                // Any failure ends the run with reason 3, shown as a failure notice.
                CleanUpConfirmProcess(3);
            }finally{
                Xl_DotNetTools.ReleaseOfficeObject(Sh,nameof(CallConfirm));
                Xl_DotNetTools.ReleaseOfficeObject(EventCell,nameof(CallConfirm));
            }
        }

        /// <summary>
        /// 配列数式の確定処理
        /// 値が確定していないとき再計算により、キーを押すごとに他のセルが再計算される
        /// 次に処理するセルに移動したらForm_CSE_Stopでキャンセルを促す
        /// Yes: 次に処理するセルに移動する
        /// No:  処理を中止する
        /// Form_CSE_Stop_Leave:何もしない
        /// </summary>
        internal bool ConfirmFormulaArray(){
            //処理要求が確認された/キャンセルされてないなら
            while(curIndex<nFArraySize&&LOOKMR_Form_CSE_Stop.CSE_Continue){
                // Entries that already became arrays are counted as done and skipped. The first
                // entry that is not yet an array gets the keys, and then the loop stops. The keys
                // arrive later, so at most one cell is sent per call.
                if(LOOKMR_FormulaConverter.UndoRedo[nFArray[curIndex]].Range.HasArray==true){
                    nDone++;
                    curIndex++;
                }else if(curIndex<nFArraySize){
                    TargetCell=LOOKMR_FormulaConverter.UndoRedo[nFArray[curIndex]].Range;
                    SendKeyCSE();
                    // lastDone and lastIndex are taken before the counters move on, so they point
                    // at the cell just sent.
                    lastDone=nDone;
                    lastIndex=curIndex;
                    nDone++;
                    curIndex++;
                    break;
                }
            }
            //最後まで完了するとき
            if(curIndex==nFArraySize&&LOOKMR_FormulaConverter.UndoRedo[nFArray[nFArraySize-1]].Range.HasArray==true){
                return true;
            }else{
                //渡されたホスト関数がTrueを返す限り動き続ける(FormClosingイベント発生時falseを返してループ終了)
                if(!LOOKMR_Form_CSE_Stop.CSE_Continue){return true;}
            }
            return false;
        }
        /// <summary>
        /// 未確定の配列数式にセルを移動し確定させるキー送信準備
        /// </summary>
        private void SendKeyCSE(){
            // Nothing is sent while the stop dialog is open.
            if(DialogStatus==DialogInactive){
                Microsoft.VisualBasic.Interaction.AppActivate(xlTitle);
                dynamic xlSheet=TargetCell.Worksheet;
                try{
                    xlSheet.Select();
                    TargetCell.Select();
                }finally{
                    Xl_DotNetTools.ReleaseOfficeObject(xlSheet,nameof(SendKeyCSE));
                }
                // lastIndex is updated only after this method returns, so here it still holds the
                // previous cell's index.
                if (lastIndex==0){
                    xlApp.OnKey("{F2}");
                }
                // Send does not wait for Excel to process the keys; the edit result comes back
                // through a later event.
                SendKeys.Send("{F2}^+~");
            }
        }
        /// <summary>
        /// 配列数式の確定処理の終了処理。
        /// ホスト関数の設定解除と求めた値の削除を行ない、UndoRedo親子プロパティを初期化して解放する。
        /// </summary>
        internal void CleanUpConfirmProcess(int FinalizeReason=0){
            if(!ConfirmProcessNeeded){return;}
            EnableCheckEvent(false);
            xlsetForRun.Restore();
            LOOKMR_FormulaConverter.UndoRedoDispose();
            formsController.DisposeCSEform();
            // Reason 1 means completed, reason 2 means cancelled, and any other nonzero value
            // means failed. Reason 0 closes quietly.
            if(FinalizeReason!=0){
                string CmpMsg;
                string CmpText;
                // LCID 1041 is Japanese, so the Japanese messages are used for it and English for
                // any other UI language.
                if(LOOKMR_Contents.LanguageID_UI==1041){
                    CmpMsg=(FinalizeReason==2)?"確定処理を中止しました。":((FinalizeReason==1)?"確定処理が完了しました。":"確定処理に失敗しました。");
                    CmpText=(FinalizeReason==2)?"中止":((FinalizeReason==1)?"完了":"失敗");
                }else{
                    CmpMsg=(FinalizeReason==2)?"Confirmation processing was canceled.":((FinalizeReason==1)?"Confirmation process is complete.":"Confirmation processing was failed.");
                    CmpText=(FinalizeReason==2)?"Interrupted":((FinalizeReason==1)?"Completed":"Failed");
                }
                CommonForm Form_Notify=new CommonForm{
                    Text=CmpText
                    ,Label={Text=CmpMsg}
                    ,Cancel_Btn={Visible=false}
                };
                Form_Notify.ShowDialog();
                Form_Notify.Dispose();
            }
            ConfirmProcessNeeded=false;
        }

        internal void ShowCSEstop(){
            // Only a caller that switches the status from inactive to active enters, so
            // overlapping window, range and event checks open one dialog at most.
            if(Interlocked.CompareExchange(ref DialogStatus,DialogActive,DialogInactive)==DialogInactive){
                formsController.HideProgressShowDialog();
                if(LOOKMR_Form_CSE_Stop.CSE_Continue){
                    formsController.ShowCSEform();
                    formsController.RefreshCSEform(nDone,nFArraySize);
                    Microsoft.VisualBasic.Interaction.AppActivate(xlTitle);
                    // The counters are rolled back to the interrupted cell so that it is sent
                    // again after the user chooses to continue.
                    nDone=lastDone;
                    curIndex=lastIndex;
                    dynamic xlSheet=TargetCell.Worksheet;
                    bool selected=false;
                    try{
                        xlSheet.Select();
                        TargetCell.Select();
                        selected=true;
                    }catch(Exception){}
                    try{
                        Xl_DotNetTools.ReleaseOfficeObject(xlSheet,nameof(ShowCSEstop));
                    }catch(Exception){}
                    // The status is reset before SendWait, so the events raised by these keys can
                    // reach the checks again.
                    DialogStatus=DialogInactive;
                    if(selected){SendKeys.SendWait("{F2}^+~");}else{CleanUpConfirmProcess(3);}
                }else{
                    Microsoft.VisualBasic.Interaction.AppActivate(xlTitle);
                    // ESC leaves any open cell edit before the run is cancelled.
                    SendKeys.SendWait("{ESC}");
                    CleanUpConfirmProcess(2);
                }
            }
        }

        internal void StartWndCheckLoop(int intervalTime){
            KeepChecking=true;
            // If a loop is still running, only KeepChecking is set again and no second task
            // starts.
            if(loopTask==null||loopTask.IsCompleted){
                //ウィンドウチェックは Excel のスレッドで行う(終了後に届いたものは行わない)
                var xlThread=new Control();
                // Reading Handle creates the control's window on the calling thread, so Invoke
                // runs ActiveWindowCheck on that thread rather than on the pool thread.
                _=xlThread.Handle;
                loopTask=Task.Factory.StartNew(()=>{
                    while(KeepChecking){
                        // KeepChecking is checked again inside the invoked call, so a call queued
                        // after EndWndCheckLoop does nothing.
                        xlThread.Invoke((Action)(()=>{if(KeepChecking){ActiveWindowCheck();}}));
                        Thread.Sleep(intervalTime);
                    }
                    // The control is disposed through BeginInvoke on the thread that created it,
                    // once the loop exits.
                    xlThread.BeginInvoke((Action)xlThread.Dispose);
                });
            }
        }
        public void EndWndCheckLoop(){
            KeepChecking=false;
        }
        internal void ActiveWindowCheck(){
            // Checks begin only after at least one cell has been sent, and pause while the dialog
            // is open or the run is cancelled.
            if(nDone>0&&TargetCell!=null&&DialogStatus==DialogInactive&&LOOKMR_Form_CSE_Stop.CSE_Continue){
                CurActWnd=NativeMethods.WIN32API_WND.GetForegroundWindow();
                // Any foreground window other than Excel's main window, including this code's own
                // forms, opens the stop dialog.
                if(hwnd!=CurActWnd){
                    StringBuilder curWndTitle=new StringBuilder(254);
                    NativeMethods.WIN32API_WND.GetWindowText(CurActWnd,curWndTitle,254);
                    ShowCSEstop();
                }
            }
        }
        public void ActiveRangeCheck(object Sh,Excel.Range EventCell){
            try{
                if(nDone>0&&TargetCell!=null&&DialogStatus==DialogInactive&&LOOKMR_Form_CSE_Stop.CSE_Continue){
                    // Both addresses are absolute and external, with workbook and sheet, so the
                    // same cell on another sheet does not compare as equal.
                    ActiCellAddr=EventCell.get_Address(RowAbsolute:true,ColumnAbsolute:true,External:true);
                    lastCellAddr=TargetCell.get_Address(true,true,Excel.XlReferenceStyle.xlA1,true);
                    if(ActiCellAddr!=lastCellAddr){
                        ShowCSEstop();
                    }
                }
            }finally{
                Xl_DotNetTools.ReleaseOfficeObject(Sh,nameof(ActiveRangeCheck));
                Xl_DotNetTools.ReleaseOfficeObject(EventCell,nameof(ActiveRangeCheck));
            }
        }
    }
}
