/*
 * Tests the add-in helper library against an Excel Application object. It covers JSON parsing into
 * dynamic objects and typed dictionaries, reading embedded resources, the load-failure message in
 * Excel's UI language, splitting a call's arguments, and evaluating references and values on a
 * worksheet. NewSheet, which the license tests use too, gives each test its own Application.
 */
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Xunit;

namespace ValneRia.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Sets the UI language before creating the workbook and returns its first sheet; the
        /// embedded LangCodes.json maps 1041 to ja-JP.
        /// </summary>
        internal static Worksheet NewSheet(out Application xlApp, int languageID = 1033)
        {
            xlApp = new Application();
            xlApp.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI] = languageID;
            return (Worksheet)xlApp.Workbooks.Add().Worksheets[1];
        }

        [Fact]
        public void JsonParseReadsNestedValuesAndTurnsIntoDictionaries()
        {
            dynamic obj = JSON.Parse("{\"a\":{\"b\":[1,2.5,\"x\"],\"t\":true,\"f\":false,\"n\":null},\"s\":\"text\"}");
            Assert.Equal("text", obj.s);
            // JSON numbers come back as decimal, so 1 and 2.5 compare equal to 1m and 2.5m.
            Assert.Equal(new List<object> { 1m, 2.5m, "x" }, (List<object>)obj.a.b);
            Assert.True(obj.a.t);
            Assert.False(obj.a.f);
            Assert.Null(obj.a.n);
            // Malformed input gives null rather than throwing.
            Assert.Null(JSON.Parse("{not json"));

            // Keys and values are converted down to the target types: the key "1" becomes int 1,
            // and the value 2 becomes int 2 in the inner dictionary.
            var nested = (IDictionary<string, IDictionary<int, int>>)JSON.ExpandoToIDictionary(
                JSON.Parse("{\"m\":{\"1\":2}}"), typeof(IDictionary<string, IDictionary<int, int>>));
            Assert.Equal(2, nested["m"][1]);
            // A target type that is not a dictionary gives null.
            Assert.Null(JSON.ExpandoToIDictionary(new ExpandoObject(), typeof(List<string>)));
        }

        [Fact]
        public void ResourceUtilReadsEmbeddedTextAndGivesNullForMissing()
        {
            var resources = new ResourceUtil(typeof(Xl_DotNetTools), "Resources");
            Assert.Contains("\"1041\": \"ja-JP\"", resources.GetResourceText("LangCodes.json"));
            Assert.Null(resources.GetResourceText("Missing.json"));
        }

        [Fact]
        public void LoadFailMessageFollowsExcelUILanguage()
        {
            NewSheet(out Application xlApp, 1041);
            var tools = new Xl_DotNetTools(typeof(LibraryTests).Assembly, xlApp);
            Assert.Equal("ja-JP", tools.languageISO);
            Assert.Equal("ValneRia", tools.addInNameSpace);
            // The language is read when Xl_DotNetTools is built, so a new instance is made below
            // after switching to 1033.
            Assert.Equal("LOOKMR.Tests を読み込めませんでした。LOOKMR.Tests をもう一度インストールしてください。", tools.LoadFailMessage());

            xlApp.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI] = 1033;
            tools = new Xl_DotNetTools(typeof(LibraryTests).Assembly, xlApp);
            // The "title" argument returns the title text instead of the message body.
            Assert.Equal("Load failure", tools.LoadFailMessage("title"));
            Assert.Equal("LOOKMR.Tests could not be loaded. Please install LOOKMR.Tests again.", tools.LoadFailMessage());
        }

        [Fact]
        public void GetStrAryByCmaSplitsArgumentsOutsideQuotesAndParentheses()
        {
            // Only the first call's arguments are returned: commas inside quotes or nested
            // parentheses do not split, and the "+G(C1)" after the closing parenthesis below is
            // ignored.
            Assert.Equal(new[] { "A1", "\"a,b\"", "SUM(B1,C1)", "-2" },
                Xl_DotNetTools.GetStrAryByCma("VLOOKMR(A1,\"a,b\",SUM(B1,C1),-2)"));
            Assert.Equal(new[] { "IF(A1=\")\",1,2)", "B1" }, Xl_DotNetTools.GetStrAryByCma("F(IF(A1=\")\",1,2),B1)+G(C1)"));
        }

        [Fact]
        public void EvaluateWithCellAndValueKindsOnASheet()
        {
            Worksheet sheet = NewSheet(out _);
            sheet.get_Range("B2").Value = 3;
            sheet.get_Range("C2").Value = "#N/A";
            Range cell = sheet.get_Range("A1");
            // Every result is a string; a leading "=" is optional and an empty cell gives "".
            Assert.Equal("3", Xl_DotNetTools.EvaluateWithCell("B2", ref cell));
            Assert.Equal("#N/A", Xl_DotNetTools.EvaluateWithCell("=C2", ref cell));
            Assert.Equal("", Xl_DotNetTools.EvaluateWithCell("D9", ref cell));
            Assert.Equal("-2", Xl_DotNetTools.EvaluateWithCell("-2", ref cell));
            // TRUE/FALSE and error values come back as text too
            Assert.Equal("True", Xl_DotNetTools.EvaluateWithCell("TRUE", ref cell));
            Assert.Equal(ErrorValues.Name.ToString(), Xl_DotNetTools.EvaluateWithCell("NOSUCH(1)", ref cell));

            // Each object is an Evaluate result: a single cell, a block of cells, one row, a
            // number, text and an error.
            object single = sheet.Evaluate("$B$2"), table = sheet.Evaluate("B2:C5"), row = sheet.Evaluate("B2:C2"),
                number = sheet.Evaluate("7"), text = sheet.Evaluate("\"x\""), error = sheet.Evaluate("NOSUCH(1)");
            Assert.True(Xl_DotNetTools.IsSingleValue(ref single) && Xl_DotNetTools.IsSingleValue(ref number) && Xl_DotNetTools.IsSingleValue(ref text));
            // Ranges of several cells and error values do not count as single values.
            Assert.False(Xl_DotNetTools.IsSingleValue(ref table) || Xl_DotNetTools.IsSingleValue(ref error));
            Assert.True(Xl_DotNetTools.IsMultiValue(ref table) && Xl_DotNetTools.IsMultiValue(ref row));
            // IsMultiValue holds for multi-cell ranges and 2-D arrays, but not for single values
            // or the one-dimensional array below.
            Assert.False(Xl_DotNetTools.IsMultiValue(ref single) || Xl_DotNetTools.IsMultiValue(ref number));
            object array = new object[,] { { 1.0, 2.0 } }, one = new object[] { 1.0 };
            Assert.True(Xl_DotNetTools.IsMultiValue(ref array));
            Assert.False(Xl_DotNetTools.IsMultiValue(ref one));
        }

        [Fact]
        public void GetWorksheetsFromSheetsTakesEverySheet()
        {
            Worksheet first = NewSheet(out Application xlApp);
            Worksheet second = xlApp.Worksheets.Add();
            Sheets sheets = xlApp.Worksheets;
            // Both sheets come back as the Worksheet objects created above.
            Assert.Equal(new[] { first, second }, Xl_DotNetTools.GetWorksheetsFromSheets(ref sheets));
        }
    }
}
