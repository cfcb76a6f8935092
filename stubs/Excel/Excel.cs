// Stand-in for Excel (Microsoft.Office.Interop.Excel): a plain in-memory Excel with only the
// members LOOKMR calls. Workbooks hold worksheets of cells; each cell holds a formula and a value.
// It does not calculate: a cell's value is what was last given to it (Value keeps the formula,
// so a host can set the value that Excel would have computed). Worksheet.Evaluate resolves a
// reference, a number or a quoted string; ConvertFormula makes references absolute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlReferenceType { xlAbsolute = 1 }
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }

    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        public string Version { get; set; } = "16.0";
        public string StandardFont { get; set; } = "Calibri";
        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();
        public XlReferenceStyle ReferenceStyle { get; set; } = XlReferenceStyle.xlA1;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public object StatusBar { get; set; } = false;
        public int Hwnd { get; set; } = 0x10010;
        public Workbooks Workbooks { get; }
        public AddIns AddIns { get; } = new AddIns();
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();
        public Workbook ActiveWorkbook { get; internal set; }
        public Window ActiveWindow => ActiveWorkbook?.Window;
        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public object Selection => ActiveWindow?.Selection;
        public Sheets Worksheets => ActiveWorkbook?.Worksheets;

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        private Cell undoCell;
        private string undoFormula;
        private object undoValue;

        public Application() { Workbooks = new Workbooks(this); }

        /// <summary>
        /// The event is raised even when EnableEvents is false, unlike Excel, which raises no
        /// events while it is false.
        /// </summary>
        internal void Changed(Range target, Cell cell, string formula, object value)
        {
            undoCell = cell; undoFormula = formula; undoValue = value;
            SheetChange?.Invoke(target.Worksheet, target);
        }

        internal void Selected(Range target) { SheetSelectionChange?.Invoke(target.Worksheet, target); }

        /// <summary>Takes back the last change of a cell.</summary>
        public void Undo()
        {
            // Only the last single cell change is kept, so a change to several cells is undone
            // only in its last cell. Excel's Undo reverses the last user action as a whole.
            if (undoCell == null) return;
            undoCell.Formula = undoFormula; undoCell.Value = undoValue;
            undoCell = null;
        }

        /// <summary>
        /// This stub assigns nothing, unlike Excel, where OnKey binds a procedure to the key.
        /// </summary>
        public void OnKey(string Key, object Procedure = null) { }

        /// <summary>Makes the formula's A1 references absolute (outside its quoted strings).</summary>
        public string ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null)
        {
            // ToReferenceStyle, ToAbsolute and RelativeTo are ignored, and A1 references outside
            // quotes always become fully absolute. Excel converts only as those arguments ask.
            string[] parts = Formula.ToString().Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = Regex.Replace(parts[i], @"(?<![A-Za-z0-9_.$])\$?([A-Z]{1,3})\$?([0-9]+)(?![A-Za-z0-9_(!])", "$$$1$$$2");
            return string.Join("\"", parts);
        }
    }

    public class Workbooks : IEnumerable<Workbook>
    {
        private readonly Application app;
        private readonly List<Workbook> books = new List<Workbook>();
        internal Workbooks(Application app) { this.app = app; }
        public int Count => books.Count;
        public Workbook this[int index] => books[index - 1];

        /// <summary>A new workbook with one sheet, made the active one.</summary>
        public Workbook Add(object Template = null)
        {
            var book = new Workbook(app, "Book" + (books.Count + 1));
            books.Add(book);
            book.Worksheets.Add();
            book.Activate();
            return book;
        }

        public IEnumerator<Workbook> GetEnumerator() => books.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Workbook
    {
        public Application Application { get; }
        public string Name { get; set; }
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public Window Window { get; }
        public object ActiveSheet => Window.ActiveSheet;

        internal Workbook(Application app, string name)
        {
            Application = app; Name = name;
            Worksheets = new Sheets(this, new List<Worksheet>());
            Window = new Window(this);
        }

        public void Activate() { Application.ActiveWorkbook = this; }
    }

    public class Window
    {
        private readonly Workbook book;
        internal List<Worksheet> selected = new List<Worksheet>();
        internal Window(Workbook book) { this.book = book; }
        public string Caption => book.Name + " - Excel";
        public Sheets SelectedSheets => new Sheets(book, selected);
        public object ActiveSheet { get; internal set; }
        public Range Selection { get; internal set; }
        public void Activate() { book.Activate(); }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook book;
        private readonly List<Worksheet> sheets;
        internal Sheets(Workbook book, List<Worksheet> sheets) { this.book = book; this.sheets = sheets; }
        public int Count => sheets.Count;
        public object this[object Index] => Index is string name ? sheets.First(s => s.Name == name) : sheets[Convert.ToInt32(Index) - 1];

        /// <summary>A new worksheet at the end, named SheetN.</summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Before and After are ignored, and the new sheet only becomes active if none was.
            // Excel inserts before the active sheet and activates the new one.
            var sheet = new Worksheet(book, "Sheet" + (sheets.Count + 1));
            sheets.Add(sheet);
            if (book.Window.ActiveSheet == null) sheet.Select();
            return sheet;
        }

        public void Select(object Replace = null)
        {
            book.Window.selected = sheets.ToList();
            book.Window.ActiveSheet = sheets[0];
        }

        public IEnumerator GetEnumerator() => sheets.GetEnumerator();
    }

    internal class Cell
    {
        internal string Formula;
        internal object Value;
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int row, int col), Cell> cells = new Dictionary<(int, int), Cell>();
        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name { get; set; }
        internal Worksheet(Workbook book, string name) { Parent = book; Name = name; }

        internal Cell CellAt(int row, int col)
        {
            if (!cells.TryGetValue((row, col), out Cell cell)) cells[(row, col)] = cell = new Cell();
            return cell;
        }

        /// <summary>All the cells of the sheet, from A1.</summary>
        public Range Cells => new Range(this, 1, 1, 1048576, 16384);

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            return Evaluate(Cell1 + (Cell2 == null ? "" : ":" + Cell2)) as Range;
        }

        /// <summary>The cells from the first to the last that hold something.</summary>
        public Range UsedRange
        {
            get
            {
                var used = cells.Where(c => c.Value.Formula != null || c.Value.Value != null).Select(c => c.Key).ToList();
                if (used.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, used.Min(k => k.row), used.Min(k => k.col), used.Max(k => k.row), used.Max(k => k.col));
            }
        }

        public void Select(object Replace = null)
        {
            Parent.Window.selected = new List<Worksheet> { this };
            Activate();
        }

        public void Activate()
        {
            Parent.Activate();
            Parent.Window.ActiveSheet = this;
            if (Parent.Window.Selection?.Worksheet != this) Parent.Window.Selection = new Range(this, 1, 1, 1, 1);
        }

        private static readonly Regex Reference = new Regex(
            @"^(?:(?:'(?<sheet>[^']+)'|(?<sheet>[^!'""]+))!)?(?<from>\$?[A-Za-z]{1,3}\$?[0-9]+)(?::(?<to>\$?[A-Za-z]{1,3}\$?[0-9]+))?$");

        /// <summary>
        /// A reference gives its Range, a number a double, a quoted string the string, TRUE/FALSE a bool;
        /// anything else is not calculated here and gives the #NAME? error value.
        /// </summary>
        public object Evaluate(object Name)
        {
            string text = Name.ToString().Trim();
            if (text.StartsWith("=")) text = text.Substring(1).Trim();
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
                return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            if (bool.TryParse(text, out bool truth)) return truth;
            Match m = Reference.Match(text);
            if (!m.Success) return ErrorValues.Name;
            Worksheet sheet = this;
            if (m.Groups["sheet"].Success)
            {
                sheet = Parent.Worksheets.Cast<Worksheet>().FirstOrDefault(s => s.Name == m.Groups["sheet"].Value);
                if (sheet == null) return ErrorValues.Ref;
            }
            var from = Range.ParseCell(m.Groups["from"].Value);
            var to = m.Groups["to"].Success ? Range.ParseCell(m.Groups["to"].Value) : from;
            return new Range(sheet, Math.Min(from.row, to.row), Math.Min(from.col, to.col), Math.Max(from.row, to.row), Math.Max(from.col, to.col));
        }
    }

    /// <summary>Excel's error values, as COM hands them over (Int32).</summary>
    public static class ErrorValues
    {
        public const int Div0 = -2146826281, NA = -2146826246, Name = -2146826259, Null = -2146826288,
                         Num = -2146826252, Ref = -2146826265, Value = -2146826273;
        internal static readonly Dictionary<string, int> Texts = new Dictionary<string, int>
        {
            { "#DIV/0!", Div0 }, { "#N/A", NA }, { "#NAME?", Name }, { "#NULL!", Null },
            { "#NUM!", Num }, { "#REF!", Ref }, { "#VALUE!", Value }
        };
    }

    public class Range : IEnumerable
    {
        private readonly int row1, col1, row2, col2;
        public Worksheet Worksheet { get; }
        public Application Application => Worksheet.Application;

        internal Range(Worksheet sheet, int row1, int col1, int row2, int col2)
        {
            Worksheet = sheet; this.row1 = row1; this.col1 = col1; this.row2 = row2; this.col2 = col2;
        }

        internal static (int row, int col) ParseCell(string address)
        {
            Match m = Regex.Match(address.Replace("$", "").ToUpperInvariant(), "^([A-Z]+)([0-9]+)$");
            int col = m.Groups[1].Value.Aggregate(0, (c, ch) => c * 26 + ch - 'A' + 1);
            return (int.Parse(m.Groups[2].Value), col);
        }

        private static string ColumnName(int col)
        {
            string name = "";
            for (; col > 0; col = (col - 1) / 26) name = (char)('A' + (col - 1) % 26) + name;
            return name;
        }

        private IEnumerable<Cell> AllCells()
        {
            for (int r = row1; r <= row2; r++)
                for (int c = col1; c <= col2; c++)
                    yield return Worksheet.CellAt(r, c);
        }

        private Cell First => Worksheet.CellAt(row1, col1);
        private bool IsSingle => row1 == row2 && col1 == col2;

        public Range Rows => new Range(Worksheet, row1, col1, row2, col1);
        public Range Columns => new Range(Worksheet, row1, col1, row1, col2);
        public int Row => row1;
        public int Column => col1;
        public int Count => (row2 - row1 + 1) * (col2 - col1 + 1);
        public Range Cells => this;
        public Areas Areas => new Areas(this);

        /// <summary>The cell at (row, column), counted from the range's top left cell.</summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int r = row1 + Convert.ToInt32(RowIndex) - 1, c = col1 + Convert.ToInt32(ColumnIndex ?? 1) - 1;
                return new Range(Worksheet, r, c, r, c);
            }
        }

        // one value for a single cell, else a 1-based two-dimensional array
        private object Read(Func<Cell, object> read)
        {
            if (IsSingle) return read(First);
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { row2 - row1 + 1, col2 - col1 + 1 }, new[] { 1, 1 });
            for (int r = row1; r <= row2; r++)
                for (int c = col1; c <= col2; c++)
                    values[r - row1 + 1, c - col1 + 1] = read(Worksheet.CellAt(r, c));
            return values;
        }

        // typed in like Excel: a number, an error value or text
        private static object Input(object value)
        {
            if (!(value is string text)) return value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
            if (ErrorValues.Texts.TryGetValue(text, out int error)) return error;
            return text == "" ? null : text;
        }

        private void Enter(string text)
        {
            foreach (Cell cell in AllCells())
            {
                string oldFormula = cell.Formula; object oldValue = cell.Value;
                if (text != null && text.StartsWith("=")) cell.Formula = text;
                else { cell.Formula = null; cell.Value = Input(text); }
                Application.Changed(this, cell, oldFormula, oldValue);
            }
        }

        public dynamic Value
        {
            get { return Read(c => c.Value); }
            set
            {
                foreach (Cell cell in AllCells())
                {
                    object oldValue = cell.Value;
                    cell.Value = Input(value);
                    Application.Changed(this, cell, cell.Formula, oldValue);
                }
            }
        }

        public string Text
        {
            get
            {
                object value = First.Value;
                if (value is int error) return ErrorValues.Texts.FirstOrDefault(t => t.Value == error).Key ?? value.ToString();
                if (value is double d) return d.ToString(CultureInfo.InvariantCulture);
                return value?.ToString() ?? "";
            }
        }

        public dynamic Formula
        {
            get { return Read(c => c.Formula ?? (c.Value is double d ? d.ToString(CultureInfo.InvariantCulture) : c.Value?.ToString() ?? "")); }
            set { Enter(value?.ToString()); }
        }

        public dynamic Formula2 { get { return Formula; } set { Formula = value; } }
        public dynamic FormulaArray { get { return Formula; } set { Formula = value; } }
        /// <summary>
        /// Reads and writes A1 text here, unlike Excel, whose R1C1 properties use R1C1 notation.
        /// </summary>
        public dynamic FormulaR1C1 { get { return Formula; } set { Formula = value; } }
        public dynamic Formula2R1C1 { get { return Formula; } set { Formula = value; } }
        public bool HasFormula => AllCells().All(c => c.Formula != null);
        /// <summary>
        /// Always false, unlike Excel, which gives true for a cell within an array formula.
        /// </summary>
        public bool HasArray => false;

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            string rowMark = RowAbsolute as bool? == false ? "" : "$", colMark = ColumnAbsolute as bool? == false ? "" : "$";
            string address = colMark + ColumnName(col1) + rowMark + row1;
            if (!IsSingle) address += ":" + colMark + ColumnName(col2) + rowMark + row2;
            return External as bool? == true ? "[" + Worksheet.Parent.Name + "]" + Worksheet.Name + "!" + address : address;
        }

        public void Select()
        {
            Worksheet.Activate();
            Worksheet.Parent.Window.Selection = this;
            Application.Selected(this);
        }

        public void Activate() { Select(); }

        public IEnumerator GetEnumerator()
        {
            for (int r = row1; r <= row2; r++)
                for (int c = col1; c <= col2; c++)
                    yield return new Range(Worksheet, r, c, r, c);
        }
    }

    public class Areas
    {
        private readonly Range range;
        internal Areas(Range range) { this.range = range; }
        public int Count => 1;
        public Range this[int Index] => range;
    }

    public class WorksheetFunction
    {
        /// <summary>ISERR: an error value other than #N/A.</summary>
        public bool IsErr(object Arg1)
        {
            object value = Arg1 is Range range ? range[1, 1].Value : Arg1;
            return value is int error && error != ErrorValues.NA;
        }
    }

    public class AddIns : IEnumerable
    {
        private readonly List<AddIn> addIns = new List<AddIn>();
        public AddIn Add(string Filename, object CopyFile = null)
        {
            var addIn = new AddIn { Name = System.IO.Path.GetFileName(Filename.Replace('\\', '/')) };
            addIns.Add(addIn);
            return addIn;
        }
        public IEnumerator GetEnumerator() => addIns.GetEnumerator();
    }

    public class AddIn
    {
        public string Name { get; internal set; }
        public bool Installed { get; set; }
    }
}
