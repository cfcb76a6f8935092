/*
 * Collects add-in metadata from an assembly and settings from a running Excel application. It maps
 * the UI language ID to an ISO code through an embedded LangCodes.json and looks up localized
 * strings in an embedded Messages.json, both parsed into nested ExpandoObjects. The constructor
 * order matters: resources must be reachable before the language code is resolved, and
 * languageID_UI must be set before GetLanguageISO reads it. Static helpers release COM references,
 * pick worksheets out of a Sheets collection and split parenthesized argument text. Others reduce
 * Excel arguments to one value, evaluate formulas relative to a cell and classify values as
 * single, multiple or error codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;


namespace ValneRia
{
    /// <summary>
    /// load Resources and Messages.
    /// </summary>
    public class Xl_DotNetTools
    {
        /// <summary>
        /// Parsed Messages.json tree, read through GetLanguageMessage: message name, then place
        /// (such as "message"), then an ISO language code whose value is the text.
        /// </summary>
        private readonly ExpandoObject messagesJSON;

        public readonly string addInNameSpace;
        public readonly string addInName;
        public readonly Version addInVersion;
        public readonly string xlAppVersion;
        public readonly string xlAppFont;
        public readonly int languageID_UI;
        public readonly string languageISO;

        /// <summary>
        /// Fallback key GetLanguageMessage tries when the leaf has no entry for languageISO.
        /// </summary>
        private const string defaultLanguageISO = "en-US";
        private readonly ResourceUtil resourceUtil;

        private const Int32 xlCreatorNumber = 1212368204;


        //Xl_DotNetTools
        public Xl_DotNetTools(Assembly addInAssembly, Application xlApp)
        {
            // Created first because GetLanguageISO and GetMessageJSON both read embedded resources
            // through it.
            resourceUtil = new ResourceUtil(typeof(Xl_DotNetTools), "Resources");

            this.addInNameSpace = GetAddInNamespace(addInAssembly);
            this.addInName = GetAddInName(addInAssembly);
            this.addInVersion = GetAddInVersion(addInAssembly);
            this.xlAppVersion = GetXlAppVersion(xlApp);
            this.xlAppFont = GetXlAppFont(xlApp);
            this.languageID_UI = GetLanguageID(xlApp);
            // Must follow the languageID_UI assignment, since GetLanguageISO builds its lookup key
            // from that field.
            this.languageISO = GetLanguageISO();

            // Parsed once here and reused by every later message lookup, which also depends on
            // languageISO being set above.
            this.messagesJSON = GetMessageJSON();
        }


        /// <summary>
        /// Return Excel version letter.
        /// </summary>
        private string GetXlAppVersion(Application xlApp)
        {
            return xlApp.Version;
        }


        private string GetXlAppFont(Application xlApp)
        {
            return xlApp.StandardFont;
        }


        /// <summary>
        /// Return Excel language ID.
        /// </summary>
        public int GetLanguageID(Application xlApp)
        {
            // Indexing LanguageID with msoLanguageIDUI yields the numeric ID of Excel's
            // user-interface language, later converted to a string key by GetLanguageISO.
            return xlApp.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI];
        }


        /// <summary>
        /// Return Excel ISO language code.
        /// </summary>
        private string GetLanguageISO()
        {
            // LangCodes.json is expected to hold a "LangIDtoISO" object keyed by the decimal
            // language ID as text.
            dynamic langCodes = JSON.Parse(resourceUtil.GetResourceText("LangCodes.json"));

            // If the ID has no entry, GetMessage returns the text "null". That becomes
            // languageISO, so GetLanguageMessage then finds no such key and falls back to en-US.
            return this.GetMessage(langCodes, new List<string> { "LangIDtoISO", this.languageID_UI.ToString() });
        }


        /// <summary>
        /// Return the message found by following the keys in order.
        /// </summary>
        public string GetMessage(ExpandoObject MessageExpando, IList<string> keys)
        {
            try
            {
                // "Messages.json" to ExpandoObject
                ExpandoObject result = MessageExpando;
                // All keys except the last are path steps into nested objects; the last one names
                // a string leaf. For keys {"A","B","C"} it steps into A, then B, and returns B's
                // "C" value.
                for (int i = 0; i < keys.Count - 1; i++)
                {
                    result = (ExpandoObject)((IDictionary<string, object>)result)[keys[i]];
                }
                // The leaf is cast to string, so a non-string leaf throws and ends in the catch
                // below.
                return (string)((IDictionary<string, object>)result)[keys[keys.Count - 1]];
            }
            catch
            {
                // A missing key, wrong node type, null tree or empty key list all end here. With
                // an empty list, keys[-1] throws. The result is the text "null", not a null
                // reference.
                return "null";
            }
        }


        /// <summary>
        /// Return translated message in language ID designation.
        /// If key not found in the message by using arbitrary language code, second you choice is English.
        /// </summary>
        public string GetLanguageMessage(ExpandoObject MessageExpando, IList<string> keys)
        {
            try
            {
                // "Messages.json" to ExpandoObject
                ExpandoObject result = MessageExpando;

                // Unlike GetMessage, every key is a path step; the node reached holds one entry
                // per ISO language code. For {"LoadFail","message"} it reaches
                // Messages.LoadFail.message.
                foreach (string key in keys)
                {
                    result = (ExpandoObject)((IDictionary<string, object>)result)[key];
                }

                try
                {
                    // ToString lets non-string leaves be returned as text too.
                    return ((IDictionary<string, object>)result)[languageISO].ToString();
                }
                catch
                {
                    try
                    {
                        // Second try with the English entry when the current UI language has no
                        // translation.
                        return ((IDictionary<string, object>)result)[defaultLanguageISO].ToString();
                    }
                    catch
                    {
                        // Neither language present: the caller gets the text "null".
                        return "null";
                    }
                }

            }
            catch
            {
                // A path key that is missing, or a step that is not an object, lands here.
                return "null";
            }
        }


        private string GetAddInNamespace(Assembly addInAssembly)
        {
            // Uses the assembly's Company attribute as the namespace. If the attribute is absent,
            // GetCustomAttribute returns null and reading Company throws, aborting the
            // constructor.
            return ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(addInAssembly, typeof(AssemblyCompanyAttribute))).Company;
        }


        private string GetAddInName(Assembly addInAssembly)
        {
            // Same pattern with the Product attribute, which also supplies the [addInName]
            // placeholder text.
            return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(addInAssembly, typeof(AssemblyProductAttribute))).Product;
        }


        private Version GetAddInVersion(Assembly addinAssembly)
        {
            return addinAssembly.GetName().Version;
        }


        private ExpandoObject GetMessageJSON()
        {
            // Called only from the constructor; the result is kept in messagesJSON.
            return JSON.Parse(resourceUtil.GetResourceText("Messages.json"));

        }



        /// <summary>
        /// place selects the sub-entry under "UnknownErr"; the default reads its "message" node.
        /// </summary>
        internal string UnknownErrMessage(string place = "message")
        {
            return this.GetLanguageMessage(this.messagesJSON, new List<string>() { "UnknownErr", place });

        }

        public string LoadFailMessage(string place = "message")
        {
            string message = this.GetLanguageMessage(this.messagesJSON, new List<string>() { "LoadFail",place });
            // The [addInName] placeholder is substituted only for the "message" entry; other
            // places are returned as found. A failed lookup's "null" passes through unchanged.
            if (place == "message")
                message = message.Replace("[addInName]", this.addInName);

            return message;
        }


        #region Free COM Object

        /// <summary>
        /// Free each Excel COM Object in the collection once and return the last Reference Count.
        /// </summary>
        /// <typeparam name="T">
        /// if this method try to free non excel object ,nothing to do is done then return -1
        /// </typeparam>
        /// <param name="xlObject"></param>
        /// <returns></returns>
        internal static int ReleaseExcelObjects<T>(IEnumerable<T> xlObject)
        {
            // The test uses the static element type T, so an IEnumerable<object> holding Excel
            // objects returns -1 without releasing anything.
            if ((typeof(T).Namespace != "Microsoft.Office.Interop.Excel")) return -1;

            int RC = 0;
            if (!(xlObject is null))
            {
                foreach (T xlobj in xlObject)
                {
                    // RC is overwritten on each pass, so only the last object's remaining
                    // reference count is returned. A null or empty sequence returns 0.
                    RC = System.Runtime.InteropServices.Marshal.ReleaseComObject(xlobj);
                }
            }

            return RC;
        }


        /// <summary>
        /// Free Excel COM Object force
        /// </summary>
        /// <typeparam name="T">
        /// even if this method try to free non excel object ,it will be targeted and failed.
        /// </typeparam>
        /// <param name="xlObject"></param>
        /// <param name="callerMemberName">"Appnames.ClassName +"."+ Methodname" automatic seted</param>
        /// <param name="callerLineNumber">automatic seted</param>
        /// <returns></returns>
        public static int ReleaseOfficeObject<T>(T xlObject
            , [CallerMemberName] string callerMemberName = null
            , [CallerLineNumber] int callerLineNumber = 0)
        {
            // Stays -1 for null input, or when the release throws (ReleaseComObject throws
            // ArgumentException for non-COM objects).
            int returnvalue = -1;

            try
            {
                if (!(xlObject is null))
                {
                    if (xlObject.GetType().IsArray)
                    {
                        // T is unconstrained, so the cast goes through object. Each element is
                        // released once and the last element's count is returned.
                        foreach (var obj in (Array)(object)xlObject)
                        {
                            returnvalue = Marshal.ReleaseComObject(obj);
                        }
                    }
                    else
                    {
                        returnvalue = Marshal.ReleaseComObject(xlObject);
                    }
                }

                return returnvalue;
            }
            catch (Exception)
            {
                return returnvalue;
            }
        }


        #endregion Free COM Object


        private static bool IsExcelObject<T>(T xlObject)
        {
            // True if either the declared type T or the runtime type is in the Excel interop
            // namespace. When the first test fails, xlObject must be non-null because GetType is
            // called on it.
            if (typeof(T).Namespace == "Microsoft.Office.Interop.Excel" || xlObject.GetType().Namespace.Contains("Microsoft.Office.Interop.Excel"))
            {
                return true;
            }
            return false;
        }


        private static bool IsOfficeObject<T>(T officeObject)
        {
            // Same two-way namespace test for Office core types, with the same non-null
            // requirement.
            if (typeof(T).Namespace == "Microsoft.Office.Core" || officeObject.GetType().Namespace.Contains("Microsoft.Office.Core"))
            {
                return true;
            }
            return false;
        }


        // https://docs.microsoft.com/en-us/previous-versions/ms404802(v=vs.100)
        // https://msdn.microsoft.com/en-us/library/microsoft.office.interop.excel._worksheet.aspx
        // Retrieve _Worksheet(it's upper class is Sheets) object from Sheets collection
        public static Worksheet[] GetWorksheetsFromSheets(ref Sheets sheets)
        {
            // Starts empty and grows by one slot per worksheet found, so its length equals the
            // number of Worksheet items in sheets.
            Worksheet[] worksheets = new Worksheet[0];
            // Sheets is indexed from 1 to Count inclusive.
            for (int sheetNo = 1; sheetNo <= sheets.Count; sheetNo++)
            {
                // Items that are not Worksheets are released at once. The returned worksheets stay
                // referenced, and the caller is left to release them.
                if (sheets[sheetNo] is Worksheet worksheetObj)
                {
                    Array.Resize(ref worksheets, worksheets.Length + 1);
                    worksheets[worksheets.Length - 1] = worksheetObj;
                }
                else    // other objects are in Sheets collection.
                    ReleaseOfficeObject(sheets[sheetNo]);
            }
            return worksheets;
        }


        #region IAddInAPI
        /// <summary>
        /// returns comma separeted strings array.
        /// Separeted unit is Comma(,) : If the comma is inside a double quotation and parenthesis, it is not separated.
        /// ParenthesisCheck : "(" + 1, ")" - 1. After this methods finished, The “parenthesis” must become 0.
        /// </summary>
        /// <param name="tarStr"></param>
        /// <returns></returns>
        public static string[] GetStrAryByCma(string tarStr)
        {
            // Index of the element currently being filled; a split increments it and grows strAry
            // to match.
            int flag = 0;
            int i;
            // Counts double quotes; an odd value means the current character is inside a quoted
            // string.
            int isEnclose = 0;
            // Parenthesis depth starts at -1, so the first "(" outside quotes brings it to 0, the
            // level at which commas split.
            int parenthesisInCheck = -1;
            // Becomes true at the first opening parenthesis. Text before it, such as a function
            // name, is skipped, and that "(" is not stored.
            bool parenthesisCheck = false;

            string Chr;
            string[] strAry = new string[flag + 1];

            for (i = 0; i < tarStr.Length; i++)
            {
                Chr = tarStr.Substring(i, 1);
                // A comma splits only when it is outside quotes and at the outermost level. Nested
                // or quoted commas fall to the else branch and are kept as text.
                if (isEnclose % 2 == 0 && parenthesisInCheck == 0 && Chr == ",")
                {
                    flag++;
                    Array.Resize(ref strAry, flag + 1);
                }
                else
                {
                    // Quotes and nested parentheses are themselves appended, so quoted items keep
                    // their quotes.
                    if (Chr == "\"")
                    {
                        isEnclose++;
                    }
                    else if (Chr == "(" && isEnclose % 2 == 0)
                    {
                        parenthesisInCheck++;
                    }
                    else if (Chr == ")" && isEnclose % 2 == 0)
                    {
                        parenthesisInCheck--;
                    }

                    if (!parenthesisCheck && parenthesisInCheck > -1)
                    {
                        parenthesisCheck = true;
                    }
                    else
                    {
                        // The parenthesis matching the first one closes the list: the method
                        // returns at once and ignores later text. For SUM(A1,"x,y",B(2,3)) the
                        // result is {A1, "x,y", B(2,3)}.
                        if (parenthesisCheck && parenthesisInCheck == -1)
                        {
                            return strAry;
                        }
                        // Elements start null, and += on null yields just the character. An input
                        // without "(" or an empty input returns a one-element array holding null.
                        if (parenthesisCheck) strAry[flag] += Chr;
                    }
                }
            }

            return strAry;
        }


        /// <summary>
        /// Take out the first value
        /// </summary>
        /// <param name="UnknownObj">if the object is Range, the first cell of its first area</param>
        /// <returns></returns>
        internal static object GetXlArgValue(ref dynamic UnknownObj)
        {
            // A Range yields the first cell of its first area, as a Range, not its value.
            if (UnknownObj is Range rangeObj)
            {
                return rangeObj.Areas[1].Cells[1, 1];
            }
            else if (UnknownObj is double number)
            {
                return number;
            }
            else if (UnknownObj is string)
            {
                return UnknownObj.ToString();
            }
            else if (UnknownObj is bool || UnknownObj is int)   // TRUE/FALSE or an error value
            {
                // Excel error values arrive as Int32 here and are passed through unchanged, as are
                // booleans.
                return UnknownObj;
            }
            else if (UnknownObj.GetType().IsArray)
            {
                if (UnknownObj.GetType().Name == "Object[]")
                {
                    object[] arg = (object[])UnknownObj;
                    // Lower bounds are read rather than assuming 0, since arrays coming from Excel
                    // may be 1-based. An empty Object[] throws on this index.
                    return arg[arg.GetLowerBound(0)];
                }
                else if (UnknownObj.GetType().Name == "Object[,]")
                {
                    object[,] arg = (object[,])UnknownObj;
                    // Top-left element of a 2-D array, whatever its lower bounds.
                    return arg[arg.GetLowerBound(0), arg.GetLowerBound(1)];
                }
                else if (UnknownObj.GetType().Name == "Object[*]")
                {
                    // "Object[*]" is the type name of a one-dimensional array with a non-zero
                    // lower bound; foreach returns its first element. An empty one falls through
                    // to the throw.
                    foreach (object arg in (Array)UnknownObj)
                    {
                        return arg;
                    }
                }
                throw new Exception("An unknown error has occurred. : " + UnknownObj.GetType());
            }
            else
                throw new Exception("An unknown error has occurred. : " + UnknownObj.GetType());
        }


        /// <summary>
        /// Enum for representing Excel Error values.
        /// </summary>
        public enum CVErrEnum : int
        {
            /// <summary>
            /// IsXLCVErr compares boxed Int32 arguments against these members.
            /// </summary>
            ErrDiv0 = -2146826281,
            ErrGettingData = -2146826245,
            ErrNA = -2146826246,
            ErrName = -2146826259,
            ErrNull = -2146826288,
            ErrNum = -2146826252,
            ErrRef = -2146826265,
            ErrValue = -2146826273
        }


        /// <summary>
        /// Evaluates Excel formula on the worksheet of the given cell and returns the result as text.
        /// Based on <see cref="http://support.microsoft.com/kb/303080"/>
        /// </summary>
        /// <param name="xlFormula">The Excel formula to evaluate, with or without the =, ex. "SUM(B2:B5)" </param>
        /// <param name="singleCell">The Cell that the formula is evaluated relative to</param>
        /// <returns>The formula evaluated as text, or an empty string</returns>
        public static string EvaluateWithCell(string xlFormula, ref Range singleCell)
        {
            Application xlApp = singleCell.Application;
            Worksheet worksheet = singleCell.Worksheet;
            try
            {
                // Activates the cell's sheet and selects the cell, which changes the user's
                // current selection.
                worksheet.Select();
                singleCell.Select();

                // Store the formula's reference style
                var refStyle = xlApp.ReferenceStyle;

                // Convert the formula to absolute references
                //Excel handles regional language.
                if (xlFormula.Substring(0, 1) != "=") { xlFormula = "=" + xlFormula; };
                // Converting in the current reference style to absolute references pins relative
                // references to singleCell. Worksheet.Evaluate then resolves them as if the
                // formula were in that cell.
                xlFormula = xlApp.ConvertFormula(xlFormula, refStyle, refStyle, XlReferenceType.xlAbsolute, singleCell);

                // Evaluate the formula
                dynamic xlRange = worksheet.Evaluate(xlFormula);

                // Evaluate may return a Range, a scalar, an error code or an array; GetXlArgValue
                // reduces it to one value or throws.
                dynamic re = GetXlArgValue(ref xlRange);

                if (re is Range evaledRange)
                {
                    // An empty cell gives ""; otherwise Text returns the cell's displayed,
                    // formatted text rather than the raw value.
                    if (evaledRange.Value is null) return "";
                    return evaledRange.Text;
                }
                else
                {
                    if (re is null) return "";
                    return re.ToString();
                }
            }
            finally
            {
                // Releases the Application and Worksheet references obtained from the cell;
                // singleCell itself is left to the caller.
                ReleaseOfficeObject(xlApp);
                ReleaseOfficeObject(worksheet);
            }
        }


        public static bool IsSingleValue(ref object xlObj)
        {
            // A Range counts as single only when it is exactly one row by one column.
            if (xlObj is Range argAddress)
            {
                if (argAddress.Rows.Count == 1 && argAddress.Columns.Count == 1)
                {
                    return true;
                }
            }
            else if (xlObj.GetType().Name == "String" || xlObj.GetType().Name == "Double")
            {
                return true;
            }
            return false;
        }

        static public bool IsMultiValue(ref object xlObj)
        {
            if (xlObj is Range argAddress)
            {
                if (argAddress.Rows.Count > 1 || argAddress.Columns.Count > 1)
                {
                    return true;
                }
            }
            else
            {
                switch (xlObj.GetType().Name)
                {
                    case "Object[]":
                        Array argArray = (Array)xlObj;
                        // A one-dimensional array is multi-valued only with more than one element.
                        if (argArray.GetLength(0) > 1) // if only one argument, the multi value means one argument array(1 x n One dim array)
                        {
                            return true;
                        }
                        break;
                    case "Object[,]":
                        object[,] multivalue = (object[,])xlObj;
                        // A 2-D array is multi-valued if either dimension exceeds 1: 1x3 gives
                        // true, 1x1 gives false.
                        if (multivalue.GetLength(0) > 1 || multivalue.GetLength(1) > 1)
                        {
                            return true;
                        }
                        break;
                    case "Object[*]": // IsArray
                        // Counting stops at the second element, so large non-zero-based arrays are
                        // not fully walked.
                        int dimCount = 0;
                        foreach (object element in (Array)xlObj)
                        {
                            dimCount += 1;
                            if (dimCount > 1)
                            {
                                return true;
                            }
                        };
                        break;
                        // else single value
                }
            }
            return false;
        }

        public static bool IsXLCVErr(ref object obj, CVErrEnum whichError)
        {
            if (obj is Int32 err)
            {
                // The Int32 is compared with the numeric code of the requested CVErrEnum member.
                return (err == (int)whichError);
            }
            return false;
        }

        public static bool IsXLCVErr(ref object obj)
        {

            // Any boxed Int32 counts as an error value here, without checking it against
            // CVErrEnum.
            return (obj is Int32);
        }
        #endregion
    }
}
