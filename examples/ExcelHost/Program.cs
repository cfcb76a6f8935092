// Example host: does Excel's part for the LOOKMR add-in on the Excel stand-in (stubs/Excel), and no more.
// It reads a workbook from a text file, starts the add-in as Excel does (OnConnection, OnStartupComplete,
// GetCustomUI, the customUI's onLoad), shows a window with a button for each button of the customUI,
// calls their callbacks by name, lists the workbook's cells, and shuts the add-in down when it closes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace ExcelHost
{
    /// <summary>
    /// A fresh instance is passed to each callback call; it has no members of its own, so it can't
    /// tell a callback which button called it.
    /// </summary>
    internal class RibbonControl : IRibbonControl
    {
    }

    /// <summary>
    /// Plays Excel's window and ribbon; as the IRibbonUI given to onLoad, its Invalidate rebuilds
    /// the button row from the callbacks.
    /// </summary>
    internal class HostWindow : Form, IRibbonUI
    {
        private readonly Application xlApp;
        private readonly object addIn;
        /// <summary>
        /// Every button element, wherever it is nested, in document order; each gets one WinForms
        /// button.
        /// </summary>
        private readonly List<XElement> buttons;
        /// <summary>
        /// The first menu element; its getEnabled applies to all buttons, and its getLabel and
        /// getImage head the row.
        /// </summary>
        private readonly XElement menu;
        private readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 80 };
        private readonly TextBox cells = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new System.Drawing.Font(FontFamily.GenericMonospace, 9) };

        internal HostWindow(Application xlApp, object addIn, XDocument customUI)
        {
            this.xlApp = xlApp;
            this.addIn = addIn;
            menu = customUI.Descendants().First(e => e.Name.LocalName == "menu");
            buttons = customUI.Descendants().Where(e => e.Name.LocalName == "button").ToList();
            Text = xlApp.ActiveWindow.Caption;
            Size = new Size(900, 500);
            Controls.Add(cells);
            // Added after the filled text box so that docking gives this panel its strip first and
            // the text box gets the rest.
            Controls.Add(ribbon);
            // Runs the callbacks before Main's onLoad call has given this window to the add-in.
            Invalidate();
        }

        private object Call(string callback)
        {
            if (callback == null) return null;
            // Needs a public method named exactly as in the XML and taking one control; a null
            // name, from an absent attribute, gives null so callers fall back to defaults.
            return addIn.GetType().GetMethod(callback).Invoke(addIn, new object[] { new RibbonControl() });
        }

        private string Attr(XElement e, string name) => e.Attribute(name)?.Value;

        // IRibbonUI: read the buttons again from their callbacks
        public new void Invalidate()
        {
            while (ribbon.Controls.Count > 0) ribbon.Controls[0].Dispose();
            bool enabled = (bool?)Call(Attr(menu, "getEnabled")) ?? true;
            ribbon.Controls.Add(new Label { Text = (string)Call(Attr(menu, "getLabel")), Image = Picture(menu), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight, Width = 100, Height = 40 });
            foreach (XElement b in buttons)
            {
                string id = Attr(b, "id");
                var button = new Button
                {
                    Name = id,
                    Text = (string)Call(Attr(b, "getLabel") ?? Attr(b, "getScreentip")),
                    Image = Picture(b),
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    AutoSize = true,
                    Visible = (bool?)Call(Attr(b, "getVisible")) ?? true,
                    Enabled = enabled
                };
                // Captured by the handler, so a click calls the onAction read at the last rebuild.
                string action = Attr(b, "onAction");
                // Relists the cells so that changes the action made show at once.
                button.Click += (s, e) => { Call(action); ShowCells(); };
                ribbon.Controls.Add(button);
            }
        }

        private System.Drawing.Image Picture(XElement e)
        {
            var picture = (stdole.IPictureDisp)Call(Attr(e, "getImage"));
            // Only pictures whose Handle is a GCHandle to a System.Drawing.Image, as
            // RibbonSetting's PictureDisp makes, give an image.
            return picture == null ? null : (System.Drawing.Image)GCHandle.FromIntPtr((IntPtr)picture.Handle).Target;
        }

        /// <summary>
        /// Lists the non-empty cells of each used range as address, formula and shown text,
        /// tab-separated, e.g. Sheet1!B2 =A1*2 10, both in the box and on the console.
        /// </summary>
        internal void ShowCells()
        {
            var lines = new List<string>();
            foreach (Worksheet sheet in xlApp.Worksheets)
                foreach (Range cell in sheet.UsedRange)
                    if ((string)cell.Formula != "")
                        lines.Add(sheet.Name + "!" + cell.get_Address(false, false) + "\t" + cell.Formula + "\t" + cell.Text);
            cells.Text = string.Join("\r\n", lines);
            // Putting the caret at the start keeps the list scrolled to its top.
            cells.Select(0, 0);
            Console.WriteLine(string.Join("\n", lines) + "\n");
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Data lines are sheet!cell, a tab, a formula and an optional tab and value, e.g. Data!A1
        /// then =1+2; blank lines and lines starting with # are skipped.
        /// </summary>
        private static Application OpenWorkbook(string path)
        {
            var xlApp = new Application();
            Workbook book = xlApp.Workbooks.Add();
            book.Name = Path.GetFileNameWithoutExtension(path);
            bool first = true;
            foreach (string line in File.ReadAllLines(path).Where(l => l.Trim() != "" && !l.StartsWith("#")))
            {
                string[] parts = line.Split('\t');
                string[] address = parts[0].Split('!');
                Worksheet sheet = book.Worksheets.Cast<Worksheet>().FirstOrDefault(s => s.Name == address[0]);
                if (sheet == null)
                {
                    // Only the first data line may rename the initial sheet; first goes false
                    // after that line even if its sheet already existed, so later new names add
                    // sheets.
                    sheet = first ? (Worksheet)book.Worksheets[1] : book.Worksheets.Add();
                    sheet.Name = address[0];
                }
                first = false;
                Range cell = sheet.get_Range(address[1]);
                cell.Formula = parts[1];
                if (parts.Length > 2) cell.Value = parts[2];
            }
            ((Worksheet)book.Worksheets[1]).Select();
            return xlApp;
        }

        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            // args[0] is the workbook text file.
            Application xlApp = OpenWorkbook(args[0]);

            // Excel creates the COM add-in by its ProgID and connects it
            object addIn = Activator.CreateInstance(Type.GetType("ValneRia.LOOKMR_Contents, LOOKMR"));
            var connect = (IDTExtensibility2)addIn;
            Array custom = new object[0];
            connect.OnConnection(xlApp, ext_ConnectMode.ext_cm_Startup, new COMAddIn(), ref custom);
            // Follows Excel's startup order, sharing one empty custom array by reference.
            connect.OnStartupComplete(ref custom);

            XDocument customUI = XDocument.Parse(((IRibbonExtensibility)addIn).GetCustomUI("Microsoft.Excel.Workbook"));
            var window = new HostWindow(xlApp, addIn, customUI);
            // The customUI root must carry onLoad; that callback gets the window as its IRibbonUI.
            addIn.GetType().GetMethod(customUI.Root.Attribute("onLoad").Value).Invoke(addIn, new object[] { window });
            window.ShowCells();
            // Blocks until the window closes; the shutdown calls then follow in Excel's order.
            System.Windows.Forms.Application.Run(window);

            connect.OnBeginShutdown(ref custom);
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }
}
