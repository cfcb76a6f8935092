// Stand-in for Microsoft Office's shared library (office.dll, Microsoft.Office.Core):
// only the members LOOKMR calls, as plain in-memory objects.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }

    /// <summary>The application's languages: LanguageID[which] as Office gives it.</summary>
    public class LanguageSettings
    {
        public LanguageIDs LanguageID { get; } = new LanguageIDs();

        public class LanguageIDs
        {
            private readonly Dictionary<MsoAppLanguageID, int> ids = new Dictionary<MsoAppLanguageID, int>();
            public int this[MsoAppLanguageID id]
            {
                get { return ids.TryGetValue(id, out int lcid) ? lcid : 1033; }
                set { ids[id] = value; }
            }
        }
    }

    /// <summary>The COM add-in entry that Excel keeps for a loaded add-in.</summary>
    public class COMAddIn
    {
        public string ProgId { get; set; }
        public bool Connect { get; set; } = true;
        public object Object { get; set; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
