/*
 * Builds an in-memory workbook of lookup tables and LOOKMR formulas, then drives the add-in's
 * ribbon callbacks and checks the outcome. Each LOOKMR cell's value is stored by hand beside its
 * formula, standing for the result the xll would have calculated. Dialogs.Answer runs an action
 * and is handed one answer per expected dialog, in order. It returns the captions (or
 * "caption|message") of the dialogs that were shown. LOOKMR_Contents reads its workbook, UI
 * language and ribbon settings from static fields, so each test sets these before constructing the
 * add-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Xunit;
using Xunit.Abstractions;

namespace ValneRia.Tests
{
    public class AddInTests
    {
        private readonly ITestOutputHelper output;
        public AddInTests(ITestOutputHelper output) { this.output = output; }

        // lookup tables and one call of each LOOKMR form, with the values the xll would have computed
        internal static Application NewWorkbook()
        {
            Worksheet sheet = LibraryTests.NewSheet(out Application xlApp);
            string[,] table = { { "k1", "10", "100" }, { "k2", "20", "200" }, { "k3", "30", "300" } };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    sheet.Cells[r + 1, c + 1].Value = table[r, c];
            sheet.get_Range("E1").Value = "k2";
            sheet.get_Range("E2").Value = "20";
            string[] formulas =
            {
                "=VLOOKMR(E1,A1:C3,2)", "=HLOOKMR(E2,A1:C3,1)", "=VLOOKMRIF(E1,1,A1:C3,3)", "=HLOOKMRIF(E2,2,A1:C3,1)",
                "=LOOKMRLT(E1,E2,A1:C3)", "=LOOKMRLB(E1,E2,A1:C3)", "=LOOKMRRT(E1,E2,A1:C3)", "=LOOKMRRB(E1,E2,A1:C3)",
                "=VLOOKMR(E1,A1:C3)", "=VLOOKMR(E1,A1:C3,0)", "=VLOOKMR(E1,A1:C3,2)", "=SUM(B1:B3)",
                "=VLOOKMRIF(E1,1,A1:C3,7,3)", "=HLOOKMRIF(E2,2,A1:C3,7,1)"
            };
            for (int i = 0; i < formulas.Length; i++)
            {
                Range cell = sheet.Cells[i + 1, 7];
                cell.Formula = formulas[i];
                // The value is set after the formula because a formula starting with "=" leaves
                // the stored value alone, and this stub never calculates one; "1" is stored as the
                // double 1.
                cell.Value = "1";
            }
            // G11 holds formulas[10], =VLOOKMR(E1,A1:C3,2). The text "#VALUE!" is stored as its
            // Int32 error code, so this cell counts as failed and stays untransformed.
            sheet.get_Range("G11").Value = "#VALUE!";
            // Sheet2 is appended but not selected, because Sheet1 is already active.
            Worksheet second = xlApp.Worksheets.Add();
            second.get_Range("A1").Value = "k1";
            // A column of -1 in a formula that reads Sheet1 from Sheet2 is only transformed by the
            // all-sheets choice. Its stored value 100 is C1, the first row's last column.
            second.get_Range("B1").Formula = "=VLOOKMR(A1,Sheet1!A1:C3,-1)";
            second.get_Range("B1").Value = "100";
            ((Worksheet)xlApp.Worksheets[1]).Select();
            return xlApp;
        }

        private static string[] Formulas(Application xlApp, int sheet, string range)
        {
            // Enumerates the range cell by cell, row by row, and returns each cell's formula text.
            return ((Worksheet)xlApp.Worksheets[sheet]).get_Range(range).Cast<Range>().Select(c => (string)c.Formula).ToArray();
        }

        private static LOOKMR_Contents NewAddIn(Application xlApp, int languageID = 1033)
        {
            // These statics must be set before the constructor runs. Language 1033 gives the
            // English texts asserted below.
            LOOKMR_Contents.xlApp = xlApp;
            LOOKMR_Contents.LanguageID_UI = languageID;
            return new LOOKMR_Contents();
        }

        [Fact]
        public void MR2UPTransformsTheLOOKMRFormulasOfTheChosenSheets()
        {
            Application xlApp = NewWorkbook();
            LOOKMR_Contents addIn = NewAddIn(xlApp);
            // Excel's version "16.0" is read the same in a locale whose decimal mark is a comma
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            List<string> shown;
            // The answers click the current-sheet button on the range form, then press OK on the
            // completion message.
            try { shown = Dialogs.Answer(() => addIn.MR2UP_btn_click(null), form => Dialogs.Click(form, "btnCurSht"), Dialogs.OK); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(new[]
            {
                "=VLOOKUP(E1,A1:C3,2,0)",
                "=HLOOKUP(E2,A1:C3,1,0)",
                "=INDEX(A1:C3,MATCH(E1,OFFSET(A1:C3,0,1-1,,1),0),3)",
                "=INDEX(A1:C3,1,MATCH(E2,OFFSET(A1:C3,2-1,0,1,),0))",
                "=INDEX(A1:C3,MATCH(E1,OFFSET(A1:C3,0,0,,1),0),MATCH(E2,OFFSET(A1:C3,0,0,1,),0))",
                "=INDEX(A1:C3,MATCH(E1,OFFSET(A1:C3,0,0,,1),0),MATCH(E2,OFFSET(A1:C3,ROWS(A1:C3)-1,0,1,),0))",
                "=INDEX(A1:C3,MATCH(E1,OFFSET(A1:C3,0,COLUMNS(A1:C3)-1,,1),0),MATCH(E2,OFFSET(A1:C3,0,0,1,),0))",
                "=INDEX(A1:C3,MATCH(E1,OFFSET(A1:C3,0,COLUMNS(A1:C3)-1,,1),0),MATCH(E2,OFFSET(A1:C3,ROWS(A1:C3)-1,0,1,),0))",
                // too few arguments, a column of 0, an error value and a later table that is no range are left, and so are other formulas
                "=VLOOKMR(E1,A1:C3)", "=VLOOKMR(E1,A1:C3,0)", "=VLOOKMR(E1,A1:C3,2)", "=SUM(B1:B3)",
                "=VLOOKMRIF(E1,1,A1:C3,7,3)", "=HLOOKMRIF(E2,2,A1:C3,7,1)"
            }, Formulas(xlApp, 1, "G1:G14"));
            Assert.Equal("=VLOOKMR(A1,Sheet1!A1:C3,-1)", Formulas(xlApp, 2, "B1")[0]);
            // 13 LOOKMR cells on Sheet1 (=SUM is not counted) less the 5 left in G9, G10, G11, G13
            // and G14 gives 8 / 13.
            Assert.Equal(new[] { "Selection of the transform range",
                "Transformed|Transformation complete.\r\n\r\nTransformed : 8 / 13\r\n\r\n(The rest 5 cells were not transformed due to errors.)" }, shown);
            // The run must hand back automatic calculation and enabled events, whatever it changed
            // while transforming.
            Assert.Equal(XlCalculation.xlCalculationAutomatic, xlApp.Calculation);
            Assert.True(xlApp.EnableEvents);

            Dialogs.Answer(() => addIn.MR2UP_btn_click(null), form => Dialogs.Click(form, "btnAllSht"), Dialogs.OK);
            // Counting from the right, -1 becomes COLUMNS+1+-1. For a 3-column table that is 3+1-1
            // = 3, column C, which agrees with the stored 100.
            Assert.Equal("=INDEX(Sheet1!A1:C3,MATCH(A1,OFFSET(Sheet1!A1:C3,0,COLUMNS(Sheet1!A1:C3)-1,,1),0),COLUMNS(Sheet1!A1:C3)+1+-1)", Formulas(xlApp, 2, "B1")[0]);

            ((Worksheet)xlApp.Worksheets[1]).get_Range("G9").Formula = "=VLOOKMR(E1,A1:C3,3)";
            // Cancel on the range form ends the run after one dialog, so the newly convertible G9
            // is left as it was.
            shown = Dialogs.Answer(() => addIn.MR2UP_btn_click(null), form => Dialogs.Click(form, "btnCancel"));
            Assert.Single(shown);
            Assert.Equal("=VLOOKMR(E1,A1:C3,3)", Formulas(xlApp, 1, "G9")[0]);
        }

        [Fact]
        public void GetTarFormulasFindsCallsOutsideQuotes()
        {
            var converter = new LOOKMR_FormulaConverter();
            // Two of the VLOOKMR texts sit inside string literals and must be skipped. A nested
            // call is returned only as part of its outer call.
            string formula = "=IF(A1=\"x,VLOOKMR(\",1,VLOOKMR(VLOOKMR(E1,A1:C3,2),A1:C3,3))&\"VLOOKMR(1)\"&-VLOOKMR(E2,A1:C3,2)";
            // The formula is passed by ref, so the positions are checked against its text after
            // the call.
            converter.GetTarFormulas(out string[] calls, out int[] starts, out int[] ends, "VLOOKMR", ref formula);
            Assert.Equal(new[] { "VLOOKMR(VLOOKMR(E1,A1:C3,2),A1:C3,3)", "VLOOKMR(E2,A1:C3,2)" }, calls);
            Assert.Equal(formula.IndexOf("VLOOKMR(VLOOKMR"), starts[0]);
            Assert.Equal(formula.Length - 1, ends[1]);
            formula = "=VLOOKMRIF(E1,1,A1:C3,3)";
            converter.GetTarFormulas(out calls, out starts, out ends, "VLOOKMR", ref formula);
            // VLOOKMRIF does not count as a VLOOKMR call. When nothing is found, a single empty
            // string comes back, not an empty array.
            Assert.Equal(new[] { "" }, calls);
        }

        // Excel's calculation: the transformed array formula shows an error until it is confirmed
        private static Application NewArrayWorkbook()
        {
            Application xlApp = NewWorkbook();
            // Setting the value raises SheetChange again through the stub. The check that the
            // value is not already an error code keeps the handler from repeating itself.
            xlApp.SheetChange += (sheet, cell) =>
            {
                // Only transformed formulas starting with INDEX(A1:C3,MATCH(E1,OFFSET get the
                // error. That covers the VLOOKMRIF and LOOKMRLT to LOOKMRRB results.
                if (((string)cell.Formula).StartsWith("=INDEX(A1:C3,MATCH(E1,OFFSET") && !(cell.Value is int)) cell.Value = "#VALUE!";
            };
            return xlApp;
        }

        [Fact]
        public void CSEConfirmationAsksFirstAndCancelEndsIt()
        {
            Application xlApp = NewArrayWorkbook();
            LOOKMR_Contents addIn = NewAddIn(xlApp);
            // The answers are the range form, OK on the completion message, then Cancel on the
            // prompt that offers confirmation.
            var shown = Dialogs.Answer(() => addIn.MR2UP_btn_click(null), form => Dialogs.Click(form, "btnCurSht"), Dialogs.OK, Dialogs.Cancel);
            Assert.Equal(3, shown.Count);
            Assert.StartsWith("Confirm array formulas|The transformed array formulas will be confirmed one by one.", shown[2]);
            // After a cancelled confirmation, no undo state may remain, and calculation must be
            // back on automatic.
            Assert.Null(LOOKMR_FormulaConverter.UndoRedo);
            Assert.Equal(XlCalculation.xlCalculationAutomatic, xlApp.Calculation);
            Assert.True(xlApp.EnableEvents);

            // on OK the progress shows; another window in front brings the stop dialog on Excel's own thread
            xlApp = NewArrayWorkbook();
            addIn = NewAddIn(xlApp);
            int excelThread = Environment.CurrentManagedThreadId, stopThread = 0;
            shown = Dialogs.Answer(() =>
            {
                addIn.MR2UP_btn_click(null);
                while (addIn.sendCSE.ConfirmProcessNeeded) System.Windows.Forms.Application.DoEvents();
            }, form => Dialogs.Click(form, "btnCurSht"), Dialogs.OK, Dialogs.OK,
                stop => { stopThread = Environment.CurrentManagedThreadId; Dialogs.Cancel(stop); }, Dialogs.OK);
            // The first three dialogs are the range form, the completion message and the
            // confirmation prompt. After them come the interruption prompt, answered with Cancel,
            // and the cancellation notice.
            Assert.Equal(new[] { "Confirmation interrupted|The cell being confirmed was left. Do you want to continue the confirmation?",
                "Interrupted|Confirmation processing was canceled." }, shown.Skip(3));
            Assert.Equal(excelThread, stopThread);
            Assert.Null(LOOKMR_FormulaConverter.UndoRedo);
            Assert.Equal(XlCalculation.xlCalculationAutomatic, xlApp.Calculation);
        }

        /// <summary>
        /// Has no members and only serves as the control argument that the ribbon callbacks take.
        /// </summary>
        private class RibbonControl : IRibbonControl
        {
        }

        [Fact]
        public void OnConnectionChecksTheLicenceAndTheRibbonShowsActivationOnly()
        {
            Application xlApp = NewWorkbook();
            var addIn = new LOOKMR_Contents();
            Array custom = new object[0];
            var shown = Dialogs.Answer(() => addIn.OnConnection(xlApp, Extensibility.ext_ConnectMode.ext_cm_Startup, new COMAddIn(), ref custom),
                registry => Dialogs.Click(registry, "CloseRegDialog"));
            Assert.Equal(new[] { "LOOKMR License Registration" }, shown);
            var control = new RibbonControl();
            Assert.False(addIn.MR2UP_visible(control));
            Assert.True(addIn.VisibleActivationButton(control));
            Assert.True(addIn.EnableAddInMenu(control));

            // every callback the customUI names is there, and each label and image is found
            XDocument ui = XDocument.Parse(addIn.GetCustomUI("Microsoft.Excel.Workbook"));
            // Attributes whose names start with "on" or "get" name callbacks. There must be 20 of
            // them, and each must be a public method of LOOKMR_Contents.
            var callbacks = ui.Descendants().SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).ToList();
            Assert.Equal(20, callbacks.Count);
            foreach (XAttribute callback in callbacks)
            {
                var method = typeof(LOOKMR_Contents).GetMethod(callback.Value);
                Assert.NotNull(method);
                if (method.ReturnType == typeof(string))
                    Assert.NotEqual("null", method.Invoke(addIn, new object[] { control }));
            }
            Assert.Equal("Transform to standard formulas", addIn.MR2UP_btn_label(control));
            stdole.IPictureDisp icon = addIn.MR2UP_btn_icon(control);
            // The icon's handle is a GCHandle to a Bitmap, and the large button image is 32 pixels
            // wide.
            Assert.Equal(32, ((System.Drawing.Bitmap)GCHandle.FromIntPtr((IntPtr)icon.Handle).Target).Width);
        }

        [Fact]
        public void RibbonTextsFollowTheUILanguage()
        {
            // UI language 1041 must select the Japanese ribbon texts. The callbacks are called
            // with a null control.
            LibraryTests.NewSheet(out Application xlApp, 1041);
            LOOKMR_Contents.xlApp = xlApp;
            LOOKMR_Contents.ribbonSetting = new RibbonSetting(new Xl_DotNetTools(typeof(LOOKMR_Contents).Assembly, xlApp));
            var addIn = new LOOKMR_Contents();
            Assert.Equal("標準関数式に変換", addIn.MR2UP_btn_label(null));
            Assert.Equal("ボタンの配置", addIn.LOOKMR_launcher_screentip(null));
        }

        [Fact]
        public void PlaceAskMovesTheButtonsAtTheNextLoad()
        {
            LibraryTests.NewSheet(out Application xlApp);
            LOOKMR_Contents.xlApp = xlApp;
            LOOKMR_Contents.ribbonSetting = new RibbonSetting(new Xl_DotNetTools(typeof(LOOKMR_Contents).Assembly, xlApp));
            var addIn = new LOOKMR_Contents();
            // OK gives the Formulas tab in the next customUI, Close keeps it, and Cancel returns
            // the buttons to the Add-ins tab.
            Dialogs.Answer(() => addIn.AddIn_button_replace(null), Dialogs.OK);
            Assert.Contains("idMso=\"TabFormulas\"", addIn.GetCustomUI(""));
            Dialogs.Answer(() => addIn.AddIn_button_replace(null), Dialogs.Close);
            Assert.Contains("idMso=\"TabFormulas\"", addIn.GetCustomUI(""));
            Dialogs.Answer(() => addIn.AddIn_button_replace(null), Dialogs.Cancel);
            Assert.Contains("idMso=\"TabAddIns\"", addIn.GetCustomUI(""));
        }
    }
}
