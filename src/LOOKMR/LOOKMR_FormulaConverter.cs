/*
 * Rewrites worksheet formulas that call the eight custom lookup functions listed in UFuncTextList
 * into equivalent formulas built only from Excel functions such as VLOOKUP, HLOOKUP, INDEX, MATCH,
 * OFFSET and IFNA. EXCH_MRFORMULAS drives one run. A dialog picks either the selected sheets or
 * all worksheets. GetTarFormulaStringsAndCells, through GetFormulasOfRange and GetTarFormulas,
 * gathers the cells whose formulas contain a target call. ExchangeFunctions then replaces each
 * call through the excFunc table, and SetFormulaToCell writes the result. Every rewritten cell is
 * logged in the static UndoRedo array, which MR2UP_TRANSFORM_UNDO and MR2UP_TRANSFORM_REDO replay
 * and UndoRedoDispose releases; ufNames and excFunc exist only after the constructor has run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;

namespace ValneRia
{
    /// <summary>
    /// Keeps this class out of what the assembly exposes to COM clients, even though it works with
    /// Excel COM objects internally.
    /// </summary>
    [ComVisibleAttribute(false)]
    internal class LOOKMR_FormulaConverter : IDisposable
    {

        #region "コンストラクタ"
        /// <summary>
        /// Builds the name list and the name-to-converter table that every later search and
        /// conversion in this class reads, so an instance can convert nothing before this has run.
        /// </summary>
        internal LOOKMR_FormulaConverter()
        {
            // Passing the fields themselves as out arguments lets UFuncTextList assign them
            // directly, with no copy step afterwards.
            UFuncTextList(out ufNames, out excFunc);
        }
        #endregion

        #region "内部変数"
        /// <summary>
        /// Choice read by EXCH_MRFORMULAS after the sheet-range dialog closes: 1 converts the
        /// active window's selected sheets, 2 converts every worksheet, and any other value cancels
        /// the run. It is static, so every instance sees the same value.
        /// </summary>
        internal static int shtRngAnswer = 3;
        #endregion


        #region "構造体"
        /// <summary>
        /// One log entry per rewritten cell: the cell's Range, its formula before (UndoStr) and
        /// after (RedoStr), and for each side whether it is written back through FormulaArray. The
        /// Range stays a live COM reference until UndoRedoDispose releases it.
        /// </summary>
        internal struct LogUndoRedo { internal Range Range; internal string UndoStr; internal bool UndoFormulaArray; internal string RedoStr; internal bool RedoFormulaArray; }
        #endregion


        #region "デリゲート"
        /// <summary>
        /// Signature shared by the eight EXC_ converters. bFs is the matched call text and
        /// singleCell the cell holding it. The result is the replacement text, or an empty string
        /// to leave that call unchanged, and isArrayFormula reports whether the replacement is to
        /// be treated as an array formula.
        /// </summary>
        internal delegate string ufexchFunc(string bFs, Range singleCell, out bool isArrayFormula);
        #endregion


        #region "内部定数"
        /// <summary>
        /// Size of ufNames; it must equal the number of names UFuncTextList assigns, which fill
        /// indexes 0 to 7.
        /// </summary>
        internal const int numFunc = 8;
        #endregion


        #region "内部配列"
        #region "内部配列 初期化なし"
        /// <summary>
        /// Log of the latest conversion, shared by all instances. EXCH_MRFORMULAS resizes it so its
        /// length equals the number of cells rewritten so far, and entry k belongs to the k-th
        /// rewritten cell. It is null before the first rewrite and after UndoRedoDispose.
        /// </summary>
        internal static LogUndoRedo[] UndoRedo;
        #endregion
        #endregion


        #region "内部配列 初期化あり"
        /// <summary>
        /// Target function names; their order is the order in which GetTarFormulaStringsAndCells
        /// tests them and ExchangeFunctions converts them.
        /// </summary>
        internal string[] ufNames;
        /// <summary>
        /// Maps each name in ufNames to the converter that rewrites calls to it; ExchangeFunctions
        /// looks converters up here by name.
        /// </summary>
        internal Dictionary<string, ufexchFunc> excFunc;
        #endregion


        #region "終了処理"

        #region "適切なDispose() の実装"
        /// <summary>
        /// Set on the first Dispose call so that repeated calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Only marks the instance as disposed and frees nothing; the Range references held in the
        /// static UndoRedo log are released separately through UndoRedoDispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }


        // 通常、このコードは変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
        ~LOOKMR_FormulaConverter()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(false);
        }


        // パブリック終了メソッド
        // このコードは、破棄可能なパターンを正しく実装するために追加されました。
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。  
            Dispose(true);
            // Stops the finalizer from running Dispose(false) again for an object that is already
            // disposed.
            GC.SuppressFinalize(this);
        }
        #endregion


        #region "UndoRedoDispose"
        /// <summary>
        /// Releases the COM Range of every logged cell and drops the log. Afterwards UndoRedo is
        /// null, and both MR2UP_TRANSFORM_UNDO and MR2UP_TRANSFORM_REDO need a non-null log, so
        /// neither may be called until a new conversion has rewritten a cell.
        /// </summary>
        internal static void UndoRedoDispose()
        {
            // Null means nothing was logged or the log was already released, so a second call
            // returns here.
            if (UndoRedo == null) { return; }

            // Only the Range field is a COM object; the strings and flags need no release.
            for (int i = 0; i < UndoRedo.GetLength(0); i++) //コマンドオブジェクトのみ解放
            {
                Xl_DotNetTools.ReleaseOfficeObject(UndoRedo[i].Range);
            }

            Array.Resize(ref UndoRedo, 0);
            // Leaving null rather than an empty array sends the next call straight to the guard
            // above.
            UndoRedo = null;
        }
        #endregion


        #endregion


        #region "処理"
        #region "初期関数テーブル作成"
        /// <summary>
        /// Fills the out parameters with the target names and with a dictionary from each name to
        /// its converter. Dictionary.Add throws on a repeated key, so the names must stay distinct.
        /// GetTarFormulas searches for a name followed by "(", so a shorter name such as VLOOKMR
        /// does not match inside VLOOKMRIF, where the next character is I.
        /// </summary>
        internal void UFuncTextList(out string[] ufNames, out Dictionary<string, ufexchFunc> excFunc)
        {
            // Sized by numFunc, so the eight assignments below fill indexes 0 to 7 exactly.
            ufNames = new string[numFunc];

            excFunc = new Dictionary<string, ufexchFunc>();

            ufNames[0] = "VLOOKMR";
            ufNames[1] = "HLOOKMR";
            ufNames[2] = "VLOOKMRIF";
            ufNames[3] = "HLOOKMRIF";
            ufNames[4] = "LOOKMRLT";
            ufNames[5] = "LOOKMRLB";
            ufNames[6] = "LOOKMRRT";
            ufNames[7] = "LOOKMRRB";

            // Each name is paired with the converter carrying the same suffix, and
            // ExchangeFunctions calls it as excFunc[name].
            excFunc.Add(ufNames[0], EXC_VLOOKMR);
            excFunc.Add(ufNames[1], EXC_HLOOKMR);
            excFunc.Add(ufNames[2], EXC_VLOOKMRIF);
            excFunc.Add(ufNames[3], EXC_HLOOKMRIF);
            excFunc.Add(ufNames[4], EXC_LOOKMRLT);
            excFunc.Add(ufNames[5], EXC_LOOKMRLB);
            excFunc.Add(ufNames[6], EXC_LOOKMRRT);
            excFunc.Add(ufNames[7], EXC_LOOKMRRB);
        }
        #endregion


        #region "関数を変換（共通操作メソッド）"
        /// <summary>
        /// Runs one full conversion over the sheets the user picks. It returns -1 when the dialog
        /// is cancelled or an exception ends the run. It returns 1 when at least one rewritten cell
        /// was logged as an array formula, and 0 otherwise, including when nothing was rewritten.
        /// The UndoRedo log is filled as cells change, so undo and redo replay exactly the cells
        /// written here.
        /// </summary>
        internal int EXCH_MRFORMULAS(ref Application xlApp)
        {
            // Restore is called in the outer finally, so it runs on every exit, including the
            // early -1 return for a cancelled dialog and the error path.
            var pxlApp = new xl_SetForRun.Xl_SFR(ref xlApp);

            // ORed with each logged RedoFormulaArray flag; it alone decides between the return
            // values 1 and 0.
            bool has_array = false;

            try
            {
                //変換開始
                {
                    // Both hold COM objects. The collection is released as soon as the worksheet
                    // array exists, and the array once every sheet has been scanned.
                    Sheets targetSheets = null;
                    Worksheet[] targetWorkSheets = null;

                    try
                    {
                        //選択シート/全シート選択
                        {
                            LOOKMR_Form_SheetRange f = new LOOKMR_Form_SheetRange();

                            // Reset before the dialog is shown, so closing it without a choice
                            // leaves 3, which the default branch below treats as a cancel.
                            shtRngAnswer = 3;   //初期値を非表示にする

                            // TopMost keeps the modal dialog above the Excel window while it waits
                            // for the choice.
                            f.TopMost = true;
                            f.ShowDialog();
                            f.Dispose();

                            switch (shtRngAnswer)
                            {
                                case 1:         // 選択シート
                                    {
                                        // The window is needed only to reach SelectedSheets and is
                                        // released right away.
                                        Window activeWindow = xlApp.ActiveWindow;

                                        targetSheets = activeWindow.SelectedSheets;

                                        Xl_DotNetTools.ReleaseOfficeObject(activeWindow);
                                        break;
                                    }
                                case 2:     //全シート
                                    {
                                        targetSheets = xlApp.Worksheets;
                                        break;
                                    }
                                default:    //未選択
                                    {
                                        // Returning here still runs the finally blocks, so
                                        // targetSheets is released and pxlApp.Restore is called
                                        // before -1 reaches the caller.
                                        return -1;
                                    }
                            }
                        }

                        // The worksheets are taken out of the Sheets collection as an array before
                        // the collection is released in the finally below.
                        targetWorkSheets = Xl_DotNetTools.GetWorksheetsFromSheets(ref targetSheets);
                    }
                    finally
                    {
                        Xl_DotNetTools.ReleaseOfficeObject(targetSheets);
                    }

                    // Parallel lists: index i of tarFormulaStrings holds the formula text read
                    // from formulaCells[i]. Both grow only through the AddRange pair below, which
                    // keeps them aligned.
                    List<string> tarFormulaStrings = new List<string>();
                    List<Range> formulaCells = new List<Range>();

                    try
                    {
                        foreach (var targetWorkSheet in targetWorkSheets)
                        {
                            // Only the used range is scanned, and it is released after each sheet
                            // whether or not collecting its formulas throws.
                            Range uRange = targetWorkSheet.UsedRange;

                            try
                            {
                                List<string> formulaStrings; List<Range> formulaRanges;

                                GetTarFormulaStringsAndCells(ref xlApp, ref uRange, out formulaStrings, out formulaRanges);

                                tarFormulaStrings.AddRange(formulaStrings);
                                formulaCells.AddRange(formulaRanges);
                            }
                            finally
                            {
                                Xl_DotNetTools.ReleaseOfficeObject(uRange);
                            }
                        }
                    }
                    finally
                    {
                        // The cells collected from these sheets are held separately in
                        // formulaCells, so the sheet array can go once the scan is done.
                        Xl_DotNetTools.ReleaseOfficeObject(targetWorkSheets);
                    }

                    // Number of cells that contain at least one target call; it is the denominator
                    // shown on the status bar and in the final message.
                    int tarFCsCnt = tarFormulaStrings.Count;

                    // exchedCellCnt counts the cells actually rewritten and logged; the other four
                    // counters only drive the status bar animation.
                    int exchedCellCnt = 0;
                    int nextCellCounter = 0;
                    int sCounter = 0;
                    int totalCounter = 10;
                    int counter = 10;

                    try
                    {
                        for (int i = 0; i < tarFCsCnt; i++)
                        {
                            try
                            {
                                string sFormulaTe = tarFormulaStrings[i];

                                bool isArrayFormula; //配列数式かどうか

                                // ISERR is true for any error value except #N/A, so cells now
                                // showing such an error are released unchanged and fall into the
                                // not-converted count of the final message.
                                if (!xlApp.WorksheetFunction.IsErr(formulaCells[i]))         //Err値判定
                                {
                                    // Returns the formula with every accepted call replaced and
                                    // sets isArrayFormula from the cell's HasArray combined with
                                    // what the accepting converters report.
                                    sFormulaTe = ExchangeFunctions(sFormulaTe, formulaCells[i], out isArrayFormula);

                                    // Identical text means every converter refused, so the cell is
                                    // neither written nor logged.
                                    if (sFormulaTe != tarFormulaStrings[i])
                                    {
                                        // Read before writing, because setting the new formula
                                        // replaces the cell's array state that undo has to
                                        // restore.
                                        bool undoFormulaArray = formulaCells[i].HasArray;
                                        try
                                        {
                                            // If Excel rejects the new formula with a
                                            // COMException, the cell is released and skipped, so
                                            // it is neither counted nor logged.
                                            SetFormulaToCell(ref xlApp, formulaCells[i], sFormulaTe);
                                        }
                                        catch (COMException) { Xl_DotNetTools.ReleaseOfficeObject(formulaCells[i]); continue; }

                                        exchedCellCnt++;

                                        // Grows the log by one so its length stays equal to
                                        // exchedCellCnt and the new entry is the last one.
                                        Array.Resize(ref UndoRedo, exchedCellCnt);

                                        // The Range is stored rather than released because undo
                                        // and redo write back to it; UndoRedoDispose releases it
                                        // later.
                                        UndoRedo[exchedCellCnt - 1].Range = formulaCells[i];

                                        UndoRedo[exchedCellCnt - 1].UndoStr = tarFormulaStrings[i];
                                        UndoRedo[exchedCellCnt - 1].UndoFormulaArray = undoFormulaArray;

                                        UndoRedo[exchedCellCnt - 1].RedoStr = sFormulaTe;
                                        UndoRedo[exchedCellCnt - 1].RedoFormulaArray = isArrayFormula;

                                        has_array |= isArrayFormula;
                                    }
                                    else
                                    {
                                        Xl_DotNetTools.ReleaseOfficeObject(formulaCells[i]);
                                    }
                                }
                                else
                                {
                                    Xl_DotNetTools.ReleaseOfficeObject(formulaCells[i]);
                                }

                                // With counter and totalCounter both 10, sCounter is (processed
                                // cells minus one) divided by 10. It reaches 11 at the 111th cell,
                                // and on the next cell nextCellCounter is reset to 0, so the
                                // animation restarts with no pages.
                                if (sCounter > totalCounter)
                                {
                                    nextCellCounter = 0;
                                }
                                sCounter = nextCellCounter++ / counter;

                                string sCounterStr = "";
                                // One page symbol per step of sCounter, followed by a pen symbol.
                                // The 25th processed cell gives sCounter 24/10 = 2, so two pages
                                // and the pen are shown.
                                for (int num = 0; num < sCounter; num++)
                                {
                                    sCounterStr += "📃";
                                }
                                sCounterStr += "🖋";

                                // The count compares rewritten cells with candidates, for example
                                // "3 / 40....", not the number of cells processed so far.
                                xlApp.StatusBar = exchedCellCnt.ToString() + " / " + tarFCsCnt.ToString() + "....\t" + sCounterStr;
                            }
                            catch
                            {
                                // Any other exception for this cell releases its reference and
                                // moves on to the next cell, so one failing cell does not stop the
                                // run.
                                Xl_DotNetTools.ReleaseOfficeObject(formulaCells[i]);
                            }
                        }
                    }
                    finally
                    {
                        // Assigning false hands the status bar back to Excel's own messages, and
                        // the finally does this even if the loop throws.
                        xlApp.StatusBar = false;
                    }

                    // Reached only when the dialog chose a sheet range; reports how many candidate
                    // cells were rewritten.
                    MsgResultString(exchedCellCnt, tarFCsCnt);
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the run is shown in a dialog whose cancel button is
                // hidden and is turned into -1; the finally below still calls Restore.
                CommonForm f = new CommonForm();
                f.Text = LOOKMR_Contents.xl_DotNetTools.UnknownErrMessage("title");
                f.Label.Text = LOOKMR_Contents.xl_DotNetTools.UnknownErrMessage() + "\r\n" + e.Message;
                f.Cancel_Btn.Visible = false;
                f.ShowDialog();
                f.Dispose();
                return -1;
            }
            finally { pxlApp.Restore(); }

            // has_array is set only by cells that were written and logged.
            if (has_array) { return 1; } else return 0;
        }
        #endregion


        #region "数式セルの配列取得"
        /// <summary>
        /// Collects, in row-major order, every cell of dataRange whose formula contains at least
        /// one call to a name in ufNames, together with that formula text. The formulas of the
        /// whole range are read in one call through GetFormulasOfRange. Each cell is then fetched
        /// to check HasFormula, kept when it matches and released otherwise, so the caller owns
        /// every Range returned.
        /// </summary>
        internal void GetTarFormulaStringsAndCells(ref Application xlApp, ref Range dataRange,
            out List<string> formulas, out List<Range> formulaCells)
        {
            // The array is indexed from 1 in both dimensions to match the row and col loops below;
            // for a single-cell range GetFormulasOfRange places the formula at [1,1].
            dynamic[,] fsRng = GetFormulasOfRange(ref dataRange, ref xlApp);

            int rCnt = dataRange.Rows.Count;
            int cCnt = dataRange.Columns.Count;

            formulas = new List<string>();
            formulaCells = new List<Range>();

            for (int row = 1; row <= rCnt; row++)
            {
                for (int col = 1; col <= cCnt; col++)
                {
                    // Indexes are relative to the range's top-left cell, so [1,1] is its first
                    // cell whatever its sheet address.
                    Range cell = dataRange[row, col]; //数式のあるセルを取得
                    try
                    {
                        string sFormula = fsRng[row, col];         //数式取得（存在しない場合は""が返る）

                        bool contains = false;  //対象関数を含んでいるかどうか確認
                        // Cells holding constants are skipped, even if their text looks like a
                        // call.
                        if (cell.HasFormula)
                        {
                            foreach (string uFuncT in ufNames)
                            {
                                string[] tarFormulas; int[] strIdxs, endIdxs;
                                // GetTarFormulas signals no match by returning a single empty
                                // string in tarFormulas[0].
                                GetTarFormulas(out tarFormulas, out strIdxs, out endIdxs, uFuncT, ref sFormula);

                                if (tarFormulas[0] != "")
                                {
                                    formulaCells.Add(cell); formulas.Add(sFormula);
                                    contains = true;
                                    // One match is enough; breaking out keeps the cell from being
                                    // added once per matching name.
                                    break;
                                }
                            }
                        }
                        // Cells not kept are released here. Kept cells are released later, either
                        // by EXCH_MRFORMULAS or, once logged, by UndoRedoDispose.
                        if (!contains) Xl_DotNetTools.ReleaseOfficeObject(cell);
                    }
                    catch { Xl_DotNetTools.ReleaseOfficeObject(cell); }
                }
            }
        }
        #endregion


        #region "数式をセルに入力（バージョンによって関数を変える）"
        /// <summary>
        /// Writes a formula to one cell. On version 16 or later it first sets Formula2 through late
        /// binding; if that call throws, for example because the property is not available, it
        /// falls back to Formula. Earlier versions use Formula directly.
        /// </summary>
        internal void SetFormulaToCell(ref Application xlApp, Range formulaCell, in string formulaString)
        {
            // Parsing with the invariant culture makes a version string such as "16.0" read as 16,
            // even where the current culture uses a comma as its decimal separator.
            if (double.Parse(xlApp.Version, System.Globalization.CultureInfo.InvariantCulture) >= 16)
            {
                try
                {
                    ((dynamic)formulaCell).Formula2 = formulaString;
                }
                catch
                {
                    formulaCell.Formula = formulaString;
                }
            }
            else
            {
                formulaCell.Formula = formulaString;
            }
        }
        #endregion


        #region "範囲内の数式をすべて配列で返す"
        /// <summary>
        /// Returns the formulas of dataRange as a two-dimensional object array indexed from 1. The
        /// notation, A1 or R1C1, follows the application's ReferenceStyle. On version 16 or later,
        /// Formula2 or Formula2R1C1 is tried first and Formula or FormulaR1C1 is used if it throws.
        /// A single-cell range yields a scalar rather than an array, so that case is wrapped by
        /// hand.
        /// </summary>
        internal dynamic GetFormulasOfRange(ref Range dataRange, ref Application xlApp)
        {
            int rCnt = dataRange.Rows.Count;
            int cCnt = dataRange.Columns.Count;

            // Same invariant-culture parse as in SetFormulaToCell, so "16.0" gives 16 in every
            // locale.
            double xlVer = double.Parse(xlApp.Version, System.Globalization.CultureInfo.InvariantCulture);

            // The reference style decides which notation is read, so the returned text follows the
            // user's current A1 or R1C1 setting.
            XlReferenceStyle rStyle = xlApp.ReferenceStyle; //参照方法を記録

            object[,] tFsRng;

            if (xlVer >= 16)
            {
                if (rCnt == 1 && cCnt == 1)   //範囲セルが単一セルだとなぜか文字列になるのでその場合のみ配列化
                {
                    // A 2 by 2 array has valid indexes 0 and 1. Only [1,1] is filled, so callers
                    // use the same 1-based [row, col] indexing as for a multi-cell result.
                    tFsRng = new object[2, 2];

                    if (rStyle == XlReferenceStyle.xlA1)
                    {
                        try { tFsRng[1, 1] = ((dynamic)dataRange).Formula2; }
                        catch { tFsRng[1, 1] = dataRange.Formula; }
                    }
                    else
                    {
                        try { tFsRng[1, 1] = ((dynamic)dataRange).Formula2R1C1; }
                        catch { tFsRng[1, 1] = dataRange.FormulaR1C1; }
                    }
                }
                else
                {
                    if (rStyle == XlReferenceStyle.xlA1)
                    {
                        // For a multi-cell range the property yields the 1-based array that is
                        // cast to object[,] here.
                        try { tFsRng = ((dynamic)dataRange).Formula2; }
                        catch { tFsRng = dataRange.Formula; }
                    }
                    else
                    {
                        try { tFsRng = ((dynamic)dataRange).Formula2R1C1; }
                        catch { tFsRng = dataRange.FormulaR1C1; }
                    }
                }
            }
            else
            {
                // Same single-cell wrapping as above, for versions before 16, which offer only
                // Formula and FormulaR1C1.
                if (rCnt == 1 && cCnt == 1)   //範囲セルが単一セルだとなぜか文字列になるのでその場合のみ配列化
                {
                    tFsRng = new object[2, 2];
                    if (rStyle == XlReferenceStyle.xlA1) { tFsRng[1, 1] = dataRange.Formula; } else { tFsRng[1, 1] = dataRange.FormulaR1C1; }
                }
                else
                {
                    if (rStyle == XlReferenceStyle.xlA1) { tFsRng = dataRange.Formula; } else { tFsRng = dataRange.FormulaR1C1; }
                }
            }

            return tFsRng;
        }
        #endregion


        #region "変換結果メッセージ"
        /// <summary>
        /// Shows the result dialog, in Japanese when LanguageID_UI is 1041 and in English
        /// otherwise. exchedCells is the number rewritten and exchCells the number of candidates.
        /// With 10 of 10 rewritten the English text reads "Transformed : 10"; with 7 of 10 it reads
        /// "Transformed : 7 / 10" and adds that the rest 3 cells were not transformed. Zero
        /// candidates gives the no-formula message.
        /// </summary>
        internal void MsgResultString(int exchedCells, int exchCells)
        {
            string msg;
            string title;

            if (LOOKMR_Contents.LanguageID_UI == 1041)
            {
                title = "変換完了";

                if (exchCells == 0)
                {
                    msg = $"変換する式がありませんでした。";
                }
                else
                {
                    msg = "変換が完了しました。\r\n\r\n" + "変換数 : " +
                        (exchCells == exchedCells ? exchCells.ToString() :
                        exchedCells.ToString() + " / " + exchCells.ToString() + "\r\n\r\n" + "（残り " + (exchCells - exchedCells).ToString() + " 個のセルにはエラーがあるため変換出来ませんでした。）");
                }
            }
            else
            {
                title = "Transformed";

                if (exchCells == 0)
                {
                    msg = $"There were no formula to transform.";
                }
                else
                {
                    // The singular "cell was" is used only when exactly one cell is left, for
                    // example 9 rewritten out of 10.
                    msg = "Transformation complete.\r\n\r\n" + "Transformed : " +
                        (exchCells == exchedCells ? exchCells.ToString() :
                        exchedCells.ToString() + " / " + exchCells.ToString() + "\r\n\r\n" + "(The rest " + (exchCells - exchedCells).ToString() + (exchCells - exchedCells > 1 ? " cells were" : " cell was") + " not transformed due to errors.)");
                }
            }

            // Modal dialog with the cancel button hidden, disposed once it closes.
            CommonForm f = new CommonForm();
            f.Text = title;

            f.Label.Text = msg;
            f.Cancel_Btn.Visible = false;
            f.ShowDialog();
            f.Dispose();
        }
        #endregion


        #region "旧２D形式変換　UNDO処理"
        /// <summary>
        /// Writes every logged original formula back to its cell in log order. It uses FormulaArray
        /// when the cell held an array formula before conversion and Formula otherwise. UndoRedo
        /// must be non-null, which holds only after a conversion has rewritten at least one cell
        /// and before UndoRedoDispose.
        /// </summary>
        internal void MR2UP_TRANSFORM_UNDO()
        {
            for (int i = 0; i < UndoRedo.GetLength(0); i++)
            {
                if (UndoRedo[i].UndoFormulaArray) { UndoRedo[i].Range.FormulaArray = UndoRedo[i].UndoStr; }
                else { UndoRedo[i].Range.Formula = UndoRedo[i].UndoStr; }
            }
        }
        #endregion


        #region "旧２D形式変換　REDO処理"
        /// <summary>
        /// Writes every logged converted formula back, through FormulaArray when the converters or
        /// the cell's original array state marked it as an array formula. It has the same non-null
        /// requirement on UndoRedo as the undo method.
        /// </summary>
        internal void MR2UP_TRANSFORM_REDO()
        {
            for (int i = 0; i < UndoRedo.GetLength(0); i++)
            {
                if (UndoRedo[i].RedoFormulaArray) { UndoRedo[i].Range.FormulaArray = UndoRedo[i].RedoStr; }
                else { UndoRedo[i].Range.Formula = UndoRedo[i].RedoStr; }
            }
        }
        #endregion


        #region "各関数ごとに置き換え"
        /// <summary>
        /// Replaces every call to each name in ufNames, taking the names in list order. For one
        /// name, GetTarFormulas returns the outermost calls. Each call goes to its converter in
        /// excFunc, and accepted results are spliced into the text. A call nested inside another is
        /// skipped while its outer call is present and becomes outermost only after the outer one
        /// is replaced, so the search repeats until a pass changes nothing. Refused calls stay as
        /// written.
        /// </summary>
        internal string ExchangeFunctions(string sFormulaT, Range formulaCell, out bool isArrayFormula)
        {
            // The cell's own array state is the starting value; each accepted converter can only
            // turn it on, never off.
            isArrayFormula = formulaCell.HasArray;

            foreach (string uFunc in ufNames)
            {
                bool replaced;
                // A pass ends the loop once it replaces nothing. A refused call is found again on
                // each pass but never sets replaced, so the loop still stops.
                do
                {
                    replaced = false;

                    string[] tarFormulas; int[] strIdxs, endIdxs;
                    GetTarFormulas(out tarFormulas, out strIdxs, out endIdxs, uFunc, ref sFormulaT);

                    if (tarFormulas[0] != "")
                    {
                        // Replacing from the last match back to the first keeps the earlier
                        // indexes valid. With spans [1,19] and [21,40], rewriting [21,40] first
                        // leaves the text before index 21 untouched.
                        for (int j = tarFormulas.GetLength(0) - 1; j >= 0; j--)
                        {
                            string afterText;
                            bool tempIsArrayFormula;

                            afterText = excFunc[uFunc](tarFormulas[j], formulaCell, out tempIsArrayFormula);
                            // An empty result means the converter refused this call, so the text
                            // and flags stay as they are.
                            if (afterText != "")
                            {
                                isArrayFormula = isArrayFormula || tempIsArrayFormula;

                                // Spans are inclusive, so their length is end minus start plus
                                // one; for [1,19] this removes 19 characters.
                                sFormulaT = sFormulaT.Remove(strIdxs[j], endIdxs[j] - strIdxs[j] + 1);
                                sFormulaT = sFormulaT.Insert(strIdxs[j], afterText);

                                replaced = true;
                            }
                        }
                    }
                } while (replaced);
            }
            return sFormulaT;
        }
        #endregion


        #region "変換対象関数の文字列を取得"
        /// <summary>
        /// Finds the outermost, non-overlapping calls to uFuncT in sFormulaT and returns their text
        /// with inclusive start and end indexes in ascending order. A match must be the name
        /// followed by "(" and preceded by one of the listed operators or delimiters, optionally
        /// with an "@" in front, which then belongs to the span. It must lie outside string
        /// literals, and the formula must start with "=" or hold a quote before it. With no match
        /// the outputs are one empty string and zero indexes.
        /// </summary>
        internal void GetTarFormulas(out string[] TarFormulas, out int[] strIdxs, out int[] endIdxs, string uFuncT, ref string sFormulaT)
        {
            // i is first the search start and then the scan position, j the parenthesis depth, k
            // the number of quotes seen and cnt the number of matches. endIndex keeps the end of
            // the last match, so occurrences starting inside it are not scanned.
            int i = 0, j = 0, k = 0, cnt = 0;
            int wq = 0; int endIndex = 0;

            // Result returned when nothing matches; callers test TarFormulas[0] against the empty
            // string.
            TarFormulas = new string[] { "" };
            strIdxs = new int[1];
            endIdxs = new int[1];

            while (sFormulaT.IndexOf(uFuncT + "(", i) > -1)
            {
                wq = sFormulaT.IndexOf(uFuncT + "(", i);        //ドブ浚いが開始する位置

                // For a call written with the implicit-intersection "@", the span starts at the
                // "@" and the search text becomes "@" plus the name. The length skipped below then
                // still lands on the "(", and later searches in this call look for the prefixed
                // form.
                if (sFormulaT.Substring(wq - 1, 1) == "@")
                {
                    wq -= 1;
                    uFuncT = "@" + uFuncT;
                }

                string sFormulaT_Sub;

                // The character before the match must end a previous token, so a longer name that
                // merely ends in the target, such as XVLOOKMR, is not taken.
                switch (sFormulaT.Substring(wq - 1, 1))     //すぐ前の記号が
                {
                    case " ": case "(": case "=": case ">": case ",": case "&": case ":":
                    case "+": case "-": case "*": case "/": case "^":
                    case "<":
                        break;
                    // For any other preceding character, the search start moves on by one
                    // position, so the same occurrence is found again until the start passes it.
                    default: i += 1; continue;
                }

                // Counts the quotes before the match, and an odd count means the match sits inside
                // a string literal. In ="a VLOOKMR(" one quote precedes the name, so that
                // occurrence is skipped.
                i = 0; k = 0;
                for (; i < wq; i++)
                {
                    sFormulaT_Sub = sFormulaT.Substring(i, 1);
                    if (sFormulaT_Sub == "\"")
                    {
                        k += 1;
                    }
                }

                // Moves past the match's first character, so a skipped occurrence is not found
                // again at the same position.
                i += 1;     //"("を読み飛ばす

                // On skipping, the outer search resumes just after the start of this occurrence.
                if (!(sFormulaT.Substring(0, 1) == "=" || k > 0) || (k % 2) != 0)    //　前から検索して 対象関数の前に=か"があること かつ ""が2で割り切れないことを条件 
                {
                    continue;
                }

                // Puts i on the opening parenthesis. For "=VLOOKMR(" the match starts at 1, i
                // becomes 2 and then 2 + 7 - 1 = 8, the index of "(".
                i += uFuncT.Length - 1;     //　読み飛ばす

                // The scan runs only while endIndex lies before the match start, so an occurrence
                // inside the previous match's span is left for a later pass of ExchangeFunctions.
                // If the parentheses never close, the scan simply stops at the end of the text and
                // records nothing.
                while (i < sFormulaT.Length && endIndex < wq)
                {
                    //変換対象関数の抽出
                    sFormulaT_Sub = sFormulaT.Substring(i, 1);
                    // Quote parity tracks whether the scan is inside a string literal, and
                    // parentheses inside literals are not counted.
                    if (sFormulaT_Sub == "\"")
                    {
                        k += 1;
                    }
                    else if ((k % 2) == 0)
                    {
                        if (sFormulaT_Sub == "(")     //　対象関数になったら
                        {
                            j += 1;
                        }
                        else if (sFormulaT_Sub == ")")   //変換関数を終了するときは
                        {
                            j -= 1;
                        }
                    }

                    // Depth back at 0 means the parenthesis that closes the call has been reached;
                    // because i started on "(", depth is at least 1 before this can happen.
                    if (j == 0)                        //　変換対象関数が見つかったら
                    {
                        endIndex = i;

                        // All three arrays grow by one per match, so cnt matches give arrays of
                        // length cnt.
                        Array.Resize(ref strIdxs, cnt + 1); Array.Resize(ref endIdxs, cnt + 1); Array.Resize(ref TarFormulas, cnt + 1);

                        strIdxs[cnt] = wq;
                        endIdxs[cnt] = endIndex;
                        TarFormulas[cnt] = sFormulaT.Substring(wq, endIndex - wq + 1);

                        cnt += 1;
                    }

                    // After a match, i is one past the closing parenthesis, and the outer search
                    // resumes there.
                    i += 1;
                }
            }

            return;
        }
        #endregion


        #region "各関数ごとの処理"

        #region "(関数なし)"
        /// <summary>
        /// Rewrites a VLOOKMR call, whose strA parts are used as a lookup value, one or more tables
        /// and a final column number. The value must evaluate to a single value on the cell's sheet
        /// and each table to multiple values. Otherwise, or when the column number evaluates to 0
        /// or fails to parse, the call is refused with an empty string. A positive number gives
        /// exact-match VLOOKUP, and a negative one counts from the right edge. Several tables are
        /// chained with IFNA, so the first table that finds the value supplies the result.
        /// </summary>
        internal string EXC_VLOOKMR(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            int strA_Length = strA.GetLength(0);

            // At least the value, one table and the column number are needed.
            if (strA_Length < 3) return "";

            string scanAddr;

            // Evaluate resolves argument text against the sheet holding the cell, and the sheet
            // reference is released in the finally.
            Worksheet sheet = singleCell.Worksheet;
            try
            {
                //①検索値が単一セルであること
                scanAddr = strA[0];
                {
                    var obj = sheet.Evaluate(strA[0]);

                    try
                    {
                        if (!Xl_DotNetTools.IsSingleValue(ref obj)) return "";
                    }
                    finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                }

                //②検索表が順序対（インデックスと値のペア）であること
                for (int i = 1; i < strA_Length - 1; i++)
                {
                    var obj = sheet.Evaluate(strA[i]);

                    try
                    {
                        if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                    }
                    finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                }
            }
            finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }

            //③表の右端から何列目か（0は範囲外）
            string answSrcMr; //戻り値格納           
            try
            {
                //0だと変換しない
                string answScanCol = strA[strA_Length - 1];
                // The number is evaluated only to choose the branch and to refuse 0. The
                // argument's own text goes into the new formula, so a cell reference stays a
                // reference.
                int iAnswScanCol; int.TryParse(Xl_DotNetTools.EvaluateWithCell(answScanCol, ref singleCell), out iAnswScanCol);

                // A failed parse also leaves 0, so a non-numeric column argument refuses the
                // conversion.
                if (iAnswScanCol == 0) return "";

                answSrcMr = "";

                //関数の書き換え
                if (iAnswScanCol < 0)  //末尾検索
                {
                    // Negative case: the key is matched in the rightmost column, and the result is
                    // taken from column COLUMNS+1+n. For a 4-column table, -1 returns column 4,
                    // the key column itself, and -2 returns column 3.
                    for (int i = 1; i < strA_Length - 1; i++)
                    {
                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + scanAddr +
                                ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),COLUMNS(" + strA[i] + ")+1+" + answScanCol + "),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + scanAddr +
                                ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),COLUMNS(" + strA[i] + ")+1+" + answScanCol + ")";
                        }
                    }
                }
                else
                {
                    // Positive case: one exact-match VLOOKUP per table. With tables T1 and T2 and
                    // column 2, the result is IFNA(VLOOKUP(A1,T1,2,0),VLOOKUP(A1,T2,2,0)).
                    for (int i = 1; i < strA_Length - 1; i++)
                    {
                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(VLOOKUP(" + scanAddr + "," + strA[i] + "," + answScanCol + ",0),";
                        }
                        else
                        {
                            answSrcMr += "VLOOKUP(" + scanAddr + "," + strA[i] + "," + answScanCol + ",0)";
                        }
                    }
                }

                // One closing parenthesis per IFNA opened, that is one fewer than the number of
                // tables.
                for (int i = 1; i < strA_Length - 2; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch (Exception) { return ""; }
        }


        /// <summary>
        /// Row counterpart of EXC_VLOOKMR, with the same argument layout and refusal rules. A
        /// positive row number gives exact-match HLOOKUP per table. A negative one matches the key
        /// in the bottom row and returns row ROWS+1+n, so -1 is the bottom row and -2 the row above
        /// it.
        /// </summary>
        internal string EXC_HLOOKMR(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            int strA_Length = strA.GetLength(0);

            if (strA_Length < 3) return "";

            string scanAddr;

            Worksheet sheet = singleCell.Worksheet;
            try
            {
                //①検索値が単一セルであること
                scanAddr = strA[0];
                {
                    var obj = sheet.Evaluate(strA[0]);

                    try
                    {
                        if (!Xl_DotNetTools.IsSingleValue(ref obj)) return "";
                    }
                    finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                }

                //②検索表が順序対（インデックスと値のペア）であること
                for (int i = 1; i < strA_Length - 1; i++)
                {
                    var obj = sheet.Evaluate(strA[i]);

                    try
                    {
                        if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                    }
                    finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                }
            }
            finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }


            //③表の左端から何列目か（0は範囲外）
            string answSrcMr;  //戻り値格納
            try
            {
                //0だと変換しない
                string answScanRow = strA[strA_Length - 1];
                // As in EXC_VLOOKMR, the evaluated number only chooses the branch, and the
                // argument text goes into the formula.
                int iAnswScanRow; int.TryParse(Xl_DotNetTools.EvaluateWithCell(answScanRow, ref singleCell), out iAnswScanRow);

                if (iAnswScanRow == 0) return "";
                answSrcMr = "";

                //関数の書き換え
                if (iAnswScanRow < 0)  //末尾検索
                {
                    // OFFSET(table,ROWS-1,0,1,) is the bottom row, where the key is matched across
                    // the columns.
                    for (int i = 1; i < strA_Length - 1; i++)
                    {
                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(INDEX(" + strA[i] + ",ROWS(" + strA[i] + ")+1+" + answScanRow +
                                ",MATCH(" + scanAddr + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0)),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + ",ROWS(" + strA[i] + ")+1+" + answScanRow +
                                ",MATCH(" + scanAddr + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0))";
                        }
                    }
                }
                else
                {
                    // Positive case: one exact-match HLOOKUP per table, each except the last
                    // wrapped in IFNA.
                    for (int i = 1; i < strA_Length - 1; i++)
                    {
                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(HLOOKUP(" + scanAddr + "," + strA[i] + "," + answScanRow + ",0),";
                        }
                        else
                        {
                            answSrcMr += "HLOOKUP(" + scanAddr + "," + strA[i] + "," + answScanRow + ",0)";
                        }
                    }
                }

                // One closing parenthesis per IFNA, one fewer than the number of tables.
                for (int i = 1; i < strA_Length - 2; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch (Exception) { return ""; }
        }
        #endregion


        #region "条件検索列で縦スキャン 数式形式"
        /// <summary>
        /// Rewrites a VLOOKMRIF call: pairs of a condition value and a column number, then one or
        /// more tables, then the answer column. The last condition's value is matched in its
        /// column, wrapped in IF tests of the earlier conditions on their columns, so only rows
        /// meeting every earlier condition can match. All column numbers must be nonzero and share
        /// one sign: positive counts from the left, negative from the right.
        /// </summary>
        internal string EXC_VLOOKMRIF(string bFs, Range singleCell, out bool formulaType)
        {
            // Set for every call this converter sees, so an accepted call marks the cell as an
            // array formula in the log and makes EXCH_MRFORMULAS return 1.
            formulaType = true;

            string[] strA;
            int strA_Length;
            string scanCond;

            string answSrcMr = "";


            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            // At least one condition pair, one table and the answer column.
            if (strA_Length < 4) return "";

            Worksheet sheet = singleCell.Worksheet;

            //①表の右端から何列目か
            int iAnswScanCol = 0;
            // strtInV counts tables. flg holds the common sign, +1 or -1, of the column numbers
            // seen so far, and is 0 before the first one.
            int strtInV = 0;
            int flg = 0;
            int b;

            try
            {
                // Walks the arguments in steps of two. A single value starts a condition pair, and
                // the first multi-valued argument starts the table list, which runs to the
                // next-to-last argument. An argument that is neither is passed over without being
                // counted.
                for (int i = 0; i < strA_Length; i += 2)
                {
                    {
                        var obj = sheet.Evaluate(strA[i]);

                        try
                        {
                            if (Xl_DotNetTools.IsSingleValue(ref obj))
                            {
                                iAnswScanCol += 1;

                                //引数の行き違い
                                int.TryParse(Xl_DotNetTools.EvaluateWithCell(strA[i + 1], ref singleCell), out b);
                                // Zero, or a sign opposite to earlier numbers, refuses the call;
                                // b*flg is negative only when both are nonzero with opposite
                                // signs.
                                if (b == 0 || b * flg < 0) return "";

                                // Sign of b: 3 gives 1 and -2 gives -1.
                                flg = b / Math.Abs(b);

                                continue;
                            }
                            else if (Xl_DotNetTools.IsMultiValue(ref obj))
                            {
                                // Counts the first table and steps to the next argument. The inner
                                // loop then counts the remaining tables up to the next-to-last
                                // argument, which is left for the answer column.
                                strtInV += 1; i += 1;

                                //次に配置されている検索で初当たりになった行を数値で格納
                                for (; i < strA_Length - 1; i++)
                                {
                                    var table = sheet.Evaluate(strA[i]);
                                    try
                                    {
                                        // Tables after the first must evaluate to a Range.
                                        if (!(table is Range)) return "";
                                    }
                                    finally { Xl_DotNetTools.ReleaseOfficeObject(table); }

                                    strtInV += 1;
                                }

                                //引数の行き違い
                                int.TryParse(Xl_DotNetTools.EvaluateWithCell(strA[i], ref singleCell), out b);
                                // The answer column left at strA[i] must obey the same nonzero,
                                // same-sign rule.
                                if (b == 0 || b * flg < 0) return "";

                                break;
                            }
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                    }
                }
            }
            finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }

            //関数の書き換え
            try
            {

                // Condition pairs use indexes 0 to 2*count-1, so tables start at 2*count and run
                // for strtInV entries. For VLOOKMRIF(A1,1,B1,2,T,3): count is 2, the one table is
                // at index 4, and the result is
                // INDEX(T,MATCH(B1,IF(OFFSET(T,0,1-1,,1)=A1,OFFSET(T,0,2-1,,1)),0),3). With tables
                // but no condition pair, index 2*0-1 is out of range, and the catch below returns
                // an empty string.
                int greaterStart = 2 * iAnswScanCol;
                int greaterSeries = greaterStart + strtInV;

                // Negative sign: each number's text is appended right after COLUMNS(table). So -1
                // gives COLUMNS(T)-1, the offset of the last column, and an answer of -1 gives
                // COLUMNS(T)-1+1, the last column.
                if (flg < 0)
                {
                    for (int i = greaterStart; i < greaterSeries; i++)
                    {
                        scanCond = "";
                        // Each earlier condition becomes a nested IF, and a row that fails it
                        // yields FALSE in place of its column value.
                        for (int ii = 0; ii < (iAnswScanCol - 1) * 2; ii += 2)
                        {
                            scanCond += "IF(OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")" + strA[ii + 1] + ",,1)=" + strA[ii] + ",";
                        }
                        // The last condition's column is what MATCH searches, for the last
                        // condition's value at strA[2*count-2].
                        scanCond += "OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")" + strA[iAnswScanCol * 2 - 1] + ",,1)";

                        for (int ii = 0; ii < iAnswScanCol - 1; ii++)
                        {
                            scanCond += ")";
                        }

                        // Every table except the last is wrapped in IFNA, so the next table is
                        // tried when MATCH finds nothing.
                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + strA[iAnswScanCol * 2 - 2] +
                                "," + scanCond + ",0),COLUMNS(" + strA[i] + ")" + strA[strA_Length - 1] + "+1),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + strA[iAnswScanCol * 2 - 2] +
                                "," + scanCond + ",0),COLUMNS(" + strA[i] + ")" + strA[strA_Length - 1] + "+1)";
                        }
                    }
                }
                else
                {
                    // Positive sign: OFFSET(table,0,n-1,,1) is column n from the left, and the
                    // answer column text is used unchanged as INDEX's column argument.
                    for (int i = greaterStart; i < greaterSeries; i++)
                    {
                        scanCond = "";
                        for (int ii = 0; ii < (iAnswScanCol - 1) * 2; ii += 2)
                        {
                            scanCond += "IF(OFFSET(" + strA[i] + ",0," + strA[ii + 1] + "-1,,1)=" + strA[ii] + ",";
                        }
                        scanCond += "OFFSET(" + strA[i] + ",0," + strA[iAnswScanCol * 2 - 1] + "-1,,1)";

                        for (int ii = 0; ii < iAnswScanCol - 1; ii++)
                        {
                            scanCond += ")";
                        }

                        if (i < strA_Length - 2)
                        {
                            answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + strA[iAnswScanCol * 2 - 2] + "," +
                                scanCond + ",0)," + strA[strA_Length - 1] + "),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + strA[iAnswScanCol * 2 - 2] + "," +
                                scanCond + ",0)," + strA[strA_Length - 1] + ")";
                        }
                    }
                }

                //括弧を付ける
                for (int i = 0; i < strtInV - 1; i++)
                {
                    // One closing parenthesis per IFNA, one fewer than the number of tables.
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch (Exception) { return ""; }
        }
        #endregion


        #region "条件検索行で横スキャン 行指定形式"
        /// <summary>
        /// Row counterpart of EXC_VLOOKMRIF, with the same argument layout, sign rule and refusal
        /// cases. Conditions test rows of each table, the last condition's value is matched along
        /// its row, and the answer row is read at the matched column. A positive number counts rows
        /// from the top and a negative one from the bottom.
        /// </summary>
        internal string EXC_HLOOKMRIF(string bFs, Range singleCell, out bool formulaType)
        {
            // Set for every call here as well, so an accepted call is logged as an array formula.
            formulaType = true;

            string[] strA;
            int strA_Length;
            string scanCond;

            string answSrcMr = "";

            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            if (strA_Length < 4) return "";

            Worksheet sheet = singleCell.Worksheet;

            //①表の左端から何列目か
            int iAnswScanRow = 0;
            int strtInV = 0;
            int flg = 0;
            int b;

            try
            {
                // Argument walk identical to EXC_VLOOKMRIF: condition pairs first, then the
                // tables, then the answer row, whose sign must agree with the others.
                for (int i = 0; i < strA_Length; i += 2)
                {
                    {
                        var obj = sheet.Evaluate(strA[i]);

                        try
                        {
                            if (Xl_DotNetTools.IsSingleValue(ref obj))
                            {
                                iAnswScanRow += 1;

                                //引数の行き違い
                                int.TryParse(Xl_DotNetTools.EvaluateWithCell(strA[i + 1], ref singleCell), out b);
                                if (b == 0 || b * flg < 0) return "";

                                flg = b / Math.Abs(b);

                                continue;
                            }
                            else if (Xl_DotNetTools.IsMultiValue(ref obj))
                            {
                                strtInV += 1; i += 1;

                                //次に配置されている検索で初当たりになった行を数値で格納
                                for (; i < strA_Length - 1; i++)
                                {
                                    var table = sheet.Evaluate(strA[i]);
                                    try
                                    {
                                        if (!(table is Range)) return "";
                                    }
                                    finally { Xl_DotNetTools.ReleaseOfficeObject(table); }

                                    strtInV += 1;
                                }

                                //引数の行き違い
                                int.TryParse(Xl_DotNetTools.EvaluateWithCell(strA[i], ref singleCell), out b);
                                if (b == 0 || b * flg < 0) return "";
                                break;
                            }
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                    }
                }
            }
            finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }

            //関数の書き換え
            try
            {
                // Same index layout as in EXC_VLOOKMRIF. For HLOOKMRIF(A1,1,B1,2,T,3) the result
                // is INDEX(T,3,MATCH(B1,IF(OFFSET(T,1-1,0,1,)=A1,OFFSET(T,2-1,0,1,)),0)).
                int greaterStart = 2 * iAnswScanRow;
                int greaterSeries = greaterStart + strtInV;

                // Negative sign: each number's text is appended after ROWS(table), so -1 gives
                // ROWS(T)-1, the bottom row's offset, and an answer of -1 reads row ROWS(T)-1+1.
                if (flg < 0)
                {
                    for (int i = greaterStart; i < greaterSeries; i++)
                    {
                        scanCond = "";
                        for (int ii = 0; ii < (iAnswScanRow - 1) * 2; ii += 2)
                        {
                            // OFFSET(T,ROWS(T)+n,0,1,) is a one-row slice counted from the bottom;
                            // rows failing an earlier condition yield FALSE.
                            scanCond += "IF(OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")" + strA[ii + 1] + ",0,1,)=" + strA[ii] + ",";
                        }
                        scanCond += "OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")" + strA[iAnswScanRow * 2 - 1] + ",0,1,)";

                        for (int ii = 0; ii < iAnswScanRow - 1; ii++)
                        {
                            scanCond += ")";
                        }

                        if (i < strA_Length - 2)
                        {
                            // Tables other than the last are wrapped in IFNA, so the next table is
                            // tried when MATCH finds nothing.
                            answSrcMr += "IFNA(INDEX(" + strA[i] + ",ROWS(" + strA[i] + ")" + strA[strA_Length - 1] +
                                "+1,MATCH(" + strA[iAnswScanRow * 2 - 2] + "," + scanCond + ",0)),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + ",ROWS(" + strA[i] + ")" + strA[strA_Length - 1] +
                                "+1,MATCH(" + strA[iAnswScanRow * 2 - 2] + "," + scanCond + ",0))";
                        }
                    }
                }
                else
                {
                    for (int i = greaterStart; i < greaterSeries; i++)
                    {
                        scanCond = "";
                        for (int ii = 0; ii < (iAnswScanRow - 1) * 2; ii += 2)
                        {
                            // Positive sign: OFFSET(T,n-1,0,1,) is row n from the top.
                            scanCond += "IF(OFFSET(" + strA[i] + "," + strA[ii + 1] + "-1,0,1,)=" + strA[ii] + ",";
                        }
                        scanCond += "OFFSET(" + strA[i] + "," + strA[iAnswScanRow * 2 - 1] + "-1,0,1,)";

                        for (int ii = 0; ii < iAnswScanRow - 1; ii++)
                        {
                            scanCond += ")";
                        }

                        if (i < strA_Length - 2)
                        {
                            // The answer row text is used unchanged as INDEX's row argument, and
                            // MATCH supplies the column.
                            answSrcMr += "IFNA(INDEX(" + strA[i] + "," + strA[strA_Length - 1] + ",MATCH(" + strA[iAnswScanRow * 2 - 2] +
                                "," + scanCond + ",0)),";
                        }
                        else
                        {
                            answSrcMr += "INDEX(" + strA[i] + "," + strA[strA_Length - 1] + ",MATCH(" + strA[iAnswScanRow * 2 - 2] +
                                "," + scanCond + ",0))";
                        }
                    }
                }

                //括弧を付ける
                for (int i = 0; i < strtInV - 1; i++)
                {
                    // One closing parenthesis per IFNA, one fewer than the number of tables.
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch (Exception) { return ""; }
        }
        #endregion


        #region "条件検索(左上から横スキャン 縦スキャン)"
        /// <summary>
        /// Rewrites a LOOKMRLT call as a two-way lookup. strA[0] is the key matched down the
        /// table's first column and strA[1] the key matched along its first row, and INDEX returns
        /// the cell where they meet. Both keys must evaluate to single values and every later
        /// argument to multiple values, or the call is refused. Tables are chained with IFNA in
        /// argument order.
        /// </summary>
        internal string EXC_LOOKMRLT(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA;
            int strA_Length;
            string scanAddrI;
            string scanAddrJ;
            string answSrcMr = ""; //J11, K12, L13

            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            // Both keys and at least one table are needed.
            if (strA_Length < 3) return "";

            //①スキャン形式が左上から 横スキャン 縦スキャン形式
            {
                Worksheet sheet = singleCell.Worksheet;
                try
                {
                    scanAddrI = strA[0];
                    
                    {
                        var objI = sheet.Evaluate(strA[0]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objI)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objI); }
                    }

                    scanAddrJ = strA[1];

                    {
                        var objJ = sheet.Evaluate(strA[1]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objJ)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objJ); }
                    }

                    // Every argument from index 2 on is a table and must evaluate to multiple
                    // values.
                    for (int i = 2; i < strA_Length; i++)
                    {
                        {
                            var obj = sheet.Evaluate(strA[i]);

                            try
                            {
                                if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                            }
                            finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                        }
                    }
                }
                finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }
            }




            //関数の書き換え
            try
            {

                for (int i = 2; i < strA_Length; i++)
                {
                    if (i < strA_Length - 1)
                    {
                        // OFFSET(T,0,0,,1) is the first column and OFFSET(T,0,0,1,) the first row.
                        // Both lie inside T, so the MATCH positions index T directly, header row
                        // and column included. For LOOKMRLT(A1,B1,T) the result is
                        // INDEX(T,MATCH(A1,OFFSET(T,0,0,,1),0),MATCH(B1,OFFSET(T,0,0,1,),0)).
                        answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,0,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",0,0,1,),0)),";
                    }
                    else
                    {
                        answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,0,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",0,0,1,),0))";
                    }
                }

                // One closing parenthesis per IFNA, one fewer than the number of tables.
                for (int i = 2; i < strA_Length - 1; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch
            {
                return "";
            }
        }
        #endregion


        #region "条件検索（左下から横スキャン 縦スキャン）"
        /// <summary>
        /// Same as EXC_LOOKMRLT, except that the column key is matched along the table's bottom row
        /// rather than its top row; the row key still uses the first column.
        /// </summary>
        internal string EXC_LOOKMRLB(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA;
            int strA_Length;
            string scanAddrI;
            string scanAddrJ;
            string answSrcMr = ""; //J11, K12, L13

            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            if (strA_Length < 3) return "";

            //①スキャン形式が左下から 横スキャン 縦スキャン形式
            {
                Worksheet sheet = singleCell.Worksheet;
                try
                {
                    scanAddrI = strA[0];
                    
                    {
                        var objI = sheet.Evaluate(strA[0]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objI)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objI); }
                    }

                    scanAddrJ = strA[1];

                    {
                        var objJ = sheet.Evaluate(strA[1]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objJ)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objJ); }
                    }

                    for (int i = 2; i < strA_Length; i++)
                    {
                        {
                            var obj = sheet.Evaluate(strA[i]);

                            try
                            {
                                if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                            }
                            finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                        }
                    }
                }
                finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }
            }




            //関数の書き換え
            try
            {
                for (int i = 2; i < strA_Length; i++)
                {
                    if (i < strA_Length - 1)
                    {
                        // OFFSET(T,ROWS(T)-1,0,1,) is the bottom row. Its MATCH position is still
                        // a column number within T, so INDEX reads the full table.
                        answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,0,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0)),";
                    }
                    else
                    {
                        answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,0,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0))";
                    }
                }

                for (int i = 2; i < strA_Length - 1; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch
            {
                return "";
            }
        }
        #endregion


        #region "条件検索（右上から横スキャン 縦スキャン）"
        /// <summary>
        /// Same as EXC_LOOKMRLT, except that the row key is matched down the table's last column;
        /// the column key still uses the top row.
        /// </summary>
        internal string EXC_LOOKMRRT(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA;
            int strA_Length;
            string scanAddrI;
            string scanAddrJ;
            string answSrcMr = ""; //J11, K12, L13

            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            if (strA_Length < 3) return "";

            //①スキャン形式が右上から 横スキャン 縦スキャン形式
            {
                Worksheet sheet = singleCell.Worksheet;
                try
                {
                    scanAddrI = strA[0];
                    
                    {
                        var objI = sheet.Evaluate(strA[0]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objI)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objI); }
                    }

                    scanAddrJ = strA[1];

                    {
                        var objJ = sheet.Evaluate(strA[1]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objJ)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objJ); }
                    }

                    for (int i = 2; i < strA_Length; i++)
                    {
                        {
                            var obj = sheet.Evaluate(strA[i]);

                            try
                            {
                                if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                            }
                            finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                        }
                    }
                }
                finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }
            }




            //関数の書き換え
            try
            {
                for (int i = 2; i < strA_Length; i++)
                {
                    if (i < strA_Length - 1)
                    {
                        // OFFSET(T,0,COLUMNS(T)-1,,1) is the last column. Its MATCH position is a
                        // row number within T, used directly by INDEX.
                        answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",0,0,1,),0)),";
                    }
                    else
                    {
                        answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",0,0,1,),0))";
                    }
                }

                for (int i = 2; i < strA_Length - 1; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch
            {
                return "";
            }
        }
        #endregion


        #region "条件検索（右下から横スキャン 縦スキャン）"
        /// <summary>
        /// Same as EXC_LOOKMRLT, except that the row key is matched down the last column and the
        /// column key along the bottom row.
        /// </summary>
        internal string EXC_LOOKMRRB(string bFs, Range singleCell, out bool formulaType)
        {
            formulaType = false;

            string[] strA;
            int strA_Length;
            string scanAddrI;
            string scanAddrJ;
            string answSrcMr = ""; //J11, K12, L13

            strA = Xl_DotNetTools.GetStrAryByCma(bFs);
            strA_Length = strA.GetLength(0);

            if (strA_Length < 3) return "";

            //①スキャン形式が右下から 横スキャン 縦スキャン形式
            {
                Worksheet sheet = singleCell.Worksheet;
                try
                {
                    scanAddrI = strA[0];
                    
                    {
                        var objI = sheet.Evaluate(strA[0]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objI)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objI); }
                    }

                    scanAddrJ = strA[1];

                    {
                        var objJ = sheet.Evaluate(strA[1]);

                        try
                        {
                            if (!Xl_DotNetTools.IsSingleValue(ref objJ)) return "";
                        }
                        finally { Xl_DotNetTools.ReleaseOfficeObject(objJ); }
                    }

                    for (int i = 2; i < strA_Length; i++)
                    {
                        {
                            var obj = sheet.Evaluate(strA[i]);

                            try
                            {
                                if (!Xl_DotNetTools.IsMultiValue(ref obj)) return "";
                            }
                            finally { Xl_DotNetTools.ReleaseOfficeObject(obj); }
                        }
                    }
                }
                finally { Xl_DotNetTools.ReleaseOfficeObject(sheet); }
            }




            //関数の書き換え
            try
            {
                for (int i = 2; i < strA_Length; i++)
                {
                    if (i < strA_Length - 1)
                    {
                        // The last column and the bottom row give row and column positions within
                        // T, and INDEX reads the full table at their intersection.
                        answSrcMr += "IFNA(INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0)),";
                    }
                    else
                    {
                        answSrcMr += "INDEX(" + strA[i] + ",MATCH(" + scanAddrI + ",OFFSET(" + strA[i] + ",0,COLUMNS(" + strA[i] + ")-1,,1),0),MATCH(" + scanAddrJ + ",OFFSET(" + strA[i] + ",ROWS(" + strA[i] + ")-1,0,1,),0))";
                    }
                }

                for (int i = 2; i < strA_Length - 1; i++)
                {
                    answSrcMr += ")";
                }

                return answSrcMr;
            }
            catch
            {
                return "";
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
